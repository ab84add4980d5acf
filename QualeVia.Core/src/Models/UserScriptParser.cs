/*
 * Turns a userscript's metadata header into a parsed record, maps that record onto a
 * manifest-version-3 extension manifest, and writes the script and its manifest JSON into a
 * folder. Install drives the whole path: Parse, then BuildManifest, then a folder named by the id
 * derived from namespace and name, then BuildManifestJson for the file text. The folder is then
 * read back through ExtensionManifest.Load, and the caller receives that reloaded manifest rather
 * than the one built in memory.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QualeVia.Core.Models;

/// <summary>Parses userscript metadata blocks into extension manifests.</summary>
public static class UserScriptParser
{
    /// <summary>The name a script without @name gets.</summary>
    public const string DefaultName = "自定义用户脚本";

    public static ParsedUserScript Parse(string scriptContent, string fallbackName = DefaultName)
    {
        // A null script is treated as empty, which leaves the fallback name and only the universal
        // match.
        var source = scriptContent ?? string.Empty;
        var parsed = new ParsedUserScript { Name = fallbackName, SourceCode = source };
        // Localised values are held apart so they win whether they appear before or after the
        // plain key.
        string? localizedName = null;
        string? localizedDescription = null;
        var inBlock = false;
        foreach (var raw in source.Split('\n'))
        {
            var line = raw.Trim().TrimEnd('\r');
            if (line.StartsWith("// ==UserScript==", StringComparison.Ordinal))
            {
                inBlock = true;
                continue;
            }
            // Parsing stops at the closing marker, so anything after the header, including a
            // second header, is ignored.
            if (line.StartsWith("// ==/UserScript==", StringComparison.Ordinal))
                break;
            if (!inBlock || !line.StartsWith("//", StringComparison.Ordinal))
                continue;

            var content = line[2..].Trim();
            if (!content.StartsWith('@')) continue;
            var space = content.IndexOfAny([' ', '\t']);
            var key = (space < 0 ? content : content[..space]).ToLowerInvariant();
            var value = space < 0 ? string.Empty : content[(space + 1)..].Trim();
            if (value.Length == 0)
            {
                // Bare flags with no value. @noframes disables subframes; others
                // are meaningless without a value.
                if (key == "@noframes") parsed.AllFrames = false;
                continue;
            }

            switch (key)
            {
                case "@name:zh-cn":
                case "@name:zh":
                    localizedName = value;
                    break;
                case "@name":
                    parsed.Name = value;
                    break;
                case "@namespace":
                    parsed.Namespace = value;
                    break;
                case "@version":
                    parsed.Version = value;
                    break;
                case "@description:zh-cn":
                case "@description:zh":
                    localizedDescription = value;
                    break;
                case "@description":
                    parsed.Description = value;
                    break;
                case "@author":
                    parsed.Author = value;
                    break;
                case "@include":
                case "@match":
                    // Values the match-pattern validator accepts go to the match list, and
                    // anything else is kept as an include glob; a script with only such globs
                    // still ends up with <all_urls> below.
                    if (ExtensionMatchPattern.IsValid(value))
                        parsed.Matches.Add(value);
                    else parsed.IncludeGlobs.Add(value);
                    break;
                case "@exclude":
                case "@exclude-match":
                    if (ExtensionMatchPattern.IsValid(value))
                        parsed.ExcludeMatches.Add(value);
                    else parsed.ExcludeGlobs.Add(value);
                    break;
                case "@run-at":
                    // Hyphens become underscores, so "document-end" is stored as "document_end";
                    // any other value is ignored and RunAt keeps its prior value.
                    var runAt = value.Replace('-', '_').ToLowerInvariant();
                    if (runAt is "document_start" or "document_end" or "document_idle")
                        parsed.RunAt = runAt;
                    break;
                case "@grant":
                    // "none" is the explicit no-privilege marker.
                    if (!value.Equals("none", StringComparison.OrdinalIgnoreCase))
                        parsed.Grants.Add(value);
                    break;
            }
        }
        // Chinese-localised names win over the default ones.
        if (!string.IsNullOrWhiteSpace(localizedName))
            parsed.Name = localizedName;
        if (!string.IsNullOrWhiteSpace(localizedDescription))
            parsed.Description = localizedDescription;
        if (parsed.Name.Length == 0) parsed.Name = fallbackName;
        // A userscript with no @match runs everywhere; give it the universal pattern.
        if (parsed.Matches.Count == 0)
            parsed.Matches.Add("<all_urls>");
        return parsed;
    }

    /// <summary>
    /// Every list is copied with ToList, so the manifest never shares list instances with the
    /// parsed script. A blank source gives a content script with no js entry, a blank version
    /// becomes 1.0.0, and host permissions mirror the match list.
    /// </summary>
    public static ExtensionManifest BuildManifest(ParsedUserScript script, string jsFileName = "userscript.js")
    {
        var contentScript = new ExtensionContentScript
        {
            Matches = script.Matches.ToList(),
            ExcludeMatches = script.ExcludeMatches.ToList(),
            IncludeGlobs = script.IncludeGlobs.ToList(),
            ExcludeGlobs = script.ExcludeGlobs.ToList(),
            Js = script.SourceCode.Trim().Length == 0 ? [] : [jsFileName],
            RunAt = script.RunAt,
            AllFrames = script.AllFrames
        };
        return new ExtensionManifest
        {
            ManifestVersion = 3,
            Name = script.Name,
            Version = string.IsNullOrWhiteSpace(script.Version) ? "1.0.0" : script.Version,
            Description = script.Description,
            Author = script.Author ?? string.Empty,
            Permissions = ["storage", "activeTab", "scripting"],
            HostPermissions = script.Matches.ToList(),
            ActionTitle = script.Name,
            ContentScripts = [contentScript]
        };
    }

    /// <summary>
    /// Returns null with a message in error when writing fails with an IO or access error or when
    /// the written manifest cannot be loaded back; other exceptions propagate.
    /// </summary>
    public static ExtensionPackage.Result? Install(
        string source,
        string fallbackName,
        string destinationRoot,
        out string error) =>
        Install(source, fallbackName, destinationRoot, destinationFolder: null, overwrite: true, out error);

    /// <summary>
    /// With <paramref name="destinationFolder"/> null the script goes to an id-named folder under
    /// <paramref name="destinationRoot"/>; otherwise to exactly that folder. An existing folder is
    /// replaced only when <paramref name="overwrite"/> is set.
    /// </summary>
    internal static ExtensionPackage.Result? Install(
        string source,
        string fallbackName,
        string destinationRoot,
        string? destinationFolder,
        bool overwrite,
        out string error)
    {
        error = string.Empty;
        var parsed = Parse(source, fallbackName);
        var manifest = BuildManifest(parsed);
        var folder = destinationFolder
            ?? Path.Combine(destinationRoot, ExtensionPolicy.IdForUserScript(parsed.Namespace, parsed.Name));
        if (!overwrite && Directory.Exists(folder))
        {
            error = "安装目录已存在";
            return null;
        }
        try
        {
            // Deleting an existing folder first makes a reinstall under the same namespace and
            // name replace every old file instead of leaving stale ones beside the new ones.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            // Both files are written as UTF-8 without a byte-order mark; the script file name must
            // stay equal to BuildManifest's default jsFileName, or the manifest's js entry points
            // at a file that does not exist.
            File.WriteAllText(Path.Combine(folder, "userscript.js"), parsed.SourceCode, new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "manifest.json"),
                BuildManifestJson(manifest), new UTF8Encoding(false));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = "写入用户脚本失败：" + exception.Message;
            return null;
        }
        // Reading the folder back checks that ExtensionManifest.Load accepts the generated JSON.
        var loaded = ExtensionManifest.Load(folder);
        if (loaded is null)
        {
            error = "生成的 manifest.json 无效";
            return null;
        }
        return new ExtensionPackage.Result { FolderPath = folder, Manifest = loaded, };
    }

    /// <summary>
    /// Writes keys in the snake_case form of the extension manifest format. Optional arrays are
    /// emitted only when non-empty, so an empty exclude list is absent rather than an empty array,
    /// and the output is indented.
    /// </summary>
    private static string BuildManifestJson(ExtensionManifest manifest)
    {
        var contentScripts = new JsonArray();
        foreach (var contentScript in manifest.ContentScripts)
        {
            var entry = new JsonObject
            {
                ["matches"] = new JsonArray(contentScript.Matches.Select(value => (JsonNode)value).ToArray()),
                ["js"] = new JsonArray(contentScript.Js.Select(value => (JsonNode)value).ToArray()),
                ["run_at"] = contentScript.RunAt,
                ["all_frames"] = contentScript.AllFrames
            };
            if (contentScript.ExcludeMatches.Count > 0)
                entry["exclude_matches"] = new JsonArray(contentScript.ExcludeMatches.Select(value => (JsonNode)value).ToArray());
            if (contentScript.IncludeGlobs.Count > 0)
                entry["include_globs"] = new JsonArray(contentScript.IncludeGlobs.Select(value => (JsonNode)value).ToArray());
            if (contentScript.ExcludeGlobs.Count > 0)
                entry["exclude_globs"] = new JsonArray(contentScript.ExcludeGlobs.Select(value => (JsonNode)value).ToArray());
            if (contentScript.Css.Count > 0)
                entry["css"] = new JsonArray(contentScript.Css.Select(value => (JsonNode)value).ToArray());
            contentScripts.Add(entry);
        }

        var root = new JsonObject
        {
            ["manifest_version"] = manifest.ManifestVersion,
            ["name"] = manifest.Name,
            ["version"] = manifest.Version,
            ["description"] = manifest.Description,
            ["permissions"] = new JsonArray(manifest.Permissions.Select(value => (JsonNode)value).ToArray()),
            ["host_permissions"] = new JsonArray(manifest.HostPermissions.Select(value => (JsonNode)value).ToArray()),
            ["action"] = new JsonObject { ["default_title"] = manifest.ActionTitle },
            ["content_scripts"] = contentScripts
        };
        // BuildManifest turns a missing author into an empty string, so a script without @author
        // gets no author key.
        if (!string.IsNullOrWhiteSpace(manifest.Author))
            root["author"] = manifest.Author;
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
