/*
 * Backs the main window's course editor, focus-timer history and synced to-do list. The course
 * dialog validates its fields inside the callback given to PlannerDialogAsync, then sends a
 * "course-save" body with the schedule revision read when the dialog opened. Focus sessions are
 * kept newest-first in focusHistory, capped at 180, and saved to FocusFile through a temporary
 * file. Tasks are fetched into cloudTasks, drawn as rows with a checkbox and an edit button, and
 * saved one at a time with a PUT. The tasksBusy flag guards both syncing and saving, and any
 * response is dropped if the window closed or the token changed meanwhile.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace ClassNote.Desktop;

using static NativeServices;

public sealed partial class MainWindow
{
    /// <summary>
    /// A null id adds a course. Otherwise it edits the ActiveSchedule entry with that id, and it
    /// returns quietly if planner editing is not allowed or no object entry matches.
    /// </summary>
    async Task EditCourseAsync(string? id)
    {
        if (!CanEditPlanner(out var token))
            return;
        var existing = id is null ? default : Items(ActiveSchedule, "entries").FirstOrDefault(course => Text(course, "id") == id);
        if (id is not null && existing.ValueKind != JsonValueKind.Object)
            return;
        // The revision is read before the dialog opens and passed to SavePlannerAsync with the
        // body, so the save refers to the schedule the user was looking at.
        var revision = CurrentRevision();
        var date = selectedDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var name = new TextBox { Header = "课程名称", Text = Text(existing, "name"), MaxLength = 250 };
        var teacher = new TextBox { Header = "教师", Text = Text(existing, "teacher"), MaxLength = 250 };
        var location = new TextBox { Header = "教室", Text = Text(existing, "location"), MaxLength = 250 };
        var weekday = new ComboBox { Header = "星期", ItemsSource = new[] { "周一", "周二", "周三", "周四", "周五", "周六", "周日" } };
        // For a new course, DayOfWeek is shifted so Monday comes first: Sunday (0) gives (0+6)%7 =
        // 6, which is 周日, and Monday (1) gives 0. A stored dayOfWeek of 1–7 maps to index 0–6 and
        // is clamped to that range.
        weekday.SelectedIndex = id is null ? ((int)selectedDay.DayOfWeek + 6) % 7 : Math.Clamp(Number(existing, "dayOfWeek") - 1, 0, 6);
        // Math.Max keeps the starting value at 1 or more, in line with the box's Minimum, when the
        // stored period is below 1.
        var start = new NumberBox { Header = "开始节次", Minimum = 1, Maximum = 32, Value = Math.Max(1, Number(existing, "startPeriod")), SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var end = new NumberBox { Header = "结束节次", Minimum = 1, Maximum = 32, Value = Math.Max(1, Number(existing, "endPeriod")), SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var weeks = new TextBox { Header = "上课周次（留空为每周）", PlaceholderText = "如 1-8,10,12", Text = string.Join(',', Items(existing, "weeks").Select(item => item.GetInt32())) };
        // The scope picker is added to the panel only when editing. For a new course SelectedIndex
        // stays 0, so the save is always a series save.
        var scope = new ComboBox { Header = "生效范围", ItemsSource = new[] { "每周", $"仅本次（{date}）" }, SelectedIndex = 0 };
        var panel = new StackPanel { Spacing = 7, MinWidth = 315 };
        if (id is not null)
            panel.Children.Add(scope);
        foreach (UIElement item in new UIElement[] { name, teacher, location, weekday, start, end, weeks })
            panel.Children.Add(item);
        // "仅本次" saves leave out the weekday and the weeks, so those fields are disabled while it
        // is selected.
        scope.SelectionChanged += (_, _) => weekday.IsEnabled = weeks.IsEnabled = scope.SelectedIndex == 0;
        await PlannerDialogAsync(id is null ? "添加课程" : "编辑课程", panel, async () =>
        {
            var title = name.Text.Trim();
            // A cleared NumberBox reports NaN, and typed fractions such as 2.5 are rejected by the
            // Truncate check. Throwing here stops the save before any request is sent.
            if (title.Length == 0 || !double.IsFinite(start.Value) || !double.IsFinite(end.Value) || start.Value != Math.Truncate(start.Value) || end.Value != Math.Truncate(end.Value) || start.Value > end.Value)
                throw new InvalidOperationException("请填写课程名称和有效的起止节次。");
            var occurrence = id is not null && scope.SelectedIndex == 1;
            var course = new Dictionary<string, object> { ["name"] = title, ["teacher"] = teacher.Text.Trim(), ["location"] = location.Text.Trim(), ["startPeriod"] = (int)start.Value, ["endPeriod"] = (int)end.Value };
            // A one-date change carries only name, teacher, location and periods. The weekday
            // (index + 1, so 1–7) and the weeks go only with series saves.
            if (!occurrence) { course["dayOfWeek"] = weekday.SelectedIndex + 1; course["weeks"] = ReadWeeks(weeks.Text); }
            var body = new Dictionary<string, object> { ["course"] = course, ["scope"] = occurrence ? "occurrence" : "series", ["date"] = date };
            if (id is not null) body["courseId"] = id;
            await SavePlannerAsync(token, "course-save", body, revision);
        });
    }

    /// <summary>
    /// Turns week text into a sorted list with no duplicates. For example, "1-3, 2，10" gives [1, 2,
    /// 3, 10]. Blank text gives an empty array, which the field header describes as every week.
    /// Commas, full-width commas, 、 and spaces all separate items.
    /// </summary>
    static int[] ReadWeeks(string value)
    {
        var result = new SortedSet<int>();
        foreach (var part in value.Split(new[] { ',', '，', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A hyphen, an en dash or an em dash marks a range. A lone number uses the same value
            // as both range[0] and range[^1].
            var range = part.Split(new[] { '-', '–', '—' });
            // Rejects three-part items such as "1-2-3", reversed ranges such as "8-3", text that
            // is not a number, and weeks outside 1–60.
            if (range.Length is < 1 or > 2 || !int.TryParse(range[0], out var first) || !int.TryParse(range[^1], out var last) || first is < 1 or > 60 || last is < 1 or > 60 || first > last)
                throw new InvalidOperationException("周次应为 1–60，使用逗号分隔，例如 1-8,10,12。");
            for (var week = first; week <= last; week++) result.Add(week);
        }
        return result.ToArray();
    }

    void InitializeFocusHistory()
    {
        // The text and the on-disk history load separately, so a failed read still leaves the hint
        // and an empty history.
        FocusMessage.Text = ExitHint;
        try
        {
            // Files of 400,000 bytes or more are skipped, and at most the first 180 saved entries
            // are kept, matching the cap in RecordFocus.
            if (File.Exists(FocusFile) && new FileInfo(FocusFile).Length < 400_000)
            {
                var saved = JsonSerializer.Deserialize<List<FocusEntry>>(File.ReadAllText(FocusFile));
                if (saved is not null)
                    focusHistory.AddRange(saved.Take(180));
            }
        }
        catch (Exception)
        {
            // A damaged local history file should never block the timer.
        }
        RenderFocusHistory();
    }

    void RecordFocus()
    {
        // Inserting at index 0 keeps the list newest-first, which RenderFocusHistory relies on
        // when it shows the first four rows.
        focusHistory.Insert(0, new FocusEntry(focusStartedAt, focusMinutes, focusSound));
        if (focusHistory.Count > 180)
            focusHistory.RemoveRange(180, focusHistory.Count - 180);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FocusFile)!);
            // Writing to a temporary file and then moving it over FocusFile means a failed write
            // leaves the previous history file in place.
            File.WriteAllText(FocusFile + ".tmp", JsonSerializer.Serialize(focusHistory));
            File.Move(FocusFile + ".tmp", FocusFile, overwrite: true);
        }
        catch (Exception)
        {
            // Recording is helpful but not important enough to surface as an error.
        }
        RenderFocusHistory();
    }

    void RenderFocusHistory()
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
        var today = DateTime.Today;
        FocusDate.Text = today.ToString("M 月 d 日 · dddd", culture);
        // Today's total sums the minutes of every stored entry whose local start date is today,
        // not only the four rows shown.
        var todayMinutes = focusHistory.Where(entry => entry.StartedAt.LocalDateTime.Date == today).Sum(entry => entry.Minutes);
        FocusedToday.Text = $"今天 {todayMinutes} 分钟";
        FocusHistoryRows.Children.Clear();
        foreach (var entry in focusHistory.Take(4))
        {
            var date = entry.StartedAt.LocalDateTime.ToString("M 月 d 日 HH:mm", culture);
            FocusHistoryRows.Children.Add(new TextBlock { Text = $"{date}    {entry.Minutes} 分钟    {entry.Sound}", TextWrapping = TextWrapping.Wrap });
        }
        if (focusHistory.Count == 0)
            FocusHistoryRows.Children.Add(new TextBlock { Text = "完成一次专注后，记录会出现在这里。", FontSize = 13 });
        // Refreshes the home view too, since it may show focus totals.
        RenderHome();
    }

    async void SyncTasks_Click(object sender, RoutedEventArgs e) => await SyncTasksAsync();

    async Task SyncTasksAsync()
    {
        // The token is copied here and compared again after the await, so a result that comes back
        // after sign-out or an account switch is thrown away.
        var token = classNoteToken;
        if (token is null)
        {
            RenderTasks();
            return;
        }
        // tasksBusy is shared with SaveTaskAsync. A sync asked for during a save is skipped, not
        // queued.
        if (tasksBusy)
            return;
        tasksBusy = true;
        TasksStatus.Text = "正在同步待办…";
        try
        {
            var data = await NativeServices.JsonAsync(NativeServices.Route(NativeServices.ClassNote, "/api/me/study-workspace"), token);
            if (closed || token != classNoteToken)
                return;
            cloudTasks.Clear();
            // Tasks with an empty id are dropped, because saving and replacing rows both match on
            // id.
            cloudTasks.AddRange(Items(data, "tasks").Where(task => Text(task, "id").Length > 0));
            RenderTasks();
        }
        catch (Exception) when (!closed)
        {
            TasksStatus.Text = "待办暂时无法同步。";
        }
        finally
        {
            tasksBusy = false;
        }
    }

    void ResetTasks()
    {
        cloudTasks.Clear();
        RenderTasks();
    }

    /// <summary>
    /// The picker can still be null while the XAML loads, and in that case this reads as false.
    /// </summary>
    bool LearningPlatformTasks => TaskScopePicker?.SelectedIndex == 1;

    void TaskScope_Changed(object sender, SelectionChangedEventArgs args)
    {
        // SelectionChanged can fire before the status and row elements exist, so rendering waits
        // until both are set.
        if (TasksStatus is not null && TaskRows is not null)
            RenderTasks();
    }

    void RenderTasks()
    {
        // Scope index 1 shows only tasks whose platform is "chaoxing". Index 0 shows every task.
        var visibleTasks = LearningPlatformTasks ? cloudTasks.Where(task => Text(task, "platform") == "chaoxing").ToList() : cloudTasks;
        TasksStatus.Text = classNoteToken is null ? "在「连接」登录课记账号后使用同步待办。" : $"{visibleTasks.Count(task => Text(task, "status") != "done")} 项待办 · {visibleTasks.Count(task => Text(task, "status") == "done")} 项已完成";
        TaskRows.Children.Clear();
        foreach (var task in visibleTasks)
        {
            var grid = new Grid { ColumnSpacing = 9 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var completed = Text(task, "status") == "done";
            var check = new CheckBox { IsChecked = completed, MinWidth = 36, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(check, Text(task, "title"));
            // The box is locked while the save runs. A failed save returns it to the state it had
            // at render time. A successful save redraws the rows through SaveTaskAsync, which
            // replaces this checkbox.
            check.Click += async (_, _) =>
            {
                check.IsEnabled = false;
                var saved = await SaveTaskAsync(task, Text(task, "title"), Text(task, "detail"), Text(task, "due"), check.IsChecked == true ? "done" : "todo");
                if (!saved)
                {
                    check.IsChecked = completed;
                    check.IsEnabled = true;
                }
            };
            var text = new StackPanel { Spacing = 3 };
            text.Children.Add(new TextBlock { Text = Text(task, "title"), FontSize = 16, TextWrapping = TextWrapping.Wrap });
            var details = string.Join(" · ", new[] { Text(task, "course"), Text(task, "due"), Text(task, "detail") }.Where(text => text.Length > 0));
            if (details.Length > 0)
                text.Children.Add(new TextBlock { Text = details, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxLines = 2 });
            Grid.SetColumn(text, 1);
            var edit = new Button { Content = "编辑", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(edit, 2);
            edit.Click += async (_, _) => await EditTaskAsync(task);
            grid.Children.Add(check);
            grid.Children.Add(text);
            grid.Children.Add(edit);
            var border = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(13), Child = grid, BorderThickness = new Thickness(1) };
            // The card border uses the theme's stroke brush when that resource exists and is a
            // Brush. Otherwise it has no border brush.
            if (Application.Current.Resources.TryGetValue("CardStrokeColorDefaultBrush", out var brush) && brush is Microsoft.UI.Xaml.Media.Brush stroke)
                border.BorderBrush = stroke;
            TaskRows.Children.Add(border);
        }
        RenderHome();
    }

    /// <summary>
    /// A new task takes its platform from the scope selected at that moment.
    /// </summary>
    async void AddTask_Click(object sender, RoutedEventArgs e) => await EditTaskAsync(default, LearningPlatformTasks ? "chaoxing" : "independent");

    /// <summary>
    /// Passing the default JsonElement (ValueKind Undefined) creates a task. Any other element is
    /// edited in place.
    /// </summary>
    async Task EditTaskAsync(JsonElement existing, string newPlatform = "independent")
    {
        if (classNoteToken is null)
        {
            RenderTasks();
            return;
        }
        var title = new TextBox { Header = "标题", Text = Text(existing, "title"), MaxLength = 200 };
        var detail = new TextBox { Header = "说明", Text = Text(existing, "detail"), MaxLength = 10_000, AcceptsReturn = true, Height = 88, TextWrapping = TextWrapping.Wrap };
        var due = new CalendarDatePicker { Header = "截止日期（可选）" };
        // A stored due date is read as local time when it carries no offset.
        if (DateTimeOffset.TryParse(Text(existing, "due"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
            due.Date = parsed;
        var saveText = existing.ValueKind == JsonValueKind.Undefined ? (newPlatform == "chaoxing" ? "添加学习通任务" : "添加待办") : "编辑待办";
        if (!await ConfirmFieldsAsync(saveText, "保存", title, detail, due))
            return;
        if (title.Text.Trim().Length == 0)
        {
            TasksStatus.Text = "任务标题不能为空。";
            return;
        }
        await SaveTaskAsync(existing, title.Text.Trim(), detail.Text, due.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", Text(existing, "status"), newPlatform);
    }

    /// <summary>
    /// Returns true only when the server sends back a task object and the window and token are
    /// unchanged. Callers use false to undo their optimistic UI.
    /// </summary>
    async Task<bool> SaveTaskAsync(JsonElement existing, string title, string detail, string due, string status, string newPlatform = "independent")
    {
        var token = classNoteToken;
        if (token is null || tasksBusy)
            return false;
        tasksBusy = true;
        try
        {
            var id = Text(existing, "id");
            if (id.Length == 0)
                id = Guid.NewGuid().ToString("N");
            var updated = Value(existing, "updatedAt");
            var body = new
            {
                title,
                detail,
                due,
                status = status.Length > 0 ? status : "todo",
                expectedUpdatedAt = updated.ValueKind == JsonValueKind.Number && updated.TryGetInt64(out var updatedMilliseconds) ? updatedMilliseconds : 0,
                course = Text(existing, "course"),
                courseId = Text(existing, "courseId"),
                kind = Text(existing, "kind") is { Length: > 0 } kind ? kind : "custom",
                platform = Text(existing, "platform") is { Length: > 0 } platform ? platform : newPlatform,
                url = Text(existing, "url"),
                dueTime = due.Length > 0 ? Text(existing, "dueTime") : ""
            };
            var route = NativeServices.Route(NativeServices.ClassNote, "/api/me/study-workspace/tasks/" + Uri.EscapeDataString(id));
            var data = await NativeServices.JsonAsync(route, token, body, method: HttpMethod.Put);
            if (closed || classNoteToken != token)
                return false;
            var saved = Value(data, "task");
            if (saved.ValueKind != JsonValueKind.Object)
                return false;
            // The old row is removed by id and the server's copy is inserted first, so a task that
            // was just saved moves to the top of the list.
            cloudTasks.RemoveAll(row => Text(row, "id") == id);
            cloudTasks.Insert(0, Value(data, "task"));
            RenderTasks();
            return true;
        }
        catch (InvalidOperationException exception) when (!closed)
        {
            TasksStatus.Text = exception.Message;
            return false;
        }
        catch (Exception) when (!closed)
        {
            TasksStatus.Text = "待办尚未保存，请重试。";
            return false;
        }
        finally
        {
            tasksBusy = false;
        }
    }
}
