/*
 * Marks an extension removed from this device, kept in extensions.json so sync can pass the
 * removal on.
 */
namespace QualeVia.Core.Models;

public sealed class ExtensionTombstone
{
    public string Id { get; set; } = string.Empty;
    public long DeletedAtMs { get; set; }
}
