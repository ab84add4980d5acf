/*
 * Download naming (sanitize, guess, unique, dangerous) and the stored-state merge.
 */
using QualeVia.Core.Models;
using QualeVia.Core.Policy;

namespace QualeVia.Tests;

/// <summary>
/// Checks the pure download helpers: cleaning a proposed file name, guessing one from a URL, making
/// it unique against existing names, flagging risky extensions, and merging a new state into a
/// stored one.
/// </summary>
public sealed class DownloadPolicyTests
{
    [Fact]
    public void DownloadGetsASafeUniqueNameAndRiskFlag()
    {
        // As the shell names a download the engine proposed no name for.
        var name = DownloadPolicy.SanitizeFileName(null, DownloadPolicy.GuessFileName("https://x.org/a/report%201.pdf?x=1"));
        // The guess takes the last path segment, drops the query and decodes "%20" to a space. A
        // null suggestion falls back to that guess.
        Assert.Equal("report 1.pdf", name);
        var taken = new HashSet<string>(["report 1.pdf", "report 1 (1).pdf"]);
        // Counters " (1)", " (2)" go before the extension until the predicate reports the name is
        // free.
        Assert.Equal("report 1 (2).pdf", DownloadPolicy.UniqueName(name, taken.Contains));
        Assert.Equal("free.txt", DownloadPolicy.UniqueName("free.txt", taken.Contains));

        Assert.False(DownloadPolicy.IsPotentiallyDangerous(name));
        // The extension check ignores case and looks only at the last extension, so ".pdf.lnk"
        // counts as .lnk.
        Assert.True(DownloadPolicy.IsPotentiallyDangerous("Setup.EXE"));
        Assert.True(DownloadPolicy.IsPotentiallyDangerous("invoice.pdf.lnk"));
    }

    /// <summary>
    /// Only the part after the last slash or backslash is kept. A reserved device name like CON
    /// gets a "_" prefix, and each invalid character becomes "_". Trailing dots and spaces are
    /// trimmed, and an empty result uses the fallback.
    /// </summary>
    [Theory]
    [InlineData(@"..\..\evil/CON.txt", "_CON.txt")]
    [InlineData("a<b>:\"c|?*.txt", "a_b___c___.txt")]
    [InlineData("name. . ", "name")]
    [InlineData("  ...  ", "fallback.bin")]
    [InlineData("", "fallback.bin")]
    public void SuggestedNamesAreMadeSafe(string suggested, string expected)
        => Assert.Equal(expected, DownloadPolicy.SanitizeFileName(suggested, "fallback.bin"));

    [Fact]
    public void LongNamesAndPathlessAddressesAreHandled()
    {
        // A 404-character name is cut to MaxFileNameLength while keeping ".zip".
        var sanitized = DownloadPolicy.SanitizeFileName(new string('x', 400) + ".zip", "f");
        Assert.Equal(DownloadPolicy.MaxFileNameLength, sanitized.Length);
        Assert.EndsWith(".zip", sanitized);
        // With no path segment, a data: URL or an unparseable address, the guess is "download".
        Assert.Equal("download", DownloadPolicy.GuessFileName("https://x.org/"));
        Assert.Equal("download", DownloadPolicy.GuessFileName("data:text/plain;base64,SGk="));
        Assert.Equal("download", DownloadPolicy.GuessFileName("not a url"));
    }

    /// <summary>
    /// Completed and Cancelled are final and ignore later states. Failed is not final, so
    /// Downloading replaces it, and other states simply take the next value.
    /// </summary>
    [Theory]
    [InlineData(DownloadState.Completed, DownloadState.Failed, DownloadState.Completed)]
    [InlineData(DownloadState.Cancelled, DownloadState.Failed, DownloadState.Cancelled)]
    [InlineData(DownloadState.Failed, DownloadState.Downloading, DownloadState.Downloading)]
    [InlineData(DownloadState.Downloading, DownloadState.Paused, DownloadState.Paused)]
    public void FinalStatesStick(DownloadState current, DownloadState next, DownloadState expected)
        => Assert.Equal(expected, DownloadPolicy.Apply(current, next));
}
