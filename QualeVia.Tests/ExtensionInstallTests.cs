/* Id-named installs of CRX/ZIP packages and userscripts, with the package checks they rest on. */
using System.IO.Compression;
using QualeVia.Core.Models;

namespace QualeVia.Tests;

/// <summary>
/// Checks installing extensions from CRX or ZIP packages and from userscripts into a target folder,
/// each under a folder named by its id. Zip builds archives in memory and Package writes them to
/// disk. Install returns the folder and manifest, or null with an error message, and a refused
/// package must leave the target empty.
/// </summary>
public sealed class ExtensionInstallTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "qv-inst-" + Guid.NewGuid().ToString("N"));
    private readonly string _target;

    public ExtensionInstallTests() => _target = Directory.CreateDirectory(Path.Combine(_root, "extensions")).FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private const string Manifest = """{"manifest_version":3,"name":"Pack","version":"1.0"}""";

    private byte[] Zip(params (string Path, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // The archive must be disposed before ToArray so its central directory is written into the
        // buffer.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (entryPath, text) in entries)
            {
                // Each entry stream is closed before the next entry is created, since Create mode
                // allows one open entry at a time.
                using var writer = new StreamWriter(archive.CreateEntry(entryPath).Open());
                writer.Write(text);
            }
        }
        return buffer.ToArray();
    }

    private string Package(string name, byte[] bytes)
    {
        var path = Path.Combine(_root, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Crx_package_installs_its_nested_root_into_an_id_named_folder()
    {
        // A CRX header followed by the ZIP bytes; Install has to find the archive after the
        // header.
        byte[] header = [.. "Cr24"u8.ToArray(), 3, 0, 0, 0, 4, 0, 0, 0, 1, 2, 3, 4];
        var crx = Package("Pack.CRX", [.. header, .. Zip(("dist/build/manifest.json", Manifest), ("dist/build/js/a.js", "1"))]);

        // The package check ignores the case of the ".CRX" extension.
        Assert.True(ExtensionPackage.IsPackageFile(crx));
        var result = ExtensionPackage.Install(crx, _target, out var error);

        Assert.Equal("", error);
        // The folder name comes from IdForPackage over the manifest name and the package file
        // name.
        Assert.Equal(Path.Combine(_target, ExtensionPolicy.IdForPackage("Pack", "Pack.CRX")), result!.FolderPath);
        Assert.Equal("Pack", result.Manifest.Name);
        // The manifest sits under dist/build, so that folder becomes the root and js/a.js lands
        // directly inside the install folder.
        Assert.True(File.Exists(Path.Combine(result.FolderPath, "js", "a.js")));
        Assert.Equal([result.FolderPath], Directory.GetDirectories(_target));
    }

    /// <summary>
    /// Each kind is paired with a fragment of the error text Install reports. The kinds are an
    /// empty file, a CRX with no archive, an entry climbing out with "..", manifests in two roots,
    /// and a manifest without a name.
    /// </summary>
    [Theory]
    [InlineData("empty", "大小无效")]
    [InlineData("crx-without-zip", "没有找到压缩数据")]
    [InlineData("escape", "越界路径")]
    [InlineData("two-roots", "没有 manifest.json")]
    [InlineData("nameless", "manifest.json 无效")]
    public void Bad_packages_are_refused_and_leave_nothing_behind(string kind, string reason)
    {
        byte[] bytes = kind switch
        {
            "empty" => [],
            "crx-without-zip" => [.. "Cr24"u8.ToArray(), 3, 0, 0, 0],
            "escape" => Zip(("manifest.json", Manifest), ("../../../evil.js", "x")),
            "two-roots" => Zip(("a/manifest.json", Manifest), ("b/manifest.json", Manifest)),
            _ => Zip(("manifest.json", """{"version":"1.0"}""")),
        };
        var path = Package(kind == "crx-without-zip" ? "p.crx" : "p.zip", bytes);

        Assert.Null(ExtensionPackage.Install(path, _target, out var error));
        Assert.Contains(reason, error);
        // Nothing is left in the target, and the climbing entry was not written outside it.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_target));
        Assert.False(File.Exists(Path.Combine(_root, "evil.js")));
    }

    [Fact]
    public void Userscript_header_becomes_a_manifest_folder()
    {
        // Only lines between the markers count, so "@name Ignored" after the end marker has no
        // effect. The localized @name overrides the plain one.
        const string script = """
            // ==UserScript==
            // @name        Cleaner
            // @name:zh-CN  清理器
            // @namespace   https://ns.example
            // @version     2.1
            // @match       https://*.example.com/*
            // @include     *example.org*
            // @exclude     https://example.com/private/*
            // @run-at      document-start
            // @noframes
            // @grant       none
            // ==/UserScript==
            // @name Ignored
            document.title = "x";
            """;
        var result = UserScriptParser.Install(script, UserScriptParser.DefaultName, _target, out var error)!;

        Assert.Equal(Path.Combine(_target, ExtensionPolicy.IdForUserScript("https://ns.example", "清理器")), result.FolderPath);
        Assert.Equal(("清理器", "2.1", ""), (result.Manifest.Name, result.Manifest.Version, error));
        var content = result.Manifest.ContentScripts.Single();
        Assert.Equal(["https://*.example.com/*"], content.Matches);
        // @match feeds both matches and host permissions, and @include becomes include globs.
        // @exclude becomes exclude matches, run-at trades "-" for "_", and @noframes sets
        // AllFrames to false.
        Assert.Equal(["https://*.example.com/*"], result.Manifest.HostPermissions);
        Assert.Equal(["*example.org*"], content.IncludeGlobs);
        Assert.Equal(["https://example.com/private/*"], content.ExcludeMatches);
        Assert.Equal(("document_start", false), (content.RunAt, content.AllFrames));
        // The script file keeps the whole source unchanged, header included.
        Assert.Equal(script, File.ReadAllText(Path.Combine(result.FolderPath, content.Js.Single())));

        File.WriteAllText(Path.Combine(result.FolderPath, "stale.js"), "");
        // Reinstalling the same script with another fallback name reuses the folder, and files
        // from the previous install are removed.
        Assert.Equal(result.FolderPath, UserScriptParser.Install(script, "x", _target, out _)!.FolderPath);
        Assert.False(File.Exists(Path.Combine(result.FolderPath, "stale.js")));

        // Without a header, the given name, version 1.0.0 and a match on all URLs are used.
        var bare = UserScriptParser.Install("alert(1);", "备用脚本", _target, out _)!.Manifest;
        Assert.Equal(("备用脚本", "1.0.0", "<all_urls>"), (bare.Name, bare.Version, bare.ContentScripts.Single().Matches.Single()));

        // Tabs work as separators between a key and its value.
        var tabbed = UserScriptParser.Parse("// ==UserScript==\n// @name\tTabbed\n// @version\t3.0\n// ==/UserScript==");
        Assert.Equal(("Tabbed", "3.0"), (tabbed.Name, tabbed.Version));
    }
}
