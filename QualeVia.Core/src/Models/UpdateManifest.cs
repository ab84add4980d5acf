/*
 * The update manifest as update.json carries it: {version, url, sha256, notes}. The url is an
 * https or file URI of the installer and sha256 its hex digest.
 */
namespace QualeVia.Core.Models;

/// <summary>更新清单。</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
