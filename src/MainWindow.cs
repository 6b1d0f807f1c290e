/*
 * Runs several features of the main window: a toggle that connects or disconnects a Navidrome
 * music provider, reading lyric font settings from a Folia sync service, a schedule cache
 * encrypted per user on disk, a local exam question bank with saved progress, an index of past
 * exam sources, shutting down the embedded Folia view and its service, and the responsive home
 * dashboard. These methods share window state: the providers dictionary, the song list and current
 * song, the cached schedule snapshot and its owner, and the closed flag. Handlers check the closed
 * flag before touching controls after an await. The home page is recomputed from scratch by
 * RenderHome, using the week in shownMonday.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.System;
using WinRT.Interop;

namespace ClassNote.Desktop;
public sealed partial class MainWindow : Window {
    async void Navidrome_Click(object sender, RoutedEventArgs e) {
        // The button toggles. If a Navidrome provider is already registered, it is removed and the
        // UI is reset to the "connect" state without opening a dialog.
        if (RemoveProvider("Navidrome")) { NavidromeStatus.Text = "连接自己的音乐库"; NavidromeButton.Content = "连接"; return; }
        var server = new TextBox { Header = "服务器地址", PlaceholderText = "https://music.example.com" }; var name = new TextBox { Header = "用户名" }; var password = new PasswordBox { Header = "密码" };
        // Nothing is changed unless the field dialog returns true.
        if (!await ConfirmFieldsAsync("连接 Navidrome", "连接", server, name, password)) return;
        // Disabled for the whole connection attempt so a second click cannot start another
        // connect. The finally block turns it back on only while the window is still open.
        NavidromeButton.IsEnabled = false;
        // The endpoint is stored in providers only after ConnectAsync completes, so a failed login
        // registers nothing. RemoveProvider later looks it up by the literal name "Navidrome".
        try { var endpoint = new NavidromeService(NativeServices.ServiceUri(server.Text), name.Text.Trim(), password.Password); await endpoint.ConnectAsync(); providers[endpoint.Name] = endpoint; NavidromeStatus.Text = "已连接 · " + name.Text.Trim(); NavidromeButton.Content = "断开"; }
        catch when (!closed) { NavidromeStatus.Text = "连接失败，请检查服务器地址和账号。"; }
        finally { password.Password = ""; if (!closed) NavidromeButton.IsEnabled = true; }
    }
    /// <summary>
    /// Checks the sync service first and then applies its settings. It fetches "state" and requires
    /// schemaVersion 1, then fetches "settings" and scales the lyric font from
    /// data.lyricsFontScale. Both requests send the trimmed token.
    /// </summary>
    async void FoliaSync_Click(object sender, RoutedEventArgs e) {
        var server = new TextBox { Header = "Folia 同步服务地址", PlaceholderText = "https://sync.example.com" }; var token = new PasswordBox { Header = "SYNC_TOKEN" };
        if (!await ConfirmFieldsAsync("连接 Folia 同步服务", "连接", server, token)) return;
        try { var endpoint = NativeServices.ServiceUri(server.Text); var state = await NativeServices.JsonAsync(NativeServices.Route(endpoint, "state"), token.Password.Trim());
            // A version mismatch throws into the catch below, so the font size and status text
            // stay unchanged.
            if (NativeServices.Number(state, "schemaVersion") != 1) throw new InvalidOperationException("同步协议版本不匹配。");
            var settings = await NativeServices.JsonAsync(NativeServices.Route(endpoint, "settings"), token.Password.Trim()); var remote = NativeServices.Value(NativeServices.Value(settings, "data"), "lyricsFontScale");
            // Scales the base size of 17 and clamps it to 12–38. For example, 1.5 gives 25.5, 3
            // gives 51 and is clamped to 38, and 0.5 gives 8.5 and is raised to 12. A value that
            // is not a number, or not positive, leaves the size unchanged.
            if (remote.ValueKind == JsonValueKind.Number && remote.TryGetDouble(out var scale) && scale > 0) NowLyric.FontSize = Math.Clamp(17 * scale, 12.0, 38);
            FoliaStatus.Text = $"已连接 · {NativeServices.Number(state, "themeCount")} 个云端主题 · 已读取视觉设置"; }
        catch when (!closed) { FoliaStatus.Text = "连接失败，请检查服务地址与同步令牌。"; }
        finally { token.Password = ""; }
    }
    /// <summary>
    /// Returns false when no provider has that name. Otherwise it removes the provider, stops its
    /// current song if one is playing and drops its songs from the list.
    /// </summary>
    bool RemoveProvider(string name) {
        if (!providers.Remove(name)) return false;
        // Increments requestVersion and clears the audio source, lyrics and now-playing labels
        // when the removed provider owns the current song.
        if (currentSong?.Source == name) { requestVersion++; audio.Source = null; currentSong = null; lyrics = []; NowTitle.Text = "选择一首歌曲"; NowSource.Text = "播放列表"; }
        // Walks backward so that RemoveAt does not shift items that have not been visited yet.
        for (int i = songs.Count - 1; i >= 0; i--) if (songs[i].Track.Source == name) songs.RemoveAt(i);
        return true;
    }
    /// <summary>
    /// Restores the owner and schedule snapshot from the DPAPI-encrypted cache. It skips a missing
    /// file or one over 9,000,000 bytes. Any read, decrypt or parse failure is swallowed and leaves
    /// the current state unchanged.
    /// </summary>
    void LoadScheduleCache() {
        try { if (!File.Exists(ScheduleCache) || new FileInfo(ScheduleCache).Length > 9_000_000) return;
            // Decrypts with CurrentUser scope and no extra entropy, which matches
            // SaveScheduleCache, so only the same Windows user can read the file.
            using var document = JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(ScheduleCache), null, DataProtectionScope.CurrentUser));
            var owner = NativeServices.Text(document.RootElement, "owner"); var value = NativeServices.Value(document.RootElement, "state");
            // Both a non-empty owner and an object-valued state are required; otherwise nothing is
            // loaded.
            if (owner.Length == 0 || value.ValueKind != JsonValueKind.Object) return;
            // Clone is needed because the element would otherwise point into the JsonDocument that
            // is disposed at the end of this scope.
            cachedOwner = owner; snapshot = value.Clone(); } catch { }
    }
    /// <summary>
    /// Saves only when there is an owner and the snapshot is a JSON object.
    /// </summary>
    void SaveScheduleCache() {
        if (cachedOwner == null || snapshot.ValueKind != JsonValueKind.Object) return;
        try { var value = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new { owner = cachedOwner, state = snapshot }), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(ScheduleCache)!);
            // Writes to a .tmp file first, then moves it over the real file with overwrite. A
            // crash during the write leaves the previous cache intact rather than a partial file.
            File.WriteAllBytes(ScheduleCache + ".tmp", value);
            File.Move(ScheduleCache + ".tmp", ScheduleCache, true); } catch { }
    }
    /// <summary>
    /// Only IO and access errors are ignored. Deleting a file that does not exist does not throw.
    /// </summary>
    static void RemoveScheduleCache() { try { File.Delete(ScheduleCache); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// Progress is kept in one file per owner, so each account has its own attempts, drafts, wrong
    /// answers and favourites.
    /// </summary>
    static string ExamProgressPath(string owner) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClassNote", "Desktop", "study", $"exam-{owner}.json");
    /// <summary>
    /// Builds the question bank view. The local functions Save, Render and Retry share the captured
    /// index, matched, retrying and progress variables, and every control handler calls Render
    /// again after changing them.
    /// </summary>
    void OpenExamBank() {
        BeginLearning("考研题库");
        try {
            // Without a signed-in owner, progress goes to the "local" scope.
            var questions = ExamQuestions.Value; var scope = TimingOwner ?? "local"; var file = ExamProgressPath(scope);
            // A missing file, or a file that deserializes to null, starts with empty progress.
            var progress = File.Exists(file) ? JsonSerializer.Deserialize<LocalExamProgress>(File.ReadAllText(file)) ?? new() : new LocalExamProgress();
            var search = new TextBox { Header = "搜索题目", PlaceholderText = "章节、关键词或统考年份" };
            // The subject list always starts with "全部科目", followed by each distinct book name in
            // order of first appearance.
            var book = new ComboBox { Header = "科目", ItemsSource = new[] { "全部科目" }.Concat(questions.Select(q => NativeServices.Text(q, "book")).Distinct()).ToArray(), SelectedIndex = 0 };
            var filter = new ComboBox { Header = "刷题范围", ItemsSource = new[] { "全部题目", "未作答", "错题", "收藏" }, SelectedIndex = 0 };
            var index = 0; var matched = Array.Empty<JsonElement>(); string? retrying = null;
            var back = new Button { Content = "上一题" }; var next = new Button { Content = "下一题" };
            // Paging passes true so the revealed explanation is hidden again for the new question.
            // Search and filter changes keep it.
            back.Click += (_, _) => { if (index > 0) index--; Render(true); };
            next.Click += (_, _) => { if (index + 1 < matched.Length) index++; Render(true); };
            LearningControls.Children.Add(search);
            var selectors = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            selectors.Children.Add(book); selectors.Children.Add(filter); LearningControls.Children.Add(selectors);
            LearningControls.Children.Add(StudyActions(back, next, StudyButton("真题索引", OpenExamSources), StudyButton("打开本机 PDF 原卷", () => _ = OpenStudyPdfAsync()), StudyButton("导入试卷PDF", OpenExamPdf)));
            search.TextChanged += (_, _) => Render(); book.SelectionChanged += (_, _) => Render(); filter.SelectionChanged += (_, _) => Render();
            Render(true);
            // Rewrites the whole progress object on every change. There is no incremental update.
            void Save() { Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file, JsonSerializer.Serialize(progress)); }
            void Render(bool resetExplanation = false) {
                if (closed) return;
                // While a retry is in flight, only the status text is updated and the current view
                // stays in place.
                if (retrying != null) { LearningStatus.Text = retrying; return; }
                var selectedBook = book.SelectedItem as string;
                // Filter index 1 shows questions with no recorded attempt, 2 shows the Wrong set,
                // 3 shows Favorites, and any other index shows all questions. The filters are
                // combined with the book and search text.
                matched = questions.Where(q => selectedBook == "全部科目" || NativeServices.Text(q, "book") == selectedBook).Where(q => filter.SelectedIndex switch { 1 => !progress.Attempts.ContainsKey(ExamScoped(q)), 2 => progress.Wrong.Contains(ExamScoped(q)), 3 => progress.Favorites.Contains(ExamScoped(q)), _ => true }).Where(q => ExamSearchMatches(q, search.Text)).ToArray();
                if (matched.Length == 0) { LearningView.Child = new TextBlock { Text = "没有匹配题目。", Opacity = .6 }; LearningStatus.Text = "考研题库 · 没有匹配题目"; back.IsEnabled = next.IsEnabled = false; return; }
                // Keeps the position valid after the filters change. For example, an index of 7
                // with 5 matches becomes 4.
                index = Math.Clamp(index, 0, matched.Length - 1); back.IsEnabled = index > 0; next.IsEnabled = index + 1 < matched.Length;
                var question = matched[index]; var scopedId = ExamScoped(question); var options = NativeServices.Items(NativeServices.Value(question, "options")).ToArray();
                // A question counts as submitted once Attempts holds an entry for it. The stored
                // value is the chosen option index.
                bool submitted = progress.Attempts.TryGetValue(ExamScoped(question), out int selected);
                var page = new StackPanel { Spacing = 12 }; var optionsPanel = new StackPanel { Spacing = 8 }; var footnotesPanel = new StackPanel { Spacing = 6 }; var answer = new StackPanel { Spacing = 8 };
                if (resetExplanation) explanationRevealed = false;
                var source = NativeServices.Text(question, "source"); if (source.Length > 0) page.Children.Add(new TextBlock { Text = source, FontFamily = new FontFamily("Consolas") });
                page.Children.Add(new TextBlock { Text = NativeServices.Text(question, "stem"), FontFamily = new FontFamily("LXGW WenKai Screen"), FontWeight = FontWeights.SemiBold, FontSize = 23, TextWrapping = TextWrapping.Wrap });
                var table = NativeServices.Table(question); if (table["header"] is JsonArray header && table["rows"] is JsonArray rows) page.Children.Add(new Border { BorderBrush = new SolidColorBrush(StaticResource<Windows.UI.Color>("ClassNoteLine")), BorderThickness = new(1), Padding = new(12), Child = new TextBlock { Text = string.Join(" | ", header.Select(x => x?.ToString())) + "\n" + string.Join("\n", rows.Select(row => string.Join(" | ", ((JsonArray)row!).Select(x => x?.ToString())))), FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap } });
                // Only the file name of each image entry is kept, with ".png" appended, under
                // ExamImageDirectory. Files that do not exist are dropped.
                var images = Directory.Exists(NativeServices.ExamImageDirectory) ? NativeServices.Items(NativeServices.Value(question, "images")).Select(x => Path.Combine(NativeServices.ExamImageDirectory, Path.GetFileName(x.GetString() ?? "")) + ".png").Where(File.Exists).ToArray() : [];
                // A single image is shown directly. Several images go into a horizontally
                // scrolling strip capped at 320 pixels high.
                if (images.Length == 1) page.Children.Add(new Image { Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new(images[0])), MaxHeight = 320 });
                else if (images.Length > 1) { var imageList = new ItemsControl { ItemsSource = images, ItemTemplate = StaticResource<DataTemplate>("ClassNoteStandardImageTemplate"), HorizontalAlignment = HorizontalAlignment.Center }; page.Children.Add(new Border { MaxHeight = 320, Child = new ScrollViewer { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = imageList } }); }
                page.Children.Add(optionsPanel);
                for (int i = 0; i < options.Length; i++) {
                    // After submission, an option is correct when its letter is among those before
                    // the answer's first '.' ("AC." for multi-choice), and wrong when it is the
                    // stored choice and not correct.
                    bool correct = submitted && NativeServices.Text(question, "answer").Split('.')[0].ToUpperInvariant().Contains((char)('A' + i)); bool wrong = submitted && i == selected && !correct;
                    // Multi-choice options are shown as their raw text, without a letter prefix.
                    string label = NativeServices.Text(question, "type") == "mcq_multi" ? options[i].GetString() ?? $"选项 {i + 1}" : $"{(char)('A' + i)}.  {options[i].GetString()}";
                    // The thicker border marks a question that is submitted or has a draft. Green
                    // and red backgrounds appear only after submission.
                    var button = new Button { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, Background = new SolidColorBrush(correct ? Windows.UI.Color.FromArgb(64, 95, 150, 112) : wrong ? Windows.UI.Color.FromArgb(64, 178, 83, 76) : Microsoft.UI.Colors.Transparent), BorderThickness = new(submitted || progress.Draft.ContainsKey(scopedId) ? 2 : 1), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, FontSize = 18, Padding = new(13) };
                    // Multi-choice clicks toggle the option in a sorted draft set; other types
                    // replace the draft with that one option. Each click saves and re-renders.
                    // Drafted options get the accent border.
                    if (!submitted) { int choice = i; button.Click += (_, _) => { if (NativeServices.Text(question, "type") == "mcq_multi") { HashSet<int> values = progress.Draft.TryGetValue(scopedId, out int[]? drafted) ? drafted.ToHashSet() : []; if (!values.Add(choice)) values.Remove(choice); progress.Draft[scopedId] = values.Order().ToArray(); } else progress.Draft[scopedId] = [choice]; Save(); Render(); }; if (progress.Draft.TryGetValue(scopedId, out int[]? chosen) && (NativeServices.Text(question, "type") == "mcq_multi" ? chosen.Contains(i) : chosen.Length == 1 && chosen[0] == i)) button.BorderBrush = new SolidColorBrush(StaticResource<Windows.UI.Color>("ClassNoteAccent")); }
                    if (submitted) button.BorderBrush = new SolidColorBrush(correct ? Windows.UI.Color.FromArgb(255, 149, 196, 159) : wrong ? Windows.UI.Color.FromArgb(255, 207, 119, 111) : StaticResource<Windows.UI.Color>("ClassNoteLine"));
                    optionsPanel.Children.Add(button);
                }
                // Submit appears only when the draft is valid: exactly one option for mcq_single,
                // at least one otherwise. Only picked[0] is stored as the attempt. For non-multi
                // types, the pick is compared as a letter with the answer text before its first
                // '.'; for example, pick 2 gives "C", which matches "C.", so the question leaves
                // the Wrong set.
                if (!submitted && progress.Draft.TryGetValue(scopedId, out int[]? picked) && (NativeServices.Text(question, "type") == "mcq_single" ? picked.Length == 1 : picked.Length > 0)) { var submit = new Button { Content = "提交", HorizontalAlignment = HorizontalAlignment.Left }; submit.Click += (_, _) => { progress.Attempts[scopedId] = picked[0]; if (NativeServices.Text(question, "type") != "mcq_multi" && string.Equals(((char)('A' + picked[0])).ToString(), NativeServices.Text(question, "answer").Split('.')[0], StringComparison.OrdinalIgnoreCase)) progress.Wrong.Remove(scopedId); else if (NativeServices.Text(question, "type") != "mcq_multi") progress.Wrong.Add(scopedId); Save(); Render(); }; optionsPanel.Children.Add(submit); }
                // A locked answer shows its message and a retry button. Setting retrying before
                // Render freezes the view while Retry runs.
                if (NativeServices.Text(question, "answerLocked").Length > 0) { page.Children.Add(new TextBlock { Text = NativeServices.Text(question, "answerLocked"), Opacity = .68 }); var retry = new Button { Content = "重试题解" }; retry.Click += (_, _) => { retrying = "正在重新生成题解…"; Render(); Retry(); }; page.Children.Add(retry); }
                // The explanation and answer are shown after submission, or once the reveal button
                // sets explanationRevealed.
                if (submitted || explanationRevealed) { answer.Children.Add(new TextBlock { Text = "解析", FontWeight = FontWeights.SemiBold, FontSize = 20 }); answer.Children.Add(MathAsset(NativeServices.Text(question, "answer"))); answer.Children.Add(MathAsset(NativeServices.Text(question, "analysis"))); } else { var reveal = new Button { Content = "显示题解" }; reveal.Click += (_, _) => { explanationRevealed = true; Render(); }; answer.Children.Add(reveal); }
                var footnotes = NativeServices.Items(NativeServices.Value(question, "footnotes")).ToArray(); if (footnotes.Length > 0) { footnotesPanel.Children.Add(new TextBlock { Text = "注记", FontWeight = FontWeights.SemiBold }); foreach (var note in footnotes) footnotesPanel.Children.Add(MathAsset(note.GetString() ?? "")); page.Children.Add(footnotesPanel); }
                page.Children.Add(answer);
                // Favourite toggles with Remove-or-Add. Reset clears the attempt, draft and wrong
                // mark but keeps the favourite.
                var favorite = new Button { Content = progress.Favorites.Contains(scopedId) ? "★ 已收藏" : "☆ 收藏" }; favorite.Click += (_, _) => { if (!progress.Favorites.Remove(scopedId)) progress.Favorites.Add(scopedId); Save(); Render(); }; var reset = new Button { Content = "重置本题" }; reset.Click += (_, _) => { progress.Attempts.Remove(scopedId); progress.Draft.Remove(scopedId); progress.Wrong.Remove(scopedId); Save(); Render(); }; page.Children.Add(StudyActions(favorite, reset));
                // The count of answered questions covers every attempt in this progress file, not
                // only the questions that match the current filter.
                LearningView.Child = new ScrollViewer { Content = page }; LearningStatus.Text = $"考研题库 · {NativeServices.Text(question, "book")} · {NativeServices.Text(question, "category")} · {index + 1}/{matched.Length} · 已作答 {progress.Attempts.Count} 题";
            }
            // POSTs a retry for the current question. When the returned status is "original" or
            // "repaired", that question is replaced by id. The question list is then written back
            // to ExamPath. On failure, Render runs first, then the locked message is set so
            // Render's status text does not overwrite it.
            async void Retry() { try { var repair = await NativeServices.JsonAsync(NativeServices.Route(NativeServices.ClassNote, $"/api/materials/exam/questions/{Uri.EscapeDataString(NativeServices.Text(matched[index], "id"))}/answers/retry"), null, HttpMethod.Post); var updated = repair.Clone(); if (NativeServices.Text(updated, "answerStatus") == "original" || NativeServices.Text(updated, "answerStatus") == "repaired") for (int i = 0; i < questions.Count(); i++) if (NativeServices.Text(questions.ElementAt(i), "id") == NativeServices.Text(updated, "id")) { questions = questions.Select((q, index) => index == i ? updated : q).ToArray(); break; } File.WriteAllText(NativeServices.ExamPath, JsonSerializer.Serialize(new { questions })); retrying = null; Render(); } catch { retrying = null; Render(); LearningStatus.Text = "当前题解已锁定，暂时无法重新生成。"; } }
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { LearningStatus.Text = "无法加载本机题库或进度文件。"; }
    }

    /// <summary>
    /// Lists each indexed exam year and subject from sources.json. An "open" button is added only
    /// when the first source has an absolute https URL.
    /// </summary>
    void OpenExamSources() {
        BeginLearning("统考真题索引");
        LearningControls.Children.Add(StudyActions(StudyButton("返回题库", OpenExamBank), StudyButton("打开本机 PDF 原卷", () => _ = OpenStudyPdfAsync())));
        try { var root = ReadStudyFile("sources.json"); foreach (var item in root.EnumerateArray()) { var source = NativeServices.Items(item, "sources").FirstOrDefault(); Button? open = null; if (Uri.TryCreate(NativeServices.Text(source, "url"), UriKind.Absolute, out var url) && url.Scheme == "https") open = StudyButton("打开来源", () => Launcher.LaunchUriAsync(url)); StudyCard($"{NativeServices.Number(item, "year")} · {NativeServices.Text(item, "subject")}", NativeServices.Text(item, "status"), open); } }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { LearningStatus.Text = "无法读取本机真题索引。"; }
    }

    void CloseFoliaPane_Click(object sender, RoutedEventArgs args) {
        FoliaPane.Visibility = Visibility.Collapsed;
        PlayerPage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closes the embedded view and detaches it from its host, then closes the service's standard
    /// input before disposing it. Both fields are set to null, so a second call does nothing.
    /// </summary>
    void StopFolia() {
        if (foliaView is { } view) {
            view.Close();
            FoliaViewHost.Children.Remove(view);
            foliaView = null;
        }
        if (foliaService is { } service) {
            service.StandardInput.Close();
            service.Dispose();
            foliaService = null;
        }
    }
    /// <summary>
    /// Caps the content width at 1510 and centres it with a left margin. For example, a width of
    /// 1800 gives a margin of 145. Below 695 the layout is one narrow column; from 1120 a right
    /// panel appears; from 1350 the side columns widen.
    /// </summary>
    void HomePage_SizeChanged(object sender, SizeChangedEventArgs e) {
        if (HomeForm == null || HomeGrid == null) return;
        double width = Math.Min(e.NewSize.Width, 1510); HomeForm.Width = width; HomeForm.Margin = new((e.NewSize.Width - width) / 2, 0, 0, 0);
        bool panels = width >= 1120, narrow = width < 695;
        HomeLeft.Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(width >= 1350 ? 270 : 231);
        HomeMiddle.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        HomeRight.Width = panels ? new GridLength(width >= 1350 ? 294 : 262) : new GridLength(0);
        // In the narrow layout the cards stack in rows 0–3 of column 0. With the right panel, the
        // right cards sit in column 2 and the notes card spans two columns.
        Place(HomeScheduleCard, narrow ? 1 : 0, narrow ? 0 : 1); Place(HomeRightCards, panels ? 0 : narrow ? 2 : 1, panels ? 2 : 0); Place(HomeNotesCard, narrow ? 3 : 1, narrow ? 0 : 1, panels ? 2 : 1);
    }
    static void Place(FrameworkElement card, int row, int column, int span = 1) { Grid.SetRow(card, row); Grid.SetColumn(card, column); Grid.SetColumnSpan(card, span); }
    /// <summary>
    /// Steps back to the Monday of the given week. For example, Sunday (DayOfWeek 0) gives (0+6)%7
    /// = 6 days back, and Wednesday (3) gives 2 days back.
    /// </summary>
    static DateOnly Monday(DateOnly day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
    /// <summary>
    /// Recomputes every home card. Greetings and the next course use the current China Standard
    /// Time clock. Nothing is drawn before the controls exist or after the window has closed.
    /// </summary>
    void RenderHome() {
        if (HomeDate == null || WeeklyGrid == null || closed) return;
        var today = TodayInChina();
        var beijing = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("China Standard Time"));
        HomeDate.Text = today.ToString("M 月 d 日 · dddd", Chinese);
        // The greeting is "morning" before 11, "noon" before 14, "afternoon" before 18, and
        // "evening" after that.
        HomeGreeting.Text = beijing.Hour < 11 ? "早上好" : beijing.Hour < 14 ? "中午好" : beijing.Hour < 18 ? "下午好" : "晚上好";
        var todayCourses = ScheduleForDay(today).Courses;
        HomeGreetingDetail.Text = todayCourses.Count > 0 ? $"今天有 {todayCourses.Count} 门课" : "今天的安排";
        // A cached owner without a token shows the local-schedule state.
        HomeStatus.Text = classNoteToken != null ? "已登录" : cachedOwner == null ? "未登录" : "本机课表";
        BoardCourseCount.Text = todayCourses.Count.ToString(CultureInfo.InvariantCulture);
        BoardTaskCount.Text = cloudTasks.Count(TaskOpen).ToString(CultureInfo.InvariantCulture);
        BoardFocusCount.Text = focusHistory.Where(x => x.Day == today).Sum(x => x.Minutes).ToString(CultureInfo.InvariantCulture);
        var now = new TimeOnly(beijing.Hour, beijing.Minute);
        // Picks today's course that ends after now and has the earliest start, so a course already
        // in progress still counts as next.
        var next = todayCourses.Where(course => course.Clock.End > now).OrderBy(course => course.Clock.Start as TimeOnly?).FirstOrDefault();
        // An undefined snapshot means no schedule has ever been loaded, which is shown differently
        // from a day with no remaining courses.
        NextCourseName.Text = next?.Title ?? (snapshot.ValueKind == JsonValueKind.Undefined ? "同步你的课表" : "今天暂无后续课程");
        NextCourseTime.Text = next?.Clock.Range ?? ""; NextCoursePlace.Text = next?.Detail ?? "";
        var weekStart = Monday(today); var weekEnd = weekStart.AddDays(6);
        // Only tasks whose due date parses to a day within the current Monday–Sunday week are
        // counted.
        var tasks = cloudTasks.Where(x => Day(Text(x, "dueAt")) is DateOnly day && day >= weekStart && day <= weekEnd).ToArray();
        int done = tasks.Count(x => Text(x, "status") == "done"); int focus = focusHistory.Where(x => x.Day >= weekStart && x.Day <= weekEnd).Sum(x => x.Minutes);
        // The percentage is 0 when there are no tasks. For example, 3 done out of 4 gives 75.
        WeeklyTaskProgress.Value = tasks.Length == 0 ? 0 : done * 100.0 / tasks.Length;
        WeeklyProgressLabel.Text = $"任务 {done} / {tasks.Length}  ·  专注 {focus} 分钟";
        // A null shownMonday means the current week is shown.
        RenderWeek(shownMonday ?? Monday(today), today); RenderBoardTasks(); RenderBoardNotes();
    }
    /// <summary>
    /// Moves the shown week back by seven days, starting from the current week if none was chosen
    /// yet, then redraws everything.
    /// </summary>
    void WeekBack_Click(object sender, RoutedEventArgs e) { shownMonday = (shownMonday ?? Monday(TodayInChina())).AddDays(-7); RenderHome(); }
    void WeekNext_Click(object sender, RoutedEventArgs e) { shownMonday = (shownMonday ?? Monday(TodayInChina())).AddDays(7); RenderHome(); }
}
