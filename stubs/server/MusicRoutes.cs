// Stand-ins for the music services the desktop talks to (not the real servers), in the ClassNote stand-in program:
//   /navidrome/rest/{method}  a Subsonic API subset as Navidrome serves it: ping, search3, stream, getLyrics (JSON answers).
//                             Token auth as the seeded --user / --password: u, t = md5(password + s), s; failures answer
//                             Subsonic's {"subsonic-response":{"status":"failed","error":{code,message}}}.
//   /netease/...              a NetEase Cloud Music API subset: login/qr/key, login/qr/create, login/qr/check, cloudsearch,
//                             song/url (needs the cookie of a confirmed login), lyric. A login advances as a phone
//                             would: first check 801 (waiting), second 802 (scanned), then 803 (confirmed, with a MUSIC_U
//                             cookie); a key unknown, used or older than two minutes answers 800. The QR image is a valid PNG
//                             but NOT a scannable QR code: it draws the bits of SHA-256(key) as a 16 x 16 pattern.
//   /folia/state, /folia/settings  the Folia sync service behind "Authorization: Bearer <SYNC_TOKEN>" (environment
//                             variable SYNC_TOKEN, default "folia-sync-token").
// Songs are the audio files under the --music folder: "Artist - Title.mp3" gives artist and title (else the file name is
// the title), a same-named .lrc file the lyrics. Subsonic ids are relative paths, NetEase ids 1-based positions.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.StaticFiles;

static class MusicRoutes
{
    sealed record Song(string Id, string File, string Title, string Artist);
    sealed class Login { public readonly DateTimeOffset Created = DateTimeOffset.UtcNow; public int Polls; }

    static readonly string[] AudioTypes = [".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".opus", ".wma", ".aiff"];
    static readonly ConcurrentDictionary<string, Login> Logins = new();
    static readonly ConcurrentDictionary<string, bool> Cookies = new();
    static readonly List<string> FoliaThemes = ["default"];
    static readonly JsonObject foliaSettings = new() { ["lyricsFontScale"] = 1.5 };

    public static void MapMusic(this WebApplication app)
    {
        // Store keeps the password to itself; the Subsonic token check reads it where Store.Seed does.
        var password = app.Configuration["password"] ?? "demo123";
        var syncToken = Environment.GetEnvironmentVariable("SYNC_TOKEN") is { Length: > 0 } token ? token : "folia-sync-token";

        app.MapGet("/navidrome/rest/{method}", (string method, HttpRequest request) =>
        {
            var query = request.Query;
            // Subsonic also accepts the password itself as p instead of t and s; this stub knows
            // only the token form, so a request that sends p alone gets error 10.
            if (string.IsNullOrEmpty(query["u"]) || string.IsNullOrEmpty(query["t"]) || string.IsNullOrEmpty(query["s"]))
                return Subsonic(10, "Required parameter is missing: u, t, s");
            if (query["u"] != Store.Account.Name || query["t"] != Md5(password + query["s"]))
                return Subsonic(40, "Wrong username or password");
            var songs = Songs();
            switch (method.Replace(".view", ""))
            {
                case "ping":
                    return Subsonic();
                case "search3":
                    // On a Subsonic server, search3 also returns artist and album lists and
                    // honours songOffset; this stub returns only songs and ignores songOffset,
                    // artistCount and albumCount.
                    var found = songs.Where(song => Matches(song, ((string?)query["query"] ?? "").Trim('"')))
                        .Take(int.TryParse(query["songCount"], out var count) ? count : 20)
                        .Select(song => (JsonNode)new JsonObject { ["id"] = song.Id, ["title"] = song.Title, ["artist"] = song.Artist, ["suffix"] = Path.GetExtension(song.File).TrimStart('.') });
                    return Subsonic(("searchResult3", new JsonObject { ["song"] = new JsonArray(found.ToArray()) }));
                case "stream":
                    var file = songs.FirstOrDefault(song => song.Id == query["id"]);
                    if (file is null) return Subsonic(70, "Song not found");
                    // Navidrome can transcode a stream when it is asked through format or
                    // maxBitRate; this stub ignores both and sends the file as stored, with range
                    // requests allowed.
                    return Results.File(file.File, new FileExtensionContentTypeProvider().TryGetContentType(file.File, out var type) ? type : "application/octet-stream", enableRangeProcessing: true);
                case "getLyrics":
                    var match = songs.FirstOrDefault(song => song.Title.Equals(query["title"], StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrEmpty(query["artist"]) || song.Artist.Equals(query["artist"], StringComparison.OrdinalIgnoreCase)));
                    var lyrics = match is null ? null : Lyrics(match);
                    return Subsonic(("lyrics", lyrics is null ? new JsonObject() : new JsonObject { ["artist"] = match!.Artist, ["title"] = match.Title, ["value"] = lyrics }));
                default:
                    return Subsonic(0, "Unknown method: " + method);
            }
        });

        app.MapGet("/netease/login/qr/key", () =>
        {
            var key = Store.NewId();
            Logins[key] = new();
            return Results.Json(new { code = 200, data = new { code = 200, unikey = key } });
        });
        app.MapGet("/netease/login/qr/create", (string key, string? qrimg, HttpRequest request) => Results.Json(new
        {
            code = 200,
            data = new { qrurl = $"{request.Scheme}://{request.Host}/netease/login?codekey={key}", qrimg = qrimg is "true" or "1" ? "data:image/png;base64," + Convert.ToBase64String(Png(key)) : "" },
        }));
        app.MapGet("/netease/login/qr/check", (string key) =>
        {
            if (!Logins.TryGetValue(key, out var login) || DateTimeOffset.UtcNow - login.Created > TimeSpan.FromMinutes(2))
            {
                Logins.TryRemove(key, out _);
                return Results.Json(new { code = 800, message = "二维码不存在或已过期", cookie = "" });
            }
            switch (Interlocked.Increment(ref login.Polls))
            {
                case 1: return Results.Json(new { code = 801, message = "等待扫码", cookie = "" });
                case 2: return Results.Json(new { code = 802, message = "授权中", cookie = "" });
            }
            Logins.TryRemove(key, out _);
            var music = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            Cookies[music] = true;
            return Results.Json(new { code = 803, message = "授权登陆成功", cookie = $"MUSIC_U={music}; Path=/;" });
        });
        app.MapGet("/netease/cloudsearch", (string? keywords, int? limit, int? offset) =>
            {
                var songs = Songs();
                // The NetEase cloudsearch route takes a type parameter that picks songs, albums,
                // artists and more; this stub ignores it and searches songs only.
                var found = songs.Select((song, index) => (Song: song, Id: index + 1)).Where(entry => Matches(entry.Song, keywords ?? ""))
                    .Skip(offset ?? 0).Take(limit ?? 30).Select(entry => (JsonNode)new JsonObject
                    {
                        ["id"] = entry.Id,
                        ["name"] = entry.Song.Title,
                        ["ar"] = new JsonArray(entry.Song.Artist.Length == 0 ? [] : [new JsonObject { ["name"] = entry.Song.Artist }]),
                    });
                var list = new JsonArray(found.ToArray());
                return Results.Json(new JsonObject { ["code"] = 200, ["result"] = new JsonObject { ["songs"] = list, ["songCount"] = list.Count } });
            });
        app.MapGet("/netease/song/url", (string id, string? cookie, HttpRequest request) =>
        {
            var login = Regex.Match(cookie ?? request.Headers.Cookie.ToString(), "MUSIC_U=([0-9a-f]+)");
            if (!login.Success || !Cookies.ContainsKey(login.Groups[1].Value)) return Results.Json(new { code = 301, msg = "需要登录" });
            var songs = Songs();
            var salt = Store.NewId();
            // NetEase answers with URLs on its own servers; this stub points each valid id at its
            // own Navidrome stream route, signed with a fresh salt.
            var data = id.Split(',').Select(text => int.TryParse(text, out var n) && n >= 1 && n <= songs.Count
                ? (object)new { id = n, url = $"{request.Scheme}://{request.Host}/navidrome/rest/stream?u={Uri.EscapeDataString(Store.Account.Name)}&t={Md5(password + salt)}&s={salt}&v=1.16.1&c=netease&f=json&id={Uri.EscapeDataString(songs[n - 1].Id)}", code = 200 }
                : new { id = text, url = (string?)null, code = 404 });
            return Results.Json(new { code = 200, data });
        });
        app.MapGet("/netease/lyric", (string id) =>
        {
            var songs = Songs();
            var lyric = int.TryParse(id, out var n) && n >= 1 && n <= songs.Count ? Lyrics(songs[n - 1]) : null;
            return Results.Json(new { code = 200, lrc = new { version = 1, lyric = lyric ?? "" } });
        });

        var folia = app.MapGroup("/folia").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString() == "Bearer " + syncToken ? await next(context) : Store.Error(401, "同步令牌无效。", "unauthorized"));
        folia.MapGet("/state", () => { lock (Store.Gate) return Results.Json(new { schemaVersion = 1, themeCount = FoliaThemes.Count }); });
        folia.MapGet("/settings", () => { lock (Store.Gate) return Results.Json(new JsonObject { ["data"] = foliaSettings.DeepClone() }); });
    }

    static List<Song> Songs()
    {
        if (Store.MusicFolder is not { } folder || !Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(file => AudioTypes.Contains(Path.GetExtension(file).ToLowerInvariant()))
            .Order(StringComparer.Ordinal).Select(file =>
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var dash = name.IndexOf(" - ", StringComparison.Ordinal);
                return new Song(Path.GetRelativePath(folder, file).Replace('\\', '/'), file, dash < 0 ? name : name[(dash + 3)..], dash < 0 ? "" : name[..dash]);
            }).ToList();
    }

    /// <summary>Every word of the query appears in "artist title"; an empty query matches all.</summary>
    static bool Matches(Song song, string query) =>
        query.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(word => (song.Artist + " " + song.Title).Contains(word, StringComparison.OrdinalIgnoreCase));

    static string? Lyrics(Song song) => Path.ChangeExtension(song.File, ".lrc") is var file && File.Exists(file) ? File.ReadAllText(file) : null;

    static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    static IResult Subsonic(params (string Name, JsonNode Value)[] fields)
    {
        // Subsonic servers answer in XML unless the request sets f=json; this stub builds JSON for
        // every request and ignores f.
        var body = new JsonObject { ["status"] = "ok", ["version"] = "1.16.1" };
        foreach (var (name, value) in fields) body[name] = value;
        return Results.Json(new JsonObject { ["subsonic-response"] = body });
    }

    static IResult Subsonic(int code, string message) => Results.Json(new JsonObject
    {
        ["subsonic-response"] = new JsonObject { ["status"] = "failed", ["version"] = "1.16.1", ["error"] = new JsonObject { ["code"] = code, ["message"] = message } },
    });

    /// <summary>An 8-bit grayscale PNG (not a QR code): SHA-256(key) as 16 x 16 modules of 10 px inside a 2-module white border.</summary>
    static byte[] Png(string key)
    {
        var bits = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        const int size = 20 * 10;
        var pixels = new MemoryStream();
        for (var y = 0; y < size; y++)
        {
            pixels.WriteByte(0); // filter type None
            for (var x = 0; x < size; x++)
            {
                int column = x / 10 - 2, row = y / 10 - 2;
                var dark = column is >= 0 and < 16 && row is >= 0 and < 16 && (bits[row * 2 + column / 8] >> (7 - column % 8) & 1) == 1;
                pixels.WriteByte(dark ? (byte)0 : (byte)255);
            }
        }
        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true)) pixels.WriteTo(zlib);
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", [.. BigEndian(size), .. BigEndian(size), 8, 0, 0, 0, 0]);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        var crc = 0xFFFFFFFFu;
        foreach (var value in body)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        png.Write(BigEndian(data.Length));
        png.Write(body);
        png.Write(BigEndian((int)~crc));
    }

    static byte[] BigEndian(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }
}
