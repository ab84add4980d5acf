/* Manifest reading (comments, locale messages, MV2 action, host patterns, icons), ids, fingerprints and host rules. */
using System.Text;
using QualeVia.Core.Models;

namespace QualeVia.Tests;

/// <summary>
/// Checks `ExtensionManifest.Load` and the static helpers of `ExtensionPolicy` and
/// `ExtensionMatchPattern`. The manifest tests write `manifest.json`, and a locale messages file
/// where needed, into subfolders of a temporary root for each instance, then assert on the parsed
/// fields. The other tests call the helpers with literal inputs: id and fingerprint derivation,
/// host matching and normalization, userscript file checks, safe directory names and the
/// match-pattern grammar. Together they pin down tolerant parsing: comments and trailing commas are
/// accepted, input is trimmed and case-folded, and missing fields fall back to defaults.
/// </summary>
public sealed class ExtensionPolicyTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("qv-extpol-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The manifest text is written exactly as given, so broken JSON and non-object roots can be
    /// tested.
    /// </summary>
    private string Folder(string name, string manifest)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest);
        return folder;
    }

    [Fact]
    public void Manifest_load_accepts_comments_resolves_messages_and_reads_an_mv2_action()
    {
        // This manifest uses a line comment, a trailing comma, a bare number 7 inside
        // `content_scripts` and a padded version; `Load` is expected to accept all of them.
        var folder = Folder("mv2", """
            {
              // MV2 extension with localized name
              "manifest_version": 2, "name": "__MSG_AppName__", "version": " 1.4 ", "default_locale": "zh_CN",
              "description": "__MSG_missing__",
              "permissions": ["storage", "https://a.com/*", "<all_urls>"],
              "browser_action": { "default_title": "__MSG_title__", "default_popup": "popup.html",
                                  "default_icon": { "16": "s.png", "128": "l.png", "48": "m.png" } },
              "icons": { "16": "i/16.png", "128": "\\i\\128.png", "big": "x.png" },
              "content_scripts": [ { "matches": ["HTTPS://A.com/*", "*://b.com/*"], "js": ["c.js"] }, 7 ],
            }
            """);
        var locale = Directory.CreateDirectory(Path.Combine(folder, "_locales", "zh_CN")).FullName;
        // The key "appname" is lower case while the manifest asks for `__MSG_AppName__`, so
        // message lookup must ignore case; the block comment and trailing comma must also be
        // tolerated.
        File.WriteAllText(Path.Combine(locale, "messages.json"),
            """{ "appname": { "message": "整理器" }, "title": { "message": "打开" }, /* note */ }""", new UTF8Encoding(false));

        var manifest = ExtensionManifest.Load(folder)!;
        // The name resolves through messages, the version is trimmed to "1.4", and the unresolved
        // `__MSG_missing__` placeholder is kept verbatim.
        Assert.Equal((2, "整理器", "1.4", "__MSG_missing__"), (manifest.ManifestVersion, manifest.Name, manifest.Version, manifest.Description));
        // The MV2 `browser_action` supplies the action fields; the icon chosen is the largest
        // numeric size, "128" giving "l.png", even though it is not listed last.
        Assert.Equal(("打开", "popup.html", "l.png"), (manifest.ActionTitle, manifest.ActionPopup, manifest.ActionIcon));
        Assert.Equal(["https://a.com/*", "<all_urls>", "*://b.com/*"], manifest.AllHostPatterns);
        // "128" beats "16" and the non-numeric key "big"; its backslashes become forward slashes
        // and the leading separator is removed.
        Assert.Equal("i/128.png", manifest.PreferredIconPath);
        // `RunAt` defaults to "document_idle", and the single entry shows that the bare 7 was
        // skipped.
        Assert.Equal("document_idle", manifest.ContentScripts.Single().RunAt);
        manifest.Icons.Clear();
        // With no icons left, `PreferredIconPath` falls back to the action icon.
        Assert.Equal("l.png", manifest.PreferredIconPath);
    }

    [Fact]
    public void Manifest_without_name_or_version_or_valid_json_is_refused()
    {
        // A version that is blank after trimming counts as missing; broken JSON, a top-level array
        // and a folder that does not exist all give null rather than throwing.
        Assert.Null(ExtensionManifest.Load(Folder("noversion", """{"name":"A","version":"  "}""")));
        Assert.Null(ExtensionManifest.Load(Folder("broken", "{ \"name\": ")));
        Assert.Null(ExtensionManifest.Load(Folder("array", "[]")));
        Assert.Null(ExtensionManifest.Load(Path.Combine(_root, "missing")));
    }

    [Fact]
    public void Ids_are_stable_32_letters_a_to_p_and_fingerprints_trim_name_and_version()
    {
        var folder = Path.Combine(_root, "Ext");
        var unpacked = ExtensionPolicy.IdForUnpacked(folder);
        Assert.Matches("^[a-p]{32}$", unpacked);
        // Lower-casing the path and adding a trailing separator do not change the unpacked id.
        Assert.Equal(unpacked, ExtensionPolicy.IdForUnpacked(folder.ToLowerInvariant() + Path.DirectorySeparatorChar));
        // Package ids trim the name and ignore the case of the file name, but the next line shows
        // that the case of the name itself still matters.
        Assert.Equal(ExtensionPolicy.IdForPackage("Pack", "PACK.zip"), ExtensionPolicy.IdForPackage(" Pack ", "pack.zip"));
        Assert.NotEqual(ExtensionPolicy.IdForPackage("Pack", "a.zip"), ExtensionPolicy.IdForPackage("pack", "a.zip"));
        // A null namespace and an empty one give the same userscript id, and the name is trimmed.
        Assert.Equal(ExtensionPolicy.IdForUserScript(null, "n"), ExtensionPolicy.IdForUserScript("", " n "));
        // Identical inputs give different ids for a package and for a userscript, so the two kinds
        // cannot collide.
        Assert.NotEqual(ExtensionPolicy.IdForPackage("a", "b"), ExtensionPolicy.IdForUserScript("a", "b"));

        // Every device must compute the same value: the first 16 hex digits of SHA-256("Tidy\n1.0").
        Assert.Equal("9877cb64c2a3d89d", ExtensionPolicy.Fingerprint(" Tidy ", "1.0 "));
        Assert.NotEqual(ExtensionPolicy.Fingerprint("Tidy", "1.0"), ExtensionPolicy.Fingerprint("Tidy", "1.1"));
    }

    [Fact]
    public void Hosts_match_themselves_and_subdomains_and_normalize_to_bare_names()
    {
        // A trailing dot and letter case in the host are ignored, and a subdomain matches its
        // parent rule.
        Assert.True(ExtensionPolicy.HostMatches("a.Example.com.", "example.com"));
        // A rule may carry a "*." prefix, leading spaces and capitals.
        Assert.True(ExtensionPolicy.HostMatches("example.com", " *.EXAMPLE.com"));
        // A suffix match counts only at a label boundary, so "badexample.com" does not match
        // "example.com".
        Assert.False(ExtensionPolicy.HostMatches("badexample.com", "example.com"));
        // A parent host does not match a rule for one of its subdomains; a bare "*." rule and an
        // empty host match nothing.
        Assert.False(ExtensionPolicy.HostMatches("example.com", "a.example.com"));
        Assert.False(ExtensionPolicy.HostMatches("example.com", "*."));
        Assert.False(ExtensionPolicy.HostMatches("", "example.com"));

        // Scheme, port, path, query, fragment and trailing dot are stripped and the host
        // lower-cased; blanks and nulls are dropped, and duplicates keep their first position, so
        // "a.com" appears once.
        Assert.Equal(["example.com", "a.com", "b.com"], ExtensionPolicy.NormalizeHosts(
            ["HTTPS://Example.com:8080/path", "example.com", " ", null!, "a.com.", "b.com?x=1", "https://a.com#top"]));
    }

    [Theory]
    [InlineData("missing.user.js", null, "找不到脚本文件")]
    [InlineData("notes.txt", "// ==UserScript==", "只能安装")]
    [InlineData("empty.user.js", "", "脚本大小无效")]
    [InlineData("plain.js", "alert(1);", "缺少 // ==UserScript== 头")]
    [InlineData("ok.user.js", "// ==UserScript==\n// ==/UserScript==", "")]
    public void User_script_files_are_checked_with_a_reason(string name, string? text, string reason)
    {
        // For the missing-file case the text is null and no file is written.
        var path = Path.Combine(_root, name);
        if (text is not null)
        {
            File.WriteAllText(path, text);
        }
        // `Contains` with an empty expected reason always passes, so the third assertion is what
        // proves a valid file gets an empty reason.
        Assert.Equal(reason.Length == 0, ExtensionPolicy.IsValidUserScript(path, out var actual));
        Assert.Contains(reason, actual);
        Assert.Equal(reason.Length == 0, actual.Length == 0);
    }

    [Fact]
    public void Directory_names_are_made_safe_and_capped()
    {
        // Path separators and colons become hyphens.
        Assert.Equal("a-b-c", ExtensionPolicy.SafeDirectoryName("a/b:c"));
        // Leading and trailing dots and spaces are trimmed.
        Assert.Equal("x", ExtensionPolicy.SafeDirectoryName("  ..x.. "));
        // When nothing is left, or the input is null, the name falls back to "extension".
        Assert.Equal("extension", ExtensionPolicy.SafeDirectoryName(" ... "));
        Assert.Equal("extension", ExtensionPolicy.SafeDirectoryName(null!));
        // A 75-character input (63 "y", ".z", 10 "z") is cut to 63 characters, leaving only the
        // y's.
        Assert.Equal(new string('y', 63), ExtensionPolicy.SafeDirectoryName(new string('y', 63) + ".z" + new string('z', 10)));
    }

    /// <summary>
    /// Accepted: a trimmed `&lt;all_urls&gt;`, a wildcard scheme and host, a subdomain wildcard, an
    /// explicit port, and `file` with an empty host. Rejected: `file` with a host, a missing path,
    /// the `chrome` scheme, a wildcard inside a label, "*." with no domain, and an empty scheme.
    /// </summary>
    [Theory]
    [InlineData(" <all_urls> ", true)]
    [InlineData("*://*/*", true)]
    [InlineData("https://*.example.com/path*", true)]
    [InlineData("http://example.com:8080/", true)]
    [InlineData("file:///*", true)]
    [InlineData("file://host/*", false)]
    [InlineData("https://example.com", false)]
    [InlineData("chrome://extensions/*", false)]
    [InlineData("https://a*b.com/*", false)]
    [InlineData("https://*./*", false)]
    [InlineData("://a.com/", false)]
    public void Match_patterns_follow_the_grammar(string pattern, bool expected)
    {
        Assert.Equal(expected, ExtensionMatchPattern.IsValid(pattern));
    }
}
