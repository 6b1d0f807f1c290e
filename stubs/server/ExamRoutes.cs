// Stand-in for the ClassNote server's exam routes (see Program.cs): the exam bank's answer retry and the exam PDF import.
// The retry hands back the shipped question (src/study/questions.json, or the "exam" setting) unlocked; the import cuts the
// PDF's text into questions at its numbered lines (else one a line), up to 20, and its supplementary explanations are
// plain texts made from each stem, not a model's.
// The first import of a month is free, later ones use a point; the seeded user has none.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Store;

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
        app.MapPost("/api/me/exam-imports", (HttpContext context, JsonObject body) => Guard(context, () =>
        {
            var user = Account;
            if (!Store.Documents.TryGetValue(body["documentToken"]?.GetValue<string>() ?? "", out var document) || document.UserId != user.Id)
                return Store.Error(404, "文件不存在或已过期，请重新上传。");
            if (!document.Bytes.AsSpan().StartsWith("%PDF"u8)) return Store.Error(400, "请上传 PDF 格式的试卷。");
            var stems = Questions(StudyRoutes.DocumentText(document));
            if (stems.Length == 0) return Store.Error(422, "未能从文件中读出题目。");
            // Months go by China time, as the desktop's days do.
            var month = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM");
            var notice = "本月首次导入，免费。";
            if (!freeMonths.Add(user.Id + "/" + month))
            {
                if (points.GetValueOrDefault(user.Id) < 1) return Store.Error(402, "本月的免费导入已用完，再次导入需要 1 点，当前点数不足。", "points_insufficient");
                points[user.Id]--;
                notice = "已使用 1 点。";
            }
            var import = new JsonObject
            {
                ["id"] = Store.NewId(),
                ["title"] = document.Title.Length > 0 ? document.Title : document.FileName,
                ["notice"] = notice,
                ["questions"] = new JsonArray(stems.Select((stem, i) => (JsonNode)new JsonObject { ["number"] = i + 1, ["stem"] = stem }).ToArray())
            };
            imports[user.Id + "/" + import["id"]] = import;
            return Results.Json(import);
        }));
        app.MapPost("/api/me/exam-imports/{id}/explanations", (HttpContext context, string id) => Guard(context, () =>
        {
            if (!imports.TryGetValue(Account.Id + "/" + id, out var import)) return Store.Error(404, "没有找到这次导入。");
            foreach (var question in import["questions"]!.AsArray().OfType<JsonObject>())
                question["explanation"] = Explain(Str(question, "stem"));
            return Results.Json(import);
        }));
    }

    /// <summary>Up to 20 questions: each from a numbered line ("1." "1、" "（1）") to the next, numbers left out; else one a non-empty line.</summary>
    static string[] Questions(string text)
    {
        var lines = text.Replace("\r", "").Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        var numbered = new Regex(@"^(?:\d+\s*[.．、](?!\d)|[（(]\d+[)）])\s*");
        if (!lines.Any(numbered.IsMatch)) return lines.Take(20).ToArray();
        var questions = new List<string>();
        foreach (var line in lines.SkipWhile(line => !numbered.IsMatch(line)))
            if (numbered.IsMatch(line)) questions.Add(numbered.Replace(line, ""));
            else questions[^1] = (questions[^1] + "\n" + line).Trim();
        return questions.Take(20).ToArray();
    }

    /// <summary>A plain hint from the stem: its first phrase, its length and what kind of answer it asks for.</summary>
    static string Explain(string stem)
    {
        var phrase = stem.Split(['\n', '，', '。', '；', '：', '？', ',', ';', ':', '?'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? stem;
        if (phrase.Length > 16) phrase = phrase[..16] + "…";
        var ask = Regex.IsMatch(stem, @"(^|\s)[A-D][.．、]") ? "再逐项核对选项，排除与题干条件不符的。"
            : Regex.IsMatch(stem, @"_{2,}|（\s*）|\(\s*\)") ? "把空缺处补上后代回题干检验。"
            : "写出已知条件和所求，再按步骤作答。";
        return $"题干共 {stem.Length} 字，先抓住“{phrase}”，{ask}";
    }
}
