/*
 * Shared enumerations for download, appearance, reader, extension and site-permission settings;
 * each member has an explicit integer, so its value stays fixed even if members are reordered.
 */
namespace QualeVia.Core.Models;

public enum DownloadState
{
    Downloading = 0,
    Paused = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4
}

public enum ThemeMode
{
    Light = 0,
    Dark = 1,
    System = 2
}

public enum WallpaperMode
{
    None = 0,
    Accent = 1,
    Custom = 2,
    Bing = 3
}

public enum ReaderPaper
{
    White = 0,
    Sepia = 1,
    Night = 2
}

public enum ExtensionHostAccess
{
    AllSites = 0,
    SpecificSites = 1,
    OnClick = 2
}

public enum ExtensionSourceKind
{
    BuiltIn = 0,
    Unpacked = 1,
    Packaged = 2,
    UserScript = 3
}

public enum SitePermissionKind
{
    Camera = 0,
    Microphone = 1,
    Location = 2,
    Notifications = 3,
    Clipboard = 4
}
