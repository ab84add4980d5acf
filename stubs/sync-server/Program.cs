/*
 * Stand-in for the sign-in and sync service that AccountService talks to; it is not that service.
 * It listens on 127.0.0.1 at the port named by its first argument and answers the auth and v3 sync
 * paths with the JSON shapes AccountService reads. Accounts, tokens and each account's scope
 * versions and payloads are kept in memory only, so they are gone when it stops. An e-mailed code
 * is printed to the console instead of being sent. A push whose base version is not the stored
 * version is refused with 409 and the stored copy.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QualeVia.Stubs.SyncServer;

public static class Program
{
    /// <summary>
    /// Guards every dictionary below and each account's scopes; requests arrive on pool threads.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Account> AccountsByEmail = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Account> AccountsByToken = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> PendingCodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The scopes AccountService pulls and pushes; a pull leaves any other name out of its scopes
    /// object and a push naming one is refused.
    /// </summary>
    private static readonly HashSet<string> KnownScopes = new(StringComparer.Ordinal) { "settings", "bookmarks", "extensions" };

    public static void Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port) || port is < 1 or > 65535)
        {
            Console.Error.WriteLine("usage: QualeVia.SyncServer <port>");
            Environment.ExitCode = 2;
            return;
        }
        var builder = WebApplication.CreateBuilder();
        // Only warnings are logged, so the printed codes are not buried under request lines.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{port}");
        app.MapPost("/api/auth/register", RegisterAsync);
        app.MapPost("/api/auth/login", LoginAsync);
        app.MapPost("/api/auth/otp/send", SendCodeAsync);
        app.MapPost("/api/auth/otp/verify", VerifyCodeAsync);
        app.MapGet("/api/auth/me", Me);
        app.MapPost("/api/auth/logout", Logout);
        app.MapGet("/api/sync/v3/pull", Pull);
        app.MapPost("/api/sync/v3/push", PushAsync);
        Console.WriteLine($"sync stand-in listening on http://127.0.0.1:{port}");
        app.Run();
    }

    private static async Task<IResult> RegisterAsync(HttpRequest request)
    {
        var body = await ReadBodyAsync(request);
        var (email, password) = (Text(body, "email"), Text(body, "password"));
        if (email.Length == 0 || password.Length == 0) return Error(400, "邮箱和密码不能为空");
        lock (Gate)
        {
            if (AccountsByEmail.ContainsKey(email)) return Error(409, "该邮箱已注册");
            var account = new Account(Guid.NewGuid().ToString("N"), email) { Password = password, DisplayName = Text(body, "displayName") };
            AccountsByEmail[email] = account;
            return SignIn(account, StatusCodes.Status201Created);
        }
    }

    private static async Task<IResult> LoginAsync(HttpRequest request)
    {
        var body = await ReadBodyAsync(request);
        var (email, password) = (Text(body, "email"), Text(body, "password"));
        lock (Gate)
        {
            // An account made by code sign-in has no password and cannot sign in with one.
            if (!AccountsByEmail.TryGetValue(email, out var account) || account.Password.Length == 0 || account.Password != password)
                return Error(401, "邮箱或密码错误");
            return SignIn(account, StatusCodes.Status200OK);
        }
    }

    private static async Task<IResult> SendCodeAsync(HttpRequest request)
    {
        var email = Text(await ReadBodyAsync(request), "email");
        if (email.Length == 0) return Error(400, "邮箱不能为空");
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (Gate) PendingCodes[email] = code;
        Console.WriteLine($"[code] {email}: {code}");
        return Results.Json(new { ok = true });
    }

    /// <summary>
    /// A matching code is used up and signs in, creating the account when the e-mail is new.
    /// </summary>
    private static async Task<IResult> VerifyCodeAsync(HttpRequest request)
    {
        var body = await ReadBodyAsync(request);
        var (email, code) = (Text(body, "email"), Text(body, "code"));
        lock (Gate)
        {
            if (code.Length == 0 || !PendingCodes.TryGetValue(email, out var expected) || expected != code) return Error(401, "验证码错误或已失效");
            PendingCodes.Remove(email);
            if (!AccountsByEmail.TryGetValue(email, out var account))
                AccountsByEmail[email] = account = new Account(Guid.NewGuid().ToString("N"), email) { DisplayName = Text(body, "displayName") };
            return SignIn(account, StatusCodes.Status200OK);
        }
    }

    private static IResult Me(HttpRequest request)
    {
        lock (Gate)
        {
            var account = Caller(request);
            return account is null ? Error(401, "登录已失效") : Results.Json(new { user = UserOf(account) });
        }
    }

    private static IResult Logout(HttpRequest request)
    {
        lock (Gate) AccountsByToken.Remove(BearerToken(request));
        return Results.Json(new { ok = true });
    }

    /// <summary>
    /// Each requested known scope is answered; one never pushed reads as version 0 with a null
    /// payload, which AccountService reports as no data.
    /// </summary>
    private static IResult Pull(HttpRequest request)
    {
        var requested = request.Query["scopes"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var scopes = new Dictionary<string, object?>(StringComparer.Ordinal);
        lock (Gate)
        {
            var account = Caller(request);
            if (account is null) return Error(401, "登录已失效");
            foreach (var name in requested.Where(KnownScopes.Contains))
            {
                var stored = account.Scopes.GetValueOrDefault(name);
                scopes[name] = new
                {
                    version = stored?.Version ?? 0,
                    encryptionMode = stored?.EncryptionMode ?? "none",
                    updatedAt = stored?.UpdatedAt ?? 0L,
                    payload = stored is null ? null : JsonNode.Parse(stored.PayloadJson),
                };
            }
        }
        return Results.Json(new { ok = true, scopes });
    }

    /// <summary>
    /// All pushed scopes are checked before any is stored, so a push with one stale scope changes
    /// nothing and gets every conflict back.
    /// </summary>
    private static async Task<IResult> PushAsync(HttpRequest request)
    {
        var body = await ReadBodyAsync(request);
        if (body["scopes"] is not JsonObject pushed || pushed.Count == 0) return Error(400, "缺少同步数据");
        if (pushed.Any(pair => !KnownScopes.Contains(pair.Key) || pair.Value is not JsonObject)) return Error(400, "不支持的同步范围");
        lock (Gate)
        {
            var account = Caller(request);
            if (account is null) return Error(401, "登录已失效");
            var conflicts = new List<object>();
            foreach (var (name, entry) in pushed)
            {
                var current = account.Scopes.GetValueOrDefault(name);
                var baseVersion = entry!["baseVersion"] is JsonValue value && value.TryGetValue<int>(out var parsed) ? parsed : -1;
                if (baseVersion != (current?.Version ?? 0))
                    conflicts.Add(new { scope = name, currentVersion = current?.Version ?? 0, updatedAt = current?.UpdatedAt ?? 0L, currentPayload = current is null ? null : JsonNode.Parse(current.PayloadJson) });
            }
            if (conflicts.Count > 0) return Results.Json(new { ok = false, error = "数据版本冲突", conflicts }, statusCode: StatusCodes.Status409Conflict);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var applied = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var (name, entry) in pushed)
            {
                var version = (account.Scopes.GetValueOrDefault(name)?.Version ?? 0) + 1;
                var mode = Text(entry!.AsObject(), "encryptionMode");
                account.Scopes[name] = new ScopeCopy(version, now, mode.Length == 0 ? "none" : mode, entry["payload"]?.ToJsonString() ?? "null");
                applied[name] = new { version, updatedAt = now };
            }
            return Results.Json(new { ok = true, appliedScopes = applied });
        }
    }

    /// <summary>
    /// Issues a fresh token for the account; earlier tokens stay valid until logout.
    /// </summary>
    private static IResult SignIn(Account account, int status)
    {
        var token = RandomNumberGenerator.GetHexString(48, lowercase: true);
        AccountsByToken[token] = account;
        return Results.Json(new { token, user = UserOf(account) }, statusCode: status);
    }

    private static object UserOf(Account account) => new { id = account.Id, email = account.Email, displayName = account.DisplayName, avatarUrl = string.Empty };

    private static Account? Caller(HttpRequest request) => AccountsByToken.GetValueOrDefault(BearerToken(request));

    private static string BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : string.Empty;
    }

    private static IResult Error(int status, string message) => Results.Json(new { ok = false, error = message }, statusCode: status);

    /// <summary>
    /// A body that is empty or not a JSON object reads as an empty object, so each field is blank.
    /// </summary>
    private static async Task<JsonObject> ReadBodyAsync(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? []; }
        catch (JsonException) { return []; }
    }

    private static string Text(JsonObject body, string key) => body[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;

    private sealed class Account(string id, string email)
    {
        public string Id { get; } = id;
        public string Email { get; } = email;
        public string Password { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public Dictionary<string, ScopeCopy> Scopes { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// The stored payload is kept as JSON text and parsed afresh for each reply.
    /// </summary>
    private sealed record ScopeCopy(int Version, long UpdatedAt, string EncryptionMode, string PayloadJson);
}
