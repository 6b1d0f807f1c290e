/*
 * Holds the main window's static data and small nested types: per-user file paths under the local
 * application data folder, a regex for study markup, lazily read study JSON, and records for exam
 * progress, song rows, focus sessions and widget settings. Two handlers only update status text
 * and the retry button's visibility.
 */
using System;
using System.Globalization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Windows.UI;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using ScheduleOverlay;

namespace ClassNote.Desktop;

public sealed partial class MainWindow : Window
{
    static readonly string StudyAssets = Path.Combine(AppContext.BaseDirectory, "study");
    /// <summary>
    /// The alternatives are an image link (file name in group 1), $$…$$ (group 2), \[…\] (group 3),
    /// single-line $…$ (group 4) and \(…\) (group 5). $$ is tried before $ so a display block is
    /// not split into inline pieces, and the lazy quantifiers stop at the first closing delimiter.
    /// </summary>
    static readonly Regex StudyMarkup = new(@"!\[[^\]\r\n]*\]\(images/([A-Za-z0-9_.-]+)\)|\$\$([\s\S]+?)\$\$|\\\[([\s\S]+?)\\\]|\$([^\r\n$]+?)\$|\\\(([\s\S]+?)\\\)", RegexOptions.Compiled);
    /// <summary>
    /// Lazy defers reading the file until first use and then reuses the parsed element.
    /// </summary>
    static readonly Lazy<JsonElement> StudyFormulas = new(() => ReadStudyFile("formulas.json"));
    static readonly string ScheduleCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClassNote", "Desktop", "planner-cache.dat");
    /// <summary>
    /// ToArray materializes the questions once, so later reads index a fixed array.
    /// </summary>
    static readonly Lazy<JsonElement[]> ExamQuestions = new(() => NativeServices.Items(ReadStudyFile("questions.json"), "questions").ToArray());
    static readonly CultureInfo Chinese = CultureInfo.GetCultureInfo("zh-CN");
    static readonly uint[] ChalkColors = [0xFFEEE5FA, 0xFFDAEBFC, 0xFFFCE3EF, 0xFFDDF2E9, 0xFFFFF1CE];

    private void OnRecallAdded(JsonElement data) { LearningStatus.Text = "已加入主动回忆。"; }
    private void OpenExamPdf() => OpenExamPdfAsync();

    void OnFoliaNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs navigation)
    {
        // Both checks are needed: a navigation that completes but returns 404 still counts as a
        // failure.
        var ok = navigation.IsSuccess && navigation.HttpStatusCode < 400;
        FoliaLaunchStatus.Text = ok ? "Folia" : "Folia 页面加载失败。";
        FoliaRetry.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
    }
    sealed record StudyMessage(string role, string content);
    sealed record ExamAnswer(string[] selected, bool correct);
    sealed class LocalExamProgress
    {
        public Dictionary<string, ExamAnswer> Answers { get; init; } = new();
        public HashSet<string> Favorites { get; init; } = new();
        public Dictionary<string, int> Attempts { get; init; } = new();
        public HashSet<string> Wrong { get; init; } = new();
        public Dictionary<string, int[]> Draft { get; init; } = new();
    }
    /// <summary>
    /// Empty fields are dropped before joining, so title "A", artist "" and source "B" display as
    /// "A  ·  B".
    /// </summary>
    sealed record SongRow(NativeTrack Track) { public override string ToString() => string.Join("  ·  ", new[] { Track.Title, Track.Artist, Track.Source }.Where(value => value.Length > 0)); }
    /// <summary>
    /// Day converts to China Standard Time before taking the date: 23:30 UTC becomes 07:30 the next
    /// day. JsonIgnore keeps this derived value out of serialized output.
    /// </summary>
    sealed record FocusEntry(DateTimeOffset StartedAt, int Minutes, string Sound) { [System.Text.Json.Serialization.JsonIgnore] public DateOnly Day => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(StartedAt, TimeZoneInfo.FindSystemTimeZoneById("China Standard Time")).DateTime); }
    sealed record WidgetPreferences(bool Visible, bool PassThrough, bool OnTop, double Opacity);
    static readonly string TimingSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClassNote", "Desktop", "school-timing.json");
    static readonly string FocusFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClassNote", "Desktop", "focus-history.json");
    static readonly string WidgetSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClassNote", "Desktop", "schedule-widget.json");
}
