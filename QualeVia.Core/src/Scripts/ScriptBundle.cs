/*
 * Reads every .js file directly inside one folder into memory, keyed by file name, and hands the
 * text out by name; the named properties fall back to fixed defaults when a file is absent. Two
 * static helpers inspect JSON text returned by those scripts using plain string searches rather
 * than a parser.
 */
using QualeVia.Core.Models;

namespace QualeVia.Core.Scripts;

/// <summary>
/// Loads the assets/js scripts. Missing files return null.
/// </summary>
public sealed class ScriptBundle
{
    private readonly Dictionary<string, string> _scripts;

    private ScriptBundle(Dictionary<string, string> scripts) => _scripts = scripts;

    public IReadOnlyCollection<string> Names => _scripts.Keys;

    /// <summary>
    /// A missing folder yields the shared Empty bundle. Subfolders are not searched, and keys such
    /// as "reader-exit.js" are case-sensitive.
    /// </summary>
    public static ScriptBundle Load(string assetsJsFolder)
    {
        if (!Directory.Exists(assetsJsFolder))
        {
            return Empty;
        }

        var files = Directory.EnumerateFiles(assetsJsFolder, "*.js");
        var scripts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            scripts[Path.GetFileName(file)] = File.ReadAllText(file);
        }

        return new ScriptBundle(scripts);
    }

    public string? Get(string name) => _scripts.TryGetValue(name, out var value) ? value : null;
    public string ContentCleanupStandard => Get("content-cleanup-standard.js") ?? string.Empty;
    public string DesktopViewport => Get("desktop-viewport.js") ?? string.Empty;
    public string ArticleCapture => Get("article-capture.js") ?? string.Empty;
    /// <summary>
    /// Without the file, the fallback script evaluates to "not-reader".
    /// </summary>
    public string ReaderExit => Get("reader-exit.js") ?? "(function(){return 'not-reader'})();";

    public string ReaderApply(ReaderSettings settings) =>
        ReaderScriptBuilder.Apply(Get("reader-extraction-core.js") ?? string.Empty, settings);

    public static bool IsReaderStatus(string? json) =>
        !string.IsNullOrWhiteSpace(json) &&
        (json.Contains("\"status\":\"reader\"", StringComparison.Ordinal) ||
         json.Contains("\"status\": \"reader\"", StringComparison.Ordinal));

    /// <summary>
    /// Reads the integer right after the first "field": in the text and clamps negatives to 0. For
    /// example, "words":1234 gives 1234, while a space after the colon or a missing field gives 0.
    /// </summary>
    public static int ReadCount(string? json, string field)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return 0;
        }

        var marker = "\"" + field + "\":";
        var index = json.IndexOf(marker, StringComparison.Ordinal);
        if (index < 0)
        {
            return 0;
        }

        var start = index + marker.Length;
        var end = start;
        while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-'))
        {
            end++;
        }

        return int.TryParse(json[start..end], out var value)
            ? Math.Max(0, value)
            : 0;
    }

    public static ScriptBundle Empty { get; } = new(new Dictionary<string, string>(StringComparer.Ordinal));
}
