/*
 * A site's request for a permission, raised by the shell for the window to ask about. The window
 * answers later through Answer with (allowed, remember); the shell sets Answer after it builds the
 * arguments, so it stays settable.
 */
using System;
using QualeVia.Core.Models;

namespace QualeVia.App;

/// <summary>站点权限请求。</summary>
public sealed class PermissionPromptEventArgs : EventArgs
{
    public string Origin { get; init; } = string.Empty;
    public SitePermissionKind Kind { get; init; }
    public bool IsPrivate { get; init; }
    /// <summary>Called once with (allowed, remember).</summary>
    public Action<bool, bool>? Answer { get; set; }
}
