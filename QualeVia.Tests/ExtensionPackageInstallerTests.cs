/* Package and userscript installs into an exact folder, with their error paths. */
using System.IO.Compression;
using System.Text;
using QualeVia.Core.Models;

namespace QualeVia.Tests;

/// <summary>
/// Checks that `ExtensionPackageInstaller.Install` unpacks a zip or CRX package into exactly the
/// folder it is given, and that `InstallUserScript` turns a userscript into a folder that carries a
/// manifest. Each test instance gets its own temporary root, which is created with the instance and
/// deleted recursively in `Dispose`, so tests never see each other's files. The `Zip` helper writes
/// text entries into an archive inside that root. Rejected inputs are expected to throw
/// `InvalidDataException` and to leave no target folder and no file outside it.
/// </summary>
public sealed class ExtensionPackageInstallerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder with the
    /// "qv-pkg-" prefix.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("qv-pkg-").FullName;

    /// <summary>
    /// The recursive delete also removes everything the installers wrote, including the "out",
    /// "ids" and "crx" folders.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Entry paths are used exactly as given, which is how the rejection test can place an entry
    /// named "../../evil.js" in an archive.
    /// </summary>
    private string Zip(string name, params (string Path, string Text)[] entries)
    {
        var path = Path.Combine(_root, name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entryPath, text) in entries)
        {
            // The writer is disposed before the next `CreateEntry`, because a `ZipArchive` in
            // `Create` mode allows only one open entry stream at a time.
            using var writer = new StreamWriter(archive.CreateEntry(entryPath).Open());
            writer.Write(text);
        }
        return path;
    }

    /// <summary>
    /// Minimal MV3 manifest; its name "Pack" is later combined with the package file name to form
    /// the id-based folder.
    /// </summary>
    private const string Manifest = """{"manifest_version":3,"name":"Pack","version":"2.0.0"}""";

    [Fact]
    public void Install_unpacks_into_the_exact_folder_and_honours_overwrite()
    {
        // The manifest sits under "inner/", yet `a.js` is later expected directly under the
        // target, so the installer must lift the folder that holds the manifest up to the target
        // root.
        var zip = Zip("pack.zip", ("inner/manifest.json", Manifest), ("inner/a.js", "1"));
        var target = Path.Combine(_root, "out", "pack");

        // `Install` returns the target path itself, not a generated subfolder.
        Assert.Equal(target, ExtensionPackageInstaller.Install(zip, target, overwrite: true));
        Assert.Equal("Pack", ExtensionManifest.Load(target)?.Name);
        // The planted file shows that `overwrite: true` replaces the folder instead of merging
        // into it.
        File.WriteAllText(Path.Combine(target, "stale.txt"), "");
        ExtensionPackageInstaller.Install(zip, target, overwrite: true);
        Assert.False(File.Exists(Path.Combine(target, "stale.txt")));
        // With `overwrite: false` and an existing target, `Install` throws, and the next assertion
        // shows the existing install is left intact.
        Assert.Throws<InvalidDataException>(() => ExtensionPackageInstaller.Install(zip, target, overwrite: false));
        Assert.True(File.Exists(Path.Combine(target, "a.js")));
        // The staging folders beside the target are gone, and the id-named install still works.
        Assert.Equal(["pack"], Directory.GetDirectories(Path.Combine(_root, "out")).Select(Path.GetFileName));
        // `ExtensionPackage.Install` takes a parent folder and names the subfolder with
        // `IdForPackage`, built from the manifest name and the file name, here ("Pack",
        // "pack.zip").
        var byId = ExtensionPackage.Install(zip, Path.Combine(_root, "ids"), out _);
        Assert.Equal(Path.Combine(_root, "ids", ExtensionPolicy.IdForPackage("Pack", "pack.zip")), byId?.FolderPath);
    }

    [Fact]
    public void Install_reads_crx_and_rejects_bad_packages()
    {
        var zip = Zip("plain.zip", ("manifest.json", Manifest));
        var crx = Path.Combine(_root, "pack.crx");
        // The CRX bytes are the "Cr24" magic, a version of 3 as four bytes, two further bytes,
        // then the whole zip; `Install` is expected to locate the zip after this prefix.
        File.WriteAllBytes(crx, [.. "Cr24"u8.ToArray(), 3, 0, 0, 0, 9, 9, .. File.ReadAllBytes(zip)]);
        Assert.NotNull(ExtensionManifest.Load(ExtensionPackageInstaller.Install(crx, Path.Combine(_root, "crx"), true)));

        // This entry path resolves above the target folder, so the whole install must be refused.
        var escape = Zip("escape.zip", ("manifest.json", Manifest), ("../../evil.js", "x"));
        Assert.Throws<InvalidDataException>(() => ExtensionPackageInstaller.Install(escape, Path.Combine(_root, "e"), true));
        Assert.False(File.Exists(Path.Combine(_root, "evil.js")));
        // An archive with no `manifest.json` anywhere is refused.
        var noManifest = Zip("empty.zip", ("a.js", "x"));
        Assert.Throws<InvalidDataException>(() => ExtensionPackageInstaller.Install(noManifest, Path.Combine(_root, "n"), true));
        // A package path that does not exist is reported as `InvalidDataException`, not as a
        // file-not-found exception, because `Assert.Throws` requires that exact type.
        Assert.Throws<InvalidDataException>(() => ExtensionPackageInstaller.Install(Path.Combine(_root, "missing.zip"), Path.Combine(_root, "m"), true));
        // Failed installs leave no target folder behind, so a rejected package can never look
        // installed.
        Assert.False(Directory.Exists(Path.Combine(_root, "e")) || Directory.Exists(Path.Combine(_root, "n")));
    }

    [Fact]
    public void InstallUserScript_wraps_the_script_and_rejects_files_without_a_header()
    {
        var script = Path.Combine(_root, "demo.user.js");
        // A header block with `@name` and `@match`, followed by a script body, written without a
        // BOM.
        File.WriteAllText(script, "// ==UserScript==\n// @name Demo\n// @match https://example.com/*\n// ==/UserScript==\nvoid 0;\n",
            new UTF8Encoding(false));
        var target = Path.Combine(_root, "scripts", "demo");

        Assert.Equal(target, ExtensionPackageInstaller.InstallUserScript(script, target, overwrite: true));
        var manifest = ExtensionManifest.Load(target)!;
        Assert.Equal("Demo", manifest.Name);
        // The generated manifest has a single content script whose `Js` list names only
        // "userscript.js", and that file keeps the original body.
        Assert.Equal(["userscript.js"], manifest.ContentScripts.Single().Js);
        Assert.Contains("void 0;", File.ReadAllText(Path.Combine(target, "userscript.js")));
        Assert.Throws<InvalidDataException>(() => ExtensionPackageInstaller.InstallUserScript(script, target, overwrite: false));

        var plain = Path.Combine(_root, "plain.js");
        File.WriteAllText(plain, "void 0;");
        // A `.js` file with no `==UserScript==` header is refused.
        Assert.Throws<InvalidDataException>(() => ExtensionPackageInstaller.InstallUserScript(plain, Path.Combine(_root, "p"), true));
    }
}
