/*
 * Runs the main window's shell: page switching, the focus countdown and its full-screen
 * presentation, a desktop schedule widget whose preferences are saved to a JSON file, responsive
 * form sizing, and a math plotting lab. The constructor wires events and initializes each area,
 * and the widget's first refresh is queued until after construction. While a deadline is set,
 * `ticker` calls `UpdateCountdown`; when time runs out, `EndPresentation` clears the deadline,
 * sets `guard.Active` to false, restores the window and refreshes the widget. `RefreshWidget`
 * hides the widget while `guard.Active` or `lyricsMode` is set, so the two flows depend on that
 * flag.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Windows.Storage.Streams;
using WindowingPoint = Windows.Foundation.Point;
using WindowingSize = Windows.Foundation.Size;
using WindowingRect = Windows.Foundation.Rect;

namespace ClassNote.Desktop;

public sealed partial class MainWindow : Window
{
    private readonly List<JsonElement> notes = [];
    private string noteFilter = "";
    private string knowledgeQuery = "";
    private readonly Windows.Media.Playback.MediaPlayer audio = new();
    private readonly ObservableCollection<SongRow> songs = [];
    private readonly DispatcherTimer musicTicker = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly Dictionary<string, IMusicService> providers = new(StringComparer.Ordinal);
    private IReadOnlyList<(double Time, string Text)> lyrics = [];
    /// <summary>
    /// Read once, when the window is constructed, from a file next to the executable.
    /// </summary>
    private readonly SchoolPeriods schoolPeriods = SchoolPeriods.Read(Path.Combine(AppContext.BaseDirectory, "melvobex-periods-20260831.json"));
    private readonly Dictionary<string, string> timeOptions = LoadTimeOptions();
    private readonly List<FocusEntry> focusHistory = [];
    private string focusSound = "静音";
    private readonly List<JsonElement> cloudTasks = [];
    /// <summary>
    /// Drives `UpdateCountdown` every 150 ms. It is stopped by `EndPresentation` and when the
    /// window closes.
    /// </summary>
    private readonly DispatcherTimer ticker = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Fires every 35 seconds but redraws the widget only when the date has changed, so the widget
    /// follows day rollover within that interval.
    /// </summary>
    private readonly DispatcherTimer widgetRefresh = new() { Interval = TimeSpan.FromSeconds(35) };
    public MainWindow()
    {
        InitializeComponent();
        Title = "课记 · ClassNote";
        // `guard` is created before `InitializeWidget`, because the widget refresh reads
        // `guard.Active`.
        guard = new(WinRT.Interop.WindowNative.GetWindowHandle(this));
        Navigation.SelectedItem = HomeNav;
        Navigation.SelectionChanged += Navigation_SelectionChanged;
        Navigation.Loaded += (_, _) => ApplySidebarBrush();
        Navigation.ActualThemeChanged += (_, _) => ApplySidebarBrush();
        ticker.Tick += (_, _) => UpdateCountdown();
        Closed += Window_Closed;
        InitializeMusic();
        InitializeSchedule();
        InitializeWidget();
        InitializeFocusHistory();
        RenderTasks();
        RenderNotes();
        BindScrollWidth(PlayerPage, PlayerForm);
        BindScrollWidth(WorkspacePage, ScheduleForm);
        BindScrollWidth(ConnectionsPage, ConnectionsForm);
        BindScrollWidth(TasksPage, TasksForm);
        BindScrollWidth(NotesPage, NotesForm);
        BindScrollWidth(LearningPage, LearningForm);
        // The window is capped to the nearest display's work area. A 1366×728 work area gives a
        // 1366×728 window; larger screens get 1470×915.
        var workArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest).WorkArea;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(Math.Min(1470, workArea.Width), Math.Min(915, workArea.Height)));
        var icon = Path.Combine(AppContext.BaseDirectory, "classnote.ico");
        if (File.Exists(icon)) AppWindow.SetIcon(icon);
    }

    private void Navigation_SelectionChanged(Microsoft.UI.Xaml.Controls.NavigationView sender, Microsoft.UI.Xaml.Controls.NavigationViewSelectionChangedEventArgs args)
    {
        // If the selection is not a `NavigationViewItem`, or its `Tag` is not a string, `page` is
        // null and every page below collapses.
        var page = (args.SelectedItem as Microsoft.UI.Xaml.Controls.NavigationViewItem)?.Tag as string;
        FocusPage.Visibility = page == "focus" ? Visibility.Visible : Visibility.Collapsed;
        MusicWorkspace.Visibility = page == "player" ? Visibility.Visible : Visibility.Collapsed;
        WorkspacePage.Visibility = page == "workspace" ? Visibility.Visible : Visibility.Collapsed;
        ConnectionsPage.Visibility = page == "connections" ? Visibility.Visible : Visibility.Collapsed;
        TasksPage.Visibility = page == "tasks" ? Visibility.Visible : Visibility.Collapsed;
        HomePage.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
        NotesPage.Visibility = page == "notes" ? Visibility.Visible : Visibility.Collapsed;
        LearningPage.Visibility = page == "study" ? Visibility.Visible : Visibility.Collapsed;
        // Leaving the study page always closes any open learning detail.
        if (page == "study") ShowLearningHub(); else CloseLearningDetail();
        if (page == "home") RenderHome();
    }

    private void ApplySidebarBrush()
    {
        // Applying the template first lets the visual-tree search find the SplitView pane.
        Navigation.ApplyTemplate();
        if (FindSplitView(Navigation)?.Pane is not Panel pane) return;
        // In high contrast the local brush is cleared so the system theme background shows
        // through.
        if (new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast)
        {
            pane.ClearValue(Panel.BackgroundProperty);
            return;
        }
        // Three ARGB stops placed at offsets 0, 0.5 and 1. The end point (0.22, 1) tilts the
        // gradient slightly off vertical.
        uint[] colors = Navigation.ActualTheme == ElementTheme.Dark ? [0xFF28233C, 0xFF292944, 0xFF323253] : [0xFFF5F0FD, 0xFFE8E1FA, 0xFFCFD9F9];
        LinearGradientBrush brush = new() { StartPoint = new WindowingPoint(0, 0), EndPoint = new WindowingPoint(0.22, 1) };
        for (int i = 0; i < colors.Length; i++) brush.GradientStops.Add(new() { Color = Paint(colors[i]).Color, Offset = i * .5 });
        pane.Background = brush;
    }

    /// <summary>
    /// Depth-first search that returns the first SplitView found, including `parent` itself, or
    /// null if there is none.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.SplitView? FindSplitView(DependencyObject parent)
    {
        if (parent is Microsoft.UI.Xaml.Controls.SplitView split) return split;
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++) if (FindSplitView(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i)) is { } item) return item;
        return null;
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their minute count in `Tag`. Tags that are not integers are
        // ignored.
        if (sender is Button { Tag: string tag } && int.TryParse(tag, out var minutes)) Minutes.Value = minutes;
    }

    private void Minutes_Changed(Microsoft.UI.Xaml.Controls.NumberBox sender, Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs e)
    {
        // Values are rounded and clamped to 1–180 minutes before display. For example, 25.4 shows
        // "25:00", 0 shows "01:00" and 240 shows "180:00".
        if (Preview != null && double.IsFinite(e.NewValue))
            Preview.Text = FormatTime((int)Math.Clamp(Math.Round(e.NewValue), 1, 180) * 60);
    }

    private void Sound_Changed(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        // The volume control is visible only when a sound other than the first entry is selected.
        if (Volume != null) Volume.Visibility = Sound.SelectedIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The hint is reset only while no countdown is running.
        if (FocusMessage != null && deadline is null) FocusMessage.Text = ExitHint;
    }

    private void UpdateCountdown()
    {
        if (deadline is not { } time) return;
        // Ceiling keeps a partial second visible, so 0.2 s left still shows "00:01". Completion
        // runs only once the remaining time is zero or less.
        int left = (int)Math.Ceiling((time - DateTimeOffset.UtcNow).TotalSeconds);
        if (left <= 0)
        {
            StopNoise();
            StopFocusMusic();
            EndPresentation();
            RecordFocus();
            FocusMessage.Text = "本次专注已完成。";
        }
        else Countdown.Text = FormatTime(left);
    }
    private void EndPresentation()
    {
        // Clearing `deadline` turns later ticks into no-ops. `guard.Active` is set to false before
        // `RefreshWidget` runs so the widget can show again.
        ticker.Stop(); deadline = null; guard.Active = false;
        if (AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) AppWindow.SetPresenter(AppWindowPresenterKind.Default);
        FocusScreen.Visibility = Visibility.Collapsed; Navigation.Visibility = Visibility.Visible; Navigation.IsEnabled = true;
        RefreshWidget();
    }

    /// <summary>
    /// Minutes are never wrapped into hours: 3725 seconds formats as "62:05".
    /// </summary>
    private static string FormatTime(int seconds) => $"{seconds / 60:00}:{seconds % 60:00}";

    private void FocusPage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (FocusForm != null) SizeForm(FocusForm, e.NewSize.Width);
        if (FocusLayout is null || FocusOptions is null || Preview is null) return;
        // At 760 px or wider, the options move to the right column in row 0. Narrower widths
        // collapse `FocusRight` to zero and place the options below the form, in row 1.
        bool side = e.NewSize.Width >= 760;
        FocusRight.Width = side ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        FocusLeft.Width = new GridLength(side ? 1.45 : 1, GridUnitType.Star);
        Grid.SetRow(FocusOptions, side ? 0 : 1);
        Grid.SetColumn(FocusOptions, side ? 1 : 0);
        Preview.FontSize = e.NewSize.Width >= 490 ? 78 : 54;
    }

    private static void BindScrollWidth(Microsoft.UI.Xaml.Controls.ScrollViewer view, FrameworkElement form)
    {
        view.SizeChanged += (_, args) => SizeForm(form, args.NewSize.Width);
    }
    private static void SizeForm(FrameworkElement form, double available)
    {
        // Caps the form at 880 px and centers it with a left margin. An available width of 1000
        // gives width 880 and margin 60; an available width of 600 gives width 600 and margin 0.
        double width = Math.Min(880, available); form.Width = width;
        form.Margin = new Thickness((available - width) / 2d, 0, 0, 0);
    }

    private void FocusScreen_SizeChanged(object sender, SizeChangedEventArgs e)
        => Countdown.FontSize = Math.Clamp(Math.Min(e.NewSize.Width / 4.4, e.NewSize.Height / 2.5), 30, 360);

    private void Window_Closed(object sender, WindowEventArgs args)
    {
        // Setting `closed` makes any later `RefreshWidget` return early, so the widget is not
        // recreated after teardown.
        closed = true; ticker.Stop(); guard.Dispose(); StopNoise();
        musicTicker.Stop(); audio.Dispose(); studySpeech?.Dispose(); StopFolia(); widgetRefresh.Stop(); widget?.Close();
    }

    /// <summary>
    /// Nulling the field makes repeated calls harmless.
    /// </summary>
    private void StopNoise() { noise?.Dispose(); noise = null; }

    private void InitializeWidget()
    {
        try
        {
            if (File.Exists(WidgetSettings))
            {
                // A missing, unreadable or malformed file leaves the controls at their defaults,
                // because the exception is swallowed. Stored opacity is clamped to 35–100.
                var old = JsonSerializer.Deserialize<WidgetPreferences>(File.ReadAllText(WidgetSettings));
                if (old is not null)
                {
                    WidgetVisible.IsOn = old.Visible;
                    WidgetClickThrough.IsChecked = old.PassThrough;
                    WidgetOnTop.IsChecked = old.OnTop;
                    WidgetOpacity.Value = Math.Clamp(old.Opacity, 35, 100);
                }
            }
        }
        catch (Exception)
        { }
        // `widgetReady` is set only after the controls are restored. The change events raised
        // while restoring them therefore return early instead of rewriting the file with
        // half-applied values.
        widgetReady = true;
        widgetRefresh.Tick += (_, _) => { if (widgetDay != TodayInChina()) RefreshWidget(); };
        widgetRefresh.Start();
        // Queued on the dispatcher so the first refresh runs after the constructor has finished.
        DispatcherQueue.TryEnqueue(RefreshWidget);
    }

    private void WidgetSettings_Changed(object sender, RoutedEventArgs args) => ChangeWidgetSettings();
    private void WidgetOpacity_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs args) => ChangeWidgetSettings();

    private void ChangeWidgetSettings()
    {
        if (!widgetReady) return;
        var settings = new WidgetPreferences(WidgetVisible.IsOn, WidgetClickThrough.IsChecked == true,
            WidgetOnTop.IsChecked == true, WidgetOpacity.Value);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(WidgetSettings)!);
            // Writing to a .tmp file and then moving it over the target means a failed write never
            // leaves a truncated settings file. I/O errors are ignored, and the widget is
            // refreshed either way.
            File.WriteAllText(WidgetSettings + ".tmp", JsonSerializer.Serialize(settings));
            File.Move(WidgetSettings + ".tmp", WidgetSettings, true);
        }
        catch (Exception)
        { }
        RefreshWidget();
    }

    private void RefreshWidget()
    {
        if (!widgetReady || closed) return;
        // Hiding keeps the existing instance for reuse, so its position is preserved.
        if (!WidgetVisible.IsOn || guard.Active || lyricsMode) { widget?.Hide(); return; }
        bool created = widget is null;
        widget ??= new(AppWindow.Id);
        widgetDay = TodayInChina();
        var (week, schedule) = ScheduleForDay(widgetDay);
        widget.Update(widgetDay, week, schedule);
        // The position is reset only when the widget is first created, so a position the user
        // dragged to survives later refreshes.
        if (created) widget.ResetPosition();
        bool passThrough = WidgetClickThrough.IsChecked == true;
        bool styled = widget.ApplyStyle(passThrough, WidgetOnTop.IsChecked == true, WidgetOpacity.Value);
        widget.ShowWithoutFocus();
        // A failed `ApplyStyle` takes priority in the hint over the pass-through state.
        WidgetHint.Text = !styled ? "窗口设置未能应用" : passThrough ? "鼠标穿透已开启" : "按住日期可拖动";
    }

    private void ResetWidgetPosition_Click(object sender, RoutedEventArgs args) => widget?.ResetPosition();

    private void OpenStudyMath()
    {
        BeginLearning("数学实验室");
        // The default text separates lines with '\r'. `Plot` splits on both '\r' and '\n'.
        var input = new Microsoft.UI.Xaml.Controls.TextBox { Header = "函数 · 每行一个", AcceptsReturn = true, Text = "sin(x)\rx^2 / 4", MinHeight = 60, MaxLength = 1800, MaxHeight = 138 };
        var minimum = new Microsoft.UI.Xaml.Controls.TextBox { Header = "x 起点", Text = "-6", Width = 110 };
        var maximum = new Microsoft.UI.Xaml.Controls.TextBox { Header = "x 终点", Text = "6", Width = 110 };
        var range = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8, Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal };
        range.Children.Add(minimum); range.Children.Add(maximum);
        var plot = new Microsoft.UI.Xaml.Controls.Canvas { Height = 320, HorizontalAlignment = HorizontalAlignment.Stretch, Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 246, 245, 255)) };
        var readout = StudyLabel("在图上移动鼠标读取坐标，拖动可平移。", 14);
        var latex = new Microsoft.UI.Xaml.Controls.TextBox { Header = "LaTeX", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 120 };
        var mathMl = new Microsoft.UI.Xaml.Controls.TextBox { Header = "MathML", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 120 };
        string[] colors = ["#6750CB", "#166B9B", "#B8225D", "#077466", "#9A490A", "#374B89"];
        MathExpression[] expressions = [];
        // View bounds captured by every local function and handler below. Zoom, pan and `Plot` all
        // mutate these shared values.
        double left = -6, right = 6, low = -6, high = 6;
        WindowingPoint? drag = null;
        void Converters(out Func<double, double> x, out Func<double, double> y)
        {
            // Maps plot units to canvas pixels, flipping y so larger values sit higher. With width
            // 600 and x from -6 to 6, xScale is 50, so x=2 maps to 400. With height 320 and y from
            // -6 to 6, y=3 maps to 320 − 9×26.67 = 80. The `Max(1, …)` guards against a zero size
            // before layout.
            double width = Math.Max(1, plot.ActualWidth), height = Math.Max(1, plot.ActualHeight), xScale = width / (right - left), yScale = height / (high - low);
            x = value => (value - left) * xScale; y = value => height - (value - low) * yScale;
        }
        void AddLine(WindowingPoint from, WindowingPoint to, double thickness, Brush brush)
            => plot.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y, StrokeThickness = thickness, Stroke = brush });
        void AddText(string text, double x, double y)
        {
            var label = new TextBlock { Text = text };
            Canvas.SetLeft(label, x); Canvas.SetTop(label, y);
            plot.Children.Add(label);
        }
        void Draw()
        {
            // Clipping to the canvas bounds keeps curves and grid lines outside the view from
            // drawing past the plot.
            plot.Children.Clear(); plot.Clip = new RectangleGeometry { Rect = new WindowingRect(0, 0, plot.ActualWidth, plot.ActualHeight) };
            Converters(out var x, out var y);
            // One grid line per integer inside the range. The zero axis is drawn 2 px thick in a
            // different color from the other lines.
            for (int value = (int)Math.Ceiling(left); value <= right; value++) AddLine(new(x(value), 0), new(x(value), plot.ActualHeight), value == 0 ? 2 : 1, value == 0 ? Paint(0x3D4F46B2) : Paint(0xFFD8D4EF));
            for (int value = (int)Math.Ceiling(low); value <= high; value++) AddLine(new(0, y(value)), new(plot.ActualWidth, y(value)), value == 0 ? 2 : 1, value == 0 ? Paint(0x3D4F46B2) : Paint(0xFFD8D4EF));
            AddText("0", x(0) + 6, y(0) + 6);
            for (int itemIndex = 0; itemIndex < expressions.Length; itemIndex++)
            {
                // Colors cycle by index, and since at most six expressions are kept, each curve
                // gets its own color.
                var path = new Microsoft.UI.Xaml.Shapes.Path { Stroke = Paint(colors[itemIndex % colors.Length]), StrokeThickness = 3.2, Data = expressions[itemIndex].Curve(x, y, plot.ActualWidth) };
                plot.Children.Add(path);
            }
        }
        void UpdateReadouts()
        {
            readout.Text = $"x ∈ [{left:0.###}, {right:0.###}] · y ∈ [{low:0.###}, {high:0.###}]";
            latex.Text = string.Join("; ", expressions.Select(item => item.Latex).Where(value => value.Length != 0));
            mathMl.Text = string.Join("\n", expressions.Select(item => item.MathMl).Where(value => value.Length != 0));
        }
        void Plot()
        {
            // The x range changes only if both boxes parse with invariant culture, are finite and
            // start < end; otherwise the previous range stays. `Plot` never changes the y range.
            if (double.TryParse(minimum.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var start) && double.TryParse(maximum.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var end)
                && double.IsFinite(start) && double.IsFinite(end) && start < end) { left = start; right = end; }
            var terms = input.Text.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // At most six lines are parsed. A `FormatException` on any line keeps the previous
            // expressions and drawing and shows the message instead.
            try { expressions = terms.Take(6).Select(MathExpression.Parse).ToArray(); } catch (FormatException error) { LearningStatus.Text = error.Message; return; }
            LearningStatus.Text = "";
            // UpdateReadouts runs after Draw and replaces any pointer readout with the current range.
            Draw(); UpdateReadouts();
        }
        LearningControls.Children.Add(input); LearningControls.Children.Add(range);
        // Zoom in scales each half-range by 0.65 around the center, so [-6, 6] becomes [-3.9,
        // 3.9]; zoom out uses 1.35, giving [-8.1, 8.1]. Reset restores both axes to [-6, 6] but
        // then calls `Plot`, which re-reads the x boxes, so valid custom x text overrides -6..6 on
        // that axis.
        LearningControls.Children.Add(StudyActions([
            StudyButton("绘制", Plot),
            StudyButton("放大", () => { double center = (left + right) / 2, radius = (right - left) / 2 * .65, mid = (low + high) / 2, vertical = (high - low) / 2 * .65; left = center - radius; right = center + radius; low = mid - vertical; high = mid + vertical; Draw(); UpdateReadouts(); }),
            StudyButton("缩小", () => { double center = (left + right) / 2, radius = (right - left) / 2 * 1.35, mid = (low + high) / 2, vertical = (high - low) / 2 * 1.35; left = center - radius; right = center + radius; low = mid - vertical; high = mid + vertical; Draw(); UpdateReadouts(); }),
            StudyButton("还原视图", () => { left = -6; right = 6; low = -6; high = 6; Plot(); })]));
        LearningRows.Children.Add(plot); LearningRows.Children.Add(readout); LearningRows.Children.Add(latex); LearningRows.Children.Add(mathMl);
        LearningRows.Children.Add(StudyActions([StudyButton("复制 LaTeX", () => Copy(latex.Text)), StudyButton("复制 MathML", () => Copy(mathMl.Text))]));
        // Redraws once layout gives the canvas its real size, and on every later resize.
        plot.SizeChanged += (_, _) => { Draw(); UpdateReadouts(); };
        // Capturing the pointer lets a drag keep panning after the pointer leaves the canvas.
        plot.PointerPressed += (_, args) => { drag = args.GetCurrentPoint(plot).Position; plot.CapturePointer(args.Pointer); };
        plot.PointerReleased += (_, _) => { drag = null; plot.ReleasePointerCaptures(); };
        plot.PointerCaptureLost += (_, _) => drag = null;
        plot.PointerMoved += (_, args) =>
        {
            var point = args.GetCurrentPoint(plot).Position;
            if (drag is { } start)
            {
                // Pans by the pixel delta divided by pixels-per-unit. Dragging 50 px right at 50
                // px per unit shifts x by −1, so the content follows the pointer. y is added
                // because screen y grows downward. Storing the current point in `drag` makes each
                // move apply only its incremental delta.
                double scale = Math.Max(1, plot.ActualWidth) / (right - left); left -= (point.X - start.X) / scale; right -= (point.X - start.X) / scale;
                scale = Math.Max(1, plot.ActualHeight) / (high - low); low += (point.Y - start.Y) / scale; high += (point.Y - start.Y) / scale; drag = point; Draw(); UpdateReadouts();
            }
            // Inverse of the `Converters` mapping. It runs after any pan and replaces the range
            // text that `UpdateReadouts` just wrote.
            readout.Text = $"x ≈ {left + point.X / plot.ActualWidth * (right - left):0.###}, y ≈ {high - point.Y / plot.ActualHeight * (high - low):0.###}";
        };
        // Draws the default functions immediately, using the current canvas size.
        Plot();
    }
}
