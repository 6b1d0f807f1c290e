/*
 * Drives the window's music player and its class-period clock. Lyrics loads are stamped with
 * `requestVersion`; clearing the queue or stopping focus music bumps that counter so late loads
 * are dropped. `UpdateMusicControls` pushes playback state into the slider, time label and both
 * lyric views, and the `updatingProgress` flag keeps that push from seeking. Period times come
 * from built-in school periods when `ActiveSchool` picks them, otherwise from the saved schedule
 * JSON. `EditPeriods_Click` posts edits back with the schedule and planner revisions it read
 * before the dialog opened.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Graphics;
using Windows.Media.Playback;
using Windows.System;

namespace ClassNote.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Local tracks use `song.Id` as a file path and read the sibling .lrc file only if it is under
    /// 1,000,000 bytes; online tracks ask the provider. The parsed result is kept only if `version`
    /// still equals `requestVersion` and the window is open. Any exception is swallowed, leaving
    /// the previous lyrics in place.
    /// </summary>
    private async Task ReadLyricsAsync(NativeTrack song, IMusicService? provider, int version)
    { try { var raw = ""; if (song.Source == "本地") { var path = Path.ChangeExtension(song.Id, ".lrc"); if (File.Exists(path) && new FileInfo(path).Length < 1_000_000) raw = await File.ReadAllTextAsync(path); } else if (provider is not null) raw = await provider.LyricsAsync(song); if (version == requestVersion && !closed) lyrics = TimedLyrics.Parse(raw); } catch (Exception) { } }
    private async void SearchMusic_Click(object sender, RoutedEventArgs e) => await SearchMusicAsync();
    private async void MusicQuery_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e) { if (e.Key == VirtualKey.Enter) { e.Handled = true; await SearchMusicAsync(); } }
    /// <summary>
    /// The `searching` flag makes re-entry a no-op. Providers are queried in parallel, and one that
    /// throws yields an empty list plus its name. Online rows other than the current song are
    /// removed first. Results are then de-duplicated by Source and Id, and added only if their
    /// source is still registered. The count message sums raw results, so two providers returning 3
    /// and 2 report 5 even if some were duplicates.
    /// </summary>
    private async Task SearchMusicAsync()
    { if (searching) return; if (providers.Count == 0) { MusicMessage.Text = "请在「连接」添加在线音乐服务。"; return; } searching = true; MusicMessage.Text = "正在查询在线曲库…"; var query = MusicQuery.Text.Trim(); var active = providers.Values.ToArray(); try { var results = await Task.WhenAll(active.Select(async service => { try { return (Tracks: await service.SearchAsync(query), Failed: ""); } catch (Exception) { return (Tracks: (IReadOnlyList<NativeTrack>)[], Failed: service.Name); } })); if (closed) return; for (var i = songs.Count - 1; i >= 0; i--) if (songs[i].Track.Source != "本地" && songs[i].Track != currentSong) songs.RemoveAt(i); foreach (var item in results.SelectMany(result => result.Tracks)) { if (providers.ContainsKey(item.Source) && !songs.Any(row => row.Track.Source == item.Source && row.Track.Id == item.Id)) songs.Add(new(item)); } var failed = string.Join("、", results.Select(result => result.Failed).Where(value => value.Length > 0)); MusicMessage.Text = failed.Length == 0 ? $"找到 {results.Sum(result => result.Tracks.Count)} 首在线歌曲。" : failed + "查询失败。"; } finally { searching = false; } }
    /// <summary>
    /// Bumping `requestVersion` first makes any lyric load still in flight discard its result.
    /// </summary>
    private void ClearMusic_Click(object sender, RoutedEventArgs e) { requestVersion++; audio.Pause(); audio.Source = null; currentSong = null; songs.Clear(); lyrics = []; NowTitle.Text = "选择一首歌曲"; NowSource.Text = "播放列表"; MusicMessage.Text = "已清空播放队列。"; }
    /// <summary>
    /// Skipped while `UpdateMusicControls` writes the slider, so programmatic updates never seek.
    /// </summary>
    private void MusicPosition_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e) { if (!updatingProgress && currentSong is not null && audio.PlaybackSession.CanSeek) audio.PlaybackSession.Position = TimeSpan.FromSeconds(e.NewValue); }
    /// <summary>
    /// During focus music the slider leaves the audio volume alone; `StopFocusMusic` reapplies the
    /// slider value.
    /// </summary>
    private void MusicVolume_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e) { if (!focusMusic) audio.Volume = e.NewValue / 100d; }
    private void UpdateMusicControls()
    {
        var session = audio.PlaybackSession;
        // Negative or unknown times are clamped to 0.
        var position = Math.Max(0, session.Position.TotalSeconds); var duration = Math.Max(0, session.NaturalDuration.TotalSeconds);
        // Maximum stays at least 1 so the slider is valid before the duration is known.
        updatingProgress = true; MusicPosition.Maximum = Math.Max(1, duration); MusicPosition.Value = Math.Min(MusicPosition.Maximum, position); updatingProgress = false;
        MusicTime.Text = FormatTime((int)position) + " / " + FormatTime((int)duration); PlayButton.Content = session.PlaybackState == MediaPlaybackState.Playing ? "暂停" : "播放";
        if (lyricsMode) { StageTrack.Text = currentSong?.Title ?? "暂无播放曲目"; StagePlay.Content = PlayButton.Content; }
        // Takes the last entry, in list order, whose time has been reached; with entries at 0, 12
        // and 30 seconds and position 20, the entry at 12 is shown. If there is no text, a
        // placeholder is shown instead.
        var text = lyrics.LastOrDefault(entry => entry.Time <= position).Text ?? (currentSong is null ? "同名 LRC 会自动载入" : "♪");
        // Lyric text is reassigned and animated only when it changes, so a line fades in once
        // rather than on every tick.
        if (lyricsMode && StageLyric.Text != text) { StageLyric.Text = text; AnimateLyric(StageLyric); }
        // The player-page lyric still updates when that page is hidden, but it only animates when
        // the page is visible.
        if (NowLyric.Text != text) { NowLyric.Text = text; if (PlayerPage.Visibility == Visibility.Visible) AnimateLyric(NowLyric); }
    }
    private static void AnimateLyric(TextBlock target)
    {
        // Fades the text from 0.45 to full opacity over 190 ms.
        var animation = new DoubleAnimation { From = 0.45, To = 1, Duration = new(TimeSpan.FromMilliseconds(190)), EnableDependentAnimation = true }; var storyboard = new Storyboard(); Storyboard.SetTarget(animation, target); Storyboard.SetTargetProperty(animation, "Opacity"); storyboard.Children.Add(animation); storyboard.Begin();
    }
    private void ShowLyrics_Click(object sender, RoutedEventArgs e)
    {
        // The stage needs a current song to show.
        if (currentSong is null) { MusicMessage.Text = "请先播放一首歌曲。"; return; }
        // Goes full screen and hides the widget and navigation, then calls `UpdateMusicControls`
        // so the stage fills in immediately instead of waiting for the next tick.
        lyricsMode = true; AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen); widget?.Hide(); Navigation.Visibility = Visibility.Collapsed; LyricsOverlay.Visibility = Visibility.Visible; UpdateMusicControls();
    }
    private void HideLyrics_Click(object sender, RoutedEventArgs e) => CloseLyricsStage();
    private void LyricsEscape_Invoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs e)
    {
        if (!lyricsMode) return; // 不在歌词模式时没有全屏，Escape 不应影响主窗口。
        e.Handled = true; CloseLyricsStage();
    }
    private void CloseLyricsStage()
    {
        // The guard makes repeated closes harmless.
        if (!lyricsMode) return;
        // `RefreshWidget` brings back the widget that opening the stage hid.
        lyricsMode = false; AppWindow.SetPresenter(AppWindowPresenterKind.Default); LyricsOverlay.Visibility = Visibility.Collapsed; Navigation.Visibility = Visibility.Visible; RefreshWidget();
    }
    private async Task<bool> StartFocusMusicAsync(double volume)
    {
        // `focusMusic` is set before the volume so slider events stop overriding it. The current
        // song resumes if there is one; otherwise the first queued track plays. It returns false
        // when the queue is empty.
        focusMusic = true; audio.Volume = volume; if (currentSong is not null) { audio.Play(); return true; } return songs.Count > 0 && await PlaySongAsync(songs[0].Track);
    }
    private void StopFocusMusic()
    {
        // Restores the user's slider volume and invalidates pending loads.
        if (!focusMusic) return; focusMusic = false; audio.Pause(); audio.Volume = MusicVolume.Value / 100d; requestVersion++;
    }

    /// <summary>
    /// Resolves to `snapshot.personal.schedule`.
    /// </summary>
    private JsonElement ActiveSchedule => NativeServices.Value(NativeServices.Value(snapshot, "personal"), "schedule");

    /// <summary>
    /// A missing file, unreadable JSON or a null result all yield an empty map.
    /// </summary>
    private static Dictionary<string, string> LoadTimeOptions()
    { try { if (File.Exists(TimingSettings)) return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(TimingSettings)) ?? []; } catch (Exception) { } return []; }
    /// <summary>
    /// Keys the per-account choice by the lowercase hex SHA-256 of the user id, or of the cached
    /// owner. It is null when neither exists.
    /// </summary>
    private string? TimingOwner => (userId ?? cachedOwner) is { } owner ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))).ToLowerInvariant() : null;
    private SchoolPeriods? ActiveSchool(DateOnly date)
    {
        // Built-in periods never apply before their effective date or without a loaded snapshot.
        if (schoolPeriods is null || date < schoolPeriods.EffectiveFrom || snapshot.ValueKind != JsonValueKind.Object) return null;
        // 只有明确或匹配的正式日程才能由当前账号用内置节次覆盖。
        // ClassNote 的保存节次和显式「使用已保存」必须保持优先，
        // 自动判定只修正当前账号的内置正式日程。
        var owner = TimingOwner; var stored = owner is null ? null : timeOptions.GetValueOrDefault(owner);
        // "saved" always forces saved periods, and "melvobex" forces the built-in schedule. Any
        // other value falls back to matching the school name.
        if (stored == "saved") return null; string school = NativeServices.Text(NativeServices.Value(ActiveSchedule, "meta"), "schoolName").Trim();
        // With no stored choice, a schedule whose school name equals `SchoolName` gets the
        // built-in periods; any other name gets null, so saved periods are used.
        return stored is "melvobex" || school == schoolPeriods.SchoolName ? schoolPeriods : null;
    }
    private CourseClock SavedPeriod(int period)
    {
        // Lookup order: `periodTimes[key]` first, replaced by `timeSlots[key]` when that is an
        // object. When `timeSlots` is an array, the first matching item that has a start wins.
        var key = period.ToString(CultureInfo.InvariantCulture);
        var slot = NativeServices.Value(NativeServices.Value(ActiveSchedule, "periodTimes"), key);
        var slots = NativeServices.Value(ActiveSchedule, "timeSlots");
        if (slots.ValueKind == JsonValueKind.Object && NativeServices.Value(slots, key).ValueKind == JsonValueKind.Object) slot = NativeServices.Value(slots, key);
        // An item is matched by period, then id, then section, and otherwise by its 1-based
        // position. So in an array without ids, period 3 is the third item.
        if (slots.ValueKind == JsonValueKind.Array) { int index = 0; foreach (var item in slots.EnumerateArray()) { index++; int matched = NativeServices.Number(item, "period"); if (matched == 0) matched = NativeServices.Number(item, "id"); if (matched == 0) matched = NativeServices.Number(item, "section"); if ((matched == 0 ? index : matched) == period) { var converted = ClockFromSource(item); if (converted.Start.HasValue) return converted; } } }
        return ClockFromSource(slot);
    }
    /// <summary>
    /// Prefers the "start"/"end" fields and falls back to "startTime"/"endTime" when they are
    /// empty.
    /// </summary>
    private static CourseClock ClockFromSource(JsonElement source) => SchoolPeriods.Parse(NativeServices.Text(source, "start") is { Length: > 0 } start ? start : NativeServices.Text(source, "startTime"), NativeServices.Text(source, "end") is { Length: > 0 } end ? end : NativeServices.Text(source, "endTime"));
    /// <summary>
    /// Spans from the first period's start to the last period's end. A missing time, or a start not
    /// before the end, returns the default clock.
    /// </summary>
    private CourseClock ResolveClock(DateOnly date, string location, int first, int last)
    { var school = ActiveSchool(date); if (school is not null) return school.Resolve(date, location, first, last); var start = SavedPeriod(first).Start; var end = SavedPeriod(last).End; return start < end ? new(start, end, "") : default; }
    private (int Revision, int PlannerRevision) CurrentRevision() => (NativeServices.Number(NativeServices.Value(snapshot, "personal"), "revision"), NativeServices.Number(NativeServices.Value(snapshot, "planner"), "revision"));
    private async Task SavePlannerAsync(string token, string operation, Dictionary<string, object?> payload, (int Revision, int PlannerRevision) revision)
    {
        // Writes into the caller's dictionary: a fresh request id plus the revisions captured
        // before editing.
        payload["type"] = operation; payload["requestId"] = Guid.NewGuid().ToString("N"); payload["expectedScheduleRevision"] = revision.Revision; payload["expectedPlannerRevision"] = revision.PlannerRevision;
        await Mutate("/api/me/planner/actions", "POST", payload, token);
    }
    private async void EditPeriods_Click(object sender, RoutedEventArgs e)
    {
        // The revision is captured before the dialog opens, so the save carries the state the user
        // saw.
        if (!CanEditPlanner(out var token)) return; var revision = CurrentRevision();
        // Row count is the highest `endPeriod`, defaulting to 11, clamped to 11 to 32; a maximum
        // of 8 gives 11 rows and 40 gives 32.
        int count = Math.Clamp(NativeServices.Items(ActiveSchedule, "entries").Select(entry => NativeServices.Number(entry, "endPeriod")).DefaultIfEmpty(11).Max(), 11, 32);
        var panel = new StackPanel { Spacing = 7 }; panel.Children.Add(new TextBlock { Text = "格式 HH:mm，两项留空时省略该节。校方分区和周末作息可在「学校作息」中选择。", TextWrapping = TextWrapping.Wrap, MaxWidth = 445 });
        var boxes = new List<(TextBox Start, TextBox End)>();
        for (int i = 1; i <= count; i++)
        {
            var saved = SavedPeriod(i); var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var start = new TextBox { Text = saved.Start?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "", Width = 85, PlaceholderText = "开始", MaxLength = 5 };
            var end = new TextBox { Text = saved.End?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "", Width = 85, PlaceholderText = "结束", MaxLength = 5 };
            row.Children.Add(new TextBlock { Text = $"第 {i} 节", VerticalAlignment = VerticalAlignment.Center, Width = 61 }); row.Children.Add(start); row.Children.Add(end); panel.Children.Add(row); boxes.Add((start, end));
        }
        await PlannerDialogAsync("编辑节次时间", panel, async () =>
        {
            var options = new Dictionary<string, object?>();
            for (int i = 0; i < boxes.Count; i++)
            {
                // Rows with both boxes empty are omitted from the saved map.
                var start = boxes[i].Start.Text.Trim(); var end = boxes[i].End.Text.Trim(); if (start.Length == 0 && end.Length == 0) continue;
                // One half-filled or unparsable row throws before anything is posted.
                if (SchoolPeriods.Parse(start, end).Start is null) throw new InvalidOperationException($"第 {i + 1} 节时间无效，请填写开始和结束。 ");
                // Keys are 1-based period numbers, matching the keys `SavedPeriod` reads.
                options[(i + 1).ToString(CultureInfo.InvariantCulture)] = new { start = start, end = end };
            }
            await SavePlannerAsync(token, "settings-save", new Dictionary<string, object?> { ["periodTimes"] = options }, revision);
        });
    }
    /// <summary>
    /// Without a token it switches to the connections page. Without a loaded schedule it asks for a
    /// sync first.
    /// </summary>
    private bool CanEditPlanner(out string token)
    { token = classNoteToken ?? ""; if (token.Length == 0) { Navigation.SelectedItem = ConnectionsNav; return false; } if (ActiveSchedule.ValueKind != JsonValueKind.Object) { ScheduleClockStatus.Text = "先同步课表版本，再保存修改。"; return false; } return true; }
    /// <summary>
    /// A null argument means a new course.
    /// </summary>
    private async void AddCourse_Click(object sender, RoutedEventArgs e) => await EditCourseAsync(null);
}
