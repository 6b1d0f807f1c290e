/*
 * Drives the ClassNote API end to end against the shared StubServer. Each test signs in as the
 * demo account for a bearer token, then runs either a document upload through paper analysis,
 * judging and advancing, or a streamed chat reply and its stop. Requests go through the
 * NativeServices helpers, and answers are read with Text, Value, Items and Number.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using static ClassNote.Native.NativeServices;

namespace ClassNote.Tests;

public class LearningTests
{
    static async Task<string> SignInAsync()
    {
        // StartShared is awaited before every sign-in, so whichever test runs first starts the
        // server. The login answer's token property is the bearer that later calls pass.
        await StubServer.StartShared();
        return Text(await JsonAsync(Route(NativeServices.ClassNote, "/api/auth/login"), null, new { username = "demo", password = "demo123", rememberMe = false }), "token");
    }

    static Uri Api(string path) => Route(NativeServices.ClassNote, "/api/" + path);

    // The events report the reply streaming once the request has reached the server.
    static async Task StreamingAsync(string token)
    {
        // Polls up to 100 times at 50 ms, about five seconds. It then asserts once more, so a
        // timeout fails showing the actual status instead of carrying on.
        for (var wait = 0; wait < 100 && Text(await JsonAsync(Api("me/ai/events"), token), "status") != "streaming"; wait++) await Task.Delay(50);
        Assert.Equal("streaming", Text(await JsonAsync(Api("me/ai/events"), token), "status"));
    }

    // UploadPaperAsync's steps (upload through PostDocumentAsync, state, analyze), then the shelf, judge and advance.
    [Fact]
    public async Task UploadedDocumentBecomesAPaperThatIsJudgedAndAdvanced()
    {
        var token = await SignInAsync();
        var docx = new MemoryStream();
        // Builds a minimal docx in memory: a zip holding only word/document.xml with two
        // paragraphs. Passing true keeps docx open after the archive is disposed, and that
        // disposal writes the entry out.
        using (var zip = new ZipArchive(docx, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("""<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>缓存提高速度。</w:t></w:r><w:r><w:t>LRU 命中率更高。</w:t></w:r></w:p><w:p><w:r><w:t>结论是使用 LRU。</w:t></w:r></w:p></w:body></w:document>""");
        var document = await PostDocumentAsync(Route(NativeServices.ClassNote, "/api/documents", ("filename", "缓存.docx"), ("title", "缓存")), token,
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document", () => Task.FromResult<Stream>(new MemoryStream(docx.ToArray())), CancellationToken.None);
        var state = await JsonAsync(Api($"documents/{Uri.EscapeDataString(document)}/state"), token);
        // The state's extraction field is itself a JSON string. It is parsed a second time to get
        // the sha256 that analyze expects as normalizedTextHash.
        var hash = JsonSerializer.Deserialize<JsonElement>(Text(state, "extraction")).GetProperty("sha256").GetString();
        var paper = await JsonAsync(Api("me/papers/analyze"), token, new { title = "缓存", sourceDocumentToken = document, normalizedTextHash = hash, sourceType = "docx" });

        Assert.Equal("ready", Text(Value(paper, "studyState"), "state"));
        Assert.NotEmpty(Items(paper, "script"));
        Assert.Contains(Items(await JsonAsync(Api("me/papers"), token), "papers"), listed => Text(listed, "id") == Text(paper, "id"));
        var id = Text(paper, "id");
        Assert.True(Value(await JsonAsync(Api($"me/papers/{id}/evaluate"), token, new { passageIndex = 0, question = "", answer = "LRU 命中率高" }), "rubric").GetProperty("acceptable").GetBoolean());
        Assert.Equal(1, Number(await JsonAsync(Api($"me/papers/{id}/advance"), token, new { passageIndex = 0 }), "currentIndex"));
    }

    // SubmitAsync's stream request runs while the events show it streaming and ends completed; a stop ends it with
    // the server's message and leaves the state interrupted, as MessageState reads it.
    [Fact]
    public async Task ChatStreamsToCompletedAndStopInterrupts()
    {
        var token = await SignInAsync();
        var reply = JsonAsync(Api("me/ai/chat/stream"), token, new { content = "什么是 LRU？", sessionId = "" }, cancellationToken: CancellationToken.None, nonInteractiveAi: false);
        await StreamingAsync(token);
        // The request was started without awaiting so the events check could see it in flight.
        // Awaiting it now yields the completed session.
        var done = await reply;
        Assert.Equal(("completed", "什么是 LRU？"), (Text(done, "status"), Text(Value(done, "latestUser"), "content")));
        Assert.Equal(Text(Value(done, "latestMessage"), "id"), Text(Items(done, "messages").Last(), "id"));

        var stopped = JsonAsync(Api("me/ai/chat/stream"), token, new { content = "再讲一遍", sessionId = Text(done, "sessionId") });
        await StreamingAsync(token);
        await JsonAsync(Api("me/ai/chat/stop"), token, new { });
        // Stopping makes the pending stream request fail with InvalidOperationException, and the
        // events then report interrupted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => stopped);
        Assert.Equal("interrupted", Text(await JsonAsync(Api("me/ai/events"), token), "status"));
    }
}
