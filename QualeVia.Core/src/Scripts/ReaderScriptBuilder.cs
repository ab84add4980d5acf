/*
 * Builds the reader-view script: the reader-extraction-core.js template, which defines
 * qualeviaReader(settings), followed by one call of it with the reader settings as a JSON object
 * (font size in px, line height factor, paper name and its colours). Without a template the script
 * evaluates to a non-reader status.
 */
using System.Text.Json;
using QualeVia.Core.Models;

namespace QualeVia.Core.Scripts;

public static class ReaderScriptBuilder
{
    public const string EntryPoint = "qualeviaReader";

    public static string Apply(string extractionCoreScript, ReaderSettings settings)
    {
        if (string.IsNullOrWhiteSpace(extractionCoreScript))
        {
            return "(function(){return JSON.stringify({status:'missing'});})();";
        }
        var reader = settings.Normalized();
        var theme = ReaderTheme.For(reader.Paper);
        var options = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["fontSize"] = reader.FontSize,
            ["lineHeight"] = reader.LineHeight,
            ["paper"] = reader.Paper.ToString().ToLowerInvariant(),
            ["background"] = theme.Background,
            ["text"] = theme.Body,
            ["title"] = theme.Title,
            ["secondary"] = theme.TextSecondary,
            ["border"] = theme.Border,
            ["accent"] = theme.Accent,
            ["dark"] = theme.IsDark,
        });
        return extractionCoreScript + "\n;" + EntryPoint + "(" + options + ");";
    }
}
