/*
 * Installs a CRX/ZIP package or a userscript file into one exact folder chosen by the caller, for
 * the shell's install commands. The unpacking and checks are those of ExtensionPackage.Install and
 * the wrapping is that of UserScriptParser.Install; this class only fixes the target folder and
 * turns their error text into exceptions, which the callers catch and show.
 */
namespace QualeVia.Core.Models;

/// <summary>把扩展程序包或用户脚本装进指定目录，失败时抛出异常。</summary>
public static class ExtensionPackageInstaller
{
    /// <summary>
    /// Unpacks the package so that <paramref name="destinationFolder"/> holds manifest.json, and
    /// returns that folder.
    /// </summary>
    public static string Install(string packagePath, string destinationFolder, bool overwrite)
    {
        var folder = TargetFolder(destinationFolder);
        // The staging folder sits beside the target, so the final move stays on one volume.
        var result = ExtensionPackage.Install(packagePath, Path.GetDirectoryName(folder)!, folder, overwrite, out var error);
        return result?.FolderPath ?? throw new InvalidDataException(error);
    }

    /// <summary>
    /// Reads the userscript file, writes it with its generated manifest into
    /// <paramref name="destinationFolder"/>, and returns that folder.
    /// </summary>
    public static string InstallUserScript(string scriptPath, string destinationFolder, bool overwrite)
    {
        var script = ExtensionPolicy.SafeFullPath(scriptPath);
        if (!ExtensionPolicy.IsValidUserScript(script, out var reason))
        {
            throw new InvalidDataException(reason);
        }
        var folder = TargetFolder(destinationFolder);
        var result = UserScriptParser.Install(File.ReadAllText(script), UserScriptParser.DefaultName,
            Path.GetDirectoryName(folder)!, folder, overwrite, out var error);
        return result?.FolderPath ?? throw new InvalidDataException(error);
    }

    private static string TargetFolder(string destinationFolder)
    {
        var folder = ExtensionPolicy.SafeFullPath(destinationFolder);
        // A drive or file-system root has no parent to stage in and must never be replaced.
        if (folder.Length == 0 || Path.GetDirectoryName(folder) is null)
        {
            throw new ArgumentException("安装目录无效", nameof(destinationFolder));
        }
        return folder;
    }
}
