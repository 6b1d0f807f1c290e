/*
 * Checks the NativeServices helpers that app requests go through. It covers sign-in, sync reads
 * and sign-out against StubServer, Route's URL building, JsonAsync's overloads and error mapping
 * against a small local WebApplication, and the JSON readers' fallbacks. Failures surface as
 * InvalidOperationException carrying either the server's message or one naming the status.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static ClassNote.Native.NativeServices;

namespace ClassNote.Tests;

public class NativeServicesTests
{
    // Account_Click's requests, in its order, against the stand-in.
    [Fact]
    public async Task SignInSyncsThenSignOutRevokesTheToken()
    {
        await StubServer.StartShared();
        var login = Route(NativeServices.ClassNote, "/api/auth/login", Array.Empty<(string, string)>());
        // A rejected login must throw with the server's message text unchanged.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => JsonAsync(login, null, new { username = "demo", password = "nope", rememberMe = false }));
        Assert.Equal("用户名或密码错误", wrong.Message);
        var answer = await JsonAsync(login, null, new { username = "demo", password = "demo123", rememberMe = false });
        var token = Text(answer, "token");
        Assert.NotEqual("", Text(Value(answer, "user"), "id"));
        Assert.Equal(JsonValueKind.Object, Value(Value(await JsonAsync(Route(NativeServices.ClassNote, "/api/me/planner"), token), "personal"), "schedule").ValueKind);
        Assert.NotEmpty(Items(await JsonAsync(Route(NativeServices.ClassNote, "/api/me/study-workspace"), token), "tasks"));
        Assert.NotEmpty(Items(await JsonAsync(Route(NativeServices.ClassNote, "/api/me/website"), token), "notes"));
        await JsonAsync(Route(NativeServices.ClassNote, "/api/auth/logout"), token, new { });
        // After logout the same token must be refused like any other failed request.
        await Assert.ThrowsAsync<InvalidOperationException>(() => JsonAsync(Route(NativeServices.ClassNote, "/api/me/planner"), token));
    }

    [Fact]
    public void RouteAppendsBelowTheBaseAndEscapesTheQuery()
    {
        // ServiceUri trims the spaces and, with no scheme given, yields https. Route keeps the
        // base path, so both a relative path and a slash-led one land below it.
        var root = ServiceUri(" sync.example.com/folia ");
        Assert.Equal("https://sync.example.com/folia/state", Route(root, "state").AbsoluteUri);
        // Query values are percent-encoded as UTF-8, including & and =, so they cannot split the
        // query.
        Assert.Equal("https://sync.example.com/folia/api/me/website?query=%E9%93%BE%E8%A1%A8%20%26%20a%3Db", Route(root, "/api/me/website", ("query", "链表 & a=b")).AbsoluteUri);
        // A + in a value is sent as %2B so the server does not read it as a space.
        Assert.Equal("http://127.0.0.1:5080/api/documents?filename=a%2Bb.pdf&title=x", Route(ServiceUri("http://127.0.0.1:5080"), "/api/documents", ("filename", "a+b.pdf"), ("title", "x")).AbsoluteUri);
    }

    // Each form the app calls sends the method, body and token it means; failures carry the server's message or a fallback.
    [Fact]
    public async Task JsonAsyncFormsAndFailures()
    {
        var app = WebApplication.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        app.MapMethods("/echo", ["GET", "POST", "PUT"], async (HttpRequest request) =>
            Results.Json(new { method = request.Method, auth = request.Headers.Authorization.ToString(), body = await new StreamReader(request.Body).ReadToEndAsync() }));
        app.MapGet("/ai", () => Results.Json(new { error = "AI 服务暂时不可用", code = "ai_provider_unavailable" }, statusCode: 503));
        app.MapGet("/bare", () => Results.StatusCode(502));
        await app.StartAsync();
        await using var server = app;
        var root = ServiceUri(app.Urls.First());
        var echo = Route(root, "echo");
        // Joins the echoed method, auth header and body, skipping empty parts, so a call with no
        // token or body shows only the method.
        string Sent(JsonElement answer) => string.Join(" ", new[] { "method", "auth", "body" }.Select(name => Text(answer, name)).Where(text => text.Length > 0));
        // JsonAsync sends GET without a body and POST once a body is given. A method passed as a
        // string or HttpMethod overrides that, and a null token sends no Authorization header.
        Assert.Equal("GET Bearer t", Sent(await JsonAsync(echo, "t")));
        Assert.Equal("POST Bearer t {\"a\":1}", Sent(await JsonAsync(echo, "t", new { a = 1 })));
        Assert.Equal("PUT Bearer t {\"a\":1}", Sent(await JsonAsync(echo, "t", "PUT", new Dictionary<string, object?> { ["a"] = 1 })));
        Assert.Equal("PUT Bearer t {\"a\":1}", Sent(await JsonAsync(echo, "t", new { a = 1 }, null, default, HttpMethod.Put, false)));
        Assert.Equal("POST", Sent(await JsonAsync(echo, null, HttpMethod.Post)));

        var declared = await Assert.ThrowsAsync<InvalidOperationException>(() => JsonAsync(Route(root, "ai"), "t"));
        Assert.Equal("AI 服务暂时不可用", declared.Message);
        // The 503 body's code maps to ProviderUnavailable. The bare 502 has no body, so its
        // message names the status and TryGetAiFailure returns false.
        Assert.True(TryGetAiFailure(declared, out var kind));
        Assert.Equal(AiErrorKind.ProviderUnavailable, kind);
        var bare = await Assert.ThrowsAsync<InvalidOperationException>(() => JsonAsync(Route(root, "bare"), "t"));
        Assert.Contains("502", bare.Message);
        Assert.False(TryGetAiFailure(bare, out _));
    }

    [Fact]
    public void ReadersGiveEmptyAnswersOnOddJson()
    {
        var json = JsonSerializer.Deserialize<JsonElement>("""{"n":7,"s":"x","f":1.5,"b":true,"a":[1,"2"],"o":{"k":1},"table":{"header":["h1","h2"],"rows":[["1","2"],"odd",[3]]}}""");
        // Text gives a number's raw text but is empty for booleans, objects and absent keys.
        // Number gives 0 for strings, fractions and absent keys.
        Assert.Equal(["7", "", "", ""], new[] { "n", "b", "o", "missing" }.Select(name => Text(json, name)));
        Assert.Equal("", Text(default, "s"));
        Assert.Equal([7, 0, 0, 0], new[] { "n", "s", "f", "missing" }.Select(name => Number(json, name)));
        // Value on an array yields Undefined, and Items on an object is empty.
        Assert.Equal(JsonValueKind.Undefined, Value(Value(json, "a"), "k").ValueKind);
        Assert.Empty(Items(json, "o"));
        Assert.Empty(Items(json));
        // Strings renders array elements as text, numbers included, and yields nothing for an
        // object.
        Assert.Equal(["1", "2"], JsonFingerprint.Strings(Value(json, "a")));
        Assert.Empty(JsonFingerprint.Strings(Value(json, "o")));
        // Rows that are not arrays are left out, since the exam page casts each row to an array.
        Assert.Equal("[[\"1\",\"2\"],[3]]", Table(json)["rows"]!.ToJsonString());
        Assert.Null(Table(Value(json, "o"))["header"]);
    }
}
