/*
 * The date key of the daily Bing wallpaper: the local calendar day as "yyyyMMdd", the form kept
 * in BrowserSettings.BingWallpaperDate and in the BingWallpaperStore entries.
 */
using System.Globalization;

namespace QualeVia.Core.Models;

public static class BingWallpaperPolicy
{
    public static string TodayKey() => DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
}
