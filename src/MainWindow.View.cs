/*
 * Builds learning-page controls in code and holds the fields the window's parts share. A card is a
 * column of optional title, optional text and optional action inside a bordered, rounded box,
 * appended to LearningRows. Its colours are resolved by key, first from Root's resources and then
 * from the application's. The busy helpers switch the studyBusy flag and StudyProgress's
 * visibility together.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ClassNote.Desktop;

/// <summary>
/// The window state that many parts share (account, schedule snapshot, busy flags, the learning
/// page) and the small builders the pages use for labels, buttons, cards and resources.
/// </summary>
public sealed partial class MainWindow
{
    private string? classNoteToken, userId, cachedOwner, pendingGrade;
    private bool closed, notesBusy, tasksBusy, syncing, plannerBusy, studyBusy, HomeNeedsRefresh;
    private JsonElement snapshot, reviewSession;
    private DateOnly selectedDay;
    private DateOnly? shownMonday;
    private int studyEpoch;
    private CancellationTokenSource? studyChatPolling;
    private Windows.Media.Playback.MediaPlayer? studySpeech;

    private void ImportSchedule_Click(object sender, RoutedEventArgs e) => ImportSchedule();
    private void LinkNetease_Click(object sender, RoutedEventArgs e) => LinkNetease();

    private void ConnectClassNote_Click() => Navigation.SelectedItem = ConnectionsNav;

    private static TextBlock StudyLabel(string text, double size = 14, bool bold = false) =>
        new() { Text = text, FontSize = size, FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal, TextWrapping = TextWrapping.Wrap };

    private static Button StudyButton(string text, Action action)
    {
        var button = new Button { Content = text };
        // The lambda drops the sender and event arguments, so the action cannot see which button
        // raised the click; each new button gets exactly one subscription.
        button.Click += (_, _) => action();
        return button;
    }

    private static StackPanel StudyActions(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Buttons are added in argument order, so the first argument sits leftmost; with no
        // arguments the row is empty but still takes its place.
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    /// <summary>Adds one card to the open learning page: a title, its text and an optional action.</summary>
    private void StudyCard(string title, string text, Button? action = null)
    {
        var panel = new StackPanel { Spacing = 6 };
        // An empty title or text adds no label, so StudyCard("", "") still appends an empty
        // bordered card.
        if (title.Length > 0) panel.Children.Add(StudyLabel(title, 16, true));
        if (text.Length > 0) panel.Children.Add(StudyLabel(text));
        if (action != null) panel.Children.Add(action);
        LearningRows.Children.Add(new Border { Child = panel, Padding = new(14), CornerRadius = new(8), Background = Brush("SurfaceCard"), BorderBrush = Brush("Separator"), BorderThickness = new(1) });
    }

    /// <summary>
    /// EnterBusy and ExitBusy must come in pairs; if ExitBusy is skipped, studyBusy stays true and
    /// the progress indicator stays visible.
    /// </summary>
    private void EnterBusy() { studyBusy = true; StudyProgress.Visibility = Visibility.Visible; }
    private void ExitBusy() { studyBusy = false; StudyProgress.Visibility = Visibility.Collapsed; }
    private void ShowLearningStatus(string text) => LearningStatus.Text = text;

    private Microsoft.UI.Xaml.Media.Brush? Brush(string key) => StaticResource<Microsoft.UI.Xaml.Media.Brush>(key);

    private static Button Button(string text, RoutedEventHandler click)
    {
        // A stretched button with left-aligned content fills the width like a list entry, unlike
        // StudyButton, which keeps the default size.
        var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        button.Click += click;
        return button;
    }

    /// <summary>A resource of the window's root, else of the application (theme resources included).</summary>
    private T StaticResource<T>(string key) =>
        (T)(Root.Resources.TryGetValue(key, out var value) ? value : Application.Current.Resources[key]);
}
