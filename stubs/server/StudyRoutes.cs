// Stand-in for the ClassNote server's study routes (see Program.cs): the AI chat (events, stream, stop), the chat jobs and
// their history, the paper shelf and its analysis, knowledge cards, review cards and vocabulary. The AI replies and paper
// analyses are plain texts computed from the input, not a model's. In memory, one user, seeded with a few cards and words.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using static Store;

static class StudyRoutes
{
    // The streamed AI chat: the state GET /api/me/ai/events reads.
    static JsonObject chat = new() { ["sessionId"] = "", ["status"] = "", ["messages"] = new JsonArray(), ["latestMessage"] = new JsonObject(), ["latestUser"] = new JsonObject(), ["latestContent"] = "" };
    static readonly JsonArray history = [];
    static readonly Dictionary<string, JsonObject> jobs = [], papers = [], knowledge = [], reviews = [], words = [];
    static readonly Dictionary<string, string> jobRequests = [];
    static readonly HashSet<string> book = [];

    public static void MapStudy(this WebApplication app)
    {
        Seed();
        app.MapGet("/api/me/ai/events", (HttpContext context) => Guard(context, () => Results.Json(chat.DeepClone())));
        app.MapPost("/api/me/ai/chat/stream", async (HttpContext context, JsonObject body) =>
        {
            Task<bool> run;
            lock (Store.Gate)
            {
                if (Store.Authorize(context) is null) return Store.Unauthorized;
                var question = Str(body, "content").Trim();
                if (question.Length == 0) return Store.Error(400, "请输入问题。");
                if (Str(chat, "status") == "streaming") return Store.Error(409, "AI 正在回复上一个问题，请稍候。");
                var session = Str(body, "sessionId");
                chat["sessionId"] = session.Length > 0 ? session : Store.NewId();
                chat["status"] = "streaming"; chat["latestUser"] = new JsonObject { ["content"] = question }; chat["latestContent"] = "";
                chat["latestMessage"] = new JsonObject { ["id"] = Store.NewId() };
                Messages.Add(new JsonObject { ["id"] = Store.NewId(), ["role"] = "user", ["content"] = question });
                // The reply goes on when the desktop leaves the page; a stop ends it.
                // It completes even when the desktop's request has gone.
                run = Stream(Reply(question), () => Str(chat, "status") == "streaming", part => chat["latestContent"] = Str(chat, "latestContent") + part)
                    .ContinueWith(done =>
                    {
                        lock (Store.Gate)
                        {
                            if (!done.Result) return false;
                            chat["status"] = "completed";
                            Messages.Add(new JsonObject { ["id"] = Str(chat["latestMessage"] as JsonObject, "id"), ["role"] = "assistant", ["content"] = Str(chat, "latestContent") });
                            return true;
                        }
                    });
            }
            try { if (!await run.WaitAsync(context.RequestAborted)) return Store.Error(409, "已停止生成。"); }
            catch (OperationCanceledException) { return Results.Empty; }
            lock (Store.Gate) return Results.Json(chat.DeepClone());
        });
        app.MapPost("/api/me/ai/chat/stop", (HttpContext context) => Guard(context, () =>
        {
            if (Str(chat, "status") == "streaming") chat["status"] = "interrupted";
            return Results.Json(chat.DeepClone());
        }));

        // Chat jobs: a question runs as a job, polled until done, and then stands in the history.
        app.MapGet("/api/me/chats", (HttpContext context) => Guard(context, () => Results.Json(new JsonObject { ["chats"] = history.DeepClone() })));
        app.MapPost("/api/ai/chat/jobs", (HttpContext context, JsonObject body) => Guard(context, () =>
        {
            // The same requestId is answered with the job it made.
            if (jobRequests.TryGetValue(Str(body, "requestId"), out var made)) return Job(jobs[made]);
            if (jobs.Values.Any(job => Str(job, "status") == "running")) return Store.Error(409, "上一个问题仍在回答，请稍候。");
            var prompt = (body["messages"] as JsonArray ?? []).OfType<JsonObject>().LastOrDefault(message => Str(message, "role") == "user") is { } last ? Str(last, "content").Trim() : "";
            if (prompt.Length == 0) return Store.Error(400, "请输入问题。");
            var job = new JsonObject { ["id"] = Store.NewId(), ["status"] = "running", ["stage"] = "正在组织回答…", ["answer"] = "", ["prompt"] = prompt };
            jobs[Str(job, "id")] = job;
            if (Str(body, "requestId").Length > 0) jobRequests[Str(body, "requestId")] = Str(job, "id");
            _ = Finish(job, Stream(Reply(prompt), () => Str(job, "status") == "running", part => job["answer"] = Str(job, "answer") + part));
            return Job(job);
        }));
        app.MapGet("/api/ai/chat/jobs/active", (HttpContext context) => Guard(context, () =>
            Results.Json(new JsonObject { ["job"] = jobs.Values.FirstOrDefault(job => Str(job, "status") == "running")?.DeepClone() })));
        app.MapGet("/api/ai/chat/jobs/{id}", (HttpContext context, string id) => Guard(context, () =>
            jobs.TryGetValue(id, out var job) ? Job(job) : Store.Error(404, "这个回答不存在。")));
        app.MapPost("/api/ai/chat/jobs/{id}/cancel", (HttpContext context, string id) => Guard(context, () =>
        {
            if (!jobs.TryGetValue(id, out var job)) return Store.Error(404, "这个回答不存在。");
            if (Str(job, "status") == "running") { job["status"] = "cancelled"; job["stage"] = "已停止生成。"; }
            return Job(job);
        }));

        // Papers: analysed from pasted text or an uploaded document into passages and sentences.
        app.MapGet("/api/me/papers", (HttpContext context) => Guard(context, () =>
            Results.Json(new JsonObject { ["papers"] = new JsonArray(papers.Values.OrderByDescending(paper => (long)paper["createdAt"]!).Select(paper => paper.DeepClone()).ToArray()) })));
        app.MapPost("/api/me/papers/analyze", (HttpContext context, JsonObject body) => Guard(context, () =>
        {
            var text = Str(body, "sourceText");
            var token = Str(body, "sourceDocumentToken");
            if (token.Length > 0)
            {
                if (!Store.Documents.TryGetValue(token, out var document)) return Store.Error(404, "文件不存在或已过期，请重新上传。");
                text = DocumentText(document);
            }
            var paper = Analyze(Str(body, "title").Trim(), text);
            if (paper is null) return Store.Error(400, token.Length > 0 ? "未能从文件中读出正文，请粘贴论文正文。" : "请粘贴论文正文。");
            papers[Str(paper, "id")] = paper;
            return Results.Json(paper.DeepClone());
        }));
        app.MapPost("/api/me/papers/{id}/evaluate", (HttpContext context, string id, JsonObject body) => Guard(context, () =>
        {
            if (Passage(id, body) is not { } passage) return Store.Error(404, "论文或段落不存在。");
            // Acceptable: an answer of a few words that takes up at least two characters in a row from the passage.
            var answer = Str(body, "answer").Trim();
            var source = string.Concat((passage["sentences"] as JsonArray)!.Select(sentence => Str(sentence as JsonObject, "original")));
            var acceptable = answer.Length >= 4 && Enumerable.Range(0, answer.Length - 1).Any(i => source.Contains(answer.Substring(i, 2)));
            return Results.Json(new JsonObject { ["rubric"] = new JsonObject { ["acceptable"] = acceptable } });
        }));
        app.MapPost("/api/me/papers/{id}/advance", (HttpContext context, string id, JsonObject body) => Guard(context, () =>
        {
            if (Passage(id, body) is null) return Store.Error(404, "论文或段落不存在。");
            var paper = papers[id];
            paper["currentIndex"] = Math.Min(Int(body, "passageIndex") + 1, paper["script"]!.AsArray().Count - 1);
            return Results.Json(paper.DeepClone());
        }));

        // Knowledge cards: search, favourite, mastered.
        app.MapGet("/api/me/learning/knowledge", (HttpContext context, string? query) => Guard(context, () => Results.Json(new JsonObject
        {
            ["cards"] = new JsonArray(knowledge.Values.Where(card => new[] { "title", "subject", "content" }.Any(name => Str(card, name).Contains((query ?? "").Trim(), StringComparison.OrdinalIgnoreCase))).Select(card => card.DeepClone()).ToArray())
        })));
        foreach (var flag in new[] { "favorite", "mastered" })
            app.MapPost("/api/me/learning/knowledge/{id}/" + flag, (HttpContext context, string id, JsonObject body) => Guard(context, () =>
            {
                if (!knowledge.TryGetValue(id, out var card)) return Store.Error(404, "知识卡不存在。");
                card[flag] = body[flag] is JsonValue value && value.TryGetValue<bool>(out var on) && on;
                return Results.Json(card.DeepClone());
            }));

        // Review cards: the due ones (or all, for practice); the exam bank adds them; a recall grade moves the due date.
        app.MapGet("/api/me/learning/review-cards", (HttpContext context) => Guard(context, () => Cards(card => (long)card["due"]! <= Store.Now())));
        app.MapGet("/api/me/learning/review-cards/practice", (HttpContext context) => Guard(context, () => Cards(_ => true)));
        app.MapPost("/api/me/learning/review-cards", (HttpContext context, JsonObject body) => Guard(context, () =>
        {
            var question = Str(body, "questionId");
            if (question.Length == 0) return Store.Error(400, "缺少题目。");
            // A question already on a card is not added twice.
            var card = reviews.Values.FirstOrDefault(card => Str(card, "source") == Str(body, "source") && Str(card, "questionId") == question)
                ?? AddReview($"{Str(body, "source")} 题 {question}：回忆正确选项和易错点。", "回到「考研题库」找到这道题，核对答案与解析。", Str(body, "source"), question);
            return Results.Json(new JsonObject { ["card"] = card.DeepClone() });
        }));
        app.MapPost("/api/me/learning/review-cards/{id}/grade", (HttpContext context, string id, JsonObject body) => Guard(context, () =>
        {
            if (!reviews.TryGetValue(id, out var card)) return Store.Error(404, "复习卡不存在。");
            var interval = (int)card["interval"]!;
            // again: in ten minutes and the interval starts over; hard keeps the interval, good doubles it, easy triples it.
            interval = Str(body, "grade") switch { "again" => 0, "hard" => Math.Max(1, interval), "good" => Math.Max(1, interval * 2), "easy" => Math.Max(3, interval * 3), _ => -1 };
            if (interval < 0) return Store.Error(400, "请选择回忆情况。");
            var due = DateTimeOffset.UtcNow + (interval == 0 ? TimeSpan.FromMinutes(10) : TimeSpan.FromDays(interval));
            card["interval"] = interval; card["due"] = due.ToUnixTimeMilliseconds();
            var result = card.DeepClone().AsObject();
            result["dueText"] = due.ToLocalTime().ToString("MM-dd HH:mm");
            return Results.Json(result);
        }));

        // Vocabulary: five word cards a day in turn, and the word book.
        app.MapGet("/api/me/learning/vocabulary/today", (HttpContext context) => Guard(context, () =>
            Words(words.Values.Skip(DateTime.Today.DayOfYear % words.Count).Concat(words.Values).Take(5))));
        app.MapGet("/api/me/learning/vocabulary/book", (HttpContext context) => Guard(context, () => Words(words.Values.Where(word => book.Contains(Str(word, "id"))))));
        app.MapPost("/api/me/learning/vocabulary/book", (HttpContext context, JsonObject body) => Guard(context, () =>
        {
            var id = Str(body, "wordId");
            if (!words.ContainsKey(id)) return Store.Error(404, "单词不存在。");
            if (body["saved"] is JsonValue value && value.TryGetValue<bool>(out var saved) && saved) book.Add(id); else book.Remove(id);
            return Words(words.Values.Where(word => book.Contains(Str(word, "id"))));
        }));
    }

    static JsonArray Messages => chat["messages"]!.AsArray();

    static IResult Job(JsonObject job) => Results.Json(new JsonObject { ["job"] = job.DeepClone() });

    static IResult Cards(Func<JsonObject, bool> which) => Results.Json(new JsonObject { ["cards"] = new JsonArray(reviews.Values.Where(which).OrderBy(card => (long)card["due"]!).Select(card => card.DeepClone()).ToArray()) });

    static IResult Words(IEnumerable<JsonObject> list) => Results.Json(new JsonObject
    {
        ["words"] = new JsonArray(list.Select(word => { var copy = word.DeepClone().AsObject(); copy["saved"] = book.Contains(Str(word, "id")); return (JsonNode)copy; }).ToArray())
    });

    /// <summary>The stand-in's answer, made from the question.</summary>
    static string Reply(string question) =>
        $"关于「{(question.Length > 40 ? question[..40] + "…" : question)}」，可以分三步理解：\n1. 用一句话说出它是什么；\n2. 举一个具体的例子；\n3. 说明它和相近概念的区别。\n先试着自己回答第 1 步，再继续追问。";

    /// <summary>Hands the text on a few characters at a time; false when it was stopped first.</summary>
    static async Task<bool> Stream(string text, Func<bool> running, Action<string> append)
    {
        for (var at = 0; at < text.Length; at += 8)
        {
            await Task.Delay(250);
            lock (Store.Gate) { if (!running()) return false; append(text.Substring(at, Math.Min(8, text.Length - at))); }
        }
        return true;
    }

    static async Task Finish(JsonObject job, Task<bool> run)
    {
        if (!await run) return;
        lock (Store.Gate)
        {
            job["status"] = "done"; job["stage"] = "已完成。";
            history.Add(new JsonObject { ["role"] = "user", ["content"] = Str(job, "prompt") });
            history.Add(new JsonObject { ["role"] = "assistant", ["content"] = Str(job, "answer") });
        }
    }

    /// <summary>The text of an uploaded document: a DOCX's paragraphs, the strings a PDF's text operators show, else UTF-8.</summary>
    internal static string DocumentText(StoredDocument document)
    {
        if (document.Bytes.AsSpan().StartsWith("PK"u8))
        {
            try
            {
                using var zip = new ZipArchive(new MemoryStream(document.Bytes));
                if (zip.GetEntry("word/document.xml") is not { } entry) return "";
                using var xml = entry.Open();
                XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                return string.Join("\n\n", XDocument.Load(xml).Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
            }
            catch (Exception error) when (error is InvalidDataException or System.Xml.XmlException) { return ""; }
        }
        if (!document.Bytes.AsSpan().StartsWith("%PDF"u8)) return Encoding.UTF8.GetString(document.Bytes);
        // A PDF's content streams, inflated where they are compressed: its (literal strings), a line at each text object's end.
        var latin = Encoding.Latin1.GetString(document.Bytes);
        var text = new StringBuilder();
        foreach (Match stream in Regex.Matches(latin, @"stream\r?\n([\s\S]*?)endstream"))
        {
            var content = stream.Groups[1].Value;
            try { using var inflate = new ZLibStream(new MemoryStream(Encoding.Latin1.GetBytes(content)), CompressionMode.Decompress); content = Encoding.Latin1.GetString(ReadAll(inflate)); }
            catch (InvalidDataException) { }
            foreach (Match shown in Regex.Matches(content, @"\(((?:\\.|[^\\)])*)\)|\bET\b|T\*"))
                text.Append(shown.Groups[1].Success ? Regex.Replace(shown.Groups[1].Value, @"\\(.)", "$1") : "\n");
        }
        return text.ToString();
    }

    static byte[] ReadAll(Stream stream) { using var buffer = new MemoryStream(); stream.CopyTo(buffer); return buffer.ToArray(); }

    /// <summary>Passages at blank lines, sentences at their end marks; each passage gets its gist and one evidence question.</summary>
    static JsonObject? Analyze(string title, string text)
    {
        var passages = Regex.Split(text.Replace("\r", ""), @"\n\s*\n")
            .Select(passage => Regex.Split(passage, @"(?<=[。！？!?])|(?<=\.)\s+|\n").Select(sentence => sentence.Trim()).Where(sentence => sentence.Length > 0).ToArray())
            .Where(sentences => sentences.Length > 0).ToArray();
        if (passages.Length == 0) return null;
        static string Clip(string value, int length) => value.Length > length ? value[..length] + "…" : value;
        var script = passages.Select(sentences => (JsonNode)new JsonObject
        {
            ["conversion"] = $"这一段共 {sentences.Length} 句，围绕“{Clip(sentences[0], 40)}”展开。",
            ["sentences"] = new JsonArray(sentences.Select((sentence, i) => (JsonNode)new JsonObject
            {
                ["original"] = sentence,
                ["explanation"] = $"第 {i + 1} 句：" + (i == 0 ? "提出本段的话题。" : i == sentences.Length - 1 ? "收束本段，给出结论。" : "展开前一句的内容。")
            }).ToArray()),
            ["evidenceQuestions"] = new JsonArray(new JsonObject { ["question"] = $"这一段用什么支持“{Clip(sentences[0], 30)}”？" })
        }).ToArray();
        return new JsonObject
        {
            ["id"] = Store.NewId(), ["title"] = title.Length > 0 ? title : Clip(passages[0][0], 30), ["summary"] = Clip(passages[0][0], 80),
            ["currentIndex"] = 0, ["studyState"] = new JsonObject { ["state"] = "ready" }, ["script"] = new JsonArray(script), ["createdAt"] = Store.Now()
        };
    }

    static JsonObject? Passage(string id, JsonObject body) =>
        papers.TryGetValue(id, out var paper) && paper["script"]!.AsArray().ElementAtOrDefault((int)Int(body, "passageIndex")) is JsonObject passage ? passage : null;

    static JsonObject AddReview(string front, string back, string source = "", string question = "")
    {
        var card = new JsonObject { ["id"] = Store.NewId(), ["front"] = front, ["back"] = back, ["source"] = source, ["questionId"] = question, ["interval"] = 0, ["due"] = Store.Now() };
        reviews[Str(card, "id")] = card;
        return card;
    }

    static void Seed()
    {
        lock (Store.Gate)
        {
            (string Title, string Subject, string Content)[] cards =
            [
                ("TCP 三次握手", "计算机网络", "客户端发 SYN，服务器回 SYN+ACK，客户端再发 ACK；第三次握手防止已失效的连接请求被建立。"),
                ("进程与线程", "操作系统", "进程是资源分配的单位，线程是调度的单位；同一进程的线程共享地址空间和打开的文件。"),
                ("B 树与 B+ 树", "数据结构", "B+ 树的数据都在叶结点，叶结点用指针相连，便于范围查询；B 树的内部结点也存数据。"),
                ("Cache 映射方式", "计算机组成原理", "直接映射、全相联映射和组相联映射；组相联在命中率与硬件代价之间折中。"),
                ("页面置换算法", "操作系统", "OPT、FIFO、LRU 与 CLOCK；FIFO 可能出现 Belady 异常，LRU 不会。"),
            ];
            knowledge.Clear(); reviews.Clear(); words.Clear(); book.Clear();
            foreach (var (title, subject, content) in cards)
            {
                var id = Store.NewId();
                knowledge[id] = new JsonObject { ["id"] = id, ["title"] = title, ["subject"] = subject, ["content"] = content, ["favorite"] = false, ["mastered"] = false };
            }
            foreach (var (title, _, content) in cards.Take(3)) AddReview(title + " 是什么？", content);
            foreach (var (word, phonetic, meaning, example) in new[]
            {
                ("algorithm", "/ˈælɡəˌrɪðəm/", "n. 算法", "Dijkstra's algorithm finds shortest paths."),
                ("concurrency", "/kənˈkʌrənsi/", "n. 并发", "Threads bring concurrency to a program."),
                ("protocol", "/ˈproʊtəˌkɔːl/", "n. 协议", "HTTP is an application-layer protocol."),
                ("hypothesis", "/haɪˈpɑːθəsɪs/", "n. 假设", "The experiment tests the hypothesis."),
                ("evidence", "/ˈevɪdəns/", "n. 证据", "The paper gives evidence for its claim."),
                ("derive", "/dɪˈraɪv/", "v. 推导", "We derive the formula from the definition."),
                ("efficient", "/ɪˈfɪʃnt/", "adj. 高效的", "Binary search is efficient on sorted data."),
                ("approximate", "/əˈprɑːksɪmət/", "adj. 近似的", "The result is an approximate value."),
            })
            {
                var id = Store.NewId();
                words[id] = new JsonObject { ["id"] = id, ["word"] = word, ["phonetic"] = phonetic, ["meaning"] = meaning, ["example"] = example };
            }
        }
    }
}
