// Stand-in for the ClassNote server's accounts and shared state (see Program.cs): one user, tokens in memory.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed record User(string Id, string Name);

public sealed record StoredDocument(string Token, string UserId, string FileName, string Title, string ContentType, byte[] Bytes, string Sha256);

public static class Store
{
    public static readonly object Gate = new();
    public static readonly Dictionary<string, StoredDocument> Documents = [];
    static readonly HashSet<string> Tokens = [];
    static string password = "";
    public static User Account { get; private set; } = new("", "");
    public static string? MusicFolder { get; private set; }
    public static IResult Unauthorized => Error(401, "请先登录课记账号。", "unauthorized");

    public static void Seed(string user, string secret, string? music)
    {
        // The id follows the name, so another --user is another account for the desktop's cache.
        Account = new("u" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(user)))[..12], user);
        password = secret;
        MusicFolder = music;
        lock (Gate) { Tokens.Clear(); Documents.Clear(); }
    }

    public static string? Login(string user, string secret)
    {
        if (user != Account.Name || secret != password) return null;
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        lock (Gate) Tokens.Add(token);
        return token;
    }

    public static void Logout(HttpContext context) { lock (Gate) Tokens.Remove(Bearer(context)); }

    public static User? Authorize(HttpContext context) { lock (Gate) return Tokens.Contains(Bearer(context)) ? Account : null; }

    static string Bearer(HttpContext context) =>
        context.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";

    public static IResult Error(int status, string message, string? code = null) => Results.Json(new { error = message, code }, statusCode: status);

    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>401 when the request is not signed in, else the action's result, run under Gate.</summary>
    public static IResult Guard(HttpContext context, Func<IResult> action)
    {
        if (Authorize(context) is null) return Unauthorized;
        lock (Gate) return action();
    }

    /// <summary>The string at name in item, "" when it is missing or not a string.</summary>
    public static string Str(JsonObject? item, string name) => item?[name] is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : "";

    /// <summary>The whole number at name in item, 0 when it is missing or not one.</summary>
    public static long Int(JsonObject? item, string name) =>
        item?[name] is JsonValue value && value.GetValueKind() == JsonValueKind.Number && long.TryParse(value.ToJsonString(), CultureInfo.InvariantCulture, out var number) ? number : 0;
}
