/*
 * One extension removal as it travels in the extensions sync payload. The wire names are pinned,
 * so the payload reads the same whichever serializer options write it.
 */
using System.Text.Json.Serialization;

namespace QualeVia.Core.Policy;

public sealed class ExtensionSyncTombstone
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("deletedAt")]
    public long DeletedAtMs { get; set; }
}
