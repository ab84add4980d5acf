/*
 * Decides whether a request is blocked and holds the rule data and counters behind that decision.
 * NetworkBlockRules turns a JSON rule list into a host-keyed index and answers whether a URL
 * matches. BlockingPolicy.ShouldBlock takes that match result together with the rule count,
 * feature flag, allowlist and fetch-destination data and gives the final answer. BlockedTally
 * keeps per-page and per-session block counts.
 */
using System.Text.Json;

namespace QualeVia.Core.Blocking;

/// <summary>
/// What the ad/tracker blocker is allowed to block and when. Pure decision
/// logic so the app's subresource hook and main-frame hook share one answer,
/// and the rules stay testable without WebView2.
/// </summary>
public static class BlockingPolicy
{
    /// <summary>The status a blocked request is answered with.</summary>
    public const int BlockedStatusCode = 403;

    public const string BlockedReasonPhrase = "Forbidden";
    public const string BlockedContentType = "text/plain; charset=utf-8";

    // Sec-Fetch-Dest values that identify a subframe or embedded document load.
    private static readonly string[] FrameDestinations = ["iframe", "frame", "embed", "object", "fencedframe"];

    /// <summary>
    /// Trims and compares case-insensitively, so " IFrame" counts as a frame; a null or blank
    /// destination is not a frame, which makes ShouldExemptDocument exempt any document-context
    /// request without the header.
    /// </summary>
    public static bool IsFrameDocument(string? secFetchDestination)
    {
        var destination = (secFetchDestination ?? string.Empty).Trim();
        if (destination.Length == 0) return false;
        return FrameDestinations.Any(value => value.Equals(destination, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when this request is a main-frame navigation: a top-level
    /// document load that must never be blocked.
    /// </summary>
    public static bool ShouldExemptDocument(bool isDocumentContext, string? secFetchDestination)
        => isDocumentContext && !IsFrameDocument(secFetchDestination);

    /// <summary>
    /// Composes the per-request decision after the rule engine has already
    /// evaluated the URL: feature flag off, empty rule set or an allowlisted
    /// page host short-circuit regardless of what matched, and main-frame
    /// navigations stay exempt even if a rule matched.
    /// </summary>
    public static bool ShouldBlock(
        bool adsBlockEnabled,
        int ruleCount,
        bool isDocumentContext,
        string? secFetchDestination,
        bool pageHostAllowlisted,
        bool ruleMatches)
    {
        // A rule count of zero, as with NetworkBlockRules.Empty, never blocks. A document-context
        // request with destination "iframe" is not exempt, so a matched subframe is blocked, while
        // the same request with "document" passes.
        if (!adsBlockEnabled || ruleCount <= 0) return false;
        if (pageHostAllowlisted) return false;
        if (ShouldExemptDocument(isDocumentContext, secFetchDestination)) return false;
        return ruleMatches;
    }
}

/// <summary>
/// Blocked-request counter for the current page and the whole session.
/// </summary>
public sealed class BlockedTally
{
    public int PageCount { get; private set; }
    public int SessionCount { get; private set; }

    public void RecordBlock()
    {
        // Both counters rise together, so SessionCount is always at least PageCount.
        PageCount++;
        SessionCount++;
    }

    public void BeginPage()
    {
        // SessionCount is left alone so it keeps accumulating across pages.
        PageCount = 0;
    }
}

/// <summary>
/// Host-indexed network blocking rules, loaded from a JSON array of
/// { "host", "path" } entries. A request matches when its host or one of its
/// parent domains has an entry whose path pattern ('*' wildcards, unanchored)
/// occurs in the request path; an empty path pattern matches every path.
/// </summary>
public sealed class NetworkBlockRules
{
    /// <summary>
    /// Keys are rule hosts exactly as written in the JSON, compared ordinally; IsBlocked
    /// lower-cases the request host, so only lower-case rule hosts can match.
    /// </summary>
    private readonly Dictionary<string, string[]> _byHost;

    private NetworkBlockRules(Dictionary<string, string[]> byHost, int ruleCount)
    {
        _byHost = byHost;
        RuleCount = ruleCount;
    }

    public int RuleCount { get; }
    public int HostCount => _byHost.Count;

    /// <summary>
    /// Invalid JSON or a root that is not an array gives Empty. Entries that are not objects or
    /// lack a non-blank string host are skipped, and a missing or non-string path becomes the empty
    /// pattern that matches every path. Duplicates are kept and counted in RuleCount.
    /// </summary>
    public static NetworkBlockRules Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return Empty;
            var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var total = 0;
            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                var host = element.TryGetProperty("host", out var hostElement) && hostElement.ValueKind == JsonValueKind.String
                    ? hostElement.GetString() : null;
                if (string.IsNullOrWhiteSpace(host)) continue;
                var path = element.TryGetProperty("path", out var pathElement) && pathElement.ValueKind == JsonValueKind.String
                    ? pathElement.GetString() ?? string.Empty : string.Empty;
                if (!map.TryGetValue(host, out var paths)) { paths = new(); map[host] = paths; }
                paths.Add(path);
                total++;
            }
            var frozen = new Dictionary<string, string[]>(map.Count, StringComparer.Ordinal);
            foreach (var pair in map) frozen[pair.Key] = pair.Value.ToArray();
            return new NetworkBlockRules(frozen, total);
        }
        catch (JsonException)
        {
            return Empty;
        }
    }

    /// <summary>
    /// A missing file gives Empty, while read failures on an existing file propagate.
    /// </summary>
    public static async Task<NetworkBlockRules> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) return Empty;
        return Parse(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// True when the request URL matches a blocking rule. The full host is
    /// checked first, then each parent domain down to the last label.
    /// </summary>
    public bool IsBlocked(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && IsBlocked(uri);
    }

    public bool IsBlocked(Uri uri)
    {
        if (_byHost.Count == 0 || !uri.IsAbsoluteUri) return false;
        var host = uri.Host.ToLowerInvariant();
        if (host.Length == 0) return false;
        // Only the path is matched; the query string and fragment are not part of AbsolutePath, so
        // rules never see them.
        var path = uri.AbsolutePath.Length == 0 ? "/" : uri.AbsolutePath;
        // For host "a.b.c" the lookups are "a.b.c", "b.c" and then "c"; the loop stops when no dot
        // remains or the dot is leading.
        var candidate = host;
        while (candidate.Length > 0)
        {
            if (_byHost.TryGetValue(candidate, out var patterns))
            {
                foreach (var pattern in patterns)
                {
                    if (PathMatches(path, pattern)) return true;
                }
            }
            var dot = candidate.IndexOf('.');
            if (dot <= 0) break;
            candidate = candidate[(dot + 1)..];
        }
        return false;
    }

    internal static bool PathMatches(string path, string pattern)
    {
        if (pattern.Length == 0) return true;
        var cursor = 0;
        foreach (var part in pattern.Split('*'))
        {
            if (part.Length == 0) continue;
            var found = path.IndexOf(part, cursor, StringComparison.Ordinal);
            if (found < 0) return false;
            cursor = found + part.Length;
        }
        return true;
    }

    /// <summary>
    /// Shared instance with no hosts: IsBlocked returns false at once, and its zero RuleCount makes
    /// ShouldBlock answer false.
    /// </summary>
    public static NetworkBlockRules Empty { get; } = new(new Dictionary<string, string[]>(StringComparer.Ordinal), 0);
}
