// The desktop schedule widget: a small borderless window that lists today's courses. Always-on-top
// goes through its AppWindow presenter; click-through (WS_EX_TRANSPARENT) and opacity (a layered
// window's alpha) are set by Win32 on its own HWND. It is dragged by its date and shown without
// taking the focus.
using System.Globalization;
using System.Runtime.InteropServices;
using ClassNote.Desktop;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace ScheduleOverlay;

internal sealed class ScheduleWidget
{
    const int GwlExStyle = -20, WsExTransparent = 0x20, WsExLayered = 0x80000, SwShowNoActivate = 4, LwaAlpha = 2, Width = 280, Margin = 24;

    [DllImport("user32.dll", SetLastError = true)] static extern nint GetWindowLongPtrW(nint hwnd, int index);
    [DllImport("user32.dll", SetLastError = true)] static extern nint SetWindowLongPtrW(nint hwnd, int index, nint value);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out PointInt32 point);
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(nint hwnd);

    readonly Window window = new() { Title = "今日课程" };
    readonly WindowId owner;
    readonly nint hwnd;
    readonly OverlappedPresenter presenter = OverlappedPresenter.Create();
    readonly TextBlock date = new() { FontSize = 15, FontWeight = FontWeights.SemiBold };
    readonly TextBlock week = new() { FontSize = 11, Opacity = .75, TextWrapping = TextWrapping.Wrap };
    readonly StackPanel courses = new() { Spacing = 6 };
    readonly StackPanel panel = new() { Spacing = 4, Padding = new(14, 10, 14, 12) };
    (PointInt32 Cursor, PointInt32 Window)? grab;
    bool closing;

    public ScheduleWidget(WindowId owner)
    {
        this.owner = owner;
        hwnd = WindowNative.GetWindowHandle(window);
        presenter.IsResizable = presenter.IsMaximizable = presenter.IsMinimizable = false;
        presenter.SetBorderAndTitleBar(false, false);
        window.AppWindow.SetPresenter(presenter);
        window.AppWindow.IsShownInSwitchers = false;
        // Alt+F4 on the widget only hides it; the main window closes it.
        window.AppWindow.Closing += (_, e) => { e.Cancel = !closing; if (!closing) window.AppWindow.Hide(); };
        panel.Children.Add(date); panel.Children.Add(week); panel.Children.Add(courses);
        window.Content = new Border { Background = new SolidColorBrush(ColorHelper.FromArgb(255, 0x25, 0x29, 0x4B)), Child = panel, RequestedTheme = ElementTheme.Dark };
        // Dragging goes by the cursor's screen position, so the moving window does not shift it.
        date.PointerPressed += (_, e) => { if (GetCursorPos(out var cursor) && date.CapturePointer(e.Pointer)) grab = (cursor, window.AppWindow.Position); };
        date.PointerMoved += (_, _) => { if (grab is { } g && GetCursorPos(out var cursor)) window.AppWindow.Move(new(g.Window.X + cursor.X - g.Cursor.X, g.Window.Y + cursor.Y - g.Cursor.Y)); };
        date.PointerReleased += (_, e) => { grab = null; date.ReleasePointerCapture(e.Pointer); };
        date.PointerCaptureLost += (_, _) => grab = null;
    }

    double Scale => Math.Max(1, GetDpiForWindow(hwnd)) / 96d;

    public void Update(DateOnly day, string weekText, IReadOnlyList<WidgetCourse> list)
    {
        date.Text = day.ToString("M 月 d 日 dddd", CultureInfo.GetCultureInfo("zh-CN"));
        week.Text = weekText;
        courses.Children.Clear();
        foreach (var course in list)
        {
            var item = new StackPanel { Opacity = course.Status == "cancelled" ? .55 : 1 };
            item.Children.Add(new TextBlock { Text = (course.Status == "cancelled" ? "停课 · " : "") + course.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            item.Children.Add(new TextBlock { Text = course.Period + (course.Location.Length > 0 ? "  ·  " + course.Location : ""), FontSize = 11, Opacity = .8, TextTrimming = TextTrimming.CharacterEllipsis });
            courses.Children.Add(item);
        }
        // The window takes the height its content asks for at the fixed width.
        panel.Measure(new(Width, double.PositiveInfinity));
        window.AppWindow.Resize(new((int)(Width * Scale), (int)Math.Ceiling(panel.DesiredSize.Height * Scale)));
    }

    /// <summary>The top right corner of the work area of the display the main window is on.</summary>
    public void ResetPosition()
    {
        var area = DisplayArea.GetFromWindowId(owner, DisplayAreaFallback.Nearest).WorkArea;
        int margin = (int)(Margin * Scale);
        window.AppWindow.Move(new(area.X + area.Width - window.AppWindow.Size.Width - margin, area.Y + margin));
    }

    /// <summary>Opacity is a percentage, 35–100. False when Windows refused a style.</summary>
    public bool ApplyStyle(bool passThrough, bool onTop, double opacity)
    {
        presenter.IsAlwaysOnTop = onTop;
        nint style = GetWindowLongPtrW(hwnd, GwlExStyle) | WsExLayered;
        style = passThrough ? style | WsExTransparent : style & ~(nint)WsExTransparent;
        Marshal.SetLastPInvokeError(0);
        bool styled = SetWindowLongPtrW(hwnd, GwlExStyle, style) != 0 || Marshal.GetLastPInvokeError() == 0;
        return SetLayeredWindowAttributes(hwnd, 0, (byte)Math.Round(opacity * 2.55), LwaAlpha) && styled;
    }

    public void ShowWithoutFocus() => ShowWindow(hwnd, SwShowNoActivate);

    public void Hide() => window.AppWindow.Hide();

    public void Close() { closing = true; window.Close(); }
}
