/*
 * Cleans profile names and keeps the profile list within its limits. NormalizeList, ResolveActive,
 * CanCreate and RuntimeProfileName all run names through Sanitize before comparing them
 * case-insensitively. RuntimeProfileName then derives a stable identifier from the cleaned name.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace QualeVia.Core.Policy;

public static class ProfilePolicy
{
    public const int MaxProfiles = 8;
    public const int MaxNameLength = 24;
    public const string DefaultName = "默认";

    public static string Sanitize(string? name)
    {
        string trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return DefaultName;
        }

        var clean = new StringBuilder(trimmed.Length);
        foreach (char ch in trimmed)
        {
            // Control and path-reserved characters become '-', and other whitespace becomes a
            // plain space; for example, "a/b<tab>c" gives "a-b c".
            if ((char.IsControl(ch) && !char.IsWhiteSpace(ch)) || ch is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*')
            {
                clean.Append('-');
            }
            else
            {
                clean.Append(char.IsWhiteSpace(ch) ? ' ' : ch);
            }
        }

        // Runs of spaces collapse to one. A name over 24 characters is cut to its first 24 and
        // trailing spaces are removed, so the result can be shorter than 24.
        string normalized = Regex.Replace(clean.ToString(), "\\s+", " ").Trim();
        if (normalized.Length == 0)
        {
            return DefaultName;
        }

        return normalized.Length <= MaxNameLength
            ? normalized
            : normalized[..MaxNameLength].TrimEnd();
    }

    public static List<string> NormalizeList(IEnumerable<string>? names)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in names ?? Enumerable.Empty<string>())
        {
            string name = Sanitize(raw);
            // Duplicates are removed after sanitizing, so "Work" and " work " collapse to one
            // entry, and every blank name becomes the default name. The cap counts 8 unique names,
            // not 8 inputs.
            if (seen.Add(name))
            {
                result.Add(name);
            }

            if (result.Count >= MaxProfiles)
            {
                break;
            }
        }

        if (result.Count == 0)
        {
            result.Add(DefaultName);
        }

        return result;
    }

    public static string ResolveActive(string? active, IReadOnlyList<string> profiles)
    {
        string clean = Sanitize(active);
        // Falls back to the first profile, and to the default name only when the list is empty.
        return profiles.FirstOrDefault(name => name.Equals(clean, StringComparison.OrdinalIgnoreCase))
               ?? profiles.FirstOrDefault()
               ?? DefaultName;
    }

    public static bool CanCreate(string? name, IReadOnlyList<string> profiles)
    {
        if (profiles.Count >= MaxProfiles || string.IsNullOrWhiteSpace(name)) return false;
        string clean = Sanitize(name);
        return clean.Length > 0 && !profiles.Any(existing => existing.Equals(clean, StringComparison.OrdinalIgnoreCase));
    }

    public static string? RuntimeProfileName(string? profileName, string? defaultName = null)
    {
        string fallback = defaultName ?? DefaultName;
        // Blank input or the default profile gets null; this comparison uses the raw name, before
        // sanitizing.
        if (string.IsNullOrWhiteSpace(profileName) || profileName.Equals(fallback, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string clean = Sanitize(profileName);
        // Each UTF-8 byte of the cleaned name is XORed into a 32-bit value, which is then
        // multiplied by the constant. The same cleaned name therefore always yields "selsania_"
        // followed by the same eight lowercase hex digits.
        uint hash = 2166136261u;
        foreach (byte value in Encoding.UTF8.GetBytes(clean))
        {
            hash ^= value;
            hash *= 16777619u;
        }
        return "selsania_" + hash.ToString("x8");
    }

    public static string Initial(string? name)
    {
        string clean = name ?? string.Empty;
        // Takes the first non-whitespace character as is, without sanitizing; a blank name gives
        // the fixed fallback character.
        for (int index = 0; index < clean.Length; index++)
        {
            char ch = clean[index];
            if (!char.IsWhiteSpace(ch))
            {
                return char.ToUpperInvariant(ch).ToString();
            }
        }

        return "默";
    }
}
