/*
 * Shows a popup page in a WPF window with its own WebView2 control. The constructor only sizes and
 * places the window from the requested features and adds an empty WebView2. InitializeAsync must
 * then be awaited to create the core from the captured environment, either in private mode or
 * under the runtime profile, and to wire the title, close and new-window events. Further popups go
 * to PopupRequested when it is set, and otherwise load in this same window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QualeVia.Core.Policy;

namespace QualeVia.App;

/// <summary>
/// A browser window with its own WebView2 for pages opened through <c>window.open(url, name, features)</c>.
/// </summary>
public sealed class WebPopupWindow : Window
{
    private readonly WebView2 _view;
    /// <summary>
    /// The environment the popup's controller is created from, captured at construction.
    /// </summary>
    private readonly CoreWebView2Environment _environment;
    private readonly bool _inPrivate;
    private readonly string _profileName;

    /// <summary>
    /// <paramref name="environment"/> is the environment the popup's controller is created from;
    /// <paramref name="features"/> gives the requested size and position, if any.
    /// </summary>
    public WebPopupWindow(
        CoreWebView2Environment environment,
        bool inPrivate,
        CoreWebView2WindowFeatures features,
        string profileName = ProfilePolicy.DefaultName)
    {
        _environment = environment;
        _inPrivate = inPrivate;
        _profileName = profileName;
        // With no requested size the window is 520 by 720. A request of 2000 by 200 is clamped to
        // 1400 by 300.
        var w = features != null && features.HasSize ? (int)features.Width : 520;
        var h = features != null && features.HasSize ? (int)features.Height : 720;
        Width = Math.Clamp(w, 360, 1400);
        Height = Math.Clamp(h, 300, 1000);
        MinWidth = 320;
        MinHeight = 240;
        Title = "卓阅浏览器";
        ShowInTaskbar = false;
        if (features?.HasPosition == true)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The limit is the far edge of the virtual screen minus the window size. It is kept at
            // or above the screen origin so Clamp never gets a max below its min when the window
            // is larger than the screen. For example, a screen from 0 to 1920 and Width 520 give
            // maxLeft 1400, so a requested Left of 1800 becomes 1400.
            var maxLeft = Math.Max(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Width);
            var maxTop = Math.Max(SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - Height);
            Left = Math.Clamp((double)features.Left, SystemParameters.VirtualScreenLeft, maxLeft);
            Top = Math.Clamp((double)features.Top, SystemParameters.VirtualScreenTop, maxTop);
        }
        else
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.Resources["Brush_page_background"];
        _view = new WebView2 { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        Content = _view;
    }

    public CoreWebView2? Core => _view.CoreWebView2;
    public string Url => Core?.Source ?? string.Empty;
    public bool IsPrivate => _inPrivate;

    public string ProfileName => _profileName;

    public Func<CoreWebView2NewWindowRequestedEventArgs, Task>? PopupRequested { get; set; }

    public async Task<CoreWebView2> InitializeAsync()
    {
        // Repeated calls return the existing core without attaching the event handlers a second
        // time.
        if (_view.CoreWebView2 != null)
            return _view.CoreWebView2;
        // Use the environment captured above. A private popup sets no profile name.
        if (_inPrivate)
        {
            var privateOptions = _environment.CreateCoreWebView2ControllerOptions();
            privateOptions.IsInPrivateModeEnabled = true;
            await _view.EnsureCoreWebView2Async(_environment, privateOptions);
        }
        else
        {
            var controllerOptions = _environment.CreateCoreWebView2ControllerOptions();
            // A null result leaves the controller on its default profile.
            var runtimeProfile = ProfilePolicy.RuntimeProfileName(_profileName, ProfilePolicy.DefaultName);
            if (runtimeProfile is not null)
                controllerOptions.ProfileName = runtimeProfile;
            await _view.EnsureCoreWebView2Async(_environment, controllerOptions);
        }
        var core = _view.CoreWebView2 ?? throw new InvalidOperationException("WebView2 did not create a core for the popup.");
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;
        // The page's window.close() closes this window, and OnClosed then disposes the view.
        core.WindowCloseRequested += (_, _) => Close();
        core.DocumentTitleChanged += (_, _) =>
        {
            var title = core.DocumentTitle;
            // A blank title falls back to the default window title. Otherwise the trimmed page
            // title is shown ahead of it.
            Title = string.IsNullOrWhiteSpace(title) ? "卓阅浏览器" : title.Trim() + " — 卓阅浏览器";
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Reading the callback into a local makes the null check and the call use the same
            // delegate.
            var handler = PopupRequested;
            if (handler is not null)
            {
                // Handled is set before the callback runs, so the request is settled right away.
                // The returned task is discarded, not awaited.
                e.Handled = true;
                _ = handler(e);
            }
            else
            {
                // No hook at all: still answer inside this window rather than
                // letting the signal escape to the opener's handler.
                e.Handled = true;
                if (!string.IsNullOrWhiteSpace(e.Uri)) core.Navigate(e.Uri);
            }
        };
        return core;
    }

    protected override void OnClosed(EventArgs e)
    {
        // A failure in Dispose is written to debug output and does not stop base.OnClosed from
        // running.
        try { _view.Dispose(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("Dispose: " + ex.Message); }
        base.OnClosed(e);
    }
}
