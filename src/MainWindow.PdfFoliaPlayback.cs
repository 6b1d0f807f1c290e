/*
 * Opens a PDF in the study area, launches the bundled local Folia service and shows it in a
 * WebView2, runs planner edit dialogs, and starts song playback. Work after each await is guarded
 * by shared state: studyEpoch for the study view, requestVersion for playback and the Folia pane,
 * and the closed flag for the window. A late result from a superseded request is therefore dropped
 * instead of overwriting newer UI. In OpenFolia, the child process must report its port on its
 * first output line before the WebView can navigate to it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Data.Pdf;
using Windows.Media.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace ClassNote.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task OpenStudyPdfAsync()
    {
        // The epoch is captured up front so a file picked or loaded after the user has moved to
        // another study view, or after the window has closed, changes nothing.
        var stamp = studyEpoch;
        try
        {
            var file = await PickStudyFileAsync(new[] { ".pdf" });
            if (file == null || stamp != studyEpoch || closed)
                return;

            var pdf = await PdfDocument.LoadFromFileAsync(file);
            if (stamp != studyEpoch || closed || pdf.PageCount == 0)
                return;

            BeginLearning(file.Name);
            // The epoch is re-read after BeginLearning, so the page callbacks compare against the
            // value that belongs to this view.
            stamp = studyEpoch;
            // current holds the last requested page. For example, on page 0 of a 3-page file, Next
            // asks for page 1 and Previous does nothing because current > 0 fails.
            var current = 0u;
            var previous = new Button { Content = "上一页" };
            var next = new Button { Content = "下一页" };
            var display = new Image { MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };
            previous.Click += async (_, _) =>
            {
                if (current > 0)
                    await ShowPage(current - 1);
            };
            next.Click += async (_, _) =>
            {
                if (current + 1 < pdf.PageCount)
                    await ShowPage(current + 1);
            };
            LearningControls.Children.Add(StudyActions(new[] { StudyButton("返回题库", OpenExamBank), previous, next }));
            LearningRows.Children.Add(display);
            await ShowPage(0);

            // current is set before the render await. If two clicks overlap, the earlier render
            // then sees current != index and throws its bitmap away, so only the latest page is
            // shown.
            async Task ShowPage(uint index)
            {
                if (stamp != studyEpoch || closed)
                    return;
                current = index;
                previous.IsEnabled = index > 0;
                next.IsEnabled = index + 1 < pdf.PageCount;
                using var page = pdf.GetPage(index);
                using var stream = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(stream);
                if (stamp != studyEpoch || closed || current != index)
                    return;
                // Rendering leaves the stream position at its end, and the bitmap reads from the
                // current position, so the stream is rewound first.
                stream.Seek(0);
                var bitmap = new BitmapImage();
                await bitmap.SetSourceAsync(stream);
                display.Source = bitmap;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException or COMException)
        {
            // The error is shown only if this study view is still current and the window is open.
            if (stamp == studyEpoch && !closed)
            {
                LearningStatus.Text = "无法打开这个 PDF。";
            }
        }
    }

    private async void OpenFolia()
    {
        // loadingFolia blocks a second launch while one is still awaiting.
        if (closed || loadingFolia)
            return;

        PlayerPage.Visibility = Visibility.Collapsed;
        FoliaPane.Visibility = Visibility.Visible;
        // Bumping requestVersion makes a PlaySongAsync that is still awaiting discard its source
        // instead of starting audio behind the pane.
        requestVersion++;
        audio.Pause();
        // An existing view is reused when its process is still running and no retry prompt is
        // showing. Otherwise everything is torn down and restarted.
        if (foliaView != null && foliaService is { HasExited: false } && FoliaRetry.Visibility == Visibility.Collapsed)
            return;

        StopFolia();
        loadingFolia = true;
        FoliaRetry.Visibility = Visibility.Collapsed;
        FoliaLaunchStatus.Text = "正在打开 Folia…";
        try
        {
            try
            {
                var folder = Path.Combine(AppContext.BaseDirectory, "Folia");
                var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClassNote", "Desktop", "Folia");
                Directory.CreateDirectory(data);
                // 32 random bytes become 64 lowercase hex characters. They go to the child in an
                // environment variable and come back as the bootstrap request header.
                var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                var start = new ProcessStartInfo(Path.Combine(folder, "node.exe"))
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                start.Environment["CLASSNOTE_FOLIA_ACCESS"] = access;
                start.ArgumentList.Add(Path.Combine(folder, "host.cjs"));
                start.ArgumentList.Add(data);
                foliaService = Process.Start(start) ?? throw new InvalidOperationException("No local service");

                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(18));
                // Waits up to 18 seconds for the first output line. A timeout cancels the read,
                // and the exception is caught below and shown as a load failure.
                var line = await foliaService.StandardOutput.ReadLineAsync(timeout.Token);
                // The line must be FoliaReady immediately followed by a port number. For example,
                // the prefix followed by 5173 gives port 5173. Non-numeric text or a port outside
                // 1024–65535 is rejected.
                if (line == null || !line.StartsWith(FoliaReady, StringComparison.Ordinal) || !int.TryParse(line.AsSpan(FoliaReady.Length), out var port) || port < 1024 || port > 65535)
                    throw new InvalidOperationException("Invalid Folia endpoint");
                if (closed)
                    return;

                var local = new Uri($"http://127.0.0.1:{port}");
                // An empty browser folder selects the installed WebView2 runtime. Profile data is
                // kept under the Folia data folder.
                var environment = await CoreWebView2Environment.CreateWithOptionsAsync("", Path.Combine(data, "WebView"), new CoreWebView2EnvironmentOptions());
                if (closed)
                    return;

                var view = new WebView2();
                foliaView = view;
                FoliaViewHost.Children.Add(view);
                await view.EnsureCoreWebView2Async(environment);
                if (closed)
                    return;

                var core = view.CoreWebView2;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;
                // Any navigation whose scheme, host and port differ from the loopback address is
                // cancelled, and new-window requests are swallowed, so the view stays on the local
                // service.
                core.NavigationStarting += (_, navigation) =>
                {
                    if (!Uri.TryCreate(navigation.Uri, UriKind.Absolute, out var target)
                        || Uri.Compare(target, local, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        navigation.Cancel = true;
                    }
                };
                core.NewWindowRequested += (_, popup) => popup.Handled = true;
                core.NavigationCompleted += OnFoliaNavigationCompleted;
                core.NavigateWithWebResourceRequest(environment.CreateWebResourceRequest(new Uri(local, "/__classnote/start").ToString(), "GET", null, "X-ClassNote-Folia-Bootstrap: " + access));
            }
            catch (Exception)
            {
                StopFolia();
                if (!closed)
                {
                    FoliaLaunchStatus.Text = "无法加载 Folia。请确认已完整解压桌面包，并安装 WebView2 运行时。";
                    FoliaRetry.Visibility = Visibility.Visible;
                }
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns taken after the window closes,
            // so a later attempt is never blocked.
            loadingFolia = false;
        }
    }

    /// <summary>
    /// Adds an error line under the caller's fields. Save runs under a deferral, so the dialog
    /// stays open until the save delegate finishes.
    /// </summary>
    private async Task PlannerDialogAsync(string title, StackPanel fields, Func<Task> save)
    {
        var problem = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 425 };
        fields.Children.Add(problem);
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = title,
            CloseButtonText = "取消",
            PrimaryButtonText = "保存",
            Content = new ScrollViewer { Content = fields, MaxHeight = 490 },
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                await save();
            }
            catch (Exception ex)
            {
                // Cancelling keeps the dialog open for correction. An InvalidOperationException
                // message is shown verbatim, and any other exception gets a generic network hint.
                args.Cancel = true;
                problem.Text = ex is InvalidOperationException ? ex.Message : "未能保存，请检查网络后重试。";
            }
            finally
            {
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
    }

    private async Task<bool> PlaySongAsync(NativeTrack loadedSong)
    {
        // Each call takes a new version. If another play or a Folia open bumps it during the
        // awaits, the prepared source is disposed and false is returned.
        var version = ++requestVersion;
        try
        {
            IMusicService? service = null;
            MediaSource source;
            // For the "本地" source, Id is a file path. Other sources need a connected provider,
            // which turns Id into a stream URI.
            if (loadedSong.Source == "本地")
            {
                source = MediaSource.CreateFromStorageFile(await StorageFile.GetFileFromPathAsync(loadedSong.Id));
            }
            else if (providers.TryGetValue(loadedSong.Source, out service))
            {
                source = MediaSource.CreateFromUri(await service.StreamAsync(loadedSong.Id));
            }
            else
            {
                throw new InvalidOperationException("请先连接这首歌的音乐服务。");
            }

            if (version != requestVersion || closed)
            {
                source.Dispose();
                return false;
            }

            audio.Source = source;
            currentSong = loadedSong;
            // Selects the row whose Track equals the loaded song, or clears the selection if no
            // row matches.
            MusicList.SelectedItem = songs.FirstOrDefault(row => row.Track == loadedSong);
            lyrics = [];
            NowTitle.Text = loadedSong.Title;
            // Blank source or artist values are left out, so no stray separator appears.
            NowSource.Text = string.Join("  ·  ", new[] { loadedSong.Source, loadedSong.Artist }.Where(value => value.Length > 0));
            NowLyric.Text = "♪";
            audio.Play();
            // Started without awaiting. It is passed the version of this request.
            ReadLyricsAsync(loadedSong, service, version);
            return true;
        }
        catch (Exception) when (!closed)
        {
            MusicMessage.Text = "歌曲暂时无法播放，请检查文件或音乐账号授权。";
            return false;
        }
    }
}
