/*
 * Every folder and file the app keeps, under one per-user data root (LocalApplicationData/QualeVia).
 * Folder properties create their folder on first use, so callers can write into them at once; file
 * paths leave their folder to JsonStore.Save, which creates it. The assets ship beside the program
 * and are only read.
 */
using System;
using System.IO;

namespace QualeVia.App;

/// <summary>应用数据目录与文件路径。</summary>
public static class AppPaths
{
    /// <summary>The per-user data root.</summary>
    public static string Root => Ensure(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QualeVia"));

    /// <summary>Read-only assets (scripts, block rules, colour tokens) shipped beside the program.</summary>
    public static string AssetsFolder => Path.Combine(AppContext.BaseDirectory, "assets");

    /// <summary>The JSON stores, the update manifest override and the smoke run's output.</summary>
    public static string StateFolder => Ensure(Path.Combine(Root, "state"));

    public static string SettingsPath => Path.Combine(StateFolder, "settings.json");
    public static string SettingsSyncBasePath => Path.Combine(StateFolder, "settings-sync-base.json");
    public static string SessionPath => Path.Combine(StateFolder, "session.json");
    public static string HistoryPath => Path.Combine(StateFolder, "history.json");
    public static string BookmarksPath => Path.Combine(StateFolder, "bookmarks.json");
    public static string DownloadsPath => Path.Combine(StateFolder, "downloads.json");
    public static string ReadingListPath => Path.Combine(StateFolder, "reading-list.json");
    public static string BingWallpapersPath => Path.Combine(StateFolder, "bing-wallpapers.json");
    public static string ExtensionsPath => Path.Combine(StateFolder, "extensions.json");
    public static string AccountPath => Path.Combine(StateFolder, "account.json");

    /// <summary>Saved reading-list article bodies.</summary>
    public static string ArticlesFolder => Ensure(Path.Combine(Root, "articles"));

    /// <summary>Where downloads are written; it exists before a download's path is set.</summary>
    public static string DownloadsFolder => Ensure(Path.Combine(Root, "downloads"));

    /// <summary>Parent of the installed packages and the wrapped user scripts.</summary>
    public static string ExtensionsFolder => Ensure(Path.Combine(Root, "extensions"));

    /// <summary>Unpacked CRX/ZIP installs; the app deletes extension folders only inside it.</summary>
    public static string ExtensionPackagesFolder => Ensure(Path.Combine(ExtensionsFolder, "packages"));

    /// <summary>User scripts wrapped as browser extensions.</summary>
    public static string BrowserExtensionsFolder => Ensure(Path.Combine(ExtensionsFolder, "scripts"));

    /// <summary>The WebView2 user-data folder shared by every profile.</summary>
    public static string WebViewDataFolder => Ensure(Path.Combine(Root, "webview"));

    /// <summary>Site icons kept by FaviconCache.</summary>
    public static string FaviconsFolder => Ensure(Path.Combine(Root, "favicons"));

    /// <summary>Downloaded daily wallpapers.</summary>
    public static string WallpapersFolder => Ensure(Path.Combine(Root, "wallpapers"));

    private static string Ensure(string folder)
    {
        Directory.CreateDirectory(folder);
        return folder;
    }
}
