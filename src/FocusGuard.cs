/*
 * Guards a focus session: while Active, the window stays above other windows (HWND_TOPMOST) and
 * Windows keeps the display and the system awake, so the countdown stays in front until it ends or
 * the user leaves early (see MainWindow.ExitHint). Clearing Active or Dispose undoes both.
 */
using System.Runtime.InteropServices;

namespace ClassNote.Desktop;

internal sealed class FocusGuard(nint window) : IDisposable
{
    const uint Continuous = 0x80000000, SystemRequired = 0x1, DisplayRequired = 0x2;
    const uint NoSize = 0x1, NoMove = 0x2, NoActivate = 0x10;
    static readonly nint Topmost = -1, NotTopmost = -2;
    bool active;

    public bool Active
    {
        get => active;
        set
        {
            if (active == value) return;
            active = value;
            SetWindowPos(window, value ? Topmost : NotTopmost, 0, 0, 0, 0, NoMove | NoSize | NoActivate);
            SetThreadExecutionState(value ? Continuous | SystemRequired | DisplayRequired : Continuous);
        }
    }

    public void Dispose() => Active = false;

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);
}
