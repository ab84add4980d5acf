/*
 * Reads the machine's memory load as the runtime last measured it (GC.GetGCMemoryInfo) and grades
 * it: Critical at or above the runtime's high-load threshold, Warning from 80 % of physical
 * memory, Nominal below that or before any measurement.
 */
namespace QualeVia.Core.Policy;

public static class MemoryPressureMonitor
{
    public const double WarningLoad = 0.80;

    public static MemoryPressureLevel Sample()
    {
        var info = GC.GetGCMemoryInfo();
        if (info.TotalAvailableMemoryBytes <= 0 || info.MemoryLoadBytes <= 0) return MemoryPressureLevel.Nominal;
        if (info.HighMemoryLoadThresholdBytes > 0 && info.MemoryLoadBytes >= info.HighMemoryLoadThresholdBytes)
        {
            return MemoryPressureLevel.Critical;
        }
        return info.MemoryLoadBytes >= info.TotalAvailableMemoryBytes * WarningLoad
            ? MemoryPressureLevel.Warning
            : MemoryPressureLevel.Nominal;
    }

    /// <summary>Short Chinese text of the current level for the memory status label.</summary>
    public static string Describe() => Sample() switch
    {
        MemoryPressureLevel.Critical => "内存紧张",
        MemoryPressureLevel.Warning => "内存偏高",
        _ => "内存充足",
    };
}
