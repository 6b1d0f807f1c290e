using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using ScheduleOverlay;

namespace ClassNote.Desktop;

public sealed partial class MainWindow
{
    private ScheduleWidget? widget;
    private DateOnly widgetDay;
    private bool widgetReady;

    /// <summary>
    /// The date a due text names ("yyyy-MM-dd" or a date and time), as written; null when it is
    /// empty or not a date.
    /// </summary>
    private static DateOnly? Day(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value) ? DateOnly.FromDateTime(value.DateTime) : null;

    private static bool TaskOpen(JsonElement task) => Text(task, "status") != "done";

    /// <summary>
    /// Sends a planner change and takes the planner the server returns as the new snapshot.
    /// </summary>
    private async Task Mutate(string path, string method, object body, string token)
    {
        if (plannerBusy || classNoteToken != token) throw new InvalidOperationException("请重新登录或等当前操作完成。");
        plannerBusy = true;
        try
        {
            var result = await NativeServices.JsonAsync(NativeServices.Route(NativeServices.ClassNote, path), token, method, body);
            // A close or a login change during the request discards the result instead of
            // overwriting another account's snapshot.
            if (closed || token != classNoteToken) return;
            // The snapshot is replaced only after the response is shown to contain a schedule
            // object.
            if (NativeServices.Value(NativeServices.Value(result, "personal"), "schedule").ValueKind != JsonValueKind.Object) throw new InvalidOperationException("服务器未返回保存后的课表。");
            snapshot = result;
            cachedOwner = userId; SaveScheduleCache(); RenderSchedule();
        }
        finally { plannerBusy = false; }
    }

    /// <summary>
    /// 「学校作息」: 0 matches by school name, 1 forces the saved periods, 2 the school's table. The
    /// choice is kept per account in the timing file that LoadTimeOptions reads.
    /// </summary>
    private void SchoolTiming_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (TimingOwner is not { } owner) return;
        var choice = SchoolTiming.SelectedIndex switch { 1 => "saved", 2 => "melvobex", _ => "" };
        // Showing the stored choice selects it again; that changes nothing.
        if (timeOptions.GetValueOrDefault(owner, "") == choice) return;
        if (choice.Length == 0) timeOptions.Remove(owner); else timeOptions[owner] = choice;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TimingSettings)!);
            File.WriteAllText(TimingSettings + ".tmp", JsonSerializer.Serialize(timeOptions));
            File.Move(TimingSettings + ".tmp", TimingSettings, true);
        }
        catch (Exception)
        { }
        RenderSchedule();
    }
}
