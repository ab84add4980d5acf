/*
 * Update manifests: accepted only when well-formed, newer and backed by a matching SHA-256.
 */
using QualeVia.Core.Models;

namespace QualeVia.Tests;

/// <summary>
/// Checks manifest parsing, version comparison, download naming and the SHA-256 check against a
/// real file.
/// </summary>
public sealed class UpdatePolicyTests
{
    [Fact]
    public void NewerHashedManifestIsAcceptedAndVerified()
    {
        var folder = Directory.CreateTempSubdirectory("qv-update-").FullName;
        try
        {
            // The space in the file name tests that FileName undoes the escaping in the file URI.
            var payload = Path.Combine(folder, "setup 2.msi");
            File.WriteAllText(payload, "qualevia-update-fixture");
            // The hash is upper-cased and the version has a leading v, so both must be accepted as
            // written.
            var json = $$"""{"version":"v2.10.0","url":"{{new Uri(payload).AbsoluteUri}}","sha256":"{{UpdatePolicy.ComputeSha256(payload).ToUpperInvariant()}}","notes":"n"}""";

            var manifest = UpdatePolicy.Parse(json)!;
            // 2.10.0 beats 2.9.3 because the parts compare as numbers.
            Assert.True(UpdatePolicy.IsNewer("2.9.3", manifest.Version));
            Assert.Equal("setup 2.msi", UpdatePolicy.FileName(manifest.Url, manifest.Version));
            Assert.True(UpdatePolicy.MatchesHash(payload, manifest.Sha256));

            File.AppendAllText(payload, "tampered");
            Assert.False(UpdatePolicy.MatchesHash(payload, manifest.Sha256));
            Assert.False(UpdatePolicy.MatchesHash(payload, " "));
            // A blank hash and a missing file both give false rather than an exception.
            Assert.False(UpdatePolicy.MatchesHash(Path.Combine(folder, "missing.msi"), manifest.Sha256));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Theory]
    [InlineData("1.0.0", "1.0", false)]
    [InlineData("1.2.0", "1.1.9", false)]
    [InlineData("1.9", "1.10", true)]
    [InlineData("1.0.0", "1.0.1-beta", true)]
    [InlineData("1.0.0", "latest", false)]
    public void OnlyNewerVersionsCount(string current, string candidate, bool newer)
        => Assert.Equal(newer, UpdatePolicy.IsNewer(current, candidate));

    [Fact]
    public void MalformedManifestsAndNamelessUrlsAreHandled()
    {
        Assert.Null(UpdatePolicy.Parse("{oops"));
        Assert.Null(UpdatePolicy.Parse("""{"version":"2.0.0","url":" "}"""));
        Assert.Null(UpdatePolicy.Parse("null"));
        // A URL with no file name falls back to a name built from the version.
        Assert.Equal("QualeVia-2.0.0-setup.exe", UpdatePolicy.FileName("https://x.org/", "2.0.0"));
    }
}
