/*
 * Finds, downloads and starts newer app packages. CheckAsync reads a manifest from disk or HTTP
 * and returns it only when it has a SHA-256 and a newer version. DownloadAsync writes the package
 * to a .part file, verifies the hash and only then moves the file into place for LaunchInstaller.
 * Failures come back as a message in the tuple instead of as exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using QualeVia.Core.Models;

namespace QualeVia.App;

/// <summary>Downloads and launches app updates from the configured manifest URL.</summary>
public sealed class UpdateService
{
    /// <summary>Environment variable holding update.json URL (file:// or https://).</summary>
    public const string ManifestVariable = "QUALEVIA_UPDATE_URL";

    private static readonly HttpClient Client = CreateClient();
    private readonly string? _manifestUrl;

    public UpdateService(string? manifestUrl = null) => _manifestUrl = manifestUrl;

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) QualeVia/1.0");
        return client;
    }

    /// <summary>Version of this build (e.g. 1.0.0 from assembly).</summary>
    public static string CurrentVersion
    {
        get
        {
            var version = typeof(UpdateService).Assembly.GetName().Version;
            return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    public static string? ResolveManifestUrl()
    {
        var env = Environment.GetEnvironmentVariable(ManifestVariable);
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
        var besideProgram = Path.Combine(AppContext.BaseDirectory, "update.json");
        if (File.Exists(besideProgram)) return new Uri(besideProgram).AbsoluteUri;
        var local = Path.Combine(AppPaths.StateFolder, "update.json");
        return File.Exists(local) ? new Uri(local).AbsoluteUri : null;
    }

    /// <summary>Fetches manifest and returns it only when remote version is newer.</summary>
    public async Task<(UpdateManifest? Manifest, string? Error)> CheckAsync(CancellationToken cancellationToken = default)
    {
        // A non-blank URL given to the constructor overrides the resolved one.
        var url = string.IsNullOrWhiteSpace(_manifestUrl) ? ResolveManifestUrl() : _manifestUrl;
        if (url is null) return (null, "未配置更新源");
        try
        {
            string json;
            // Only absolute file URIs are read from disk. Any other string goes to HttpClient.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
                json = await File.ReadAllTextAsync(uri.LocalPath, cancellationToken).ConfigureAwait(false);
            else
                json = await Client.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            var manifest = UpdatePolicy.Parse(json);
            if (manifest is null) return (null, "更新清单格式无效");
            if (string.IsNullOrWhiteSpace(manifest.Sha256))
                return (null, "更新清单缺少 SHA-256，已拒绝安装");
            return UpdatePolicy.IsNewer(CurrentVersion, manifest.Version)
                ? (manifest, null)
                : (null, "已是最新版本 " + CurrentVersion);
        }
        catch (Exception ex)
        {
            // Network, IO and parse errors, and cancellation, all end here as an error message.
            return (null, "检查更新失败：" + ex.Message);
        }
    }

    /// <summary>Downloads package, verifies SHA-256, returns local file path.</summary>
    public async Task<(string? Path, string? Error)> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "QualeVia-update");
            Directory.CreateDirectory(dir);
            // The package is written under a .part name so that a partial download never sits at
            // the final name.
            var target = Path.Combine(dir, UpdatePolicy.FileName(manifest.Url, manifest.Version));
            var temp = target + ".part";
            if (Uri.TryCreate(manifest.Url, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                File.Copy(uri.LocalPath, temp, overwrite: true);
            }
            else
            {
                using var response = await Client.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return (null, "下载失败：HTTP " + (int)response.StatusCode);
                // Without a Content-Length header the total stays 0 and no progress is reported.
                // For example, 40,960 of 163,840 bytes reports 0.25.
                var total = response.Content.Headers.ContentLength ?? 0L;
                long got = 0;
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var output = File.Create(temp);
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    got += read;
                    if (total > 0) progress?.Report(Math.Clamp((double)got / total, 0, 1));
                }
            }

            // The using declarations end with the else block, so the part file is closed before it
            // is hashed. A mismatch deletes the part file.
            if (!UpdatePolicy.MatchesHash(temp, manifest.Sha256))
            {
                File.Delete(temp);
                return (null, "下载文件校验失败");
            }
            // Any earlier file with the same name is replaced.
            File.Move(temp, target, overwrite: true);
            return (target, null);
        }
        catch (Exception ex)
        {
            return (null, "下载失败：" + ex.Message);
        }
    }

    /// <summary>Starts the downloaded installer/exe and returns true on success.</summary>
    public static bool LaunchInstaller(string path)
    {
        try
        {
            if (path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                Process.Start(new ProcessStartInfo { FileName = "msiexec.exe", Arguments = "/i \"" + path + "\"", UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            // True means only that the process started, not that the installation succeeded.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
