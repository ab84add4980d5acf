/*
 * Keeps the current light or dark palette and publishes it as WPF resources. Apply turns the mode
 * into the IsDark flag, reads each colour through Token, and writes brushes and colours into
 * application resources before raising Changed. Token prefers a palette read once from the token
 * file and falls back to inline tables. Because Token reads IsDark, Apply must set the flag before
 * it builds any brush.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using QualeVia.Core.Models;
using WpfWindow = System.Windows.Window;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfBrush = System.Windows.Media.Brush;
using WpfWindowInteropHelper = System.Windows.Interop.WindowInteropHelper;

namespace QualeVia.App;

/// <summary>
/// Resolves the three-state theme (follow system / force light / force dark) from the token
/// source (assets/tokens/color.json) and re-applies the WPF brushes. Inline fallbacks are used
/// when the token file is missing or unreadable.
/// </summary>
public static class ThemeService
{
    /// <summary>
    /// The keys of this table also decide which resources Apply writes, so a token that appears
    /// only in the file gets no Brush_ or Color_ entry.
    /// </summary>
    private static readonly Dictionary<string, string> FallbackLight = new(StringComparer.Ordinal)
    {
        ["page_background"] = "#FAF9F7",
        ["surface_panel"] = "#FFFFFF",
        ["surface_subtle"] = "#F1EFEA",
        ["text_primary"] = "#1A1A18",
        ["text_secondary"] = "#8B877F",
        ["border"] = "#E5E2DB",
        ["accent"] = "#2E6B5C",
        ["accent_strong"] = "#2E6B5C",
        ["danger"] = "#B3483B",
    };

    private static readonly Dictionary<string, string> FallbackDark = new(StringComparer.Ordinal)
    {
        ["page_background"] = "#131311",
        ["surface_panel"] = "#1D1D1A",
        ["surface_subtle"] = "#26251F",
        ["text_primary"] = "#F5F3EE",
        ["text_secondary"] = "#8B877F",
        ["border"] = "#26251F",
        ["accent"] = "#2E6B5C",
        ["accent_strong"] = "#84A794",
        ["danger"] = "#B3483B",
    };

    public static ThemeMode Mode { get; private set; } = ThemeMode.Light;

    /// <summary>
    /// This stays false until Apply runs, so Token calls made before that read the light palette.
    /// </summary>
    public static bool IsDark { get; private set; }

    /// <summary>Windows apps-color light theme flag; false when unreadable.</summary>
    public static bool SystemPrefersDark()
    {
        try
        {
            var value = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1);
            // A registry value of 0 means dark. A missing key or value, a non-integer value, or a
            // read error all count as light.
            return value is int light && light == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool ResolveIsDark(ThemeMode mode) => mode switch
    {
        ThemeMode.Light => false,
        ThemeMode.Dark => true,
        _ => SystemPrefersDark(),
    };

    public static string Token(string name, bool? dark = null)
    {
        var palette = (dark ?? IsDark) ? EnsureDark() : EnsureLight();
        // A name missing from the file palette falls back to the inline table of the same
        // brightness. A name missing there too throws KeyNotFoundException.
        return palette.TryGetValue(name, out var value) ? value : (dark ?? IsDark ? FallbackDark : FallbackLight)[name];
    }

    public static WpfColor TokenColor(string name) => (WpfColor)WpfColorConverter.ConvertFromString(Token(name))!;

    public static event EventHandler? Changed;

    /// <summary>Light/dark chrome surface translucency from a base panel brush (Mica-light style).</summary>
    public static WpfBrush TranslucentPanel(double opacity)
    {
        var panel = TokenColor("surface_panel");
        // Opacity is clamped to 0..1 and scaled to alpha, so 0.5 gives round(127.5) = 128 over the
        // panel's RGB.
        return Freeze(WpfColor.FromArgb((byte)Math.Round(Math.Clamp(opacity, 0.0, 1.0) * 255), panel.R, panel.G, panel.B));
    }

    public static void Apply(ThemeMode mode)
    {
        Mode = mode;
        IsDark = ResolveIsDark(mode);
        // Mode and IsDark change even without a running Application, so later Token calls follow
        // the new mode. Only resource publishing is skipped.
        var resources = WpfApplication.Current?.Resources;
        if (resources == null) return;
        foreach (var id in FallbackLight.Keys)
        {
            var color = TokenColor(id);
            var brush = new WpfSolidColorBrush(color);
            brush.Freeze();
            // Each entry is replaced rather than edited, so DynamicResource references pick up the
            // new value.
            resources["Brush_" + id] = brush;
            resources["Color_" + id] = color;
        }

        var panelColor = TokenColor("surface_panel");
        var text = TokenColor("text_primary");
        // Hover and pressed move the panel colour toward the text colour, by 6% and 12% in light
        // mode and by 12% and 20% in dark mode.
        var hover = Blend(panelColor, text, IsDark ? 0.12 : 0.06);
        var pressed = Blend(panelColor, text, IsDark ? 0.20 : 0.12);
        resources["Brush_hover"] = Freeze(hover);
        resources["Brush_pressed"] = Freeze(pressed);
        resources["Brush_accent_soft"] = Freeze(Blend(TokenColor("accent"), panelColor, IsDark ? 0.28 : 0.14));
        resources["Brush_scrim"] = Freeze(WpfColor.FromArgb(140, 16, 16, 14));
        resources["Brush_on_accent"] = Freeze(WpfColor.FromRgb(255, 255, 255));

        Changed?.Invoke(null, EventArgs.Empty);
    }

    private const int DarkTitleBarAttribute = 20;          // DWMWA_USE_IMMERSIVE_DARK_MODE
    private const int DarkTitleBarAttributeLegacy = 19;    // pre-1903 Windows 10
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Themes the window's non-client title bar via DWM to match the resolved theme.
    /// </summary>
    public static void ApplyTitleBar(WpfWindow window)
    {
        if (window is null) return;
        try
        {
            var hwnd = new WpfWindowInteropHelper(window).Handle;
            // Nothing is applied until the window has a native handle.
            if (hwnd == IntPtr.Zero)
                return;
            var value = IsDark ? 1 : 0;
            // Try the current attribute first and fall back to the pre-1903 one.
            if (DwmSetWindowAttribute(hwnd, DarkTitleBarAttribute, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, DarkTitleBarAttributeLegacy, ref value, sizeof(int));
        }
        catch (Exception)
        {
        }
    }

    public static void OnSystemPreferenceChanged(WpfApplication? application)
    {
        // The check is repeated inside the queued call because the mode may change before that
        // call runs on the dispatcher.
        if (Mode != ThemeMode.System) return;
        application?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (Mode == ThemeMode.System) Apply(ThemeMode.System);
        }));
    }

    private static WpfSolidColorBrush Freeze(WpfColor color)
    {
        var brush = new WpfSolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static WpfColor Blend(WpfColor background, WpfColor foreground, double amount)
    {
        // This is a linear mix per channel, and the result is opaque. For example, 250 toward 26
        // at 0.06 gives round(250 − 13.44) = 237.
        byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
        return WpfColor.FromRgb(Mix(background.R, foreground.R), Mix(background.G, foreground.G), Mix(background.B, foreground.B));
    }

    /// <summary>
    /// A failed read caches the fallback table, so the file is read at most once per brightness for
    /// the life of the process.
    /// </summary>
    private static Dictionary<string, string>? _light;
    private static Dictionary<string, string>? _dark;

    private static Dictionary<string, string> EnsureLight() => _light ??= ReadPalette("light") ?? FallbackLight;
    private static Dictionary<string, string> EnsureDark() => _dark ??= ReadPalette("dark") ?? FallbackDark;

    private static Dictionary<string, string>? ReadPalette(string name)
    {
        var path = Path.Combine(AppPaths.AssetsFolder, "tokens", "color.json");
        if (!File.Exists(path)) return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // The file needs a root object with light and dark objects of name-to-string pairs.
            // Non-string values are skipped. An empty section or any parse error returns null, so
            // the fallback is used.
            if (!document.RootElement.TryGetProperty(name, out var palette)) return null;
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in palette.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String)
                    result[property.Name] = property.Value.GetString() ?? string.Empty;
            }
            return result.Count > 0 ? result : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
