/*
 * Keeps one signed-in account per Windows user and talks to the sync server for it. Password
 * sign-in, registration and e-mailed-code sign-in all end in AuthenticateAsync, which stores the
 * returned token and user together and persists them through Save. Every network call goes through
 * SendAsync, which tries each base URL in turn. Pull and push methods for the settings, bookmarks
 * and extensions scopes need a signed-in state, and a push sends the caller's base version so the
 * server can answer with a conflict. Load runs from the constructor, so state from an earlier run
 * is in place before any call.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using QualeVia.Core.Storage;

namespace QualeVia.App;

/// <summary>
/// Profile fields copied from the server's user object; every field defaults to empty rather than
/// null, so ToString and Save need no null checks.
/// </summary>
public sealed class AccountUser
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
    /// <summary>
    /// With a blank display name only the e-mail is shown; otherwise the name comes first with the
    /// e-mail in parentheses.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(DisplayName) ? Email : $"{DisplayName} ({Email})";
}
/// <summary>
/// One scope's server copy with its payload kept as raw JSON text; Supported is false only when the
/// server's scopes object lacks the requested scope.
/// </summary>
public sealed record RemoteSettings(int Version, long UpdatedAtMs, string PayloadJson) { public bool Supported { get; init; } = true; }

public sealed class AccountService
{
    /// <summary>
    /// Used in this order by SendAsync when the constructor gets no URLs.
    /// </summary>
    private static readonly string[] DefaultBaseUrls = ["https://auth.browser-sync.example", "https://auth-fallback.browser-sync.example"];
    private readonly string[] _baseUrls;
    /// <summary>
    /// Shared by every instance; a request that exceeds the 20-second timeout throws, and SendAsync
    /// handles that like any network failure and tries the next URL.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// Starts as a fresh random id, which Load replaces with the stored one so the same id is sent
    /// across runs; pulls pass it as excludeDeviceId.
    /// </summary>
    public string DeviceId { get; private set; } = Guid.NewGuid().ToString("N");
    private string Token { get; set; } = string.Empty;
    /// <summary>
    /// A null or empty argument list selects the default URLs, so SendAsync always has at least one
    /// to try; Load runs last so it can overwrite DeviceId and restore the sign-in.
    /// </summary>
    public AccountService(params string[] baseUrls) { _baseUrls = baseUrls is { Length: > 0 } ? baseUrls : DefaultBaseUrls; Load(); }
    public AccountUser? User { get; private set; }
    /// <summary>
    /// Both parts are checked because a token without a user, or a user without a token, is not
    /// treated as signed in.
    /// </summary>
    public bool IsLoggedIn => User is not null && Token.Length > 0;
    public long LastSyncUnix { get; private set; }
    private string DeviceName
    {
        get
        {
            // Machine name is trimmed and cut to 120 characters, with a fixed fallback when blank;
            // a 130-character name is sent as its first 120.
            var value = (Environment.MachineName ?? "Windows").Trim();
            return value.Length == 0 ? "Windows" : value[..Math.Min(value.Length, 120)];
        }
    }
    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) QualeVia/1.0");
        return client;
    }
    /// <summary>
    /// Login, register and code verification differ only in path and payload; each trims the e-mail
    /// but not the password, and sends device id, name and platform.
    /// </summary>
    public async Task<(bool Success, string Message)> LoginAsync(string email, string password) => await AuthenticateAsync("/api/auth/login", new { email = (email ?? string.Empty).Trim(), password = password ?? string.Empty, deviceId = DeviceId, deviceName = DeviceName, platform = "windows" }).ConfigureAwait(false);
    public async Task<(bool Success, string Message)> RegisterAsync(string email, string password, string displayName) => await AuthenticateAsync("/api/auth/register", new { email = (email ?? string.Empty).Trim(), password = password ?? string.Empty, displayName = (displayName ?? string.Empty).Trim(), deviceId = DeviceId, deviceName = DeviceName, platform = "windows" }).ConfigureAwait(false);
    public async Task<(bool Success, string Message)> SendOtpAsync(string email)
    {
        // Sent without the bearer header; only 200 or 201 count as sent, and nothing is stored
        // locally.
        var (status, body) = await SendAsync(HttpMethod.Post, "/api/auth/otp/send", new { email = (email ?? string.Empty).Trim() }, false).ConfigureAwait(false);
        return status is HttpStatusCode.OK or HttpStatusCode.Created ? (true, "验证码已发送") : (false, ReadError(body, "验证码发送失败"));
    }
    public async Task<(bool Success, string Message)> VerifyOtpAsync(string email, string code, string displayName) => await AuthenticateAsync("/api/auth/otp/verify", new { email = (email ?? string.Empty).Trim(), code = (code ?? string.Empty).Trim(), displayName = (displayName ?? string.Empty).Trim(), deviceId = DeviceId, deviceName = DeviceName, platform = "windows" }).ConfigureAwait(false);
    private async Task<(bool Success, string Message)> AuthenticateAsync(string path, object payload)
    {
        var (status, body) = await SendAsync(HttpMethod.Post, path, payload, false).ConfigureAwait(false);
        // Any status other than 200 or 201 returns the server's error text and leaves the current
        // sign-in untouched.
        if (status is not HttpStatusCode.OK and not HttpStatusCode.Created) return (false, ReadError(body, "认证失败"));
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var token = root.TryGetProperty("token", out var tokenElement) ? tokenElement.GetString() : null;
            // A token is accepted only with a user object beside it, and both are assigned before
            // Save, so a reply missing either changes nothing.
            if (string.IsNullOrWhiteSpace(token) || !root.TryGetProperty("user", out var userElement)) return (false, "认证响应缺少凭据");
            User = ParseUser(userElement);
            Token = token;
            Save();
            return (true, $"已登录：{User}");
        }
        catch (JsonException) { return (false, "认证响应格式无效"); }
    }
    public async Task<(bool Success, string Message)> RefreshUserAsync()
    {
        if (!IsLoggedIn) return (false, "未登录");
        var (status, body) = await SendAsync(HttpMethod.Get, "/api/auth/me", null, true).ConfigureAwait(false);
        switch (status)
        {
            case HttpStatusCode.OK:
                try
                {
                    using var document = JsonDocument.Parse(body);
                    var root = document.RootElement;
                    // The reply may wrap the user in a user property or be the user object itself.
                    var userElement = root.TryGetProperty("user", out var value) ? value : root;
                    User = ParseUser(userElement);
                    Save();
                    return (true, "账号信息已刷新");
                }
                catch (JsonException) { return (false, "账号响应格式无效"); }
            // 401 and 403 discard and save the cleared local sign-in; other failures keep it.
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.Forbidden:
                Clear();
                return (false, ReadError(body, "账号信息刷新失败"));
            default:
                return (false, ReadError(body, "账号信息刷新失败"));
        }
    }
    public async Task LogoutAsync()
    {
        // The logout request's result is ignored, so local state is cleared even when no server
        // answers.
        if (IsLoggedIn) await SendAsync(HttpMethod.Post, "/api/auth/logout", null, true).ConfigureAwait(false);
        Clear();
    }
    public Task<(RemoteSettings? Settings, string? Error)> PullSettingsAsync() => PullScopeAsync("settings");
    public Task<(RemoteSettings? Settings, string? Error)> PullBookmarksAsync() => PullScopeAsync("bookmarks");
    public Task<(RemoteSettings? Settings, string? Error)> PullExtensionsAsync() => PullScopeAsync("extensions");
    public async Task<(RemoteSettings? Settings, string? Error)> PullScopeAsync(string scope)
    {
        if (!IsLoggedIn) return (null, "未登录");
        // Scope and device id are URL-escaped into the query string.
        var path = $"/api/sync/v3/pull?scopes={Uri.EscapeDataString(scope)}&excludeDeviceId={Uri.EscapeDataString(DeviceId)}";
        var (status, body) = await SendAsync(HttpMethod.Get, path, null, true).ConfigureAwait(false);
        if (status != HttpStatusCode.OK) return (null, ReadError(body, "云端数据拉取失败"));
        try
        {
            using var document = JsonDocument.Parse(body);
            // A reply without a scopes object yields neither data nor error.
            if (!document.RootElement.TryGetProperty("scopes", out var scopes)) return (null, null);
            if (!scopes.TryGetProperty(scope, out var entry)) return (new RemoteSettings(0, 0, string.Empty) { Supported = false }, null);
            var version = entry.TryGetProperty("version", out var versionElement) && versionElement.TryGetInt32(out var v) ? v : 0;
            var updated = entry.TryGetProperty("updatedAt", out var updatedElement) && updatedElement.TryGetInt64(out var u) ? u : 0L;
            var payload = entry.TryGetProperty("payload", out var payloadElement) && payloadElement.ValueKind != JsonValueKind.Null ? payloadElement.GetRawText() : string.Empty;
            // Missing version or updatedAt read as 0; version 0 with an empty payload is reported
            // as no data rather than as a RemoteSettings.
            return version == 0 && payload.Length == 0 ? (null, null) : (new RemoteSettings(version, updated, payload), null);
        }
        catch (JsonException) { return (null, "云端数据响应格式无效"); }
    }
    public Task<(bool Success, int Version, RemoteSettings? Conflict, string? Error)> PushSettingsAsync(object payload, int baseVersion) => PushScopeAsync("settings", payload, baseVersion);
    public Task<(bool Success, int Version, RemoteSettings? Conflict, string? Error)> PushBookmarksAsync(object payload, int baseVersion) => PushScopeAsync("bookmarks", payload, baseVersion);
    public Task<(bool Success, int Version, RemoteSettings? Conflict, string? Error)> PushExtensionsAsync(object payload, int baseVersion) => PushScopeAsync("extensions", payload, baseVersion);
    public async Task<(bool Success, int Version, RemoteSettings? Conflict, string? Error)> PushScopeAsync(string scope, object payload, int baseVersion)
    {
        if (!IsLoggedIn) return (false, baseVersion, null, "未登录");
        var (status, body) = await SendAsync(HttpMethod.Post, "/api/sync/v3/push", new
        {
            deviceId = DeviceId,
            deviceName = DeviceName,
            platform = "windows",
            scopes = new Dictionary<string, object?> { [scope] = new { baseVersion, encryptionMode = "none", payload } },
        }, true).ConfigureAwait(false);
        // 409 returns the server's current copy from ParseConflict, which may be null, together
        // with the unchanged base version.
        if (status == HttpStatusCode.Conflict) return (false, baseVersion, ParseConflict(body), "数据版本冲突");
        if (status is not HttpStatusCode.OK and not HttpStatusCode.Created) return (false, baseVersion, null, ReadError(body, "云端数据推送失败"));
        // A 200 or 201 reply whose body is not JSON still counts as success, one version above the
        // base, but LastSyncUnix is then not updated.
        try
        {
            using var document = JsonDocument.Parse(body);
            // The new version comes from appliedScopes, then the scope, then version; if any step
            // is missing, base 4 yields 5.
            var newVersion = document.RootElement.TryGetProperty("appliedScopes", out var applied)
                && applied.TryGetProperty(scope, out var entry)
                && entry.TryGetProperty("version", out var v)
                && v.TryGetInt32(out var parsed) ? parsed : baseVersion + 1;
            // Only a successful push with a parseable body stamps and saves the sync time, in Unix
            // seconds.
            LastSyncUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Save();
            return (true, newVersion, null, null);
        }
        catch (JsonException) { return (true, baseVersion + 1, null, null); }
    }
    private static RemoteSettings? ParseConflict(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Only the first conflict entry is read; null when the array is absent, empty or the
            // body is not JSON.
            if (!document.RootElement.TryGetProperty("conflicts", out var conflicts) || conflicts.ValueKind != JsonValueKind.Array || conflicts.GetArrayLength() == 0) return null;
            var conflict = conflicts[0];
            // Missing fields fall back to version 0, time 0 and an empty payload.
            var version = conflict.TryGetProperty("currentVersion", out var currentVersion) && currentVersion.TryGetInt32(out var currentVersionValue) ? currentVersionValue : 0;
            var updated = conflict.TryGetProperty("updatedAt", out var updatedAt) && updatedAt.TryGetInt64(out var updatedAtValue) ? updatedAtValue : 0L;
            var payload = conflict.TryGetProperty("currentPayload", out var currentPayload) && currentPayload.ValueKind != JsonValueKind.Null ? currentPayload.GetRawText() : string.Empty;
            return new RemoteSettings(version, updated, payload);
        }
        catch (JsonException) { return null; }
    }
    private void Load()
    {
        var stored = JsonStore.Load<StoredAccount>(AppPaths.AccountPath);
        // With no stored file the fresh DeviceId stays and the account starts signed out.
        if (stored is null) return;
        DeviceId = string.IsNullOrWhiteSpace(stored.DeviceId) ? DeviceId : stored.DeviceId;
        LastSyncUnix = stored.LastSyncUnix;
        // DeviceId and LastSyncUnix are restored even when no token was stored.
        if (string.IsNullOrWhiteSpace(stored.TokenProtected)) return;
        try
        {
            // Decryption succeeds only for the Windows user who saved the token; any failure,
            // including bad Base64, leaves the account signed out.
            var clear = ProtectedData.Unprotect(Convert.FromBase64String(stored.TokenProtected), null, DataProtectionScope.CurrentUser);
            Token = Encoding.UTF8.GetString(clear);
            User = new AccountUser { Id = stored.UserId, Email = stored.Email, DisplayName = stored.DisplayName, AvatarUrl = stored.AvatarUrl };
        }
        catch (Exception) { Token = string.Empty; User = null; }
    }
    private void Save()
    {
        var stored = new StoredAccount
        {
            UserId = User?.Id ?? string.Empty,
            Email = User?.Email ?? string.Empty,
            DisplayName = User?.DisplayName ?? string.Empty,
            AvatarUrl = User?.AvatarUrl ?? string.Empty,
            DeviceId = DeviceId,
            LastSyncUnix = LastSyncUnix,
        };
        // An empty token writes no protected token, so the next Load starts signed out; if
        // encryption throws, the token stays in memory but is not written.
        if (Token.Length > 0)
        {
            try { stored.TokenProtected = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Token), null, DataProtectionScope.CurrentUser)); }
            catch (Exception) { stored.TokenProtected = string.Empty; }
        }
        JsonStore.Save(AppPaths.AccountPath, stored);
    }
    /// <summary>
    /// Keeps DeviceId, so the same device id survives sign-out.
    /// </summary>
    private void Clear()
    {
        Token = string.Empty;
        User = null;
        LastSyncUnix = 0;
        Save();
    }
    private async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpMethod method, string path, object? payload, bool authenticated)
    {
        Exception? lastError = null;
        // URLs are tried in order and the first one to answer with a status below 500 wins.
        foreach (var baseUrl in _baseUrls)
        {
            try
            {
                using var request = new HttpRequestMessage(method, baseUrl + path);
                // The payload is serialized with default JsonSerializer options, so the anonymous
                // objects' lowercase member names become the JSON keys.
                if (payload is not null) request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                // The bearer header is added only when asked for and a token is present.
                if (authenticated && Token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                using var response = await Client.SendAsync(request).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // 500 and above move on to the next URL, while 4xx statuses are returned at once.
                if ((int)response.StatusCode >= 500) { lastError = new HttpRequestException("HTTP " + (int)response.StatusCode); continue; }
                return (response.StatusCode, body);
            }
            catch (Exception error) { lastError = error; }
        }
        // When every URL fails the caller sees 503 with the last error's message as the body,
        // which ReadError then appends to its fallback.
        return (HttpStatusCode.ServiceUnavailable, lastError?.Message ?? "网络不可用");
    }
    /// <summary>
    /// Absent or null properties become empty strings.
    /// </summary>
    private static AccountUser ParseUser(JsonElement element) => new()
    {
        Id = element.TryGetProperty("id", out var id) ? id.GetString() ?? string.Empty : string.Empty,
        Email = element.TryGetProperty("email", out var email) ? email.GetString() ?? string.Empty : string.Empty,
        DisplayName = element.TryGetProperty("displayName", out var name) ? name.GetString() ?? string.Empty : string.Empty,
        AvatarUrl = element.TryGetProperty("avatarUrl", out var avatar) ? avatar.GetString() ?? string.Empty : string.Empty,
    };
    private static string ReadError(string body, string fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // A non-blank string error property wins over the fallback.
            if (document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
            {
                var value = error.GetString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
        }
        catch (JsonException) { }
        // Otherwise the fallback is returned, followed by the raw body when there is one, as for
        // an HTML 404 page.
        return string.IsNullOrWhiteSpace(body) ? fallback : fallback + "：" + body;
    }
    /// <summary>
    /// Shape written to AppPaths.AccountPath; the token appears only as Base64 of the protected
    /// bytes.
    /// </summary>
    private sealed class StoredAccount
    {
        public string UserId { get; set; } = string.Empty; public string Email { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty; public string AvatarUrl { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty; public string TokenProtected { get; set; } = string.Empty;
        public long LastSyncUnix { get; set; }
    }
}
