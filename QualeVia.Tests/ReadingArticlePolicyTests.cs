/*
 * Article capture: the capture script's JSON becomes a reading-list article and an offline page.
 */
using QualeVia.Core.Models;
using QualeVia.Core.Policy;

namespace QualeVia.Tests;

/// <summary>
/// Checks the capture path end to end, from JSON text through Parse, CreateArticle and FileNameFor
/// to the offline HTML, and then the inputs Parse refuses.
/// </summary>
public sealed class ReadingArticlePolicyTests
{
    [Fact]
    public void CapturedArticleIsParsedAndWrittenOffline()
    {
        // The empty canonicalUrl and the capitalised "Author" key are deliberate: the assertions
        // below expect the canonical URL to fall back to url and the author to be read as "Li".
        var capture = ReadingArticlePolicy.Parse(
            """{"url":"https://news.example.org/a?id=1","canonicalUrl":"","title":"浏览<器>","Author":"Li","text":"第一段 & 更多\n\n<script>x()</script>"}""");
        Assert.True(capture!.HasContent);

        // 1_700_000_000 lands in CreatedAtUnix, while ReadAtUnix starts at 0.
        var article = ReadingArticlePolicy.CreateArticle(capture, 1_700_000_000);
        Assert.Equal(("https://news.example.org/a?id=1", "https://news.example.org/a?id=1", "Li", 1_700_000_000L, 0L),
            (article.SourceUrl, article.CanonicalUrl, article.Author, article.CreatedAtUnix, article.ReadAtUnix));
        Assert.Equal(article.Id + ".html", ReadingArticlePolicy.FileNameFor(article));

        // FontSize 40 is past the reader maximum and comes out as 21px, and LineHeightIndex 2
        // gives line-height 1.9.
        var reader = new ReaderSettings { FontSize = 40, LineHeightIndex = 2, Paper = ReaderPaper.Night };
        var html = ReadingArticlePolicy.BuildOfflineHtml(article, ReadingSettings.From(reader));
        Assert.Contains("<meta charset=\"utf-8\">", html);
        Assert.Contains("<h1>浏览&lt;器&gt;</h1>", html);
        // The blank line splits the text into two paragraphs, and each one is HTML-escaped, so the
        // script tag shows as text.
        Assert.Contains("<p>第一段 &amp; 更多</p>", html);
        Assert.Contains("<p>&lt;script&gt;x()&lt;/script&gt;</p>", html);
        Assert.Contains("href=\"https://news.example.org/a?id=1\"", html);
        Assert.Contains("font-size:21px;line-height:1.9", html);
        Assert.Contains(ReaderTheme.For(ReaderPaper.Night).Background, html);
    }

    [Fact]
    public void UnusableCapturesAreRejected()
    {
        Assert.Null(ReadingArticlePolicy.Parse(""));
        Assert.Null(ReadingArticlePolicy.Parse("{broken"));
        // A JSON array is valid JSON but not an object, so it is refused like broken input.
        Assert.Null(ReadingArticlePolicy.Parse("[1,2]"));
        // Whitespace-only text or a missing url still parses, but HasContent is false.
        Assert.False(ReadingArticlePolicy.Parse("""{"url":"https://a.org","text":"  "}""")!.HasContent);
        Assert.False(ReadingArticlePolicy.Parse("""{"text":"body"}""")!.HasContent);
        // An id unfit for a file name falls back to a name derived from the source URL.
        var odd = new ReadingArticle { Id = "../", SourceUrl = "https://a.org" };
        Assert.Equal(ReadingArticlePolicy.FileNameFor(odd), ReadingArticlePolicy.FileNameFor(new ReadingArticle { Id = "", SourceUrl = "https://a.org" }));
        // The fallback name is 32 lowercase hex characters plus .html, so the "../" id never
        // reaches the path.
        Assert.Matches("^[0-9a-f]{32}\\.html$", ReadingArticlePolicy.FileNameFor(odd));
    }
}
