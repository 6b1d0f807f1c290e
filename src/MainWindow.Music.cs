using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Playback;

namespace ClassNote.Desktop;

public sealed partial class MainWindow
{
    /// <summary>The first line the Folia host prints, followed directly by its port.</summary>
    private const string FoliaReady = "FOLIA_READY:";
    private NativeTrack? currentSong;
    private bool focusMusic, loadingFolia, lyricsMode, searching, updatingProgress;
    private int requestVersion;
    private Process? foliaService;
    private WebView2? foliaView;

    private void InitializeMusic()
    {
        MusicList.ItemsSource = songs;
        musicTicker.Tick += (_, _) => UpdateMusicControls();
        musicTicker.Start();
        audio.Volume = MusicVolume.Value / 100d;
        // MediaEnded comes off the UI thread; the next song in the queue starts on the dispatcher.
        audio.MediaEnded += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            for (var i = 0; !closed && i + 1 < songs.Count; i++)
                if (songs[i].Track == currentSong) { _ = PlaySongAsync(songs[i + 1].Track); return; }
        });
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e) => AddFilesAsync();
    private async void MusicList_ItemClick(object sender, ItemClickEventArgs e) { if (e.ClickedItem is SongRow row) await PlaySongAsync(row.Track); }
    private void PlayPause_Click(object sender, RoutedEventArgs e) => TogglePlayback();
    private void StagePlay_Click(object sender, RoutedEventArgs e) => TogglePlayback();
    private void OpenFolia_Click(object sender, RoutedEventArgs e) => OpenFolia();
    private void FoliaRetry_Click(object sender, RoutedEventArgs e) => OpenFolia();

    /// <summary>Pauses or resumes the current song; with none yet, starts the first one queued.</summary>
    private void TogglePlayback()
    {
        if (currentSong is null) { if (songs.Count > 0) _ = PlaySongAsync(songs[0].Track); }
        else if (audio.PlaybackSession.PlaybackState == MediaPlaybackState.Playing) audio.Pause();
        else audio.Play();
    }
}
