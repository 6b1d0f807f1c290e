using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace ClassNote.Desktop;

public sealed partial class MainWindow
{
    bool explanationRevealed;

    /// <summary>A data file shipped in study/ next to the exe; the element outlives its document.</summary>
    static JsonElement ReadStudyFile(string name)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(StudyAssets, name)));
        return document.RootElement.Clone();
    }

    /// <summary>An answer, analysis or footnote with its formulas and images from study/.</summary>
    static UIElement MathAsset(string text) => RichStudyText(text, true);

    /// <summary>The progress key of a question: an id within its book.</summary>
    static string ExamScoped(JsonElement q) => Text(q, "book") + ":" + Text(q, "id");

    /// <summary>The search box (章节、关键词或统考年份) looks in the stem, category, source and book; blank matches all.</summary>
    static bool ExamSearchMatches(JsonElement q, string text) =>
        Hits(text.Trim(), Text(q, "stem"), Text(q, "category"), Text(q, "source"), Text(q, "book"));

    /// <summary>The math lab's copy buttons: the plotter's copy, which reports in the learning status.</summary>
    void Copy(string text) => new FunctionPlotter { owner = this }.Copy(text);

    /// <summary>"#RRGGBB", fully opaque.</summary>
    static SolidColorBrush Paint(string rgb) => Paint(0xFF000000 | uint.Parse(rgb[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture));

    /// <summary>
    /// The runs of a curve to draw over left..right, with sy mapping a value to a canvas y. A run
    /// of one point is dropped.
    /// </summary>
    internal static IEnumerable<PointCollection> Trace(Func<double, double> evaluate, double left, double right, Func<double, double> sy, double width, double height)
    {
        var points = new PointCollection();
        var previousY = double.NaN;
        // Samples 721 points, 0 through 720 inclusive, so both ends of the x range are
        // plotted.
        for (var i = 0; i <= 720; i++)
        {
            var y = sy(evaluate(left + (right - left) * i / 720.0));
            // Ends the current polyline when a sample is not finite, lies beyond four plot
            // heights, or jumps more than 0.8 of the height from the previous sample. This
            // keeps a discontinuity from being drawn as a near-vertical line.
            if (!double.IsFinite(y) || Math.Abs(y) > height * 4 || Math.Abs(y - previousY) > height * .8)
            {
                if (points.Count > 1) yield return points;
                points = new PointCollection();
            }
            if (double.IsFinite(y) && Math.Abs(y) <= height * 4) points.Add(new Point(width * i / 720.0, y));
            previousY = y;
        }
        if (points.Count > 1) yield return points;
    }

    private sealed partial class FunctionPlotter
    {
        public MainWindow owner = null!;
        public Canvas plot = null!;
        public TextBox input = null!, minimum = null!, maximum = null!, latex = null!, mathMl = null!;
        public MathExpression[]? expressions;
        public string[]? colors;
        public double left, right, low, high;
    }

    /// <summary>
    /// 导入试卷PDF: uploads a PDF, has the server take out up to 20 questions (the first import of a
    /// month is free, later ones use a point), then asks before the supplementary explanations.
    /// </summary>
    private async Task UploadExamPdfAsync()
    {
        var stamp = studyEpoch;
        var file = await PickStudyFileAsync(".pdf");
        if (file == null || stamp != studyEpoch) return;
        await StudyRequestAsync(async token => await PostStudyAsync(token, "me/exam-imports", new
        {
            documentToken = await PostDocumentAsync(
                Route(NativeServices.ClassNote, "/api/documents", ("filename", file.Name), ("title", Path.GetFileNameWithoutExtension(file.Name))),
                token, "application/pdf", () => file.OpenStreamForReadAsync(), CancellationToken.None)
        }), import => _ = AskExamExplanationsAsync(import));
    }

    /// <summary>Shows the imported questions, then asks before the supplementary explanations are generated.</summary>
    private async Task AskExamExplanationsAsync(JsonElement import)
    {
        ShowExamImport(import);
        var stamp = studyEpoch;
        var ask = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "生成补充思路",
            Content = $"已导入 {Items(import, "questions").Count()} 题。要为这些题生成补充思路吗？",
            PrimaryButtonText = "生成",
            CloseButtonText = "暂不",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await ask.ShowAsync() == ContentDialogResult.Primary && stamp == studyEpoch)
            await StudyRequestAsync(token => PostStudyAsync(token, $"me/exam-imports/{Uri.EscapeDataString(Text(import, "id"))}/explanations", new { }), ShowExamImport);
    }

    /// <summary>The imported questions below the page's note and its pick button.</summary>
    void ShowExamImport(JsonElement import)
    {
        while (LearningRows.Children.Count > 2) LearningRows.Children.RemoveAt(2);
        var questions = Items(import, "questions").ToArray();
        LearningStatus.Text = $"{Text(import, "title")} · 已导入 {questions.Length} 题 · {Text(import, "notice")}";
        foreach (var question in questions)
            StudyCard($"第 {Text(question, "number")} 题", Text(question, "stem") + (Text(question, "explanation") is { Length: > 0 } idea ? "\n补充思路：" + idea : ""));
    }
}

/// <summary>The math lab's curves as WinUI geometry; MathExpression itself stays free of WinRT types.</summary>
static class MathCurves
{
    /// <summary>
    /// x and y map values to canvas pixels and width is the canvas's. The x range is read back from
    /// x, a linear map; knowing no height, the sampling rules measure against the width.
    /// </summary>
    internal static Geometry Curve(this MathExpression expression, Func<double, double> x, Func<double, double> y, double width)
    {
        double scale = x(1) - x(0), left = -x(0) / scale;
        var geometry = new PathGeometry();
        foreach (var points in MainWindow.Trace(expression.Evaluate, left, left + width / scale, y, width, width))
            geometry.Figures.Add(new PathFigure { StartPoint = points[0], Segments = { new PolyLineSegment { Points = points } } });
        return geometry;
    }
}
