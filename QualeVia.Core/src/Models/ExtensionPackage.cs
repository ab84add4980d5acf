/*
 * Installs a CRX or ZIP extension package. It checks the file, unpacks it into a temporary staging
 * folder under the destination root, finds the folder holding manifest.json, and moves that folder
 * to a directory named by the derived id. A CRX is first cut down to its embedded ZIP data, and
 * each archive entry's target path must stay inside the unpack folder. The staging folder is
 * deleted whether the install succeeds or fails. IO, access and bad-archive failures come back as
 * error text instead of exceptions.
 */
using System.IO.Compression;

namespace QualeVia.Core.Models;

/// <summary>
/// CRX/ZIP 扩展程序包的解压、校验和落盘。
/// </summary>
public static class ExtensionPackage
{
    /// <summary>程序包大小上限（64 MB）。</summary>
    public const long MaxPackageBytes = 64L * 1024 * 1024;

    public static bool IsPackageFile(string? path)
    {
        // Decides by file extension only, ignoring case. A null path gives an empty extension and
        // returns false.
        var extension = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
        return extension is ".zip" or ".crx";
    }

    /// <summary>
    /// 把 .crx 或 .zip 扩展程序包解压安装到 <paramref name="destinationRoot"/> 下面的目录，
    /// 失败返回 null 并把原因写进 error。
    /// </summary>
    public static Result? Install(string packagePath, string destinationRoot, out string error) =>
        Install(packagePath, destinationRoot, destinationFolder: null, overwrite: true, out error);

    /// <summary>
    /// With <paramref name="destinationFolder"/> null the install goes to an id-named folder under
    /// <paramref name="destinationRoot"/>; otherwise to exactly that folder. An existing target is
    /// replaced only when <paramref name="overwrite"/> is set.
    /// </summary>
    internal static Result? Install(string packagePath, string destinationRoot, string? destinationFolder,
        bool overwrite, out string error)
    {
        error = string.Empty;
        var source = ExtensionPolicy.SafeFullPath(packagePath);
        if (!File.Exists(source))
        {
            error = "找不到扩展程序包";
            return null;
        }
        var fileInfo = new FileInfo(source);
        // Empty files are rejected here. The size check also runs before PrepareArchive reads the
        // whole file into memory, so that read is limited to 64 MB.
        if (fileInfo.Length == 0 || fileInfo.Length > MaxPackageBytes)
        {
            error = "扩展程序包大小无效（上限 64 MB）";
            return null;
        }
        // A fresh GUID name keeps concurrent installs from sharing a staging folder.
        var staging = Path.Combine(destinationRoot, "staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            var archivePath = PrepareArchive(source, staging, out var prepareError);
            if (archivePath is null)
            {
                error = prepareError;
                return null;
            }
            var unpacked = Path.Combine(staging, "unpacked");
            Directory.CreateDirectory(unpacked);
            ExtractArchive(archivePath, unpacked);
            var root = LocateRoot(unpacked);
            if (root is null)
            {
                error = "程序包里没有 manifest.json";
                return null;
            }
            var manifest = ExtensionManifest.Load(root);
            if (manifest is null)
            {
                error = "程序包里的 manifest.json 无效";
                return null;
            }
            // Without an exact folder, the install folder is named by an id derived from the
            // manifest name and the package file name.
            var destination = destinationFolder
                ?? Path.Combine(destinationRoot, ExtensionPolicy.IdForPackage(manifest.Name, Path.GetFileName(source)));
            // Directory.Move fails when the target exists, so an earlier install there is deleted
            // and replaced, unless the caller asked not to overwrite it.
            if (Directory.Exists(destination))
            {
                if (!overwrite)
                {
                    error = "安装目录已存在";
                    return null;
                }
                Directory.Delete(destination, recursive: true);
            }
            // The root is moved out of staging before the finally block deletes staging, so the
            // installed files survive the cleanup.
            Directory.Move(root, destination);
            return new Result { FolderPath = destination, Manifest = manifest };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only IO, access and invalid-archive failures become error text. Any other exception
            // still propagates after the staging folder is removed.
            error = "解压扩展程序包失败：" + ex.Message;
            return null;
        }
        finally
        {
            try
            {
                // Cleanup failures are swallowed so they cannot replace the install result or its
                // error.
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>把 .crx 剥成 ZIP：跳过 Cr24 头，从前 1 MB 里第一个 ZIP 本地文件头开始截取；
    /// 普通 ZIP 原样返回。</summary>
    private static string? PrepareArchive(string source, string staging, out string error)
    {
        error = string.Empty;
        var bytes = File.ReadAllBytes(source);
        if (bytes.Length < 4)
        {
            error = "扩展程序包为空";
            return null;
        }
        // A file that does not start with the four CRX magic bytes is used directly as the ZIP.
        if (bytes[0] != (byte)'C' || bytes[1] != (byte)'r' || bytes[2] != (byte)'2' || bytes[3] != (byte)'4')
        {
            // 直接就是 ZIP。
            return source;
        }
        const int MaxProbeBytes = 1 << 20;
        var offset = -1;
        // Looks for the ZIP local header signature within the first 1 MB only. If the header is
        // found at offset 600, for example, bytes 600 to the end are written out as package.zip.
        for (var i = 0; i + 3 < bytes.Length && i < MaxProbeBytes; i++)
        {
            if (bytes[i] == 0x50 && bytes[i + 1] == 0x4B && bytes[i + 2] == 0x03 && bytes[i + 3] == 0x04)
            {
                offset = i;
                break;
            }
        }
        if (offset < 0)
        {
            error = "CRX 程序包里没有找到压缩数据";
            return null;
        }
        var archivePath = Path.Combine(staging, "package.zip");
        using (var stream = File.Create(archivePath))
        {
            stream.Write(bytes, offset, bytes.Length - offset);
        }
        return archivePath;
    }

    /// <summary>逐条解压；每个条目落盘之前都核对目标路径，不能越出解压目录。</summary>
    private static void ExtractArchive(string archivePath, string destination)
    {
        var root = ExtensionPolicy.SafeFullPath(destination);
        using var zip = ZipFile.OpenRead(archivePath);
        foreach (var entry in zip.Entries)
        {
            // Entries with an empty Name are directory entries. Their folders are created when the
            // files inside them are extracted.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }
            var target = ExtensionPolicy.SafeFullPath(
                Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // The separator is appended before comparing, so a sibling folder such as unpacked2
            // cannot pass the prefix test. Any entry that resolves outside the folder aborts the
            // whole extraction.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("扩展程序包包含越界路径");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Duplicate entry names overwrite each other, so the last one in the archive wins.
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    /// <summary>
    /// 有的包在顶层直接是 manifest.json，有的包了一层文件夹。先看顶层，再在深度 1 到 2
    /// 的地方找 manifest.json：同一层恰好一个就是根，多于一个返回 null，没有就换下一层。
    /// 没找到返回 null。
    /// </summary>
    public static string? LocateRoot(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return null;
        }
        if (File.Exists(ExtensionPolicy.ManifestPath(folder)))
        {
            return folder;
        }
        // Depth 1 is searched fully before depth 2, and depth 2 is tried only when depth 1 has no
        // hits. Two or more hits at one depth give null instead of a guess. A manifest at depth 3
        // or deeper is not found.
        for (var depth = 1; depth <= 2; depth++)
        {
            var hits = FindManifestRoots(folder, depth).ToList();
            if (hits.Count == 1)
            {
                return hits[0];
            }
            if (hits.Count > 1)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>目录读不动就当没有。</summary>
    private static IEnumerable<string> FindManifestRoots(string folder, int depth)
    {
        IEnumerable<string> level = new[] { folder };
        for (var i = 0; i < depth; i++)
        {
            // Each level is turned into a list with ToList, so the next pass works on a fixed
            // list. A folder that cannot be listed adds no children.
            level = level.SelectMany(parent =>
            {
                try { return Directory.EnumerateDirectories(parent); }
                catch (Exception) { return Enumerable.Empty<string>(); }
            }).ToList();
        }
        return level.Where(dir => File.Exists(ExtensionPolicy.ManifestPath(dir)));
    }

    /// <summary>
    /// FolderPath is the final install folder, and Manifest is the manifest already loaded from it.
    /// </summary>
    public sealed class Result
    {
        public required string FolderPath { get; init; }
        public required ExtensionManifest Manifest { get; init; }
    }
}
