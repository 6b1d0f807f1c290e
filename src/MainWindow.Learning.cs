using System.Text.Json;
using Microsoft.UI.Xaml.Controls;

namespace ClassNote.Desktop;

public sealed partial class MainWindow
{
    // The chat's request of SubmitAsync while it runs; the pollers wait for it.
    Task<JsonElement>? studyChatRequest;
    string studyChatSessionId = "";
    string studyChatLatestMessageId = "";
    bool studyChatRetryAvailable;

    /// <summary>The chat's stop button sets this: it asks the server to stop the reply, and the running stream request then ends.</summary>
    bool pendingAiStop { set { if (value && classNoteToken is { } token) _ = StopAiReplyAsync(token); } }

    async Task StopAiReplyAsync(string token)
    {
        try { await PostStudyAsync(token, "me/ai/chat/stop", new { sessionId = studyChatSessionId }); }
        catch (Exception error) { if (token == classNoteToken) StudyChatStateText.Text = StudyFailureText(error); }
    }

    /// <summary>While a reply runs, send and reload wait and stop is offered; the chat page's buttons sit in LearningControls.</summary>
    void StudyTurn(bool running)
    {
        foreach (var button in LearningControls.Children.OfType<Panel>().SelectMany(panel => panel.Children).OfType<Button>())
            if (button.Content is "发送" or "刷新并续接" or "停止生成") button.IsEnabled = button.Content is "停止生成" == running;
    }

    /// <summary>Paths are relative to /api/, e.g. "me/chats".</summary>
    static Task<JsonElement> GetStudyAsync(string token, string path) => JsonAsync(Route(NativeServices.ClassNote, "/api/" + path), token);

    static Task<JsonElement> PostStudyAsync(string token, string path, object body) => JsonAsync(Route(NativeServices.ClassNote, "/api/" + path), token, body);

    /// <summary>
    /// Runs one request of a learning page: signed in, one at a time, and its answer is handed on only while the same page
    /// and account are open. A declared failure shows the server's message.
    /// </summary>
    async Task StudyRequestAsync(Func<string, Task<JsonElement>> request, Action<JsonElement> onDone)
    {
        if (classNoteToken is not { } token) { LearningStatus.Text = "登录课记后即可使用。"; return; }
        if (studyBusy) return;
        var stamp = studyEpoch;
        JsonElement result;
        EnterBusy();
        try { result = await request(token); }
        catch (Exception error) { if (stamp == studyEpoch) LearningStatus.Text = StudyFailureText(error); return; }
        finally { if (stamp == studyEpoch) ExitBusy(); }
        if (stamp == studyEpoch && token == classNoteToken) onDone(result);
    }

    /// <summary>
    /// The paper shelf: from a paper's page it goes back to the library, which lists the account's papers. It runs inside the
    /// library's own busy steps (after an upload), so it does not wait for them.
    /// </summary>
    async Task RefreshPapersAsync()
    {
        if (LearningTitle.Text != "论文学习") { await OpenPaperLibraryAsync(); return; }
        if (classNoteToken is not { } token) return;
        var stamp = studyEpoch;
        try
        {
            var papers = Items(await GetStudyAsync(token, "me/papers"), "papers").ToArray();
            if (stamp != studyEpoch) return;
            LearningRows.Children.Clear();
            LearningStatus.Text = papers.Length == 0 ? "书架上还没有论文：粘贴正文或上传文件生成讲解。" : $"书架 · {papers.Length} 篇论文";
            foreach (var paper in papers)
                StudyCard(Text(paper, "title"), $"第 {Number(paper, "currentIndex") + 1} / {Items(paper, "script").Count()} 段 · {Text(paper, "summary")}", StudyButton("阅读", () => OpenPaperDetail(paper)));
        }
        catch (Exception error) { if (stamp == studyEpoch) ShowLearningStatus(StudyFailureText(error)); }
    }

    void OpenKnowledge()
    {
        BeginLearning("知识库");
        var search = new TextBox { Header = "查找知识卡", PlaceholderText = "输入关键词", Text = knowledgeQuery };
        LearningControls.Children.Add(search);
        LearningControls.Children.Add(StudyActions(StudyButton("查找", () => { knowledgeQuery = search.Text.Trim(); Load(); })));
        Load();
        void Load() => _ = StudyRequestAsync(token => GetStudyAsync(token, "me/learning/knowledge?query=" + Uri.EscapeDataString(knowledgeQuery)), Show);
        void Show(JsonElement result)
        {
            LearningRows.Children.Clear();
            var cards = Items(result, "cards").ToArray();
            LearningStatus.Text = cards.Length == 0 ? "没有匹配的知识卡。" : $"{cards.Length} 张知识卡";
            foreach (var card in cards)
            {
                var path = "me/learning/knowledge/" + Uri.EscapeDataString(Text(card, "id"));
                bool favorite = Value(card, "favorite").ValueKind == JsonValueKind.True, mastered = Value(card, "mastered").ValueKind == JsonValueKind.True;
                StudyCard(Text(card, "title") + (mastered ? " · 已掌握" : ""), Text(card, "subject") + "\n" + Text(card, "content"));
                LearningRows.Children.Add(StudyActions(
                    StudyButton(favorite ? "取消收藏" : "收藏", () => _ = StudyRequestAsync(token => PostStudyAsync(token, path + "/favorite", new { favorite = !favorite }), _ => Load())),
                    StudyButton(mastered ? "取消掌握" : "标记掌握", () => _ = StudyRequestAsync(token => PostStudyAsync(token, path + "/mastered", new { mastered = !mastered }), _ => Load()))));
            }
        }
    }

    /// <summary>
    /// Due cards (or every card, for free practice) one by one: recall, show the answer, then grade the recall, which moves
    /// the card's due date. reviewSession is the loaded list and pendingGrade the card whose answer is shown; sign-out clears both.
    /// </summary>
    async Task OpenReviewAsync(bool practice = false)
    {
        BeginLearning(practice ? "复习挑战 · 自由练习" : "复习挑战");
        LearningControls.Children.Add(StudyActions(StudyButton("到期卡片", () => _ = OpenReviewAsync()), StudyButton("自由练习", () => _ = OpenReviewAsync(true))));
        var index = 0;
        await StudyRequestAsync(token => GetStudyAsync(token, practice ? "me/learning/review-cards/practice" : "me/learning/review-cards"), session => { reviewSession = session; pendingGrade = null; Show(); });
        void Show()
        {
            LearningRows.Children.Clear();
            var cards = Items(reviewSession, "cards").ToArray();
            if (index >= cards.Length) { LearningStatus.Text = cards.Length > 0 ? "这一轮完成了。" : practice ? "还没有复习卡片。" : "没有到期的卡片，可以自由练习。"; return; }
            var card = cards[index];
            var id = Text(card, "id");
            LearningStatus.Text = $"第 {index + 1} / {cards.Length} 张";
            StudyCard(Text(card, "front"), pendingGrade == id ? Text(card, "back") : "先回忆答案，再显示答案自评。");
            if (pendingGrade != id) { LearningRows.Children.Add(StudyActions(StudyButton("显示答案", () => { pendingGrade = id; Show(); }))); return; }
            LearningRows.Children.Add(StudyActions(Grade("忘了", "again"), Grade("模糊", "hard"), Grade("记得", "good"), Grade("很熟", "easy")));
            Button Grade(string text, string grade) => StudyButton(text, () => _ = StudyRequestAsync(
                token => PostStudyAsync(token, $"me/learning/review-cards/{Uri.EscapeDataString(id)}/grade", new { grade }),
                graded => { pendingGrade = null; index++; Show(); LearningStatus.Text += " · 上一张下次复习 " + Text(graded, "dueText"); }));
        }
    }

    /// <summary>Today's word cards and the word book; a word is spoken with Windows' speech synthesis.</summary>
    async Task OpenVocabularyAsync(bool book = false)
    {
        BeginLearning(book ? "单词 · 生词本" : "单词");
        LearningControls.Children.Add(StudyActions(StudyButton("今日词卡", () => _ = OpenVocabularyAsync()), StudyButton("生词本", () => _ = OpenVocabularyAsync(true))));
        await Load();
        Task Load() => StudyRequestAsync(token => GetStudyAsync(token, book ? "me/learning/vocabulary/book" : "me/learning/vocabulary/today"), result =>
        {
            LearningRows.Children.Clear();
            var words = Items(result, "words").ToArray();
            LearningStatus.Text = words.Length == 0 ? "生词本还是空的。" : $"{words.Length} 个单词";
            foreach (var word in words)
            {
                var saved = Value(word, "saved").ValueKind == JsonValueKind.True;
                StudyCard(Text(word, "word") + "  " + Text(word, "phonetic"), Text(word, "meaning") + "\n" + Text(word, "example"));
                LearningRows.Children.Add(StudyActions(StudyButton("发音", () => _ = SpeakAsync(Text(word, "word"))),
                    StudyButton(saved ? "移出生词本" : "加入生词本", () => _ = StudyRequestAsync(token => PostStudyAsync(token, "me/learning/vocabulary/book", new { wordId = Text(word, "id"), saved = !saved }), _ => Load()))));
            }
        });
    }

    async Task SpeakAsync(string text)
    {
        var stamp = studyEpoch;
        try
        {
            using var synthesizer = new Windows.Media.SpeechSynthesis.SpeechSynthesizer();
            if (Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices.FirstOrDefault(voice => voice.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase)) is { } english) synthesizer.Voice = english;
            var stream = await synthesizer.SynthesizeTextToStreamAsync(text);
            if (stamp != studyEpoch) return;
            studySpeech ??= new Windows.Media.Playback.MediaPlayer();
            studySpeech.Source = Windows.Media.Core.MediaSource.CreateFromStream(stream, stream.ContentType);
            studySpeech.Play();
        }
        catch (Exception) { if (stamp == studyEpoch) LearningStatus.Text = "这台电脑暂时无法发音，请检查系统语音。"; }
    }
}
