/*
 * Fetches Bing's picture of the day into a folder. The image archive lists the last eight days'
 * pictures with their date keys ("yyyyMMdd", as BingWallpaperPolicy writes them); FetchAsync takes
 * today's, or the one of a pinned date while it is still listed, and saves it as bing-<date>.jpg
 * through a .part file. The caller records the result in its BingWallpaperStore. Failures come
 * back as a message in the tuple instead of as exceptions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QualeVia.App;

/// <summary>必应每日壁纸下载。</summary>
public sealed class BingWallpaperService
{
    private const string BaseUrl = "https://www.bing.com";
    /// <summary>The archive answers at most eight days, today first.</summary>
    private const string ArchivePath = "/HPImageArchive.aspx?format=js&idx=0&n=8&mkt=zh-CN";

    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) QualeVia/1.0");
        return client;
    }

    /// <summary>
    /// Downloads the picture of <paramref name="dateKey"/>, or the newest one when it is null, into
    /// <paramref name="targetFolder"/>. Returns the saved file and its date key, or an error.
    /// </summary>
    public async Task<(string? Path, string? DateKey, string? Error)> FetchAsync(string targetFolder, string? dateKey = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var json = await Client.GetStringAsync(BaseUrl + ArchivePath, cancellationToken).ConfigureAwait(false);
            var (imageUrl, key) = PickImage(json, dateKey);
            if (imageUrl is null || key is null)
                return (null, null, dateKey is null ? "必应没有返回今日图片" : "该日期的必应图片已不可用");

            Directory.CreateDirectory(targetFolder);
            var target = Path.Combine(targetFolder, "bing-" + key + ".jpg");
            var temp = target + ".part";
            using (var response = await Client.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) return (null, null, "下载失败：HTTP " + (int)response.StatusCode);
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var output = File.Create(temp);
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
            // Only a complete download takes the final name, replacing an earlier copy.
            File.Move(temp, target, overwrite: true);
            return (target, key, null);
        }
        catch (Exception ex)
        {
            // Network, IO and parse errors, and cancellation, all end here as an error message.
            return (null, null, ex.Message);
        }
    }

    /// <summary>
    /// The absolute image address and date key of the wanted entry: the first one when no date is
    /// given, else the entry whose start date matches; nulls when there is none.
    /// </summary>
    private static (string? Url, string? DateKey) PickImage(string json, string? dateKey)
    {
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("images", out var images) || images.ValueKind != JsonValueKind.Array)
            return (null, null);
        foreach (var image in images.EnumerateArray())
        {
            var key = image.TryGetProperty("startdate", out var start) ? start.GetString() : null;
            var path = image.TryGetProperty("url", out var url) ? url.GetString() : null;
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(path)) continue;
            if (dateKey is not null && !string.Equals(key, dateKey, StringComparison.Ordinal)) continue;
            // The archive gives the address relative to the site.
            return (path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : BaseUrl + path, key);
        }
        return (null, null);
    }
}
