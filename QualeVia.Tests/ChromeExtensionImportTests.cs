/* Chrome/Edge extension discovery over a user-data folder made in a temp directory. */
using QualeVia.Core.Models;
using QualeVia.Core.Policy;

namespace QualeVia.Tests;

/// <summary>
/// Checks discovery of unpacked Chrome and Edge extensions under user-data folders built in a temp
/// directory. Seed writes the layout profile/Extensions/id/version/manifest.json. Discover scans
/// each root, reads profile display names from "Local State", keeps the newest version per id,
/// skips fingerprints already installed and caps the result count.
/// </summary>
public sealed class ChromeExtensionImportTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("qv-chrome-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private void Seed(string profile, string id, string version, string name)
    {
        var folder = Path.Combine(_root, profile, "Extensions", id, version);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "manifest.json"),
            $$"""{"manifest_version":3,"name":"{{name}}","version":"{{version}}"}""");
    }

    [Fact]
    public void Discover_keeps_the_newest_version_and_skips_installed_ones()
    {
        // "Local State" maps profile folder names to the display names used in Detail.
        File.WriteAllText(Path.Combine(_root, "Local State"),
            """{"profile":{"info_cache":{"Default":{"name":"Work"},"Profile 1":{"name":"Research"}}}}""");
        Seed("Default", new string('a', 32), "9.0.0", "Fixture");
        Seed("Default", new string('a', 32), "10.0.0", "Fixture");
        Seed("Profile 1", new string('b', 32), "1.2.0", "Other");
        // This version folder has no manifest and must be skipped without breaking discovery.
        Directory.CreateDirectory(Path.Combine(_root, "Default", "Extensions", "Temp", "broken"));

        var found = ChromeExtensionImportPolicy.Discover([_root], [], 32);
        Assert.Equal(2, found.Count);
        var fixture = found.Single(candidate => candidate.Name == "Fixture");
        // Versions compare numerically: as text "9.0.0" would sort above "10.0.0", yet 10.0.0
        // wins.
        Assert.Equal("10.0.0", fixture.Version);
        Assert.Equal("Chrome · Work · v10.0.0", fixture.Detail);
        Assert.True(ExtensionPolicy.IsValidFolder(fixture.FolderPath));

        // A missing root is ignored, and an installed name-and-version fingerprint removes its
        // match.
        var rest = ChromeExtensionImportPolicy.Discover([_root, Path.Combine(_root, "missing")],
            [ExtensionPolicy.Fingerprint("Fixture", "10.0.0")], 32);
        Assert.Equal(["Other"], rest.Select(candidate => candidate.Name));
        // The third argument caps the number of results.
        Assert.Single(ChromeExtensionImportPolicy.Discover([_root], [], 1));
    }

    [Fact]
    public void Discover_falls_back_to_folder_names_when_Local_State_is_unreadable()
    {
        File.WriteAllText(Path.Combine(_root, "Local State"), "{not json");
        Seed("Default", new string('c', 32), "1.0.0", "Plain");
        // When "Local State" cannot be parsed, the profile folder name stands in for the display
        // name.
        Assert.Equal("Chrome · Default · v1.0.0", ChromeExtensionImportPolicy.Discover([_root], [], 32).Single().Detail);
    }

    [Fact]
    public void DefaultUserDataRoots_uses_only_the_override_variable_when_set()
    {
        // Environment variables are shared by the whole process, so the previous value is restored
        // in finally for other tests.
        var previous = Environment.GetEnvironmentVariable(ChromeExtensionImportPolicy.UserDataVariable);
        try
        {
            Environment.SetEnvironmentVariable(ChromeExtensionImportPolicy.UserDataVariable, _root);
            Assert.Equal([_root], ChromeExtensionImportPolicy.DefaultUserDataRoots());
            Environment.SetEnvironmentVariable(ChromeExtensionImportPolicy.UserDataVariable, null);
            // With no override set, two default roots are returned.
            Assert.Equal(2, ChromeExtensionImportPolicy.DefaultUserDataRoots().Count);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ChromeExtensionImportPolicy.UserDataVariable, previous);
        }
    }
}
