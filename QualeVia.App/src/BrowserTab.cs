/*
 * One browser tab as the tab strip and the shell see it: its address and title, its live WebView2
 * (null while hibernated or on the start page), its pane in the split layout and its session flags.
 * Every settable property raises PropertyChanged, and a change of Url or Title also raises the
 * properties computed from it, because the window resyncs its chrome on any change of the active
 * tab. Blocked-request counts come from a Core BlockedTally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QualeVia.Core.Blocking;
using QualeVia.Core.Policy;

namespace QualeVia.App;

/// <summary>标签页：绑定到标签栏的一个页面。</summary>
public sealed class BrowserTab : INotifyPropertyChanged
{
    private readonly BlockedTally _blocked = new();
    private string _url = UrlPolicy.HomeUrl;
    private string _title = string.Empty;
    private WebView2? _view;
    private int _paneIndex = -1;
    private bool _isActive;
    private long _lastActiveTicks;
    private bool _isHibernated;
    private long _hibernatedAtUnix;
    private bool _isStale;
    private double _zoom = SiteZoomPolicy.DefaultZoom;
    private double _scrollY;
    private bool _isReader;
    private bool _isDesktop;
    private bool _isPinned;
    private bool _isMuted;
    private bool _isBookmarked;
    private bool _isLoading;
    private bool _isCrashed;
    private bool _canGoBack;
    private bool _canGoForward;
    private ImageSource? _favicon;
    private int _cleanupCount;
    private bool _openedFromLink;

    /// <summary><paramref name="profileName"/> is expected already sanitized by the caller.</summary>
    public BrowserTab(bool isPrivate, string profileName)
    {
        IsPrivate = isPrivate;
        ProfileName = profileName;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; } = Guid.NewGuid();
    public bool IsPrivate { get; }
    public string ProfileName { get; }

    public string Url
    {
        get => _url;
        set
        {
            if (!Set(ref _url, value)) return;
            Raise(nameof(IsHome));
            Raise(nameof(IsSecure));
            Raise(nameof(AddressText));
            Raise(nameof(DisplayTitle));
        }
    }

    public string Title
    {
        get => _title;
        set
        {
            if (Set(ref _title, value)) Raise(nameof(DisplayTitle));
        }
    }

    /// <summary>
    /// The trimmed page title; without one, "新标签页" on the start page, else the host, else the
    /// address itself.
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Title)) return Title.Trim();
            if (IsHome) return "新标签页";
            var host = UrlPolicy.DisplayHost(Url);
            return host.Length > 0 ? host : Url;
        }
    }

    /// <summary>Empty on the start page, so the address box shows its hint.</summary>
    public string AddressText => IsHome ? string.Empty : Url;

    public bool IsHome => UrlPolicy.IsHomeUrl(Url);

    public bool IsSecure => Uri.TryCreate(Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    public WebView2? View
    {
        get => _view;
        set
        {
            if (Set(ref _view, value)) Raise(nameof(Core));
        }
    }

    public CoreWebView2? Core => View?.CoreWebView2;

    /// <summary>The split pane that shows this tab; -1 while it is in none.</summary>
    public int PaneIndex { get => _paneIndex; set => Set(ref _paneIndex, value); }
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    /// <summary>Stopwatch ticks of the last activation, read by the residency policy.</summary>
    public long LastActiveTicks { get => _lastActiveTicks; set => Set(ref _lastActiveTicks, value); }
    public bool IsHibernated { get => _isHibernated; set => Set(ref _isHibernated, value); }
    /// <summary>Unix seconds of the last hibernation; 0 when never hibernated.</summary>
    public long HibernatedAtUnix { get => _hibernatedAtUnix; set => Set(ref _hibernatedAtUnix, value); }
    public bool IsStale { get => _isStale; set => Set(ref _isStale, value); }

    public double Zoom
    {
        get => _zoom;
        set
        {
            if (Set(ref _zoom, value)) Raise(nameof(ZoomLabel));
        }
    }

    public string ZoomLabel => SiteZoomPolicy.Label(Zoom);

    public double ScrollY { get => _scrollY; set => Set(ref _scrollY, value); }
    public bool IsReader { get => _isReader; set => Set(ref _isReader, value); }
    public bool IsDesktop { get => _isDesktop; set => Set(ref _isDesktop, value); }
    public bool IsPinned { get => _isPinned; set => Set(ref _isPinned, value); }
    public bool IsMuted { get => _isMuted; set => Set(ref _isMuted, value); }
    public bool IsBookmarked { get => _isBookmarked; set => Set(ref _isBookmarked, value); }
    public bool IsLoading { get => _isLoading; set => Set(ref _isLoading, value); }
    public bool IsCrashed { get => _isCrashed; set => Set(ref _isCrashed, value); }
    public bool CanGoBack { get => _canGoBack; set => Set(ref _canGoBack, value); }
    public bool CanGoForward { get => _canGoForward; set => Set(ref _canGoForward, value); }
    public ImageSource? Favicon { get => _favicon; set => Set(ref _favicon, value); }
    /// <summary>Cookie banners removed on the current page.</summary>
    public int CleanupCount { get => _cleanupCount; set => Set(ref _cleanupCount, value); }
    /// <summary>True for a tab the page opened, such as a link with a new-window target.</summary>
    public bool OpenedFromLink { get => _openedFromLink; set => Set(ref _openedFromLink, value); }

    /// <summary>Requests blocked on the current page.</summary>
    public int BlockedCount => _blocked.PageCount;

    /// <summary>Requests blocked in this tab since it was opened.</summary>
    public int SessionBlockedCount => _blocked.SessionCount;

    /// <summary>Starts a new page count; the session count keeps accumulating.</summary>
    public void BeginBlockedPage()
    {
        _blocked.BeginPage();
        Raise(nameof(BlockedCount));
    }

    /// <summary>
    /// Counts one blocked request. The shell re-sums its total on the BlockedCount name, so that
    /// name is raised along with the session count.
    /// </summary>
    public void RecordBlocked()
    {
        _blocked.RecordBlock();
        Raise(nameof(BlockedCount));
        Raise(nameof(SessionBlockedCount));
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
