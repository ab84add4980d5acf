/*
 * Loads extension icons for the extension manager's rows. Each file is decoded once at a small
 * size and kept by path and last write time, so an updated extension's icon is read again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QualeVia.App;

/// <summary>扩展图标缓存。</summary>
public static class ExtensionIconCache
{
    /// <summary>Icons are shown at most 32 px wide, so twice that covers high-DPI screens.</summary>
    private const int DecodeWidth = 64;

    private static readonly ConcurrentDictionary<(string Path, DateTime Written), ImageSource> Cache = new();

    /// <summary>The icon at <paramref name="iconPath"/>; null when the path is blank, missing or not an image.</summary>
    public static ImageSource? Load(string? iconPath)
    {
        if (string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath)) return null;
        try
        {
            var key = (Path.GetFullPath(iconPath), File.GetLastWriteTimeUtc(iconPath));
            if (Cache.TryGetValue(key, out var cached)) return cached;
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file now and releases it, so the extension folder can be
            // removed while the icon is shown.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.DecodePixelWidth = DecodeWidth;
            image.UriSource = new Uri(key.Item1, UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            Cache[key] = image;
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
