// Stand-in for the ClassNote server's own routes that the desktop calls (see Program.cs): sign-in, planner and its actions
// and import, study-workspace tasks, website notes, the older /api/notes editor and document uploads. In memory, one user.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Store;

static class CoreRoutes
{
    const string Stale = "课表已在别处更新，请先同步后重试。";
    static int scheduleRevision, plannerRevision;
    static JsonObject schedule = [], planner = [];
    static readonly Dictionary<string, JsonObject> tasks = [], notes = [];

    public static void MapCore(this WebApplication app)
    {
        Seed();
        app.MapPost("/api/auth/login", (JsonObject body) => Store.Login(Str(body, "username"), Str(body, "password")) is { } token
            ? Results.Json(new { token, user = new { id = Store.Account.Id, username = Store.Account.Name } })
            : Store.Error(401, "用户名或密码错误"));
        app.MapPost("/api/auth/logout", (HttpContext context) => { Store.Logout(context); return Results.Json(new { }); });

        app.MapGet("/api/me/planner", (HttpContext context) => Guard(context, PlannerState));
        app.MapPost("/api/me/planner/actions", (HttpContext context, JsonObject body) => Guard(context, () =>
        {
            if (Int(body, "expectedScheduleRevision") != scheduleRevision || Int(body, "expectedPlannerRevision") != plannerRevision) return Store.Error(409, Stale, "revision_conflict");
            if (Str(body, "type") == "settings-save")
            {
                if (body["periodTimes"] is not JsonObject times) return Store.Error(400, "节次时间无效。");
                schedule["periodTimes"] = times.DeepClone(); scheduleRevision++;
            }
            else if (Str(body, "type") == "course-save")
            {
                if (body["course"] is not JsonObject course || Str(course, "name").Trim().Length == 0 || Int(course, "startPeriod") < 1 || Int(course, "startPeriod") > Int(course, "endPeriod"))
                    return Store.Error(400, "请填写课程名称和有效的起止节次。");
                var id = Str(body, "courseId");
                var existing = Entries.OfType<JsonObject>().FirstOrDefault(entry => Str(entry, "id") == id);
                if (id.Length > 0 && existing is null) return Store.Error(404, "课程不存在，请先同步课表。");
                if (Str(body, "scope") == "occurrence")
                {
                    // A one-off change is an override of that day ("courseId@yyyy-MM-dd") in the planner.
                    if (existing is null || !DateOnly.TryParseExact(Str(body, "date"), "yyyy-MM-dd", out _)) return Store.Error(400, "只能修改已有课程的某一次上课。");
                    planner["overrides"]![id + "@" + Str(body, "date")] = course.DeepClone(); plannerRevision++;
                }
                else
                {
                    if (existing is null) Entries.Add(existing = new JsonObject { ["id"] = Store.NewId(), ["enabled"] = true });
                    foreach (var (key, value) in course) existing[key] = value?.DeepClone();
                    scheduleRevision++;
                }
            }
            else return Store.Error(400, "不支持的课表操作。");
            return PlannerState();
        }));
        app.MapPost("/api/me/planner/import-preview", (HttpContext context, JsonObject body) => Guard(context, () =>
        {
            if (body["schedule"] is not JsonObject incoming || incoming["entries"] is not JsonArray entries) return Store.Error(400, "未找到课表 entries。");
            var items = entries.OfType<JsonObject>().Select(entry => new { name = Str(entry, "name"), text = Describe(entry) + (Exists(entry) ? " · 已存在，跳过" : " · 新增") }).ToArray();
            var source = Str(incoming["meta"] as JsonObject, "schoolName");
            return Results.Json(new { scheduleRevision, plannerRevision, source = source.Length > 0 ? source : "JSON 课表", items });
        }));
        app.MapPost("/api/me/planner/import", (HttpContext context, JsonObject body) => Guard(context, () =>
        {
            if (Int(body, "plannerRevision") != plannerRevision) return Store.Error(409, Stale, "revision_conflict");
            if (body["schedule"] is not JsonObject incoming || incoming["entries"] is not JsonArray entries) return Store.Error(400, "未找到课表 entries。");
            // Merging appends the courses not already there (same name, weekday and periods) under new ids.
            foreach (var entry in entries.OfType<JsonObject>().Where(entry => !Exists(entry)))
            {
                var copy = entry.DeepClone().AsObject(); copy["id"] = Store.NewId(); Entries.Add(copy);
            }
            scheduleRevision++; plannerRevision++;
            return PlannerState();
        }));

        app.MapGet("/api/me/study-workspace", (HttpContext context) => Guard(context, () =>
            Results.Json(new { tasks = tasks.Values.OrderByDescending(task => Int(task, "updatedAt")).Select(task => task.DeepClone()).ToArray() })));
        app.MapPut("/api/me/study-workspace/tasks/{id}", (HttpContext context, string id, JsonObject body) => Guard(context, () =>
        {
            if (Str(body, "title").Trim().Length == 0) return Store.Error(400, "任务标题不能为空。");
            // The client sends back the updatedAt it read, 0 for a new task.
            tasks.TryGetValue(id, out var old);
            if (Int(body, "expectedUpdatedAt") != Int(old, "updatedAt"))
                return Store.Error(409, old is null ? "待办已在别处删除，请同步后重试。" : "待办已在别处修改，请同步后重试。", "conflict");
            var task = new JsonObject { ["id"] = id };
            foreach (var name in new[] { "title", "detail", "due", "status", "course", "courseId", "kind", "platform", "url", "dueTime" }) task[name] = Str(body, name);
            task["dueAt"] = Str(body, "dueTime").Length > 0 && Str(body, "due").Length > 0 ? Str(body, "due") + "T" + Str(body, "dueTime") : Str(body, "due");
            task["updatedAt"] = Math.Max(Store.Now(), Int(old, "updatedAt") + 1);
            tasks[id] = task;
            return Results.Json(new { task = task.DeepClone() });
        }));

        app.MapGet("/api/me/website", (HttpContext context, string? query) => Guard(context, () =>
        {
            var rows = notes.Values.Where(note => string.IsNullOrWhiteSpace(query) || new[] { "title", "content", "courseName" }.Any(name => Str(note, name).Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(note => Int(note, "updatedAt"))
                .Select(note => new { id = Str(note, "id"), title = Str(note, "title"), excerpt = string.Concat(Str(note, "content").Take(80)), text = Str(note, "content"), tags = string.Join(" ", (note["topics"] as JsonArray ?? []).Select(topic => topic?.ToString())), courseName = Str(note, "courseName"), type = Str(note, "type"), revision = Int(note, "revision"), updatedAt = Int(note, "updatedAt") })
                .ToArray();
            // The course materials a query finds are its notes and papers.
            return Results.Json(new { notes = rows, courses = rows });
        }));
        app.MapGet("/api/me/website/notes/{id}", (HttpContext context, string id) => Guard(context, () =>
            notes.TryGetValue(id, out var note) ? Results.Json(new { note = note.DeepClone() }) : Store.Error(404, "笔记不存在或已删除。")));
        app.MapPut("/api/me/website/notes/{id}", (HttpContext context, string id, JsonObject body) => Guard(context, () =>
        {
            // The revision the editor read (0 for a new note) must still be the current one.
            notes.TryGetValue(id, out var old);
            var stale = body.ContainsKey("base_revision") ? Int(body, "base_revision") != Int(old, "revision") : Int(body, "expectedUpdatedAt") != Int(old, "updatedAt");
            return stale ? Store.Error(409, "笔记已在别处修改，请重新打开后再保存。", "conflict") : SaveNote(id, body, Str(body, "content"));
        }));
        app.MapGet("/api/notes/{id}", (HttpContext context, string id) => Guard(context, () =>
            notes.TryGetValue(id, out var note) ? Results.Json(new { note = new { id, title = Str(note, "title"), body = Str(note, "content") } }) : Store.Error(404, "笔记不存在或已删除。")));
        app.MapPost("/api/notes", (HttpContext context, JsonObject body) => Guard(context, () => SaveNote(Store.NewId(), body, Str(body, "body"))));
        app.MapPut("/api/notes/{id}", (HttpContext context, string id, JsonObject body) => Guard(context, () =>
            notes.ContainsKey(id) ? SaveNote(id, body, Str(body, "body")) : Store.Error(404, "笔记不存在或已删除。")));

        app.MapPost("/api/documents", async (HttpContext context, string? filename, string? title) =>
        {
            if (Store.Authorize(context) is not { } user) return Store.Unauthorized;
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer);
            if (buffer.Length == 0) return Store.Error(400, "上传的文件是空的。");
            var bytes = buffer.ToArray();
            var document = new StoredDocument(Store.NewId() + Store.NewId(), user.Id, filename ?? "", title ?? "", context.Request.ContentType ?? "application/octet-stream", bytes, Convert.ToHexStringLower(SHA256.HashData(bytes)));
            lock (Store.Gate) Store.Documents[document.Token] = document;
            return Results.Json(new { token = document.Token, filename = document.FileName, title = document.Title, size = bytes.Length });
        });
        app.MapGet("/api/documents/{token}/state", (HttpContext context, string token) => Guard(context, () =>
            Store.Documents.TryGetValue(token, out var document)
                ? Results.Json(new { token, status = "ready", filename = document.FileName, title = document.Title, contentType = document.ContentType, size = document.Bytes.Length, extraction = JsonSerializer.Serialize(new { sha256 = document.Sha256, bytes = document.Bytes.Length }) })
                : Store.Error(404, "文件不存在或已过期。")));
    }

    static JsonArray Entries => schedule["entries"]!.AsArray();

    static IResult PlannerState()
    {
        var state = planner.DeepClone().AsObject();
        state["revision"] = plannerRevision;
        return Results.Json(new JsonObject { ["personal"] = new JsonObject { ["revision"] = scheduleRevision, ["schedule"] = schedule.DeepClone() }, ["planner"] = state });
    }

    static bool Exists(JsonObject entry) => Entries.OfType<JsonObject>().Any(course =>
        Str(course, "name") == Str(entry, "name") && new[] { "dayOfWeek", "startPeriod", "endPeriod" }.All(name => Int(course, name) == Int(entry, name)));

    static string Describe(JsonObject entry) =>
        $"{(Int(entry, "dayOfWeek") is >= 1 and <= 7 and var day ? "周" + "一二三四五六日"[(int)day - 1] : "")} 第 {Int(entry, "startPeriod")}–{Int(entry, "endPeriod")} 节 {Str(entry, "location")}".Trim();

    static IResult SaveNote(string id, JsonObject body, string content)
    {
        if (Str(body, "title").Trim().Length == 0) return Store.Error(400, "请输入笔记标题。");
        if (!notes.TryGetValue(id, out var note))
            notes[id] = note = new JsonObject { ["id"] = id, ["revision"] = 0, ["recommended"] = false, ["is_public"] = false, ["topics"] = new JsonArray(), ["shares"] = new JsonArray(), ["courseName"] = "", ["type"] = "note" };
        note["title"] = Str(body, "title").Trim();
        note["content"] = content;
        // Fields sent as null keep what the note had.
        foreach (var name in new[] { "recommended", "is_public", "topics", "shares", "type" }) if (body[name] is { } value) note[name] = value.DeepClone();
        note["revision"] = Int(note, "revision") + 1;
        note["updatedAt"] = Store.Now();
        return Results.Json(new { note = note.DeepClone() });
    }

    static void Seed()
    {
        // A term that began eight weeks before today, so the schedule shows courses whenever it runs.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var start = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 56);
        var courses = new (string Name, string Teacher, string Location, int Day, int First, int Last, int[] Weeks)[]
        {
            ("高等数学 A", "王敏", "教学楼 A201", 1, 1, 2, []), ("大学英语", "李静", "外语楼 305", 1, 3, 4, [.. Enumerable.Range(1, 16)]),
            ("数据结构", "陈涛", "信息楼 402", 2, 1, 2, []), ("线性代数", "赵磊", "教学楼 B105", 3, 3, 4, []),
            ("体育", "刘强", "体育馆", 3, 7, 8, []), ("计算机组成原理", "孙伟", "信息楼 301", 4, 5, 6, []),
            ("大学物理", "周洁", "理学楼 210", 5, 1, 2, [.. Enumerable.Range(0, 10).Select(i => i * 2 + 1)]),
        };
        var times = new[] { "08:00", "08:45", "08:55", "09:40", "10:00", "10:45", "10:55", "11:40", "13:30", "14:15", "14:25", "15:10", "15:30", "16:15", "16:25", "17:10", "18:30", "19:15", "19:25", "20:10", "20:20", "21:05" };
        var periodTimes = new JsonObject();
        for (var i = 0; i < times.Length / 2; i++) periodTimes[(i + 1).ToString(CultureInfo.InvariantCulture)] = new JsonObject { ["start"] = times[2 * i], ["end"] = times[2 * i + 1] };
        schedule = new JsonObject
        {
            ["meta"] = new JsonObject { ["startDate"] = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["totalWeeks"] = 20, ["schoolName"] = "示例理工大学" },
            ["entries"] = new JsonArray(courses.Select((course, index) => (JsonNode)new JsonObject
            {
                ["id"] = $"course-{index + 1}", ["name"] = course.Name, ["teacher"] = course.Teacher, ["location"] = course.Location, ["dayOfWeek"] = course.Day,
                ["startPeriod"] = course.First, ["endPeriod"] = course.Last, ["weeks"] = new JsonArray(course.Weeks.Select(week => (JsonNode)week).ToArray()), ["enabled"] = true,
            }).ToArray()),
            ["periodTimes"] = periodTimes,
        };
        planner = new JsonObject { ["settings"] = new JsonObject { ["holidays"] = new JsonArray() }, ["overrides"] = new JsonObject() };
        scheduleRevision = plannerRevision = 1;
        tasks.Clear(); notes.Clear();
        var now = Store.Now();
        string Day(int offset) => today.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        foreach (var (id, title, due, platform) in new[] { ("task-1", "完成数据结构实验二：链表", Day(2), "independent"), ("task-2", "高等数学第五章作业", Day(4), "chaoxing") })
            tasks[id] = new JsonObject { ["id"] = id, ["title"] = title, ["detail"] = "", ["due"] = due, ["dueAt"] = due, ["status"] = "todo", ["course"] = "", ["courseId"] = "", ["kind"] = "custom", ["platform"] = platform, ["url"] = "", ["dueTime"] = "", ["updatedAt"] = now };
        notes["note-1"] = new JsonObject { ["id"] = "note-1", ["title"] = "单链表的插入与删除", ["content"] = "插入：先连后断。删除：找到前驱结点，修改 next 指针。", ["courseName"] = "数据结构", ["type"] = "note", ["revision"] = 1, ["recommended"] = false, ["is_public"] = false, ["topics"] = new JsonArray("链表"), ["shares"] = new JsonArray(), ["updatedAt"] = now };
        notes["note-2"] = new JsonObject { ["id"] = "note-2", ["title"] = "本周学习计划", ["content"] = "复习线性代数第三章，整理英语单词。", ["courseName"] = "", ["type"] = "note", ["revision"] = 1, ["recommended"] = false, ["is_public"] = false, ["topics"] = new JsonArray(), ["shares"] = new JsonArray(), ["updatedAt"] = now };
    }
}
