/*
 * Builds the main window's study pages and its day schedule. RichStudyText turns stored study text
 * into wrapped rich text with inline or block formula images and local pictures, and the chat,
 * paper and exam pages render into the shared LearningControls and LearningRows panels. In the AI
 * chat, SubmitAsync posts a question to the stream route while PollStudyChatAsync and MessageState
 * re-read /api/me/ai/events and redraw the rows. The chat coordinates through the fields
 * studyChatRequest and studyChatPolling, and the paper pages use studyEpoch to drop results that
 * arrive after the page has changed. The schedule works out the selected day's courses from the
 * synced planner snapshot, applying term bounds, holidays and per-date overrides, and signing in
 * or out resets or refills that state.
 */
using ClassNote.Desktop;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ClassNote.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a vertical panel. An empty value gives an empty panel, and non-bundled text becomes
    /// a single label. Bundled text is cut at each StudyMarkup match: plain stretches go into the
    /// current paragraph, and each match becomes a formula image, a local picture, or literal text
    /// if neither resolves. Block images close the paragraph so that text after them starts a new
    /// RichTextBlock, which keeps the reading order.
    /// </summary>
    private static StackPanel RichStudyText(string value, bool bundled = false)
    {
        var body = new StackPanel { Spacing = 4 };
        if (value.Length == 0) return body;
        if (!bundled) { body.Children.Add(StudyLabel(value)); return body; }
        var formulas = StudyFormulas.Value;
        // FinishParagraph replaces this variable, and both local functions capture it, so later
        // appends always go to the newest paragraph.
        Paragraph paragraph = new();
        void FinishParagraph()
        {
            // An empty paragraph is dropped, so two block images in a row don't leave an empty
            // RichTextBlock between them.
            if (paragraph.Inlines.Count == 0) return;
            var rich = new RichTextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap,IsTextSelectionEnabled = true};
            rich.Blocks.Add(paragraph);
            body.Children.Add(rich);
            paragraph = new Paragraph();
        }
        void AppendText(string text)
        {
            // CRLF and lone CR are first turned into LF. "a\r\nb" gives Run a, LineBreak, Run b.
            // Empty pieces add only the break, so "a\n\nb" keeps its blank line as two breaks.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (var index = 0; index < lines.Length; index++)
            {
                if (index > 0) paragraph.Inlines.Add(new LineBreak());
                if (lines[index].Length > 0) paragraph.Inlines.Add(new Run { Text = lines[index] });
            }
        }
        var cursor = 0;
        foreach (Match match in StudyMarkup.Matches(value))
        {
            if (match.Index > cursor) AppendText(value[cursor..match.Index]);
            var imageName = match.Groups[1].Value;
            // The formula lookup is keyed by the whole matched text, not by a capture group. A
            // missing entry gives id 0 and falls through to the picture test.
            var formula = NativeServices.Value(formulas, match.Value);
            var formulaId = NativeServices.Number(formula, "id");
            if (formulaId > 0)
            {
                var image = StudyImage(Path.Combine(StudyAssets, "formulas", $"{formulaId}.png"), match.Value);
                // Stored sizes are halved. A 240×60 entry becomes 120×30, which is under 330×66,
                // so it stays inline unless group 2 or 3 of the markup matched.
                var width = NativeServices.Number(formula, "width") / 2d;
                var height = NativeServices.Number(formula, "height") / 2d;
                if (match.Groups[2].Success || match.Groups[3].Success || width > 330 || height > 66)
                {
                    FinishParagraph();
                    // Block images are limited, not sized. A stored width of 1600 halves to 800
                    // and is clamped to 700. A missing height gives 0, which is raised to 9.
                    image.MaxWidth = Math.Clamp(width, 8, 700);
                    image.MaxHeight = Math.Clamp(height, 9, 400);
                    body.Children.Add(image);
                }
                else
                {
                    // Inline images get fixed sizes with small floors, so a formula with no stored
                    // dimensions still takes 8×9 in the line.
                    image.Width = Math.Max(8, width);
                    image.Height = Math.Max(9, height);
                    paragraph.Inlines.Add(new InlineUIContainer { Child = image });
                }
            }
            else if (imageName.Length > 0 && imageName == Path.GetFileName(imageName) && File.Exists(Path.Combine(StudyAssets, "images", imageName)))
            {
                // A picture is used only when group 1 names a bare file (it equals its own
                // GetFileName, so no folder parts) that exists under the images folder. The
                // paragraph is closed so the picture sits on its own row.
                FinishParagraph();
                body.Children.Add(StudyImage(Path.Combine(StudyAssets, "images", imageName), "题目配图"));
            }
            else AppendText(match.Value);
            // Otherwise the markup was kept as literal text by AppendText. The cursor moves past
            // the match, so the next gap starts right after it.
            cursor = match.Index + match.Length;
        }
        // Text after the last match is appended and the open paragraph is flushed. Without the
        // flush, the trailing text would never be added to the panel.
        if (cursor < value.Length) AppendText(value[cursor..]);
        FinishParagraph();
        return body;
    }
    /// <summary>
    /// Uri needs an absolute path here. MaxHeight 450 is only a default: RichStudyText replaces it
    /// for block formulas. The name becomes the image's accessibility name.
    /// </summary>
    private static Image StudyImage(string path, string name)
    {
        var image = new Image { Source = new BitmapImage(new Uri(path)), MaxHeight = 450, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(image, name);
        return image;
    }
    /// <summary>
    /// Desktop WinUI pickers need an owner window handle, which InitializeWithWindow supplies
    /// before PickSingleFileAsync. Extensions are passed in ".pdf" form, and a cancelled pick
    /// returns null.
    /// </summary>
    private async Task<StorageFile?> PickStudyFileAsync(params string[] extensions)

    {
        FileOpenPicker picker = new();
        foreach (var extension in extensions)
        {
            picker.FileTypeFilter.Add(extension);
        }
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return await picker.PickSingleFileAsync();
    }
    private async Task OpenStudyChatAsync(string draft = "")
    {
        BeginLearning("问 AI");
        // lifetime is published as studyChatPolling so that code outside this page can see or
        // replace it. Every events read on this page uses lifetime.Token.
        var lifetime = new CancellationTokenSource();
        studyChatPolling = lifetime;
        var stamp = studyEpoch;
        var token = classNoteToken;


        var initialized = false;
        var running = false;
        // polling is true only while a poll that MessageState started is still running. It is
        // cleared by that poll's continuation on the UI thread.
        var polling = false;
        var messages = new List<StudyMessage>();
        // The draft lets other pages, such as the paper detail, open the chat with a prefilled
        // question of up to 10,000 characters.
        var input = new TextBox
        {
            Header = "你的问题",
            PlaceholderText="输入要讨论的知识点",
            AcceptsReturn=true,
            TextWrapping=TextWrapping.Wrap,
            MinHeight=68,
            MaxHeight=170,
            MaxLength=10_000,
            Text=draft
        };
        var response=StudyLabel("");
        // The empty action is a placeholder. The real handler is attached further down, and the
        // button starts disabled.
        var stop=StudyButton("停止生成",()=>{});
        stop.IsEnabled=false;
        var send=new Button { Content="发送" };
        var reload=new Button { Content="刷新并续接" };


        // Redraws the page from one server snapshot. A non-object snapshot only sets an error text
        // and leaves the rows as they are. The rows show just the latest user message and the
        // latest reply. The local messages list keeps up to 30 recent user or assistant entries
        // and is then trimmed by count and size.
        void MessageState(System.Text.Json.JsonElement state)
        {
            if (state.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                StudyChatStateText.Text = "消息状态读取失败。";
                return;
            }
            LearningRows.Children.Clear();
            messages.Clear();
            foreach (var item in NativeServices.Items(state, "messages").TakeLast(30))
            {
                var role = NativeServices.Text(item, "role");
                if (role is not ("user" or "assistant")) continue;
                messages.Add(new StudyMessage(role, NativeServices.Text(item, "content")));
            }
            // Storing the session id makes the next SubmitAsync continue the same server
            // conversation rather than start a new one.
            studyChatSessionId = NativeServices.Text(state, "sessionId");
            studyChatLatestMessageId = NativeServices.Text(NativeServices.Value(state, "latestMessage"), "id");
            // The wording for "failed" depends on studyChatRetryAvailable, which the failure path
            // of SubmitAsync sets.
            StudyChatStateText.Text = NativeServices.Text(state, "status") switch
            {
                "completed" => "已完成",
                "failed" => studyChatRetryAvailable ? "未能连接 AI，可检查网络或获取器具后重试。" : "这次回答未能完成。",
                "interrupted" => "上次生成已停止，输入框保留了问题；清空可重新提问。",
                "streaming" => "AI 正在回复；可返回学习页，稍后再回来查看。",
                _ => ""
            };
            var active = NativeServices.Text(state, "status") == "streaming";
            // Polling starts only when the server reports streaming, no studyChatRequest is
            // pending and no poll started here still runs, so two loops don't overlap.
            if (active && !(studyChatRequest is not null && !studyChatRequest.IsCompleted) && !polling)
            {
                StudyTurn(true);
                polling = true;
                // The continuation runs on the UI context whether the poll ends normally or
                // faults, so polling is always reset and a later streaming snapshot can start a
                // new loop.
                _ = PollStudyChatAsync(active: true).ContinueWith(_ => polling = false, TaskScheduler.FromCurrentSynchronizationContext());
            }
            // A reply that ended while no request of this page was pending gives the turn back.
            else if (!active && studyChatRequest is not { IsCompleted: false })
                StudyTurn(false);
            LearningRows.Children.Add(new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    StudyLabel("你："),
                    RichStudyText(NativeServices.Text(NativeServices.Value(state,"latestUser"),"content"))
                }
            });
            var status=NativeServices.Text(state,"status");
            // The reply row is added only for the four known statuses. Any other status leaves
            // just the user row.
            if (active || status is "streaming" or "completed" or "failed" or "interrupted")
                LearningRows.Children.Add(new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        StudyLabel("课记："),
                        RichStudyText(NativeServices.Text(state,"latestContent")),
                        StudyLabel(active || status=="streaming"?"正在回复…":"已完成。", 12)
                    }
                });
            // The count cap comes first, then the size cap. Five messages of 4,000 characters each
            // total 20,000. Dropping two leaves 12,000, which is not above 12,000, so three
            // remain. At least two are always kept.
            while (messages.Count > 5)
                messages.RemoveAt(0);
            double characters = messages.Sum(item => item.content.Length);
            while (characters > 12_000 && messages.Count > 2)
            {
                characters -= messages[0].content.Length;
                messages.RemoveAt(0);
            }
        }
        // Makes a single read of the events route. Cancelling lifetime shows a "still generating
        // in the background" note rather than an error.
        async Task RestoreStudyChatAsync()
        {
            try
            {
                MessageState(await NativeServices.JsonAsync(
                    NativeServices.Route(NativeServices.ClassNote, "/api/me/ai/events", System.Array.Empty<(string,string)>()),
                    classNoteToken,
                    cancellationToken: lifetime.Token));
            }
            catch(OperationCanceledException)
            {
                StudyChatStateText.Text="学习页仍在后台生成；稍后再回来查看。";
            }
            catch (Exception error)
            {
                StudyChatStateText.Text = StudyNetworkFailure(error)
                    ? "暂时未能读取这段回复，可稍后重试。"
                    : StudyFailureText(error);
            }
        }
        // Reads state once a second while the reply is streaming or studyChatRequest is
        // unfinished, awaiting studyChatRequest before each read, until stop is cancelled. A failed
        // read while streaming gets one immediate retry and the loop keeps going. A failure when
        // not streaming ends polling.
        async Task PollStudyChatAsync(bool active, CancellationToken stop = default)
        {
            // && binds tighter than ||, so the loop runs while the page is streaming or
            // studyChatRequest is pending, and stop is checked only here at the top.
            while ((active||studyChatRequest is not null && !studyChatRequest.IsCompleted) && !stop.IsCancellationRequested)
            {
                try
                {
                    // The delay comes before the read, so the first read happens about a second
                    // after the loop starts. A cancelled lifetime throws into the catch below.
                    await Task.Delay(1000, lifetime.Token);
                    if (studyChatRequest is not null)
                        await studyChatRequest;
                    var state = await NativeServices.JsonAsync(
                        NativeServices.Route(NativeServices.ClassNote, "/api/me/ai/events", System.Array.Empty<(string,string)>()),
                        classNoteToken,
                        cancellationToken: lifetime.Token);
                    MessageState(state);
                    // The loop's streaming flag always follows the latest snapshot, so a
                    // "completed" snapshot ends the loop once no request is pending.
                    active = NativeServices.Text(state, "status") == "streaming";
                }
                catch (Exception error)
                {
                    // After cancellation, active is cleared, so the loop continues only while
                    // studyChatRequest is still pending.
                    if (lifetime.IsCancellationRequested)
                    {
                        active = false;
                        continue;
                    }
                    if (active)
                    {
                        try
                        {
                            var state = await NativeServices.JsonAsync(
                                NativeServices.Route(NativeServices.ClassNote, "/api/me/ai/events", System.Array.Empty<(string,string)>()),
                                classNoteToken,
                                cancellationToken: lifetime.Token);
                            MessageState(state);
                            active = NativeServices.Text(state, "status") == "streaming";
                        }
                        catch (Exception recoverError)
                        {
                            // A failed retry only sets the message. The loop still goes on and
                            // tries again after the next one-second delay.
                            StudyChatStateText.Text=StudyNetworkFailure(recoverError)
                                ? "暂时未能获取回复更新，稍后会继续自动恢复。"
                                : StudyFailureText(recoverError);
                        }
                    }
                    else
                    {
                        StudyChatStateText.Text=StudyNetworkFailure(error)
                            ? "暂时未能获取回复更新，可稍后重试。"
                            : StudyFailureText(error);
                        // When not streaming, a read failure ends this poll for good. A new one
                        // starts from MessageState, SubmitAsync or the retry path.
                        return;
                    }
                }
            }
        }
        async Task SubmitAsync()
        {
            // A blank question or a true running flag returns before StudyTurn is called, so the
            // finally below never runs for it.
            var question=input.Text.Trim();
            if (question.Length == 0||running) return;
            StudyTurn(true);
            if (studyChatPolling is null || studyChatPolling.IsCancellationRequested)
            {
                // Reassigning lifetime here changes the token that every later read uses, and it
                // also changes the Dispose check at the end of OpenStudyChatAsync.
                studyChatPolling = lifetime = new CancellationTokenSource();
                _ = PollStudyChatAsync(active: false);
            }
            Task<JsonElement>? task = null;
            try
            {
                // The request starts before the two rows below are added. Those rows are
                // placeholders until MessageState redraws from server state. The stream request
                // alone is limited to 120 seconds; the page's own token stays usable.
                task=studyChatRequest= NativeServices.JsonAsync(
                    NativeServices.Route(NativeServices.ClassNote,"/api/me/ai/chat/stream",System.Array.Empty<(string,string)>()),
                    classNoteToken,new {content=question,sessionId=studyChatSessionId},timeout:TimeSpan.FromSeconds(120),cancellationToken:lifetime.Token,nonInteractiveAi:false);
                LearningRows.Children.Add(new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        StudyLabel("你："),
                        RichStudyText(question)
                    }
                });
                LearningRows.Children.Add(new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        StudyLabel("课记："),
                        RichStudyText("正在查找书中对应内容"),
                        StudyLabel("正在回复…", 12)
                    }
                });
                // The input is cleared only after the stream request succeeds. On failure the
                // question stays in the box for another try.
                await task;
                input.Text="";
                using var poll = new CancellationTokenSource();
                var pollTask = PollStudyChatAsync(true, poll.Token);
                // Because task has already finished, poll is cancelled almost at once. The poll's
                // delay uses lifetime.Token, not poll.Token, so it still waits about a second,
                // reads and redraws once, and then stops at the loop check.
                await task;
                poll.Cancel();
                try
                {
                    // Only a cancellation raised after poll was cancelled is swallowed. Anything
                    // else reaches the outer catch.
                    await pollTask;
                }
                catch (OperationCanceledException) when (poll.IsCancellationRequested)
                {
                }
            }
            catch(Exception error)
            {
                try
                {
                    // A failed stream request can still have produced a reply on the server, so
                    // the state is read again. "completed" clears the input, and "streaming" keeps
                    // polling until task is awaited.
                    var state = await NativeServices.JsonAsync(
                        NativeServices.Route(
                            NativeServices.ClassNote,
                            "/api/me/ai/events",
                            System.Array.Empty<(string, string)>()),
                        classNoteToken,
                        cancellationToken: lifetime.Token);
                    MessageState(state);
                    switch (NativeServices.Text(state, "status"))
                    {
                        case "completed":
                            input.Text = "";
                            break;
                        case "streaming":
                            using (var poll = new CancellationTokenSource())
                            {
                                var pollTask = PollStudyChatAsync(true, poll.Token);
                                try
                                {
                                    // task has already failed at this point, so awaiting it
                                    // rethrows. The finally still cancels the poll, and the
                                    // rethrown error goes to the catch below.
                                    if (task is not null) await task;
                                }
                                finally
                                {
                                    poll.Cancel();
                                }
                                try
                                {
                                    await pollTask;
                                }
                                catch (OperationCanceledException) when (poll.IsCancellationRequested)
                                {
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception)
                {
                    // This reports the original request error, not the re-read's. A declared AI
                    // failure offers retry only when its kind is ProviderUnavailable. Any other
                    // error offers retry and shows the generic text.
                    NativeServices.AiErrorKind failureKind;
                    if(error is InvalidOperationException declaredFailure
                        && NativeServices.TryGetAiFailure(declaredFailure,out failureKind))
                    {
                        studyChatRetryAvailable =
                            failureKind==NativeServices.AiErrorKind.ProviderUnavailable;
                        StudyChatStateText.Text=declaredFailure.Message;
                    }
                    else
                    {
                        studyChatRetryAvailable=true;
                        StudyChatStateText.Text=StudyFailureText(error);
                    }
                }
            }
            finally
            {
                // Runs after every path that reached the try, including failures, so the turn is
                // always given back.
                StudyTurn(false);
            }
        }
        stop.Click+= (_,_)=>
        {
            // The stop handler only sets pendingAiStop and updates the text. It cancels nothing
            // itself here.
            pendingAiStop = true;
            StudyChatStateText.Text = "正在停止生成…";
            stop.IsEnabled = false;
        };
        LearningControls.Children.Add(input);
        LearningControls.Children.Add(StudyActions(new[]{send,reload,stop}));
        send.Click+=async(_,_)=>
        {
            await SubmitAsync();
        };
        // Reload does one read, like opening the page, and doesn't start a poll unless the
        // snapshot says streaming.
        reload.Click+= async(_,_)=>{StudyChatStateText.Text="学习页仍会保留刷新前的内容。";await RestoreStudyChatAsync();};
        try
        {
            await RestoreStudyChatAsync();
        }
        finally
        {
            // lifetime is disposed only when studyChatPolling now points elsewhere. While it is
            // still the published source, it stays alive for later cancellation.
            if (!ReferenceEquals(studyChatPolling, lifetime)) lifetime.Dispose();
        }
    }
    /// <summary>
    /// InvalidOperationException is counted here too, so callers that test this first show their
    /// "retry later" wording. In RestoreStudyChatAsync, a declared failure therefore never shows
    /// its own message.
    /// </summary>
    private static bool StudyNetworkFailure(Exception error) =>
        error is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException;
    /// <summary>
    /// A declared failure's message is shown as it is. Any other exception gets the generic
    /// "connection interrupted" text.
    /// </summary>
    private static string StudyFailureText(Exception error)
    {
        return error is InvalidOperationException declared
            ? declared.Message
            : "学习服务连接中断，请重试。";
    }
    /// <summary>
    /// Without a token, the page only offers the sign-in button. Otherwise it adds the title and
    /// body inputs with three actions and ends by loading the shelf. stamp lets Analyze ignore
    /// results if the user has moved to another page.
    /// </summary>
    private async Task OpenPaperLibraryAsync()
    {
        BeginLearning("论文学习");
        if (classNoteToken == null)
        {
            LearningStatus.Text="登录课记后可查看论文书架和生成讲解。";
            LearningRows.Children.Add(StudyButton("前往账号连接",ConnectClassNote_Click));
            return;
        }
        var stamp = studyEpoch;
        var input = new TextBox
        {
            Header="粘贴论文正文",
            PlaceholderText="例如摘要、方法与结论",
            AcceptsReturn=true,
            TextWrapping=TextWrapping.Wrap,
            MaxLength=65000,
            MinHeight=74,
            MaxHeight=170
        };
        var title = new TextBox { Header = "论文标题", MaxLength = 160 };

        LearningControls.Children.Add(title);
        LearningControls.Children.Add(input);
        LearningControls.Children.Add(StudyActions(new[]
        {
            StudyButton("生成正文讲解",()=>_=Analyze()),
            StudyButton("上传 PDF ／ DOCX",()=>_=UploadPaperAsync()),
            StudyButton("刷新书架",()=>_=RefreshPapersAsync())
        }));
        // Posts the pasted title and text for analysis and opens the returned paper. Each outcome
        // is dropped when studyEpoch has moved on, and ExitBusy is likewise skipped then.
        async Task Analyze()
        {
            EnterBusy();
            try
            {
                var paper = await NativeServices.JsonAsync(
                NativeServices.Route(
                    NativeServices.ClassNote,
                    "/api/me/papers/analyze",
                    System.Array.Empty<(string, string)>()),
                classNoteToken,
                new
                {
                    title = title.Text,
                    sourceText = input.Text
                });
                if(stamp!=studyEpoch) return;
                StudyStatus.Text = "论文讲解已生成。";
                OpenPaperDetail(paper);
            }
            catch (InvalidOperationException error)
            {
                if(stamp!=studyEpoch) return;
                ShowLearningStatus(error.Message);
            }
            catch (Exception)
            {
                if(stamp!=studyEpoch) return;
                ShowLearningStatus("论文讲解失败，请稍后重试。");
            }
            finally{if(stamp==studyEpoch)ExitBusy();}
        }
        await RefreshPapersAsync();
    }
    /// <summary>
    /// Uploads in three requests: it posts the file stream to /api/documents to get a document
    /// token, reads that document's state, and then asks for the paper analysis with the token and
    /// the extracted text's hash. The epoch is checked after each await, so a page change stops the
    /// chain early.
    /// </summary>
    private async Task UploadPaperAsync()
    {
        if (classNoteToken == null)
        {
            ShowLearningStatus("请先连接课记账号。");
            return;
        }
        var stamp = studyEpoch;
        StorageFile? file = null;
        try
        {
            file = await PickStudyFileAsync(".pdf", ".docx");
            if (stamp != studyEpoch || file == null) return;
            EnterBusy();
            var properties = await file.GetBasicPropertiesAsync();
            // Strips the last dot suffix from the display name, so "report.v2" becomes "report". A
            // name with no dot stays as it is.
            var title = Regex.Replace(file.DisplayName, "\\.[^.]+$", "");
            // Any type other than ".pdf" is sent with the DOCX content type, and the picker offers
            // only those two. The stream factory lets the service open the file itself. The upload
            // is not cancellable.
            var documentToken = await NativeServices.PostDocumentAsync(
                NativeServices.Route(
                    NativeServices.ClassNote,
                    "/api/documents",
                    new (string, string)[]{("filename",file.Name),("title",title)}),
                classNoteToken!,
                file.FileType == ".pdf" ? "application/pdf" : "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                () => file.OpenStreamForReadAsync(),
                CancellationToken.None);
            if (stamp != studyEpoch) return;
            var state = await NativeServices.JsonAsync(
                NativeServices.Route(
                    NativeServices.ClassNote,
                    $"/api/documents/{Uri.EscapeDataString(documentToken)}/state",
                    System.Array.Empty<(string, string)>()),
                classNoteToken!);
            if (stamp != studyEpoch) return;
            await NativeServices.JsonAsync(
                NativeServices.Route(
                    NativeServices.ClassNote,
                    "/api/me/papers/analyze",
                    System.Array.Empty<(string, string)>()),
                classNoteToken!,
                new
                {
                    title,
                    sourceDocumentToken = documentToken,
                    sourceFileModified = properties.DateModified.ToUnixTimeSeconds() * 1000d,
                    sourceFileName = file.Name,
                    normalizedTextHash = JsonSerializer.Deserialize<JsonElement>(NativeServices.Text(state, "extraction")).GetProperty("sha256").GetString() ?? "",
                    sourceType = file.FileType == ".pdf" ? "pdf" : "docx"
                });
            if (stamp != studyEpoch) return;
            StudyStatus.Text = "论文讲解已生成。";
            await RefreshPapersAsync();
        }
        catch (InvalidOperationException error)
        {
            // A declared failure shows its own message, and every other error shows the generic
            // paper failure text.
            ShowLearningStatus(error.Message);
        }
        catch (Exception)
        {
            ShowLearningStatus("论文处理失败，请稍后重试。");
        }
        finally
        {
            if (stamp == studyEpoch) ExitBusy();
        }
    }
    /// <summary>
    /// Shows one passage at a time. index starts at the server's currentIndex, clamped into range:
    /// 5 passages with currentIndex 9 give 4, and no passages give 0. Show rebuilds the rows and
    /// the check controls each time index changes.
    /// </summary>
    private void OpenPaperDetail(JsonElement paper)
    {
        BeginLearning(NativeServices.Text(paper,"title"));
        var passages = NativeServices.Items(paper,"script").ToArray();
        var index = Math.Clamp(NativeServices.Number(paper,"currentIndex"),0,Math.Max(0,passages.Length-1));
        void Show()
        {
            LearningRows.Children.Clear();
            index = Math.Clamp(index,0,Math.Max(0,passages.Length-1));
            // With no passages, current is a default element. It is read only in the ready branch,
            // which requires passages.
            var current = passages.Length > 0 ? passages[index] : default;
            var state=NativeServices.Text(
                NativeServices.Value(paper,"studyState"),
                "state");
            // This branch doesn't return, so the comprehension check below is still added. The
            // unready branch returns, showing only the summary.
            if (state is "passage_unavailable")
            {
                LearningStatus.Text="本段在同一分析来源中基本完全重叠，或来源内容与当前保存内容不一致。可点击重新转写重新检查。";
                LearningRows.Children.Add(StudyLabel("请保留或粘贴完整论文正文后重新尝试。"));
            }
            else if (state != "ready" || passages.Length == 0)
            {
                LearningStatus.Text="这篇论文的来源暂时不可用；本地讲解会保留。可重新上传同一文件恢复原文转写。";
                LearningRows.Children.Add(StudyLabel(paper.TryGetProperty("summary",out var summary)?summary.GetString()??"":""));
                return;
            }
            else
            {
                LearningStatus.Text=$"第 {index+1} / {passages.Length} 段";
                LearningRows.Children.Add(StudyLabel(current.GetProperty("conversion").GetString()??""));
                // If the Separator resource is missing or is not a Brush, the rule is drawn with
                // no background.
                LearningRows.Children.Add(new Border{Height=1,Background=Root.Resources.TryGetValue("Separator",out var rule)?rule as Brush:null});
                LearningRows.Children.Add(StudyLabel("逐句解释"));
                foreach(var sentence in NativeServices.Items(current,"sentences"))
                {
                    LearningRows.Children.Add(new StackPanel{Spacing=2,Children={
                        StudyLabel(sentence.GetProperty("original").GetString()??""),
                        StudyLabel(sentence.GetProperty("explanation").GetString()??"")}});
                }
            }
            LearningRows.Children.Add(new Border{Height=1,Background=Root.Resources.TryGetValue("Separator",out var separator)?separator as Brush:null});
            LearningRows.Children.Add(StudyLabel("理解检查"));
            var answer = new TextBox{Header="只用极简单的自己的话回答",AcceptsReturn=true,MaxLength=600,MinHeight=48,MaxHeight=90};
            var result=StudyLabel("");
            result.Visibility=Visibility.Collapsed;
            var judge=new Button{Content="提交判断"};
            var complete=new Button{Content="记住并继续",IsEnabled=false};
            // Blank answers are ignored. The first evidence question of the shown passage is sent
            // with its index, and the rubric's acceptable flag picks the message. Any error,
            // including a passage without evidence questions, shows the retry text.
            judge.Click+=async(_,_)=>{
                if(string.IsNullOrWhiteSpace(answer.Text))return;
                judge.IsEnabled=false;
                try
                {
                    var prompt = current
                        .GetProperty("evidenceQuestions")[0]
                        .GetProperty("question")
                        .GetString()
                        ?? "";
                    var evaluated = await NativeServices.JsonAsync(
                        NativeServices.Route(
                            NativeServices.ClassNote,
                            $"/api/me/papers/{Uri.EscapeDataString(NativeServices.Text(paper,"id"))}/evaluate",
                            System.Array.Empty<(string, string)>()),
                        classNoteToken!,
                        new{passageIndex=index,question=prompt,answer=answer.Text});
                    result.Text=NativeServices.Value(evaluated,"rubric").GetProperty("acceptable").GetBoolean()?"「有证据地推进」成立。":"再回到原文核实「有证据地推进」。";
                    result.Visibility=Visibility.Visible;
                }
                catch
                {
                    result.Text = "判断失败，请稍后重试。";
                    result.Visibility = Visibility.Visible;
                }
                finally{judge.IsEnabled=true;complete.IsEnabled=result.Visibility==Visibility.Visible && answer.Text.Trim().Length>0;}
            };
            // The text handler does nothing once studyEpoch has changed, so controls from an older
            // page stop reacting.
            var stamp = studyEpoch;
            answer.TextChanged+=(_,_)=>
            {
                if (stamp != studyEpoch)
                {
                    return;
                }
                complete.IsEnabled=result.Visibility==Visibility.Visible && answer.Text.Trim().Length>0;
            };
            // Sends advance for the passage on screen, which previous and next may have moved away
            // from the server's currentIndex. Before the last passage, the returned paper reopens
            // the detail. On the last one, the page stays and HomeNeedsRefresh is set.
            complete.Click+=async(_,_)=>{
                complete.IsEnabled=false;
                try
                {
                    var advanced = await NativeServices.JsonAsync(
                        NativeServices.Route(
                            NativeServices.ClassNote,
                            $"/api/me/papers/{Uri.EscapeDataString(NativeServices.Text(paper,"id"))}/advance",
                            System.Array.Empty<(string, string)>()),
                        classNoteToken!,
                        new{passageIndex=index});
                    if(index<passages.Length-1)
                    {
                        // paper is a captured variable, so replacing it changes the id and title
                        // read by later evaluate calls and by the chat button.
                        paper=advanced;
                        StudyStatus.Text="已继续下一段。";
                        OpenPaperDetail(advanced);
                    }
                    else
                    {
                        paper=advanced;
                        HomeNeedsRefresh = true;
                        StudyStatus.Text = "论文阅读进度已保存。";
                        LearningStatus.Text="这篇论文已经学完。";
                    }
                }
                catch
                {
                    result.Text = "保存进度失败，请稍后重试。";
                    result.Visibility = Visibility.Visible;
                    complete.IsEnabled = result.Visibility == Visibility.Visible && answer.Text.Trim().Length > 0;
                }
            };
            LearningRows.Children.Add(answer);
            LearningRows.Children.Add(judge);
            LearningRows.Children.Add(result);
            LearningRows.Children.Add(complete);
        }
        var previous=new Button{Content="上一段"};
        var next=new Button{Content="下一段"};
        // Moves stay inside 0 to Length − 1, and each move rebuilds the rows, which clears any
        // answer already typed.
        previous.Click+=(_,_)=>{
            if(index>0)
            {
                index--;Show();
            }
        };
        next.Click+=(_,_)=>{
            if(index<passages.Length-1)
            {
                index++;Show();
            }
        };
        LearningControls.Children.Add(StudyActions(new[]
        {
            StudyButton("论文书架",()=>_=RefreshPapersAsync()),
            StudyButton("问这篇论文",()=>_=OpenStudyChatAsync($"请围绕《{NativeServices.Text(paper,"title")}》继续追问。"))
        }));
        LearningControls.Children.Add(StudyActions(new[]{previous,next}));
        Show();
    }
    private async Task OpenExamPdfAsync()
    {
        BeginLearning("导入试卷PDF");
        if (classNoteToken == null)
        {
            LearningStatus.Text="登录课记后可导入试卷 PDF。";
            LearningRows.Children.Add(StudyButton("前往账号连接",ConnectClassNote_Click));
            return;
        }
        // This only lays out the page. The upload itself runs in UploadExamPdfAsync, and awaiting
        // CompletedTask keeps the method async without doing any work.
        StudyStatus.Text="导入试卷 PDF";
        LearningRows.Children.Add(StudyLabel("每月第一次免费；之后使用 1 点。最多 20 题上传，并先询问是否生成补充思路。"));
        LearningRows.Children.Add(StudyButton("选择 PDF 文件",()=>_=UploadExamPdfAsync()));
        await System.Threading.Tasks.Task.CompletedTask;
    }
    private void InitializeSchedule()
    {
        // The day is set before the cache is loaded and rendered, because RenderSchedule reads
        // selectedDay.
        selectedDay = TodayInChina();
        LoadScheduleCache();
        RenderSchedule();
    }
    /// <summary>
    /// "China Standard Time" is a Windows zone id, and FindSystemTimeZoneById throws if it isn't
    /// found. At 20:00 UTC, UTC+8 is already 04:00 the next day, so that next date is returned.
    /// </summary>
    private static DateOnly TodayInChina() =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("China Standard Time")).DateTime);
    private void PriorDay_Click(object sender, RoutedEventArgs e)
    {
        // Days may move outside the term. ScheduleForDay reports those days instead of blocking
        // the move.
        selectedDay = selectedDay.AddDays(-1);
        RenderSchedule();
    }
    private void NextDay_Click(object sender, RoutedEventArgs e)
    {
        selectedDay = selectedDay.AddDays(1);
        RenderSchedule();
    }
    private void Today_Click(object sender, RoutedEventArgs e)
    {
        selectedDay = TodayInChina();
        RenderSchedule();
    }
    private async void SyncSchedule_Click(object sender, RoutedEventArgs e)
    {
        await SyncScheduleAsync();
    }
    /// <summary>
    /// Fetches the planner with the token captured at the start. The syncing flag drops overlapping
    /// calls. A result is thrown away if the user signed out or in again meanwhile, or if the
    /// window closed. A snapshot without a personal.schedule object is treated as a failure and the
    /// old data stays.
    /// </summary>
    private async Task SyncScheduleAsync()
    {
        var token = classNoteToken;
        if (token == null)
        {
            ScheduleStatus.Text = "请先在「连接」登录课记账号。";
            return;
        }
        if (syncing) return;
        syncing = true;
        ScheduleStatus.Text = "正在同步课表…";
        try
        {
            var planner = await NativeServices.JsonAsync(
                NativeServices.Route(NativeServices.ClassNote, "/api/me/planner", System.Array.Empty<(string, string)>()),
                token);
            if (classNoteToken != token || closed) return;
            if (NativeServices.Value(NativeServices.Value(planner, "personal"), "schedule").ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("课表服务返回的数据不完整。");
            snapshot = planner;
            cachedOwner = userId;
            SaveScheduleCache();
            RenderSchedule();
        }
        catch (Exception) when (!closed)
        {
            ScheduleStatus.Text = "同步失败，仍显示已读取的课表。";
        }
        finally
        {
            syncing = false;
        }
    }
    private void RenderSchedule()
    {
        // The heading uses zh-CN month, day and weekday names whatever the system culture is.
        DayTitle.Text = selectedDay.ToString("M 月 d 日 dddd", CultureInfo.GetCultureInfo("zh-CN"));
        CourseCards.Children.Clear();
        var (status, courses) = ScheduleForDay(selectedDay);
        ScheduleStatus.Text = status;
        ScheduleClockStatus.Text = ActiveSchool(selectedDay) != null ? "齐齐哈尔工程学院 · 工作日分教学区，周末另表" : "按同步的节次设置显示作息";
        // The picker index comes from the saved choice for TimingOwner: "saved" maps to 1 and
        // "melvobex" to 2. Anything else, or no owner, maps to 0.
        SchoolTiming.SelectedIndex = TimingOwner is { } owner ? timeOptions.GetValueOrDefault(owner) switch { "saved" => 1, "melvobex" => 2, _ => 0 } : 0;
        foreach (var row in courses)
        {
            var card = new StackPanel { Spacing = 5 };
            card.Children.Add(new TextBlock { Text = row.Period, FontSize = 13 });
            card.Children.Add(new TextBlock { Text = row.Title, FontSize = 20, TextWrapping = TextWrapping.Wrap });
            if (row.Detail.Length > 0) card.Children.Add(new TextBlock { Text = row.Detail, TextWrapping = TextWrapping.Wrap });
            var edit = new Button { Content = "编辑课程" };
            // Each button captures its own row's Id, so editing opens that course even after later
            // renders.
            edit.Click += async (_, _) => await EditCourseAsync(row.Id);
            card.Children.Add(edit);
            var border = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(15), Child = card };
            if (Root.Resources.TryGetValue("SurfaceCard", out var surface) && surface is Brush brush) border.Background = brush;
            CourseCards.Children.Add(border);
        }
        RefreshWidget();
        RenderHome();
    }
    /// <summary>
    /// Returns a status line and the ordered rows. Without a snapshot or a start date it stops
    /// early. Days outside the term or inside a holiday return no courses, with the reason as the
    /// status.
    /// </summary>
    private (string Status, IReadOnlyList<WidgetCourse> Courses) ScheduleForDay(DateOnly selectedDay)
    {
        if (snapshot.ValueKind == JsonValueKind.Undefined)
            return ("请先在「连接」登录并同步课表。", Array.Empty<WidgetCourse>());
        var schedule = NativeServices.Value(NativeServices.Value(snapshot, "personal"), "schedule");
        var meta = NativeServices.Value(schedule, "meta");
        var planner = NativeServices.Value(snapshot, "planner");
        if (!DateOnly.TryParseExact(NativeServices.Text(meta, "startDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
            return ("课表尚未设置开学日期。", Array.Empty<WidgetCourse>());
        // This maps .NET's Sunday-first numbering to 1 for Monday through 7 for Sunday: Sunday (0)
        // gives 7, and Monday (1) gives 1.
        var weekday = ((int)selectedDay.DayOfWeek + 6) % 7 + 1;
        // Moves back to the Monday of the start week. A Wednesday start (3) gives (3+6)%7 = 2, so
        // it goes back two days.
        var firstMonday = start.AddDays(-(((int)start.DayOfWeek + 6) % 7));
        // Weeks count from that Monday. A day eight days later gives 8/7+1 = 2. Days before the
        // start never get here, because they are rejected just below.
        var week = (selectedDay.DayNumber - firstMonday.DayNumber) / 7 + 1;
        var totalWeeks = Math.Max(1, NativeServices.Number(meta, "totalWeeks"));
        // A missing or unparsable endDate is ignored, and then only the start and totalWeeks (at
        // least 1) bound the term.
        if (selectedDay < start || week > totalWeeks || DateOnly.TryParseExact(NativeServices.Text(meta, "endDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end) && selectedDay > end)
            return ("该日期不在学期内。", Array.Empty<WidgetCourse>());
        var date = selectedDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Zero-padded yyyy-MM-dd strings sort in date order, so the ordinal comparison checks
        // start ≤ date ≤ end, both inclusive. The first holiday that matches wins, and its name
        // becomes the status.
        var holiday = NativeServices.Items(NativeServices.Value(planner, "settings"), "holidays")
            .FirstOrDefault(item => string.CompareOrdinal(NativeServices.Text(item, "start"), date) <= 0 && string.CompareOrdinal(date, NativeServices.Text(item, "end")) <= 0);
        if (holiday.ValueKind == JsonValueKind.Object)
            return (NativeServices.Text(holiday, "name"), Array.Empty<WidgetCourse>());
        // A course shows when its weekday matches, when enabled is not literally false (a missing
        // flag counts as enabled), and when its weeks list is empty (every week) or holds this
        // week as an integer. Its per-date override is looked up as "id@yyyy-MM-dd" and can hide
        // it.
        var occurrences = NativeServices.Items(schedule, "entries")
            .Where(course => NativeServices.Number(course, "dayOfWeek") == weekday
                && NativeServices.Value(course, "enabled").ValueKind != JsonValueKind.False
                && (!NativeServices.Items(course, "weeks").Any() || NativeServices.Items(course, "weeks").Any(value => value.TryGetInt32(out var number) && number == week)))
            .Select(course => (Course: course, Occurrence: NativeServices.Value(NativeServices.Value(planner, "overrides"), NativeServices.Text(course, "id") + "@" + date)))
            .Where(pair => NativeServices.Value(pair.Occurrence, "hidden").ValueKind != JsonValueKind.True)
            .OrderBy(pair =>
            {
                var period = NativeServices.Number(pair.Occurrence, "startPeriod");
                return period > 0 ? period : NativeServices.Number(pair.Course, "startPeriod");
            });
        var rows = new List<WidgetCourse>();
        foreach (var (course, occurrence) in occurrences)
        {
            var title = Prefer(occurrence, course, "name");
            // Empty parts are dropped before joining, so a course with only a location shows no
            // stray separators.
            var detail = string.Join("  ·  ", new[] { Prefer(occurrence, course, "teacher"), Prefer(occurrence, course, "location"), OccurrenceStatus(occurrence) }.Where(text => text.Length > 0));
            var startPeriod = NativeServices.Number(occurrence, "startPeriod");
            if (startPeriod == 0) startPeriod = NativeServices.Number(course, "startPeriod");
            var endPeriod = NativeServices.Number(occurrence, "endPeriod");
            if (endPeriod == 0) endPeriod = NativeServices.Number(course, "endPeriod");
            var location = Prefer(occurrence, course, "location");
            var clock = ResolveClock(selectedDay, location, startPeriod, endPeriod);
            // The same start and end give a single-period label: 3 and 3 give "第 3 节". 3 and 4
            // give the range form.
            var period = startPeriod == endPeriod ? $"第 {startPeriod} 节" : $"第 {startPeriod}–{endPeriod} 节";
            rows.Add(new WidgetCourse(period + "  ·  " + clock.Display, title, detail, startPeriod, endPeriod, NativeServices.Text(occurrence, "status"), location, NativeServices.Text(course, "id"), clock));
        }
        var status = rows.Count == 0 ? $"第 {week} 周 · 这一天没有课程" : $"第 {week} 周 · {rows.Count} 门课";
        // Signed out, the rows come from the local cache, and the status says so.
        if (classNoteToken == null) status += " · 本机缓存";
        return (status, rows);
    }
    /// <summary>
    /// Only three override statuses get a label. Any other value yields "", which the detail join
    /// leaves out.
    /// </summary>
    private static string OccurrenceStatus(JsonElement occurrence) =>
        NativeServices.Text(occurrence, "status") switch
        {
            "cancelled" => "停课",
            "leave" => "请假",
            "attended" => "已上课",
            _ => ""
        };
    /// <summary>
    /// The override wins whenever its field is a JSON string, even an empty one. Otherwise the
    /// course's own value is used.
    /// </summary>
    private static string Prefer(JsonElement first, JsonElement original, string field) =>
        NativeServices.Value(first, field).ValueKind == JsonValueKind.String
            ? NativeServices.Text(first, field)
            : NativeServices.Text(original, field);
    /// <summary>
    /// Toggles the account. Signing out clears all local user state before telling the server, so a
    /// failed logout changes nothing locally. Signing in asks for credentials, checks that both a
    /// token and a user id came back, and then syncs the schedule, tasks and notes together.
    /// </summary>
    private async void Account_Click(object sender, RoutedEventArgs e)
    {
        var signedInToken = classNoteToken;
        if (signedInToken != null)
        {
            classNoteToken = null;
            reviewSession = default;
            pendingGrade = null;
            userId = null;
            snapshot = default;
            cachedOwner = null;
            RemoveScheduleCache();
            AccountStatus.Text = "未登录";
            AccountButton.Content = "登录账号";
            ScheduleStatus.Text = "请先登录课记账号。";
            RenderSchedule();
            ResetTasks();
            ResetNotes();
            HomeSearchResults.Children.Clear();
            HomeSearchStatus.Text = "";
            try
            {
                await NativeServices.JsonAsync(
                    NativeServices.Route(NativeServices.ClassNote, "/api/auth/logout", System.Array.Empty<(string, string)>()),
                    signedInToken,
                    new { });
            }
            catch (Exception)
            {
            }
            return;
        }
        var username = new TextBox { Header = "用户名或邮箱" };
        var password = new PasswordBox { Header = "密码" };
        if (!await ConfirmFieldsAsync("登录课记", "登录", new UIElement[] { username, password })) return;
        AccountButton.IsEnabled = false;
        try
        {
            var login = await NativeServices.JsonAsync(
                NativeServices.Route(NativeServices.ClassNote, "/api/auth/login", System.Array.Empty<(string, string)>()),
                null,
                new { username = username.Text.Trim(), password = password.Password, rememberMe = false });
            var newToken = NativeServices.Text(login, "token");
            var newUserId = NativeServices.Text(NativeServices.Value(login, "user"), "id");
            if (newToken.Length == 0 || newUserId.Length == 0)
                throw new InvalidOperationException("登录未完成。");
            // A cache owned by a different user is dropped before the new token is adopted. A null
            // owner leaves the cache in place.
            if (cachedOwner != null && cachedOwner != newUserId)
            {
                snapshot = default;
                cachedOwner = null;
                RemoveScheduleCache();
                RenderSchedule();
            }
            classNoteToken = newToken;
            userId = newUserId;
            AccountStatus.Text = "已登录 · " + NativeServices.Text(NativeServices.Value(login, "user"), "username");
            AccountButton.Content = "退出账号";
            // The three syncs run at the same time. An exception that escapes any of them lands in
            // the catch below.
            await Task.WhenAll(SyncScheduleAsync(), SyncTasksAsync(), SyncNotesAsync());
        }
        catch (Exception) when (!closed)
        {
            AccountStatus.Text = "登录失败，请检查账号、密码和网络。";
        }
        finally
        {
            // The password is cleared on every path, and the button comes back unless the window
            // has closed.
            password.Password = "";
            if (!closed) AccountButton.IsEnabled = true;
        }
    }
}
