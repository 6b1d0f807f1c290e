// The desktop's client of the ClassNote server and its JSON readers. No WinRT types: the tests compile this file.
// Server address: environment variable CLASSNOTE_SERVER (default http://127.0.0.1:5080/).
// A failed answer is {"error":"<message for the user>","code":"<optional>"} and becomes an
// InvalidOperationException(error) with the code in Data["code"]. AI failure codes:
// "ai_provider_unavailable" (ProviderUnavailable, may be retried), "ai_quota_exceeded" (QuotaExceeded),
// "ai_rejected" (Rejected).
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClassNote.Native;

public static class NativeServices
{
    public enum AiErrorKind { ProviderUnavailable, QuotaExceeded, Rejected }

    static readonly HttpClient Http = new();
    static readonly Dictionary<string, AiErrorKind> AiCodes = new()
    {
        ["ai_provider_unavailable"] = AiErrorKind.ProviderUnavailable,
        ["ai_quota_exceeded"] = AiErrorKind.QuotaExceeded,
        ["ai_rejected"] = AiErrorKind.Rejected,
    };

    public static Uri ClassNote => ServiceUri(Environment.GetEnvironmentVariable("CLASSNOTE_SERVER") is { Length: > 0 } server ? server : "http://127.0.0.1:5080/");
    public static string ExamPath => Path.Combine(AppContext.BaseDirectory, "study", "questions.json");
    public static string ExamImageDirectory => Path.Combine(AppContext.BaseDirectory, "study", "images");

    /// <summary>What a user typed as a server: https:// is assumed without a scheme, and the path ends in "/".</summary>
    public static Uri ServiceUri(string typed)
    {
        var text = typed.Trim();
        if (!text.Contains("://")) text = "https://" + text;
        var builder = new UriBuilder(text);
        if (!builder.Path.EndsWith('/')) builder.Path += "/";
        return builder.Uri;
    }

    /// <summary>The path is appended below the base (a leading "/" too), the query is escaped.</summary>
    public static Uri Route(Uri root, string path, params (string Name, string Value)[] query)
    {
        var text = root.AbsoluteUri.TrimEnd('/') + "/" + path.TrimStart('/');
        if (query.Length > 0) text += (text.Contains('?') ? "&" : "?") + string.Join("&", query.Select(pair => Uri.EscapeDataString(pair.Name) + "=" + Uri.EscapeDataString(pair.Value)));
        return new Uri(text);
    }

    /// <summary>GET without a body, POST with one unless a method is given; the bearer token when there is one.</summary>
    public static async Task<JsonElement> JsonAsync(Uri uri, string? token, object? body = null, TimeSpan? timeout = null, CancellationToken cancellationToken = default, HttpMethod? method = null, bool nonInteractiveAi = false)
    {
        using var request = new HttpRequestMessage(method ?? (body is null ? HttpMethod.Get : HttpMethod.Post), uri);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType()), Encoding.UTF8, "application/json");
        if (nonInteractiveAi) request.Headers.Add("X-ClassNote-Ai-Interactive", "false");
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (timeout is { } span) limit.CancelAfter(span);
        return await SendAsync(request, token, limit.Token);
    }

    public static Task<JsonElement> JsonAsync(Uri uri, string? token, HttpMethod method, object? body = null) => JsonAsync(uri, token, body, method: method);

    public static Task<JsonElement> JsonAsync(Uri uri, string? token, string method, object? body) => JsonAsync(uri, token, new HttpMethod(method), body);

    /// <summary>Uploads a file as the raw body and returns the server's document token.</summary>
    public static async Task<string> PostDocumentAsync(Uri uri, string? token, string contentType, Func<Task<Stream>> open, CancellationToken cancellationToken)
    {
        await using var stream = await open();
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StreamContent(stream) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        var answer = await SendAsync(request, token, cancellationToken);
        return Text(answer, "token") is { Length: > 0 } document ? document : throw new InvalidOperationException("文件上传未完成，请重试。");
    }

    static async Task<JsonElement> SendAsync(HttpRequestMessage request, string? token, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode) return text.Length == 0 ? default : JsonSerializer.Deserialize<JsonElement>(text);
        JsonElement failure = default;
        try { if (text.Length > 0) failure = JsonSerializer.Deserialize<JsonElement>(text); } catch (JsonException) { }
        var message = Text(failure, "error");
        var error = new InvalidOperationException(message.Length > 0 ? message : $"服务暂时无法完成请求（HTTP {(int)response.StatusCode}），请稍后重试。");
        error.Data["code"] = Text(failure, "code");
        throw error;
    }

    public static bool TryGetAiFailure(InvalidOperationException error, out AiErrorKind kind) => AiCodes.TryGetValue(error.Data["code"] as string ?? "", out kind);

    // The readers never throw: a missing field, a non-object or a value of another kind gives the empty answer.
    public static JsonElement Value(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) ? value : default;

    /// <summary>A string, or a number's own text ("42"); "" for anything else.</summary>
    public static string Text(JsonElement item, string name) => Value(item, name) switch
    {
        { ValueKind: JsonValueKind.String } value => value.GetString() ?? "",
        { ValueKind: JsonValueKind.Number } value => value.GetRawText(),
        _ => "",
    };

    public static int Number(JsonElement item, string name) => Value(item, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number) ? number : 0;

    public static IEnumerable<JsonElement> Items(JsonElement array) => array.ValueKind == JsonValueKind.Array ? array.EnumerateArray() : [];

    public static IEnumerable<JsonElement> Items(JsonElement item, string name) => Items(Value(item, name));

    /// <summary>A question's "table" ({header: [...], rows: [[...], ...]}) as nodes; rows that are not arrays are left out,
    /// and without a header array the result is empty.</summary>
    public static JsonObject Table(JsonElement question)
    {
        var table = Value(question, "table");
        var result = new JsonObject();
        if (Value(table, "header").ValueKind != JsonValueKind.Array) return result;
        result["header"] = JsonNode.Parse(Value(table, "header").GetRawText());
        result["rows"] = new JsonArray(Items(table, "rows").Where(row => row.ValueKind == JsonValueKind.Array).Select(row => JsonNode.Parse(row.GetRawText())).ToArray());
        return result;
    }
}
