/*
 * Starts StubServer on a free port with a temporary folder holding one WAV and its LRC file. It
 * then checks NavidromeService and NeteaseService for login, search, stream URLs and lyrics, and
 * checks TimedLyrics.Parse on its own. Each test builds and disposes its own server and folder
 * through Served.
 */
using Microsoft.AspNetCore.Builder;

namespace ClassNote.Tests;

// StubServer.Build seeds the static Store again (tokens and documents cleared), so this class runs apart, after the
// parallel classes that share StartShared's server.
[CollectionDefinition(nameof(MusicTests), DisableParallelization = true)]
[Collection(nameof(MusicTests))]
public class MusicTests
{
    static readonly HttpClient Http = new();

    sealed record Served(WebApplication App, string Folder) : IAsyncDisposable
    {
        public Uri Root => new(App.Urls.First());
        /// <summary>
        /// Stops the app before deleting its music folder recursively.
        /// </summary>
        public async ValueTask DisposeAsync() { await App.DisposeAsync(); Directory.Delete(Folder, true); }
    }

    /// <summary>The stand-in on a free port with a music folder of one song, "Band - Rain", and its lyrics.</summary>
    static async Task<Served> ServeAsync()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(folder, "Band - Rain.wav"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(folder, "Band - Rain.lrc"), "[00:01.00]rain");
        // Port 0 lets the system choose a free port, which Root reads back from App.Urls.
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--user", "demo", "--password", "demo123", "--music", folder, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        return new(app, folder);
    }

    [Fact]
    public async Task NavidromeSignsRequestsSearchesStreamsAndReadsLyrics()
    {
        await using var served = await ServeAsync();
        var root = served.Root;
        var service = new NavidromeService(new Uri(root, "navidrome"), "demo", "demo123");
        await service.ConnectAsync();

        var track = Assert.Single(await service.SearchAsync("Rain"));
        Assert.Equal(new NativeTrack("Rain", "Band", "Navidrome", "Band - Rain.wav"), track);
        // StreamAsync yields a URL, fetched with a plain HttpClient; the bytes must equal the
        // three written to the WAV.
        Assert.Equal([1, 2, 3], await Http.GetByteArrayAsync(await service.StreamAsync(track.Id)));
        Assert.Equal("[00:01.00]rain", await service.LyricsAsync(track));
        // A wrong password must make ConnectAsync throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new NavidromeService(new Uri(root, "navidrome"), "demo", "wrong").ConnectAsync());
    }

    [Fact]
    public async Task NeteaseQrLoginKeepsTheCookieForSearchSongUrlAndLyrics()
    {
        await using var served = await ServeAsync();
        var root = served.Root;
        var service = new NeteaseService(new Uri(root, "netease"));

        var (key, image) = await service.CreateCodeAsync();
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], image[..4]);
        // StreamAsync must refuse before the QR login completes. The three polls must then return
        // 801, 802 and 803 in order, after which search, stream and lyrics succeed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.StreamAsync("1"));
        foreach (var code in new[] { 801, 802, 803 }) Assert.Equal(code, await service.PollCodeAsync(key));

        var track = Assert.Single(await service.SearchAsync("Rain"));
        Assert.Equal(new NativeTrack("Rain", "Band", "网易云音乐", "1"), track);
        Assert.Equal([1, 2, 3], await Http.GetByteArrayAsync(await service.StreamAsync(track.Id)));
        Assert.Equal("[00:01.00]rain", await service.LyricsAsync(track));
    }

    [Fact]
    public void LyricsSplitStampsApplyTheOffsetAndSortByTime()
    {
        var lines = TimedLyrics.Parse("[ti:Song]\n[offset:+500]\n[00:10.50][01:02]chorus\r\n[00:03.25]first\nplain line\n[00:20:25] colon \n");
        // With the +500 offset, 0.5 s is subtracted, so 00:03.25 becomes 2.75 and 01:02 becomes
        // 61.5. A line with two stamps yields two entries, and the ti tag and the unstamped line
        // are dropped. 00:20:25 reads as 20.25, then 19.75, with its text trimmed. Results are
        // sorted by time.
        Assert.Equal(new (double, string)[] { (2.75, "first"), (10, "chorus"), (19.75, "colon"), (61.5, "chorus") }, lines);
        // A negative offset adds time, so 3.25 becomes 4.25.
        Assert.Equal(4.25, TimedLyrics.Parse("[offset:-1000]\n[00:03.25]late").Single().Time);
    }
}
