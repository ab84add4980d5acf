/*
 * What UserScriptParser reads out of a userscript's metadata header, together with the script
 * source itself.
 */
namespace QualeVia.Core.Models;

/// <summary>解析后的用户脚本头。</summary>
public sealed class ParsedUserScript
{
    public string Name { get; set; } = string.Empty;
    public string Namespace { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? Author { get; set; }
    public List<string> Matches { get; set; } = new();
    public List<string> ExcludeMatches { get; set; } = new();
    public List<string> IncludeGlobs { get; set; } = new();
    public List<string> ExcludeGlobs { get; set; } = new();
    public List<string> Grants { get; set; } = new();
    public string RunAt { get; set; } = "document_idle";

    /// <summary>Userscripts run in frames unless the header says @noframes.</summary>
    public bool AllFrames { get; set; } = true;

    public string SourceCode { get; set; } = string.Empty;
}
