/*
 * Finds extensions already installed in Chrome or Edge on this machine so they can be imported as
 * unpacked folders. Each user-data root holds profile folders with Extensions/<id>/<version>
 * subfolders; the newest version of every id is offered once, and extensions whose name+version
 * fingerprint is already installed here are left out. Profile display names come from the root's
 * "Local State" file. The QUALEVIA_CHROME_USER_DATA variable points discovery at one root instead.
 */
using System.Text.Json;
using QualeVia.Core.Models;

namespace QualeVia.Core.Policy;

/// <summary>One extension folder that can be imported from Chrome or Edge.</summary>
public sealed class ChromeExtensionCandidate
{
    /// <summary>The versioned folder holding manifest.json.</summary>
    public string FolderPath { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;

    /// <summary>Source line such as "Chrome · Work · v2.0.0".</summary>
    public string Detail { get; init; } = string.Empty;
}

/// <summary>从 Chrome/Edge 用户数据目录发现可导入的扩展。</summary>
public static class ChromeExtensionImportPolicy
{
    public const string UserDataVariable = "QUALEVIA_CHROME_USER_DATA";

    /// <summary>
    /// The folder named by QUALEVIA_CHROME_USER_DATA when set; otherwise the Chrome and Edge
    /// user-data folders under the local application data folder.
    /// </summary>
    public static IReadOnlyList<string> DefaultUserDataRoots()
    {
        var overrideRoot = Environment.GetEnvironmentVariable(UserDataVariable);
        if (!string.IsNullOrWhiteSpace(overrideRoot))
        {
            return [overrideRoot.Trim()];
        }
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return
        [
            Path.Combine(local, "Google", "Chrome", "User Data"),
            Path.Combine(local, "Microsoft", "Edge", "User Data"),
        ];
    }

    /// <summary>
    /// Newest version of each extension id across all roots and profiles, without those whose
    /// fingerprint is installed, at most <paramref name="limit"/> of them. Unreadable folders are
    /// skipped.
    /// </summary>
    public static IReadOnlyList<ChromeExtensionCandidate> Discover(
        IEnumerable<string> userDataRoots, IEnumerable<string> installedFingerprints, int limit)
    {
        var installed = new HashSet<string>(installedFingerprints ?? [], StringComparer.Ordinal);
        // Chrome extension id → newest manifest seen, in discovery order.
        var newest = new Dictionary<string, (ChromeExtensionCandidate Candidate, ExtensionManifest Manifest)>(StringComparer.Ordinal);
        foreach (var rawRoot in (userDataRoots ?? []).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var root = ExtensionPolicy.SafeFullPath(rawRoot);
            if (root.Length == 0 || !Directory.Exists(root))
            {
                continue;
            }
            var browser = root.Contains("Edge", StringComparison.OrdinalIgnoreCase) ? "Edge" : "Chrome";
            var profileNames = ReadProfileNames(root);
            foreach (var profile in SubFolders(root).Order(StringComparer.Ordinal))
            {
                var extensions = Path.Combine(profile, "Extensions");
                if (!Directory.Exists(extensions))
                {
                    continue;
                }
                var profileName = profileNames.TryGetValue(Path.GetFileName(profile), out var shown)
                    ? shown
                    : Path.GetFileName(profile);
                foreach (var idFolder in SubFolders(extensions))
                {
                    var id = Path.GetFileName(idFolder);
                    foreach (var versionFolder in SubFolders(idFolder))
                    {
                        var manifest = ExtensionManifest.Load(versionFolder);
                        if (manifest is null)
                        {
                            continue;
                        }
                        if (newest.TryGetValue(id, out var seen) && CompareVersions(manifest.Version, seen.Manifest.Version) <= 0)
                        {
                            continue;
                        }
                        newest[id] = (new ChromeExtensionCandidate
                        {
                            FolderPath = versionFolder,
                            Name = manifest.Name,
                            Version = manifest.Version,
                            Detail = $"{browser} · {profileName} · v{manifest.Version}",
                        }, manifest);
                    }
                }
            }
        }
        // The installed check runs on the newest version only, so an older copy is never offered
        // in place of an installed newer one. The same release found in two browsers is offered
        // once.
        var offered = new HashSet<string>(StringComparer.Ordinal);
        return newest.Values
            .Where(item => !installed.Contains(ExtensionPolicy.Fingerprint(item.Manifest.Name, item.Manifest.Version)))
            .Where(item => offered.Add(ExtensionPolicy.Fingerprint(item.Manifest.Name, item.Manifest.Version)))
            .Select(item => item.Candidate)
            .Take(Math.Max(0, limit))
            .ToList();
    }

    /// <summary>profile.info_cache.&lt;folder&gt;.name from "Local State"; empty when unreadable.</summary>
    private static Dictionary<string, string> ReadProfileNames(string root)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "Local State")));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("profile", out var profile) && profile.ValueKind == JsonValueKind.Object
                && profile.TryGetProperty("info_cache", out var cache) && cache.ValueKind == JsonValueKind.Object)
            {
                foreach (var item in cache.EnumerateObject())
                {
                    if (item.Value.ValueKind == JsonValueKind.Object && item.Value.TryGetProperty("name", out var name)
                        && name.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(name.GetString()))
                    {
                        names[item.Name] = name.GetString()!.Trim();
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return names;
    }

    private static IEnumerable<string> SubFolders(string folder)
    {
        try { return Directory.GetDirectories(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Dotted versions compared part by part as numbers; a missing or non-numeric part counts as 0.</summary>
    private static int CompareVersions(string left, string right)
    {
        var a = left.Split('.');
        var b = right.Split('.');
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length && long.TryParse(a[i], out var pa) ? pa : 0;
            var y = i < b.Length && long.TryParse(b[i], out var pb) ? pb : 0;
            if (x != y)
            {
                return x.CompareTo(y);
            }
        }
        return 0;
    }
}
