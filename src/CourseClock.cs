using System.Globalization;

namespace ClassNote.Desktop;

/// <summary>
/// The time of a course: both times, or none with a message that says why. default has neither.
/// </summary>
internal readonly record struct CourseClock(TimeOnly? Start, TimeOnly? End, string Message = "")
{
    /// <summary>"HH:mm–HH:mm", or "" when a time is missing.</summary>
    public string Range => Start is { } start && End is { } end
        ? start.ToString("HH:mm", CultureInfo.InvariantCulture) + "–" + end.ToString("HH:mm", CultureInfo.InvariantCulture)
        : "";

    /// <summary>The range, or the message when there are no times.</summary>
    public string Display => Range is { Length: > 0 } range ? range : Message ?? "";
}

/// <summary>One course of a day as the schedule page, the home board and the widget show it.</summary>
internal sealed record WidgetCourse(string Period, string Title, string Detail, int Start, int End, string Status, string Location, string Id, CourseClock Clock);
