using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ClassNote.Tests;

public class MusicTests
{
    /// <summary>Answers every request on a free 127.0.0.1 port with answer(path, query) as JSON.</summary>
    static HttpListener Serve(Func<string, NameValueCollection, string> answer, out Uri root)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(answer(context.Request.Url!.AbsolutePath, context.Request.QueryString));
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch (Exception) when (!listener.IsListening) { }
            }
        });
        root = new($"http://127.0.0.1:{port}/");
        return listener;
    }

    static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    [Fact]
    public async Task NavidromeSignsRequestsSearchesStreamsAndReadsLyrics()
    {
        using var server = Serve((path, query) =>
        {
            var body = query["u"] != "demo" || query["t"] != Md5("demo123" + query["s"]) || query["f"] != "json"
                ? "\"status\":\"failed\",\"error\":{\"code\":40,\"message\":\"Wrong username or password\"}"
                : path switch
                {
                    "/music/rest/search3" => "\"status\":\"ok\",\"searchResult3\":{\"song\":[{\"id\":\"s1\",\"title\":\"" + query["query"] + "\",\"artist\":\"Band\"}]}",
                    "/music/rest/getLyrics" => "\"status\":\"ok\",\"lyrics\":{\"value\":\"[00:01.00]" + query["artist"] + " " + query["title"] + "\"}",
                    _ => "\"status\":\"ok\"",
                };
            return "{\"subsonic-response\":{" + body + "}}";
        }, out var root);
        var service = new NavidromeService(new Uri(root, "music"), "demo", "demo123");
        await service.ConnectAsync();

        var track = Assert.Single(await service.SearchAsync("Rain"));
        Assert.Equal(new NativeTrack("Rain", "Band", "Navidrome", "s1"), track);
        var stream = await service.StreamAsync("s1");
        Assert.StartsWith(root + "music/rest/stream?u=demo&t=", stream.AbsoluteUri);
        Assert.Contains("&id=s1", stream.Query);
        Assert.Equal("[00:01.00]Band Rain", await service.LyricsAsync(track));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new NavidromeService(new Uri(root, "music"), "demo", "wrong").ConnectAsync());
    }

    [Fact]
    public async Task NeteaseQrLoginKeepsTheCookieForSearchSongUrlAndLyrics()
    {
        var polls = 0;
        using var server = Serve((path, query) => path switch
        {
            "/login/qr/key" => "{\"code\":200,\"data\":{\"code\":200,\"unikey\":\"k1\"}}",
            "/login/qr/create" when query["key"] == "k1" && query["qrimg"] == "true" => "{\"code\":200,\"data\":{\"qrimg\":\"data:image/png;base64,iVBORw==\"}}",
            "/login/qr/check" when query["key"] == "k1" => ++polls switch
            {
                1 => "{\"code\":801}",
                2 => "{\"code\":802}",
                _ => "{\"code\":803,\"cookie\":\"MUSIC_U=abc; Path=/;\"}",
            },
            "/login/qr/check" => "{\"code\":800}",
            "/cloudsearch" => "{\"code\":200,\"result\":{\"songs\":[{\"id\":42,\"name\":\"" + query["keywords"] + "\",\"ar\":[{\"name\":\"A\"},{\"name\":\"B\"}]}]}}",
            "/song/url" when query["cookie"] == "MUSIC_U=abc; Path=/;" => "{\"code\":200,\"data\":[{\"id\":" + query["id"] + ",\"url\":\"http://127.0.0.1/" + query["id"] + ".mp3\"}]}",
            "/lyric" => "{\"code\":200,\"lrc\":{\"lyric\":\"[00:02.00]" + query["id"] + "\"}}",
            _ => "{\"code\":301,\"msg\":\"需要登录\"}",
        }, out var root);
        var service = new NeteaseService(root);

        var (key, image) = await service.CreateCodeAsync();
        Assert.Equal("k1", key);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, image);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.StreamAsync("42"));
        foreach (var code in new[] { 801, 802, 803 }) Assert.Equal(code, await service.PollCodeAsync(key));
        Assert.Equal(800, await service.PollCodeAsync("old"));

        var track = Assert.Single(await service.SearchAsync("Sea"));
        Assert.Equal(new NativeTrack("Sea", "A / B", "网易云音乐", "42"), track);
        Assert.Equal("http://127.0.0.1/42.mp3", (await service.StreamAsync(track.Id)).AbsoluteUri);
        Assert.Equal("[00:02.00]42", await service.LyricsAsync(track));
    }

    [Fact]
    public void LyricsSplitStampsApplyTheOffsetAndSortByTime()
    {
        var lines = TimedLyrics.Parse("[ti:Song]\n[offset:+500]\n[00:10.50][01:02]chorus\r\n[00:03.25]first\nplain line\n[00:20:25] colon \n");
        Assert.Equal(new (double, string)[] { (2.75, "first"), (10, "chorus"), (19.75, "colon"), (61.5, "chorus") }, lines);
        Assert.Equal(4.25, TimedLyrics.Parse("[offset:-1000]\n[00:03.25]late").Single().Time);
    }
}
