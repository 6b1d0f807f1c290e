/*
 * Handles three main-window actions: a search over already-synced data, a JSON schedule import,
 * and a Netease QR-code sign-in. The search filters in-memory collections and lists matches in a
 * dialog. The import asks the server for a preview, checks the revisions, and merges only when the
 * preview dialog's action runs. The sign-in shows a QR image and polls until the code is
 * confirmed, expires or the dialog closes. After each await, both async flows check `closed`, and
 * the import also checks that `classNoteToken` is unchanged, so stale work never touches the UI.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using ColorHelper = Microsoft.UI.ColorHelper;

namespace ClassNote.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Matches the trimmed query case-insensitively against schedule entry name and location, cloud
    /// task title and locationName, and note title, text and tags, keeping at most 8 hits per group
    /// (24 rows at most).
    /// </summary>
    private async void Search(AutoSuggestBox _, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        var query = args.QueryText.Trim();
        // A query that is empty or only whitespace opens no dialog at all.
        if (query.Length == 0) return;
        var results = new StackPanel { Spacing = 8 };
        foreach (var e in NativeServices.Items(Value(Value(snapshot, "personal"), "schedule"), "entries").Where(e => Text(e, "name").Contains(query, StringComparison.OrdinalIgnoreCase) || Text(e, "location").Contains(query, StringComparison.OrdinalIgnoreCase)).Take(8)) results.Children.Add(new TextBlock { Text = $"课程 · {Text(e, "name")}  {Text(e, "location")}", TextWrapping = TextWrapping.WrapWholeWords });
        foreach (var e in cloudTasks.Where(e => Text(e, "title").Contains(query, StringComparison.OrdinalIgnoreCase) || Text(e, "locationName").Contains(query, StringComparison.OrdinalIgnoreCase)).Take(8)) results.Children.Add(new TextBlock { Text = $"待办 · {Text(e, "title")}", TextWrapping = TextWrapping.WrapWholeWords });
        foreach (var e in notes.Where(e => Text(e, "title").Contains(query, StringComparison.OrdinalIgnoreCase) || Text(e, "text").Contains(query, StringComparison.OrdinalIgnoreCase) || Text(e, "tags").Contains(query, StringComparison.OrdinalIgnoreCase)).Take(8)) results.Children.Add(new TextBlock { Text = $"笔记 · {Text(e, "title")}", TextWrapping = TextWrapping.WrapWholeWords });
        if (results.Children.Count == 0) results.Children.Add(new TextBlock { Text = "没有匹配的已同步内容。" });
        await new ContentDialog { Title = "搜索结果", Content = new ScrollViewer { Content = results, MaxHeight = 360 }, CloseButtonText = "关闭", XamlRoot = Root.XamlRoot }.ShowAsync();
    }

    /// <summary>
    /// Needs edit rights. The token captured here is compared after every await, so a sign-out or
    /// account switch mid-import abandons the import.
    /// </summary>
    private async void ImportSchedule()
    {
        if (!CanEditPlanner(out var token)) return;
        try
        {
            var picker = new FileOpenPicker(); InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this)); picker.FileTypeFilter.Add(".json");
            if (await picker.PickSingleFileAsync() is not { } file || token != classNoteToken || closed) return;
            // Size is checked before the text is read, so files over 3,000,000 bytes are never
            // loaded.
            if ((await file.GetBasicPropertiesAsync()).Size > 3_000_000) throw new InvalidOperationException("JSON 文件不能超过 3 MB。");
            using var document = JsonDocument.Parse(await FileIO.ReadTextAsync(file));
            var incoming = NativeServices.Value(document.RootElement, "schedule");
            // Accepts either a wrapper object holding a "schedule" object or a bare schedule at
            // the root.
            incoming = incoming.ValueKind == JsonValueKind.Object ? incoming : document.RootElement;
            if (NativeServices.Value(incoming, "entries").ValueKind != JsonValueKind.Array) throw new InvalidOperationException("未找到课表 entries，请选择课记导出的 JSON 课表。");
            // Revisions are captured before the preview call. If the server reports different
            // ones, another change happened in between and the import stops.
            var revision = CurrentRevision();
            var preview = await NativeServices.JsonAsync(NativeServices.Route(NativeServices.ClassNote, "/api/me/planner/import-preview"), token, new { schedule = incoming, mode = "append" });
            if (closed || classNoteToken != token) return;
            if (Number(preview, "scheduleRevision") != revision.Revision || Number(preview, "plannerRevision") != revision.PlannerRevision) throw new InvalidOperationException("课表已在别处更新，请先同步后重试。");
            var details = new StackPanel { Spacing = 6 }; details.Children.Add(new TextBlock { Text = $"来源：{Text(preview, "source")} · {NativeServices.Items(incoming, "entries").Count()} 条课程", TextWrapping = TextWrapping.WrapWholeWords });
            // Only the first 22 preview items are listed, though the source line counts every
            // entry.
            foreach (var item in NativeServices.Items(preview, "items").Take(22)) details.Children.Add(new TextBlock { Text = $"{Text(item, "name")}  {Text(item, "text")}", TextWrapping = TextWrapping.WrapWholeWords });
            // The preview is requested with mode "append", but the committed request uses "merge"
            // with the revision captured earlier. Mutate runs only through the dialog's callback.
            await PlannerDialogAsync("预览合并课表", details, () => Mutate("/api/me/planner/import", "POST", new { plannerRevision = revision.PlannerRevision, mode = "merge", schedule = incoming }, token));
        }
        catch (Exception ex) when (!closed) { ScheduleClockStatus.Text = ex is InvalidOperationException ? ex.Message : "课表导入未完成，请检查文件格式。"; }
    }

    /// <summary>
    /// Acts as a toggle: if the provider is already registered, it is removed and the button resets
    /// instead of signing in.
    /// </summary>
    private async void LinkNetease()
    {
        if (RemoveProvider("网易云音乐")) { NeteaseStatus.Text = "已退出登录"; NeteaseButton.Content = "扫码登录"; return; }
        var apiTextBox = new TextBox { Header = "网易云 API 地址", PlaceholderText = "https://music-api.example.com" };
        if (!await ConfirmFieldsAsync("网易云扫码登录", "获取二维码", apiTextBox)) return;
        NeteaseButton.IsEnabled = false;
        NeteaseStatus.Text = "正在获取二维码…";
        try
        {
            var service = new NeteaseService(NativeServices.ServiceUri(apiTextBox.Text));
            var (key, image) = await service.CreateCodeAsync();
            if (closed) return;
            using var stream = new InMemoryRandomAccessStream();
            // DetachStream keeps the stream open when the writer is disposed. Seeking to 0 lets
            // the bitmap read from the start.
            using (var writer = new DataWriter(stream)) { writer.WriteBytes(image); await writer.StoreAsync(); writer.DetachStream(); }
            stream.Seek(0);
            var bitmap = new BitmapImage(); await bitmap.SetSourceAsync(stream);
            var hint = new TextBlock { Text = "用网易云音乐 App 扫码，然后在手机上确认。", TextWrapping = TextWrapping.WrapWholeWords };
            var content = new StackPanel { Spacing = 12 }; content.Children.Add(new Image { Source = bitmap, Width = 200, Height = 200 }); content.Children.Add(hint);
            // ShowAsync is not awaited, so polling runs while the dialog is visible, and closing
            // the dialog ends the loop.
            var dialog = new ContentDialog { Title = "网易云音乐", Content = content, CloseButtonText = "取消", XamlRoot = Root.XamlRoot }; var dialogShown = dialog.ShowAsync().AsTask();
            // Makes at most 48 polls about 2.5 s apart, roughly 120 s. Status 800 means expired,
            // 802 means scanned, and 803 registers the service. Completion is rechecked after each
            // poll so a cancel during the request wins. Cancelling or running out of polls shows
            // the incomplete message.
            try { for (var i = 0; i < 48 && !dialogShown.IsCompleted; i++) { await Task.WhenAny(dialogShown, Task.Delay(2500)); if (dialogShown.IsCompleted) break; var status = await service.PollCodeAsync(key); if (dialogShown.IsCompleted) break; if (status == 800) { NeteaseStatus.Text = "二维码已过期，请重新获取。"; return; } if (status == 802) hint.Text = "已扫码，请在手机上确认。"; if (status == 803) { providers[service.Name] = service; NeteaseStatus.Text = "已登录 · 网易云音乐"; NeteaseButton.Content = "退出登录"; return; } } NeteaseStatus.Text = "未完成扫码登录。"; }
            finally { if (!dialogShown.IsCompleted && !closed) { dialog.Hide(); } }
        }
        catch (Exception) when (!closed) { NeteaseStatus.Text = "扫码失败，请检查网易云 API 地址。"; }
        finally { if (!closed) { NeteaseButton.IsEnabled = true; } }
    }
}
