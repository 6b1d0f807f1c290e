using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using static ClassNote.Native.NativeServices;

namespace ClassNote.Native;

/// <summary>A song in the queue. Source is the service Name, or "本地" with Id holding the file path.</summary>
public sealed record NativeTrack(string Title, string Artist, string Source, string Id);

public interface IMusicService
{
    string Name { get; }
    Task<IReadOnlyList<NativeTrack>> SearchAsync(string query);
    Task<Uri> StreamAsync(string id);
    /// <summary>Returns LRC text, or "" when the service has none.</summary>
    Task<string> LyricsAsync(NativeTrack track);
}

/// <summary>
/// A Navidrome library through the Subsonic API it serves. Every request carries its own salt and
/// t = md5(password + salt), so the password itself never goes over the wire.
/// </summary>
public sealed class NavidromeService(Uri server, string user, string password) : IMusicService
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    public string Name => "Navidrome";

    /// <summary>Pings the server; a "failed" subsonic-response (wrong account, for one) throws.</summary>
    public Task ConnectAsync() => CallAsync("ping");

    public async Task<IReadOnlyList<NativeTrack>> SearchAsync(string query)
    {
        var body = await CallAsync("search3", ("query", query), ("songCount", "50"), ("artistCount", "0"), ("albumCount", "0"));
        return Items(Value(body, "searchResult3"), "song").Select(song => new NativeTrack(Text(song, "title"), Text(song, "artist"), Name, Text(song, "id"))).ToList();
    }

    public Task<Uri> StreamAsync(string id) => Task.FromResult(Url("stream", ("id", id)));

    public async Task<string> LyricsAsync(NativeTrack track)
    {
        var body = await CallAsync("getLyrics", ("artist", track.Artist), ("title", track.Title));
        return Text(Value(body, "lyrics"), "value");
    }

    Uri Url(string method, params (string Name, string Value)[] query)
    {
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        var token = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(password + salt))).ToLowerInvariant();
        return Route(server, "rest/" + method, [("u", user), ("t", token), ("s", salt), ("v", "1.16.1"), ("c", "ClassNote"), ("f", "json"), .. query]);
    }

    async Task<JsonElement> CallAsync(string method, params (string, string)[] query)
    {
        using var response = await Http.GetAsync(Url(method, query));
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var body = document.RootElement.GetProperty("subsonic-response").Clone();
        if (Text(body, "status") != "ok")
            throw new InvalidOperationException(Value(body, "error") is { ValueKind: not JsonValueKind.Undefined } error ? Text(error, "message") : "Subsonic request failed");
        return body;
    }
}

/// <summary>
/// NetEase Cloud Music through the open-source API server's routes. The QR login's check keeps the
/// cookie of a confirmed login and sends it with every later request.
/// </summary>
public sealed class NeteaseService(Uri api) : IMusicService
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    string cookie = "";
    public string Name => "网易云音乐";

    /// <summary>Gets a login key and its QR image; the image arrives as a data URL and is returned as PNG bytes.</summary>
    public async Task<(string Key, byte[] Image)> CreateCodeAsync()
    {
        var key = Text(Value(await CallAsync("login/qr/key"), "data"), "unikey");
        var image = Text(Value(await CallAsync("login/qr/create", ("key", key), ("qrimg", "true")), "data"), "qrimg");
        return (key, Convert.FromBase64String(image[(image.IndexOf(',') + 1)..]));
    }

    /// <summary>800 expired, 801 waiting for a scan, 802 scanned, 803 confirmed (the cookie is kept).</summary>
    public async Task<int> PollCodeAsync(string key)
    {
        var answer = await CallAsync("login/qr/check", ("key", key));
        var code = answer.GetProperty("code").GetInt32();
        if (code == 803) cookie = Text(answer, "cookie");
        return code;
    }

    public async Task<IReadOnlyList<NativeTrack>> SearchAsync(string query)
    {
        var songs = Items(Value(await Checked("cloudsearch", ("keywords", query), ("type", "1"), ("limit", "30")), "result"), "songs");
        return songs.Select(song => new NativeTrack(Text(song, "name"), string.Join(" / ", Items(song, "ar").Select(artist => Text(artist, "name"))), Name, Text(song, "id"))).ToList();
    }

    public async Task<Uri> StreamAsync(string id)
    {
        var url = Items(await Checked("song/url", ("id", id)), "data").Select(item => Text(item, "url")).FirstOrDefault("");
        return Uri.TryCreate(url, UriKind.Absolute, out var stream) ? stream : throw new InvalidOperationException("这首歌没有可播放的地址。");
    }

    public async Task<string> LyricsAsync(NativeTrack track) => Text(Value(await Checked("lyric", ("id", track.Id)), "lrc"), "lyric");

    async Task<JsonElement> Checked(string route, params (string, string)[] query)
    {
        var answer = await CallAsync(route, query);
        return Text(answer, "code") == "200" ? answer : throw new InvalidOperationException(Text(answer, "msg") is { Length: > 0 } message ? message : "网易云 API 请求失败");
    }

    async Task<JsonElement> CallAsync(string route, params (string Name, string Value)[] query)
    {
        // The timestamp keeps the API server from answering from its cache (the QR check needs a fresh answer).
        var all = query.Append(("timestamp", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)));
        if (cookie.Length > 0) all = all.Append(("cookie", cookie));
        using var response = await Http.GetAsync(Route(api, route, [.. all]));
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return document.RootElement.Clone();
    }
}

/// <summary>LRC lyrics as time-ordered (seconds, text) entries.</summary>
public static class TimedLyrics
{
    static readonly Regex Stamp = new(@"\G\[(\d+):(\d+(?:[.:]\d+)?)\]", RegexOptions.Compiled);
    static readonly Regex Offset = new(@"^\[offset:\s*([+-]?\d+)\s*\]$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// A line may carry several [mm:ss.xx] stamps, one entry each. [offset:+/-ms] moves every entry
    /// earlier by a positive value. Metadata tags ([ar:], [ti:] ...) and unstamped lines are skipped.
    /// </summary>
    public static IReadOnlyList<(double Time, string Text)> Parse(string text)
    {
        var offset = 0.0;
        var entries = new List<(double Time, string Text)>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (Offset.Match(line) is { Success: true } tag) { offset = int.Parse(tag.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0; continue; }
            var times = new List<double>();
            var position = 0;
            for (var match = Stamp.Match(line); match.Success; match = Stamp.Match(line, position))
            {
                times.Add(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 60 + double.Parse(match.Groups[2].Value.Replace(':', '.'), CultureInfo.InvariantCulture));
                position = match.Index + match.Length;
            }
            foreach (var time in times) entries.Add((time, line[position..].Trim()));
        }
        return entries.Select(entry => (Math.Max(0, entry.Time - offset), entry.Text)).OrderBy(entry => entry.Item1).ToList();
    }
}
