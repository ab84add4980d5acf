/*
 * Keeps zoom factors between 0.5 and 3.0 at one decimal and steps them by 0.1. Resolves a page's
 * zoom from a per-host override, falling back to a global default, and cleans override maps for
 * storage.
 */
using System.Globalization;

namespace QualeVia.Core.Policy;

/// <summary>
/// Per-site zoom policy: a 0.5x to 3x range, a 0.1 step ladder, host-keyed
/// overrides plus a global default.
/// </summary>
public static class SiteZoomPolicy
{
    public const double MinZoom = 0.5;
    public const double MaxZoom = 3.0;
    public const double Step = 0.1;
    public const double DefaultZoom = 1.0;

    public static double Clamp(double value)
        => Math.Round(Math.Clamp(double.IsFinite(value) ? value : DefaultZoom, MinZoom, MaxZoom), 1);

    public static double StepUp(double value) => Clamp(value + Step);

    public static double StepDown(double value) => Clamp(value - Step);

    public static double Reset() => DefaultZoom;

    public static double Resolve(
        string? url,
        IReadOnlyDictionary<string, double> overrides,
        double defaultZoom)
    {
        var fallback = Clamp(defaultZoom);
        if (overrides is null)
        {
            return fallback;
        }
        var host = UrlPolicy.RawHost(url);
        // Overrides are looked up by the host exactly as UrlPolicy.RawHost returns it, and stored
        // values are clamped again.
        return host.Length > 0 && overrides.TryGetValue(host, out var value)
            ? Clamp(value)
            : fallback;
    }

    /// <summary>Default zoom entries are dropped so the map only keeps real overrides.</summary>
    public static Dictionary<string, double> Normalize(IEnumerable<KeyValuePair<string, double>> overrides)
    {
        var normalized = new Dictionary<string, double>(StringComparer.Ordinal);
        if (overrides is null)
        {
            return normalized;
        }
        foreach (var entry in overrides)
        {
            // Keys differing only in case or surrounding spaces collapse, and the later value
            // wins. Values within 0.001 of 1.0 are dropped.
            var host = (entry.Key ?? string.Empty).Trim().ToLowerInvariant();
            if (host.Length == 0 || !double.IsFinite(entry.Value) ||
                Math.Abs(entry.Value - DefaultZoom) < 0.001)
            {
                continue;
            }
            normalized[host] = Clamp(entry.Value);
        }
        return normalized;
    }

    /// <summary>
    /// Rounds to a whole percent: 1.25 gives "125%".
    /// </summary>
    public static string Label(double zoom) => (zoom * 100.0).ToString("0", CultureInfo.InvariantCulture) + "%";
}
