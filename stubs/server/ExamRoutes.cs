// Stand-in for the ClassNote server's exam routes (see Program.cs): the exam bank's answer retry and the exam PDF import.
// The retry hands back the shipped question (src/study/questions.json, or the "exam" setting) unlocked; the import takes
// one question per page of the PDF, up to 20, and its supplementary explanations are plain texts, not a model's.
// The first import of a month is free, later ones use a point; the seeded user has none.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class ExamRoutes
{
    static readonly Dictionary<string, JsonObject> imports = [];
    static readonly HashSet<string> freeMonths = [];
    static readonly Dictionary<string, int> points = [];

    public static void MapExam(this WebApplication app)
    {
        lock (Store.Gate) { imports.Clear(); freeMonths.Clear(); points.Clear(); }
        var bank = app.Configuration["exam"] ?? Path.Combine(app.Environment.ContentRootPath, "..", "..", "src", "study", "questions.json");
        app.MapPost("/api/materials/exam/questions/{id}/answers/retry", (string id) =>
        {
            var question = JsonNode.Parse(File.ReadAllText(bank))?["questions"]?.AsArray().OfType<JsonObject>().FirstOrDefault(q => q["id"]?.GetValue<string>() == id);
            if (question is null) return Store.Error(404, "题库中没有这道题。");
            question.Remove("answerLocked");
            question["answerStatus"] = "repaired";
            return Results.Json(question);
        });
        app.MapPost("/api/me/exam-imports", (HttpContext context, JsonObject body) =>
        {
            if (Store.Authorize(context) is not { } user) return Store.Unauthorized;
            lock (Store.Gate)
            {
                if (!Store.Documents.TryGetValue(body["documentToken"]?.GetValue<string>() ?? "", out var document) || document.UserId != user.Id)
                    return Store.Error(404, "文件不存在或已过期，请重新上传。");
                if (!document.Bytes.AsSpan().StartsWith("%PDF"u8)) return Store.Error(400, "请上传 PDF 格式的试卷。");
                // Months go by China time, as the desktop's days do.
                var month = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM");
                var notice = "本月首次导入，免费。";
                if (!freeMonths.Add(user.Id + "/" + month))
                {
                    if (points.GetValueOrDefault(user.Id) < 1) return Store.Error(402, "本月的免费导入已用完，再次导入需要 1 点，当前点数不足。", "points_insufficient");
                    points[user.Id]--;
                    notice = "已使用 1 点。";
                }
                var pages = Math.Max(1, Regex.Matches(Encoding.Latin1.GetString(document.Bytes), @"/Type\s*/Page(?![A-Za-z])").Count);
                var import = new JsonObject
                {
                    ["id"] = Store.NewId(),
                    ["title"] = document.Title.Length > 0 ? document.Title : document.FileName,
                    ["notice"] = notice,
                    ["questions"] = new JsonArray(Enumerable.Range(1, Math.Min(pages, 20)).Select(page => (JsonNode)new JsonObject
                    {
                        ["number"] = page,
                        ["page"] = page,
                        ["stem"] = $"原卷第 {page} 页的题目"
                    }).ToArray())
                };
                imports[user.Id + "/" + import["id"]] = import;
                return Results.Json(import);
            }
        });
        app.MapPost("/api/me/exam-imports/{id}/explanations", (HttpContext context, string id) =>
        {
            if (Store.Authorize(context) is not { } user) return Store.Unauthorized;
            lock (Store.Gate)
            {
                if (!imports.TryGetValue(user.Id + "/" + id, out var import)) return Store.Error(404, "没有找到这次导入。");
                foreach (var question in import["questions"]!.AsArray().OfType<JsonObject>())
                    question["explanation"] = $"对照原卷第 {question["page"]} 页：先圈出题干的已知条件和所问对象，再回到对应章节的定义与结论，逐项排除选项。";
                return Results.Json(import);
            }
        });
    }
}
