/*
 * Holds the window's helper objects, each driven through public fields that must be filled before
 * any method runs, since those fields are dereferenced with the null-forgiving operator. The
 * plotter validates an x range and one to six expression rows, then redraws a grid, axes and one
 * coloured polyline set per expression onto a canvas. The exam session filters JSON questions by
 * saved progress, book and search text, and shows one question at a time. Answers and favorites
 * are written to a local file, and each change is undone in memory if the save fails. The
 * remaining classes carry per-button or per-dialog state for exam actions, links, WebView
 * navigation, week ranges, search, note saving and study chat.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using IoPath = System.IO.Path;
using Windows.System;
using Windows.Foundation;

namespace ClassNote.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class FunctionPlotter
    {
        /// <summary>
        /// All input is validated before any field changes, so a FormatException anywhere only
        /// updates the status text and leaves the previous plot untouched.
        /// </summary>
        internal void Apply()
        {
            try
            {
                // Both ends must be finite, within ±100000, and at least .001 apart; for example
                // "3" and "3.0005" fail, while "-5" and "5" pass.
                if (!double.TryParse(minimum.Text, out var start)
                    || !double.TryParse(maximum.Text, out var end)
                    || !double.IsFinite(start) || !double.IsFinite(end)
                    || Math.Abs(start) > 100000 || Math.Abs(end) > 100000 || end - start < .001)
                    throw new FormatException("x 范围须在 −100000 到 100000 之间，并且起点小于终点。");
                // Splitting on both CR and LF while dropping empty and trimmed-empty entries means
                // CRLF pairs, blank lines and whitespace-only lines never count as rows.
                var rows = input.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (rows.Length is < 1 or > 6) throw new FormatException("请输入 1–6 行函数。");
                var parsed = new List<MathExpression>();
                for (var index = 0; index < rows.Length; index++)
                {
                    // Parse errors are rethrown with a 1-based row number so the status shows
                    // which line failed.
                    try { parsed.Add(MathExpression.Parse(rows[index])); }
                    catch (FormatException e) { throw new FormatException($"第 {index + 1} 行 · {e.Message}"); }
                }
                // The y range is set symmetric around zero with the same span as x; for example, x
                // from 2 to 12 gives low -5 and high 5.
                expressions = parsed.ToArray(); left = start; right = end; low = -(end - start) / 2; high = -low;
                latex.Text = string.Join("\r", expressions.Select(x => "y=" + x.Latex));
                // Builds one MathML table row per expression, mirroring the CR-joined LaTeX text
                // above.
                mathMl.Text = "<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mtable>" + string.Concat(expressions.Select(x => "<mtr><mtd><mi>y</mi><mo>=</mo>" + x.MathMl + "</mtd></mtr>")) + "</mtable></math>";
                owner.LearningStatus.Text = "";
                Render();
            }
            catch (FormatException e) { owner.LearningStatus.Text = e.Message; }
        }
        /// <summary>
        /// Scales both ranges about their centres: a factor above 1 zooms out and one below 1 zooms
        /// in. With width 10 and factor 2, left and right each move outward by 5, giving width 20.
        /// </summary>
        internal void Zoom(double factor)
        {
            var width = right - left; var scaled = width * factor;
            // Only the new x width is bounded to .001–200000; the y range is scaled without a
            // check.
            if (scaled is < .001 or > 200000) return;
            left -= width * (factor - 1) / 2; right += width * (factor - 1) / 2;
            var height = high - low; low -= height * (factor - 1) / 2; high += height * (factor - 1) / 2;
            Render();
        }
        internal void Render()
        {
            // Uses the laid-out size and returns before clearing when the canvas is under 2 px, so
            // nothing is drawn or erased before layout.
            var width = plot.ActualWidth; var height = plot.ActualHeight;
            if (width < 2 || height < 2) return;
            plot.Children.Clear();
            // The clip hides curve segments that leave the visible range.
            plot.Clip = new RectangleGeometry { Rect = new Rect(0, 0, width, height) };
            var grid = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 222, 220, 238));
            var axis = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 113, 109, 144));
            // Nine interior lines each way split the canvas into tenths, independent of the data
            // range.
            for (var i = 1; i < 10; i++)
            {
                Segment(width * i / 10, 0, width * i / 10, height, grid);
                Segment(0, height * i / 10, width, height * i / 10, grid);
            }
            // Each axis is drawn only when zero lies inside the visible range.
            if (left <= 0 && right >= 0) Segment(Sx(0), 0, Sx(0), height, axis);
            if (low <= 0 && high >= 0) Segment(0, Sy(0), width, Sy(0), axis);
            for (var n = 0; n < expressions!.Length; n++)
            {
                var expression = expressions[n];
                // Drops the first character of the colour string and reads the rest as hex RGB; a
                // value like "#336699" gives red 0x33, green 0x66 and blue 0x99.
                var color = uint.Parse(colors![n][1..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                var brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, (byte)(color >> 16), (byte)(color >> 8), (byte)color));
                // Each point collection from Trace becomes its own polyline, so the separate
                // pieces of one curve are not joined.
                foreach (var points in Trace(expression.Evaluate, left, right, Sy, width, height))
                    plot.Children.Add(new Microsoft.UI.Xaml.Shapes.Polyline { Points = points, Stroke = brush, StrokeThickness = 2.3 });
            }
            // Sx maps left to 0 and right to width; Sy flips vertically so high maps to the top
            // edge and low to the bottom.
            double Sx(double x) => (x - left) / (right - left) * width;
            double Sy(double y) => (high - y) / (high - low) * height;
            void Segment(double x1, double y1, double x2, double y2, Brush color) => plot.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = x1, X2 = x2, Y1 = y1, Y2 = y2, Stroke = color, StrokeThickness = 1 });
        }
        /// <summary>
        /// Replaces the system clipboard content with the text and confirms in the status line.
        /// </summary>
        internal void Copy(string text)
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            owner.LearningStatus.Text = "已复制公式。";
        }
    }

    /// <summary>
    /// Shows one question from the filtered list at a time and persists answers and favorites per
    /// account scope.
    /// </summary>
    private sealed class ExamBankSession
    {
        public int index;
        /// <summary>
        /// Id of a question being redone; while it matches, the saved answer stays hidden and the
        /// options stay editable.
        /// </summary>
        public string? retrying;
        public JsonElement[]? matched;
        /// <summary>
        /// Account key compared by IsSameAccount against the owner's TimingOwner, or "local" when
        /// that is null.
        /// </summary>
        public string? scope;
        public string? file;
        public LocalExamProgress? progress;
        public TextBox? search;
        public JsonElement[]? questions;
        public ComboBox? filter;
        public ComboBox? book;
        public Button? back;
        public Button? next;
        public MainWindow? owner;
        /// <summary>
        /// Has no lower-bound check of its own; it relies on ShowQuestion disabling the back button
        /// at index 0.
        /// </summary>
        internal void OnBack(object sender, RoutedEventArgs e) { index--; retrying = null; ShowQuestion(); }
        /// <summary>
        /// Refiltering may drop the current question, for example under the unanswered filter after
        /// answering it. The next item then already sits at index, so index only advances if the
        /// same id is still there; the length check comes first, so an empty list is not indexed.
        /// </summary>
        internal void OnNext(object sender, RoutedEventArgs e) { var currentID = NativeServices.Text(matched![index], "id"); Refresh(false); if (index + 1 < matched.Length && NativeServices.Text(matched[index], "id") == currentID) index++; retrying = null; ShowQuestion(); }
        internal void OnSearchChanged(object sender, TextChangedEventArgs e) => Refresh();
        internal void OnFilterChanged(object sender, SelectionChangedEventArgs e) => Refresh();
        internal void OnBookChanged(object sender, SelectionChangedEventArgs e) => Refresh();
        /// <summary>
        /// Every mutating action calls this first, so progress from one account is never saved
        /// after a switch.
        /// </summary>
        internal bool IsSameAccount()
        {
            if (scope == (owner!.TimingOwner ?? "local")) return true;
            owner.LearningStatus.Text = "当前账号已切换，请重新打开题库。";
            return false;
        }
        /// <summary>
        /// Writes to a ".part" file and then moves it over the target, so a failed write leaves the
        /// previous file intact. Only I/O and access errors are caught, and false tells callers to
        /// roll back their in-memory change.
        /// </summary>
        internal bool SaveProgress()
        {
            try
            {
                Directory.CreateDirectory(IoPath.GetDirectoryName(file!)!);
                File.WriteAllText(file + ".part", JsonSerializer.Serialize(progress));
                File.Move(file + ".part", file, true);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { owner!.LearningStatus.Text = "无法保存本机进度，请检查磁盘后重试。"; return false; }
        }
        /// <summary>
        /// Filter modes are 0 for all, 1 for unanswered, 2 for wrongly answered and 3 for
        /// favorites. Book index 0 means any book, and an empty search term matches everything.
        /// </summary>
        internal void Refresh(bool reset = true)
        {
            var term = search!.Text.Trim();
            matched = questions!.Where(q =>
            {
                var id = NativeServices.Text(q, "id");
                var mode = filter!.SelectedIndex;
                var include = mode switch
                {
                    1 => !progress!.Answers.ContainsKey(id),
                    2 => progress!.Answers.TryGetValue(id, out var answer) && !answer.correct,
                    3 => progress!.Favorites.Contains(id),
                    _ => true
                };
                if (!include) return false;
                if (book!.SelectedIndex > 0 && NativeServices.Text(q, "book") != book.SelectedItem as string) return false;
                // The question and chapter title are joined without a separator, so a term can
                // match across the join.
                return term.Length == 0 || (NativeServices.Text(q, "question") + NativeServices.Text(q, "chapter_title")).Contains(term, StringComparison.CurrentCultureIgnoreCase);
            }).ToArray();
            // With reset false, index is clamped to the last match; for example, index 7 with 5
            // matches becomes 4, and no matches gives 0.
            index = reset ? 0 : Math.Min(index, Math.Max(0, matched.Length - 1)); ShowQuestion();
        }
        /// <summary>
        /// Rebuilds all rows. The status counts come from the whole bank and progress, not from the
        /// current filter.
        /// </summary>
        internal void ShowQuestion()
        {
            owner!.LearningRows.Children.Clear();
            back!.IsEnabled = index > 0;
            next!.IsEnabled = index + 1 < matched!.Length;
            owner.LearningStatus.Text = $"408 · {questions!.Length:N0} 题　已答 {progress!.Answers.Count}　错题 {progress.Answers.Values.Count(x => !x.correct)}　收藏 {progress.Favorites.Count} · 本机进度";
            // Returns before any indexing when nothing matches.
            if (matched.Length == 0) { owner.StudyCard("", "当前筛选没有匹配的题目。"); return; }
            var q = matched[index]; var id = NativeServices.Text(q, "id");
            var correct = NativeServices.Value(q, "answer").EnumerateArray().Select(a => a.GetString() ?? "").ToArray();
            progress!.Answers.TryGetValue(id, out var saved);
            // A question is shown as answered when a saved answer exists and it is not the one
            // being retried. Its controls are then locked and pre-checked with the saved choice.
            var revealed = saved is not null && retrying != id;
            // A fresh set per render; the toggle handlers mutate it and submit reads it.
            var selected = new HashSet<string>(revealed ? saved!.selected : []);
            owner.LearningRows.Children.Add(MainWindow.StudyLabel($"{index + 1} ／ {matched.Length} · {NativeServices.Text(q, "book")} · {NativeServices.Text(q, "chapter_title")}", 16, true));
            owner.LearningRows.Children.Add(MainWindow.RichStudyText(NativeServices.Text(q, "question")));
            foreach (var option in NativeServices.Value(q, "options").EnumerateObject().OrderBy(x => x.Name))
            {
                var key = option.Name;
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Single-choice options share one radio group, so checking one unchecks the
                // previous one, and its Unchecked handler removes the old key.
                ToggleButton control = NativeServices.Text(q, "type") == "multiple_choice" ? new CheckBox { Content = key } : new RadioButton { Content = key, GroupName = "exam-answer" };
                control.IsChecked = selected.Contains(key); control.IsEnabled = !revealed;
                control.Checked += (_, _) => selected.Add(key); control.Unchecked += (_, _) => selected.Remove(key);
                var content = MainWindow.RichStudyText(option.Value.GetString() ?? ""); Grid.SetColumn(content, 1);
                row.Children.Add(control); row.Children.Add(content); owner.LearningRows.Children.Add(row);
            }
            var favoriteButton = MainWindow.StudyButton(progress.Favorites.Contains(id) ? "取消收藏" : "收藏", () =>
            {
                if (!IsSameAccount()) return;
                var wasFavorite = progress.Favorites.Contains(id);
                if (wasFavorite) progress.Favorites.Remove(id); else progress.Favorites.Add(id);
                // On save failure the toggle is reversed, keeping memory in step with the file.
                if (SaveProgress()) Refresh(false); else { if (wasFavorite) progress.Favorites.Add(id); else progress.Favorites.Remove(id); }
            });
            var submitButton = MainWindow.StudyButton(revealed ? "重做本题" : "提交答案", () => {
                if (!IsSameAccount()) return;
                // Redoing sets retrying and redraws the question unlocked, with an empty
                // selection.
                if (revealed) { retrying = id; ShowQuestion(); return; }
                if (selected.Count == 0) { owner.LearningStatus.Text = "请先选择答案。"; return; }
                progress.Answers.TryGetValue(id, out var previous);
                // Stores the sorted selection, with correctness as set equality, so order does not
                // matter; for example, selected {C, A} against answer [A, C] counts as correct.
                progress.Answers[id] = new ExamAnswer(selected.Order().ToArray(), selected.SetEquals(correct));
                // On save failure the previous answer, or its absence, is restored.
                if (SaveProgress()) { retrying = null; ShowQuestion(); } else if (previous is null) progress.Answers.Remove(id); else progress.Answers[id] = previous;
            });
            owner.LearningRows.Children.Add(MainWindow.StudyActions(submitButton, favoriteButton));
            // The verdict, explanation and follow-up actions appear only once an answer is
            // revealed.
            if (!revealed) return;
            owner.LearningRows.Children.Add(MainWindow.StudyLabel($"{(saved!.correct ? "正确" : "答错")} · 正确答案 {string.Join("、", correct)}", 16, true));
            owner.LearningRows.Children.Add(MainWindow.RichStudyText(NativeServices.Text(q, "explanation")));
            // Each click sends a new GUID as the request id for the review card.
            owner.LearningRows.Children.Add(MainWindow.StudyActions(
                MainWindow.StudyButton("问 AI", () => owner.OpenStudyChatAsync($"请讲解这道 408 题，说明正确选项及易错点。\n{NativeServices.Text(q, "question")}\n{string.Join('\n', NativeServices.Value(q, "options").EnumerateObject().Select(option => $"{option.Name}. {option.Value.GetString()}"))}")),
                MainWindow.StudyButton("加入主动回忆", () => owner.StudyRequestAsync(token => MainWindow.PostStudyAsync(token, "me/learning/review-cards", new { source = "408", questionId = id, requestId = Guid.NewGuid().ToString() }), _ => owner.LearningStatus.Text = "已加入主动回忆。"))));
        }
    }

    /// <summary>
    /// Holds the same favorite, submit and follow-up logic as ShowQuestion's lambdas, with
    /// per-question state kept in fields.
    /// </summary>
    private sealed class ExamQuestionActions
    {
        public System.Collections.Generic.HashSet<string>? selected;
        public string? id;
        public bool revealed;
        public string[]? correct;
        public JsonElement q;
        public MainWindow.ExamBankSession? session;
        public System.Func<string, System.Threading.Tasks.Task<JsonElement>>? reviewRequest;
        internal void ToggleFavorite()
        {
            if (!session!.IsSameAccount()) return;
            var wasFavorite = session.progress!.Favorites.Contains(id!);
            if (wasFavorite) session.progress.Favorites.Remove(id!); else session.progress.Favorites.Add(id!);
            if (session.SaveProgress()) session.Refresh(false); else { if (wasFavorite) session.progress.Favorites.Add(id!); else session.progress.Favorites.Remove(id!); }
        }
        internal void Submit()
        {
            if (!session!.IsSameAccount()) return;
            if (revealed) { session.retrying = id; session.ShowQuestion(); return; }
            if (selected!.Count == 0) { session.owner!.LearningStatus.Text = "请先选择答案。"; return; }
            session.progress!.Answers.TryGetValue(id!, out var previous);
            session.progress.Answers[id!] = new ExamAnswer(selected.Order().ToArray(), selected.SetEquals(correct!));
            if (session.SaveProgress()) { session.retrying = null; session.ShowQuestion(); } else if (previous is null) session.progress.Answers.Remove(id!); else session.progress.Answers[id!] = previous;
        }
        internal void AskAi() => session!.owner!.OpenStudyChatAsync($"请讲解这道 408 题，说明正确选项及易错点。\n{NativeServices.Text(q, "question")}\n{string.Join('\n', NativeServices.Value(q, "options").EnumerateObject().Select(option => $"{option.Name}. {option.Value.GetString()}"))}");
        /// <summary>
        /// The request delegate is created on first use and reused, but each call of PostReviewCard
        /// still generates a new request id.
        /// </summary>
        internal void AddToReview() => session!.owner!.StudyRequestAsync(reviewRequest ??= PostReviewCard, session.owner.OnRecallAdded);
        internal Task<JsonElement> PostReviewCard(string token) => MainWindow.PostStudyAsync(token, "me/learning/review-cards", new { source = "408", questionId = id, requestId = Guid.NewGuid().ToString() });
    }

    /// <summary>
    /// Adds or removes its option key in the shared selection set of its question.
    /// </summary>
    private sealed class ExamOptionToggle
    {
        public string? key;
        public MainWindow.ExamQuestionActions? question;
        internal void OnChecked(object sender, RoutedEventArgs e) => question!.selected!.Add(key!);
        internal void OnUnchecked(object sender, RoutedEventArgs e) => question!.selected!.Remove(key!);
    }

    private sealed class ExternalLink
    {
        public Uri? url;
        /// <summary>
        /// Opens the URI with the system default handler; the returned task is not awaited.
        /// </summary>
        internal void Open() => Launcher.LaunchUriAsync(url!);
    }

    private sealed class LocalNavigationGuard
    {
        public Uri? local;
        internal void OnNavigationStarting(CoreWebView2 _, CoreWebView2NavigationStartingEventArgs navigation)
        {
            navigation.Cancel = !Uri.TryCreate(navigation.Uri, UriKind.Absolute, out var requested) || !string.Equals(requested.GetLeftPart(UriPartial.Authority), local!.AbsoluteUri.TrimEnd('/'), StringComparison.Ordinal);
        }
    }

    private sealed class WeekWindow
    {
        public TimeOnly rightNow;
        public DateOnly weekStart;
        public DateOnly weekEnd;
        /// <summary>
        /// Requires an exact yyyy-MM-dd date, and both ends are inclusive; a missing or malformed
        /// due date is excluded.
        /// </summary>
        internal bool IsDueThisWeek(JsonElement task) => DateOnly.TryParseExact(NativeServices.Text(task, "due"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var due) && due >= weekStart && due <= weekEnd;
        /// <summary>
        /// Converts the start time to local time and checks only the lower bound of the week.
        /// </summary>
        internal bool StartedThisWeek(FocusEntry item) => DateOnly.FromDateTime(item.StartedAt.LocalDateTime) >= weekStart;
    }

    /// <summary>
    /// Each matcher picks which text fields of a row are passed with value to Hits.
    /// </summary>
    private sealed class SearchFilter
    {
        public string? value;
        internal bool MatchesCourse(JsonElement row) => Hits(value, NativeServices.Text(row, "name"), NativeServices.Text(row, "location"), NativeServices.Text(row, "teacher"));
        internal bool MatchesTask(JsonElement row) => Hits(value, NativeServices.Text(row, "title"), NativeServices.Text(row, "detail"));
        internal bool MatchesNote(JsonElement row) => Hits(value, NativeServices.Text(row, "title"), NativeServices.Text(row, "excerpt"));
    }

    private sealed class NoteEditor
    {
        public MainWindow? owner;
        public string? token;
        public bool saved;
        public TextBox? title;
        public JsonElement old;
        public Uri? uri;
        public TextBox? body;
        public TextBlock? status;
        /// <summary>
        /// The deferral keeps the dialog waiting during the async save. Setting Cancel on failure
        /// keeps it open, so the typed body is not lost.
        /// </summary>
        internal async void OnSaveClick(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                var nextTitle = title!.Text.Trim();
                if (nextTitle.Length == 0) throw new InvalidOperationException("请输入笔记标题。");
                // Refuses to save under a different account than the one that opened the note.
                if (owner!.classNoteToken != token) throw new InvalidOperationException("账号已切换，请复制正文后重新打开笔记。");
                var updated = NativeServices.Value(old, "updatedAt");
                await NativeServices.JsonAsync(uri!, token, new
                {
                    title = nextTitle,
                    content = body!.Text,
                    expectedUpdatedAt = updated.ValueKind == JsonValueKind.Number && updated.TryGetInt64(out var lockValue) ? lockValue : 0L
                }, null, default, HttpMethod.Put, false);
                saved = true;
            }
            catch (Exception e)
            {
                args.Cancel = true;
                // Validation and account messages are shown verbatim; any other failure gets a
                // generic message.
                status!.Text = e is InvalidOperationException ? e.Message : "未能保存笔记，正文仍保留在此窗口。";
            }
            finally
            {
                // Runs on every path, so the dialog is never left waiting.
                deferral.Complete();
            }
        }
    }

    private sealed partial class StudyChat
    {
        /// <summary>
        /// Compared with the owner's studyEpoch; a mismatch means this chat was replaced, so
        /// IsCurrent fails.
        /// </summary>
        public int stamp;
        public MainWindow? owner;
        public string? token;
        public TextBlock? response;
        public List<StudyMessage>? messages;
        public bool running;
        public Button? send;
        public Button? reload;
        public Button? stop;
        public CancellationTokenSource? lifetime;
        public bool initialized;
        public TextBox? input;
        /// <summary>
        /// A chat stays current only while its epoch matches, the window is open and the account
        /// token is unchanged.
        /// </summary>
        internal bool IsCurrent() => stamp == owner!.studyEpoch && !owner.closed && token == owner.classNoteToken;
        internal void OnSend(object sender, RoutedEventArgs e) => _ = AskAsync();
        internal void OnStop(object sender, RoutedEventArgs e) => Cancel(sender, e);
        internal void ShowMessages()
        {
            owner!.LearningRows.Children.Clear();
            if (response!.Text.Length > 0) owner.LearningRows.Children.Add(response);
            // The live response is shown first, then at most the last 30 messages, newest first.
            foreach (var message in messages!.TakeLast(30).Reverse()) owner.StudyCard(message.role == "user" ? "你" : "AI", message.content);
        }
        internal void SetRunning(bool value)
        {
            running = value;
            // Send and reload are locked while running; this method only ever disables stop and
            // never enables it.
            send!.IsEnabled = !value; reload!.IsEnabled = !value; if (!value) stop!.IsEnabled = false;
        }
    }
}
