/*
 * Everything the user sets, as settings.json keeps it. Default gives a fresh profile's values and
 * Normalize repairs a loaded file: null lists become empty, lists are cleaned through their
 * policies, numbers are clamped and unknown enum values fall back to the defaults. The helper
 * methods answer the per-site questions the shell asks: zoom, blocking pauses and remembered
 * permissions.
 */
using QualeVia.Core.Policy;

namespace QualeVia.Core.Models;

/// <summary>浏览器设置。</summary>
public sealed class BrowserSettings
{
    public const int MinLiveTabBudget = 1;
    public const int MaxLiveTabBudget = 8;

    public ThemeMode Theme { get; set; } = ThemeMode.Light;
    public SearchEngine Engine { get; set; } = SearchEngine.Bing;
    public TrackingPreventionLevel TrackingPrevention { get; set; } = TrackingPreventionLevel.Balanced;
    public bool AdsBlockEnabled { get; set; } = true;
    public bool CosmeticCleanupEnabled { get; set; } = true;

    /// <summary>Lower-case hosts where blocking is paused.</summary>
    public List<string> BlockAllowHosts { get; set; } = new();

    public bool AlwaysUseSecureConnections { get; set; }
    public bool SendDoNotTrack { get; set; }
    public bool AutofillEnabled { get; set; } = true;
    public bool ClearOnExit { get; set; }
    public bool TabHibernationEnabled { get; set; }
    public int LiveTabBudget { get; set; } = 4;
    public bool RestoreSessionOnLaunch { get; set; } = true;
    public bool ShowQuickSites { get; set; } = true;
    public List<QuickSite> QuickSites { get; set; } = new();
    public List<string> HiddenQuickHosts { get; set; } = new();
    public bool AddressSuggestionsEnabled { get; set; } = true;
    public bool SidebarVisible { get; set; }
    public ReaderSettings Reader { get; set; } = new();
    public WallpaperMode WallpaperMode { get; set; } = WallpaperMode.None;
    public string WallpaperPath { get; set; } = string.Empty;
    public bool BingWallpaperPinned { get; set; }

    /// <summary>The day key of the Bing wallpaper in use, as BingWallpaperPolicy.TodayKey writes it.</summary>
    public string BingWallpaperDate { get; set; } = string.Empty;

    public bool AutoUpdateEnabled { get; set; } = true;

    /// <summary>Unix seconds; 0 = never checked.</summary>
    public long LastUpdateCheckUnix { get; set; }

    public string ActiveProfile { get; set; } = ProfilePolicy.DefaultName;
    public List<string> Profiles { get; set; } = [ProfilePolicy.DefaultName];
    public double DefaultZoom { get; set; } = SiteZoomPolicy.DefaultZoom;

    /// <summary>Host → zoom factor.</summary>
    public Dictionary<string, double> SiteZoomLevels { get; set; } = new();

    public List<SitePermissionGrant> PermissionGrants { get; set; } = new();

    /// <summary>Settings-sync stamp in milliseconds.</summary>
    public long UpdatedAtMs { get; set; }

    /// <summary>The server version last pushed or pulled.</summary>
    public int SyncedSettingsVersion { get; set; }

    public static BrowserSettings Default() => new();

    public static BrowserSettings Normalize(BrowserSettings? loaded)
    {
        var settings = loaded ?? Default();
        var defaults = Default();
        settings.Theme = Enum.IsDefined(settings.Theme) ? settings.Theme : defaults.Theme;
        settings.Engine = Enum.IsDefined(settings.Engine) ? settings.Engine : defaults.Engine;
        settings.TrackingPrevention = Enum.IsDefined(settings.TrackingPrevention) ? settings.TrackingPrevention : defaults.TrackingPrevention;
        settings.WallpaperMode = Enum.IsDefined(settings.WallpaperMode) ? settings.WallpaperMode : defaults.WallpaperMode;
        settings.BlockAllowHosts = (settings.BlockAllowHosts ?? [])
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .Select(host => host.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        settings.QuickSites = QuickSitePolicy.NormalizeCustom(settings.QuickSites);
        settings.HiddenQuickHosts = QuickSitePolicy.NormalizeHidden(settings.HiddenQuickHosts);
        settings.LiveTabBudget = Math.Clamp(settings.LiveTabBudget, MinLiveTabBudget, MaxLiveTabBudget);
        settings.Reader = (settings.Reader ?? new ReaderSettings()).Normalized();
        settings.WallpaperPath ??= string.Empty;
        settings.BingWallpaperDate ??= string.Empty;
        settings.Profiles = ProfilePolicy.NormalizeList(settings.Profiles);
        settings.ActiveProfile = ProfilePolicy.ResolveActive(settings.ActiveProfile, settings.Profiles);
        settings.DefaultZoom = SiteZoomPolicy.Clamp(settings.DefaultZoom);
        settings.SiteZoomLevels = SiteZoomPolicy.Normalize(settings.SiteZoomLevels ?? new Dictionary<string, double>());
        settings.PermissionGrants = (settings.PermissionGrants ?? [])
            .Where(grant => grant is not null && !string.IsNullOrWhiteSpace(grant.Origin) && Enum.IsDefined(grant.Kind))
            .ToList();
        return settings;
    }

    /// <summary>True when blocking is paused for the host or a parent domain on the list.</summary>
    public bool IsHostAllowed(string host)
    {
        var value = (host ?? string.Empty).Trim().ToLowerInvariant();
        return value.Length > 0 && BlockAllowHosts.Any(allowed =>
            value == allowed || value.EndsWith("." + allowed, StringComparison.Ordinal));
    }

    public double ZoomFor(string? url) => SiteZoomPolicy.Resolve(url, SiteZoomLevels, DefaultZoom);

    /// <summary>The remembered answer for the origin and kind, or null when none is stored.</summary>
    public bool? PermissionFor(string origin, SitePermissionKind kind) =>
        PermissionGrants.FirstOrDefault(grant => grant.Kind == kind
            && grant.Origin.Equals(origin, StringComparison.OrdinalIgnoreCase))?.Allowed;

    public void RememberPermission(string origin, SitePermissionKind kind, bool allowed)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return;
        }
        PermissionGrants.RemoveAll(grant => grant.Kind == kind
            && grant.Origin.Equals(origin, StringComparison.OrdinalIgnoreCase));
        PermissionGrants.Add(new SitePermissionGrant { Origin = origin, Kind = kind, Allowed = allowed });
    }
}

/// <summary>一条记住的站点权限。</summary>
public sealed class SitePermissionGrant
{
    public string Origin { get; set; } = string.Empty;
    public SitePermissionKind Kind { get; set; }
    public bool Allowed { get; set; }
}
