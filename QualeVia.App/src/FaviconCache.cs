/*
 * Keeps site icons by host: in memory for this run and as PNG files in AppPaths.FaviconsFolder
 * across runs. SaveAsync decodes the page's icon first, so only a readable image is written and
 * cached; Load answers from memory, then from disk. Images are frozen, so any thread may use them.
 * Clear forgets them all, as when cookies and site data are cleared.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QualeVia.Core.Policy;

namespace QualeVia.App;

/// <summary>网站图标缓存，按主机名保存。</summary>
public static class FaviconCache
{
    private static readonly ConcurrentDictionary<string, ImageSource> Memory = new(StringComparer.Ordinal);

    /// <summary>The cached icon of the address's host; null when none is stored or it is unreadable.</summary>
    public static ImageSource? Load(string url)
    {
        var host = UrlPolicy.RawHost(url);
        if (host.Length == 0) return null;
        if (Memory.TryGetValue(host, out var cached)) return cached;
        var path = PathFor(host);
        if (!File.Exists(path)) return null;
        try
        {
            var image = Decode(File.ReadAllBytes(path));
            Memory[host] = image;
            return image;
        }
        catch (Exception)
        {
            // A damaged or locked file counts as no icon.
            return null;
        }
    }

    /// <summary>
    /// Stores the PNG for the address's host and returns it decoded; null for an address without a
    /// host or an empty stream. An undecodable image throws before anything is written, and
    /// without persist (a private tab's icon) it is kept in memory only.
    /// </summary>
    public static async Task<ImageSource?> SaveAsync(string url, Stream png, bool persist = true)
    {
        var host = UrlPolicy.RawHost(url);
        if (host.Length == 0) return null;
        using var buffer = new MemoryStream();
        await png.CopyToAsync(buffer);
        var bytes = buffer.ToArray();
        if (bytes.Length == 0) return null;
        var image = Decode(bytes);
        if (persist) await File.WriteAllBytesAsync(PathFor(host), bytes);
        Memory[host] = image;
        return image;
    }

    /// <summary>Forgets every icon, in memory and on disk; a file in use is left for the next clear.</summary>
    public static void Clear()
    {
        Memory.Clear();
        foreach (var file in Directory.EnumerateFiles(AppPaths.FaviconsFolder, "*.png"))
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Characters other than letters, digits, dots and dashes become '_' in the file name.</summary>
    private static string PathFor(string host)
    {
        var name = new string(host.Select(letter => char.IsLetterOrDigit(letter) || letter is '.' or '-' ? letter : '_').ToArray());
        return Path.Combine(AppPaths.FaviconsFolder, name + ".png");
    }

    private static BitmapImage Decode(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
