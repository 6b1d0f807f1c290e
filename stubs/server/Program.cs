// Stand-in for the ClassNote server (not the real one): one small ASP.NET Core program, all state in memory.
// Run: dotnet run --project stubs/server -- --urls http://127.0.0.1:5080 --user demo --password demo123 --music <folder>
//
// Shared API for the route files of other areas (static class XxxRoutes { public static void MapXxx(this WebApplication app) }):
//   Store.Authorize(HttpContext) -> User? (Id, Name): the signed-in user of the request's "Authorization: Bearer <token>", or null.
//   Store.Unauthorized            -> 401 {"error":"请先登录课记账号。"} to return when Authorize gives null.
//   Store.Error(status, message, code?) -> {"error": message, "code": code}; AI failures use the codes documented at the top
//                                   of src/Native/NativeServices.cs ("ai_provider_unavailable", "ai_quota_exceeded", "ai_rejected").
//   Store.Gate                     -> lock object; take it around any change of shared in-memory state.
//   Store.Documents                -> uploads of /api/documents by token (FileName, Title, ContentType, Bytes, Sha256).
//   Store.NewId(), Store.Now()     -> a 16-hex-character id; Unix time in milliseconds.
//   Store.Guard(context, action)   -> 401 when not signed in, else the action's result under Gate; Store.Str / Store.Int read
//                                   a JSON node's field as a string / number ("" / 0 when missing).
//   Store.MusicFolder              -> the --music folder (null when not given).
// Tests start it in-process with `await StubServer.StartShared()` (a free loopback port, demo / demo123, sets CLASSNOTE_SERVER).
using System.Text.Encodings.Web;

var app = StubServer.Build(args);
app.Run();

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
        var app = builder.Build();
        Store.Seed(app.Configuration["user"] ?? "demo", app.Configuration["password"] ?? "demo123", app.Configuration["music"]);
        app.MapCore();
        // area routes
        app.MapMusic();
        app.MapExam();
        app.MapStudy();
        return app;
    }

    static readonly Lazy<Task<Uri>> shared = new(async () =>
    {
        var app = Build(["--urls", "http://127.0.0.1:0", "--user", "demo", "--password", "demo123", "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        var address = new Uri(app.Urls.First());
        Environment.SetEnvironmentVariable("CLASSNOTE_SERVER", address.AbsoluteUri);
        return address;
    });

    /// <summary>For tests: the stand-in started once per process on a free loopback port (user demo, password demo123),
    /// with CLASSNOTE_SERVER pointed at it. All test classes share it, since the store is static.</summary>
    public static Task<Uri> StartShared() => shared.Value;
}
