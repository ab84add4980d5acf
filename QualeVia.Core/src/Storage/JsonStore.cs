/*
 * Turns any value into JSON on disk and back, with async and synchronous pairs that follow the
 * same steps. Loads treat a missing, malformed or unreadable file as absent. Saves create the
 * parent folder, write a sibling ".tmp" file, then move it over the target.
 */
using System.Text.Json;

namespace QualeVia.Core.Storage;

/// <summary>
/// Small atomic JSON persistence layer. Writers save to a temporary file and move it into
/// place so a crash or lock during persistence cannot leave a half-written JSON document.
/// </summary>
public static class JsonStore
{
    /// <summary>
    /// Writes camelCase names but reads names in any case, so files with PascalCase properties
    /// still load.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// Returns default, which is null for reference types, when the file is missing or reading
    /// throws JsonException or IOException; other exceptions, such as denied access, propagate.
    /// </summary>
    public static async Task<T?> LoadAsync<T>(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return default;
        }
        catch (IOException)
        {
            return default;
        }
    }

    public static async Task SaveAsync<T>(string path, T value, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A leftover .tmp from an interrupted save is overwritten by the next save, and the target
        // is replaced only after the temp stream is closed.
        var temp = path + ".tmp";
        await using (var stream = File.Create(temp))
        {
            await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken).ConfigureAwait(false);
        }

        File.Move(temp, path, overwrite: true);
    }

    public static T? Load<T>(string path)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
        }
        catch (JsonException)
        {
            return default;
        }
        catch (IOException)
        {
            return default;
        }
    }

    public static void Save<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        File.Move(temp, path, overwrite: true);
    }
}
