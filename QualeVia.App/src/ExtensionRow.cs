/*
 * One line of the extension manager: a display copy of an installed or pending extension, built by
 * the shell from its record. Only IsEnabled can change after construction, because the row's
 * checkbox binds to it.
 */
using System.Windows.Media;

namespace QualeVia.App;

/// <summary>扩展管理器中的一行。</summary>
public sealed class ExtensionRow
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    /// <summary>Letter shown when the extension has no icon.</summary>
    public string Initial { get; init; } = string.Empty;
    public ImageSource? Icon { get; init; }
    public bool IsEnabled { get; set; }
    /// <summary>Known from another device's sync record but not installed here.</summary>
    public bool IsPending { get; init; }
    public string FolderPath { get; init; } = string.Empty;
    public string PermissionsText { get; init; } = string.Empty;
    public string SiteAccessText { get; init; } = string.Empty;
    public string WebViewId { get; init; } = string.Empty;
    public string LastError { get; init; } = string.Empty;
    public bool CanRemove { get; init; }
}
