/*
 * Loads a school's period timetable from JSON and turns a date, a location and a span of period
 * numbers into clock times. Resolve picks the weekday or weekend block table, finds the blocks
 * holding the first and last period, and classifies the location by the zone regexes. It then
 * returns exact times, or null times with a message saying why.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using ClassNote.Desktop.Services;

namespace ClassNote.Desktop;

internal sealed class SchoolPeriods
{
    public const string Resource = "melvobex-periods-20260831.json";

    /// <summary>
    /// Lookups take the first block whose First..Last range contains a period, so overlapping
    /// ranges resolve to the earlier entry.
    /// </summary>
    private readonly Block[] weekdays;
    private readonly Block[] weekends;
    private readonly Zone[] zones;

    public string SchoolName { get; }
    public DateOnly EffectiveFrom { get; }

    /// <summary>
    /// A malformed date or an invalid regex pattern throws here, and Read turns that into null;
    /// each zone regex gets a 30 ms match timeout.
    /// </summary>
    private SchoolPeriods(JsonElement config)
    {
        SchoolName = NativeServices.Text(config, "schoolName");
        EffectiveFrom = DateOnly.ParseExact(NativeServices.Text(config, "effectiveFrom"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        weekdays = ReadBlocks(config, "weekday");
        weekends = ReadBlocks(config, "weekend");
        zones = NativeServices.Items(config, "zones")
            .Select(zone => new Zone(
                NativeServices.Text(zone, "id"),
                new Regex(NativeServices.Text(zone, "pattern"), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30))))
            .ToArray();
    }

    /// <summary>
    /// Returns null on any failure, so a missing file and a bad config look the same to callers.
    /// </summary>
    public static SchoolPeriods? Read(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            return new SchoolPeriods(document.RootElement);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static Block[] ReadBlocks(JsonElement source, string key)
    {
        return NativeServices.Items(source, key).Select(block =>
        {
            var byZone = new Dictionary<string, CourseClock>(StringComparer.Ordinal);
            var zone = NativeServices.Value(block, "byZone");
            if (zone.ValueKind == JsonValueKind.Object)
            {
                foreach (var item in zone.EnumerateObject())
                {
                    // Each zone entry is a two-element array [start, end]; a repeated zone id
                    // overwrites the earlier one.
                    byZone[item.Name] = Parse(item.Value[0].GetString()!, item.Value[1].GetString()!);
                }
            }

            return new Block(
                NativeServices.Number(block, "first"),
                NativeServices.Number(block, "last"),
                Parse(NativeServices.Text(block, "start"), NativeServices.Text(block, "end")),
                byZone);
        }).ToArray();
    }

    /// <summary>
    /// Returns default instead of throwing when either time is not strict HH:mm or start is not
    /// before end, e.g. "08:00" to "08:00".
    /// </summary>
    internal static CourseClock Parse(string start, string end)
    {
        if (!TimeOnly.TryParseExact(start, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var s) ||
            !TimeOnly.TryParseExact(end, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e) ||
            s >= e)
        {
            return default;
        }

        return new CourseClock(s, e, "");
    }

    private static bool Weekend(DateOnly day) => day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    /// <summary>
    /// Example with blocks 1–2 and 3–4: start 1, end 2 gives the block's times. Start 1, end 3
    /// finds both blocks, but 3 is not block 3–4's last period, so it returns null times and a
    /// merged span from block 1–2's start to block 3–4's end.
    /// </summary>
    public CourseClock Resolve(DateOnly date, string location, int start, int end)
    {
        var blocks = Weekend(date) ? weekends : weekdays;
        var first = blocks.FirstOrDefault(item => item.First <= start && start <= item.Last);
        var last = blocks.FirstOrDefault(item => item.First <= end && end <= item.Last);
        if (first is null || last is null)
        {
            return new(null, null, "该节次未列入学校作息表");
        }

        // FormKC folds full-width and compatibility characters so the patterns see plain forms. A
        // location matching zero or several distinct zones gets an empty zone id, which finds
        // nothing in per-zone blocks.
        string normalized = location.Normalize(NormalizationForm.FormKC);
        string[] matched = zones.Where(zone => zone.Match.IsMatch(normalized)).Select(zone => zone.Id).Distinct().ToArray();
        string zoneId = matched.Length == 1 ? matched[0] : "";
        CourseClock startClock = ClockOf(first, zoneId);
        CourseClock endClock = ClockOf(last, zoneId);
        if (startClock.Start is null || endClock.End is null)
        {
            return new(null, null, "教学区待核对");
        }

        return first.First == start && last.Last == end
            ? new(startClock.Start, endClock.End)
            : new(null, null, $"校方合并时段 {startClock.Start:HH:mm}–{endClock.End:HH:mm}");
    }

    /// <summary>
    /// Only weekday blocks are searched, by exact first period; an unknown period returns itself
    /// with an empty label.
    /// </summary>
    public (int End, string Axis) Axis(int first)
    {
        var block = weekdays.FirstOrDefault(item => item.First == first);
        return block is null ? (first, "") : (block.Last, block.ByZone.Count > 0 ? "按教学区" : block.Clock.Range);
    }

    /// <summary>
    /// Once a block has any per-zone entry, its shared Clock is ignored.
    /// </summary>
    private static CourseClock ClockOf(Block block, string zone) =>
        block.ByZone.Count > 0 ? block.ByZone.GetValueOrDefault(zone) : block.Clock;

    private sealed record Zone(string Id, Regex Match);
    private sealed record Block(int First, int Last, CourseClock Clock, Dictionary<string, CourseClock> ByZone);
}
