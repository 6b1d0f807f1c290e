/*
 * Runs a timed focus session on the focus screen. Starting it validates and clamps the minutes,
 * sets a deadline, swaps navigation for the full-screen countdown, and turns on the guard and the
 * ticker, with an optional looping noise or music. A non-null deadline marks a running session,
 * and the start, exit and Escape handlers all check it first. Leaving early stops both kinds of
 * sound and the presentation.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Media.Core;

namespace ClassNote.Desktop;

public sealed partial class MainWindow
{
    private const string ExitHint = "专注中按 Esc 或「提前结束」退出，提前结束不计入记录。";
    // Sound lists 静音 first and 音乐 last; the choices between them play these files from sounds/.
    private static readonly string[] NoiseFiles = ["white-noise.wav", "brown-noise.wav"];
    private DateTimeOffset? deadline;
    private int focusMinutes;
    private DateTimeOffset focusStartedAt;
    private readonly FocusGuard guard;
    private Windows.Media.Playback.MediaPlayer? noise;

    private async void StartFocus_Click(object sender, RoutedEventArgs e)
    {
        // A second click during a session returns here, so the deadline and sound are not
        // restarted.
        if (deadline is not null) return;
        // A non-finite value stops here before any session state is set.
        if (!double.IsFinite(Minutes.Value)) { FocusMessage.Text = "请输入 1–180 分钟。"; return; }
        // Rounded and clamped exactly as Minutes_Changed previews it.
        focusMinutes = (int)Math.Clamp(Math.Round(Minutes.Value), 1, 180);
        focusStartedAt = DateTimeOffset.Now;
        deadline = focusStartedAt.AddMinutes(focusMinutes);
        focusSound = Sound.SelectedItem is ComboBoxItem { Content: string item } ? item : "静音";
        FocusMessage.Text = ExitHint;
        Countdown.Text = FormatTime(focusMinutes * 60);
        Navigation.IsEnabled = false; Navigation.Visibility = Visibility.Collapsed; FocusScreen.Visibility = Visibility.Visible;
        AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
        // RefreshWidget hides the widget while the guard is active.
        guard.Active = true; RefreshWidget(); ticker.Start();
        int index = Sound.SelectedIndex; double volume = Volume.Value / 100;
        // With the items 静音, two noises and 音乐, index 3 is music and indexes 1 and 2 are noises.
        if (index > 0 && index == Sound.Items.Count - 1)
        {
            if (await StartFocusMusicAsync(volume)) return;
            // A failed music start keeps the session running, now silent.
            StopFocusMusic(); focusSound = "静音"; FocusMessage.Text = "播放队列为空或无法播放，本次改为静音专注。";
        }
        else if (index > 0)
        {
            // Index 2 maps to NoiseFiles[1], brown-noise.wav.
            noise = new() { Source = MediaSource.CreateFromUri(new Uri(Path.Combine(AppContext.BaseDirectory, "sounds", NoiseFiles[index - 1]))), IsLoopingEnabled = true, Volume = volume };
            noise.Play();
        }
    }

    /// <summary>
    /// Ends the session early as the finish does, but records nothing.
    /// </summary>
    private void ExitFocus_Click(object sender, RoutedEventArgs e)
    {
        if (deadline is null) return;
        StopNoise(); StopFocusMusic(); EndPresentation();
        FocusMessage.Text = "已提前结束，本次不计入专注记录。";
    }

    private void FocusEscape_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs e)
    {
        if (deadline is null) return;
        // Marking the key handled keeps Escape from reaching other handlers.
        e.Handled = true; ExitFocus_Click(sender, new RoutedEventArgs());
    }
}
