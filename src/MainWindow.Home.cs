/*
 * Builds the main window's home dashboard and learning hub. It covers a weekly timetable grid, a
 * short task list with a progress bar, recent note cards, a search across tasks, courses and
 * notes, the notes list with its editor dialog, and a searchable grid of study-tool tiles. Each
 * Render method clears its container and rebuilds it from shared fields such as cloudTasks, notes,
 * noteFilter and classNoteToken, so it can be called again after any sync. SyncNotesAsync
 * refreshes the notes, then calls RenderNotes, which calls RenderHome. A study tool opens through
 * BeginLearning, which calls CloseLearningDetail first so the previous tool's state is cleared.
 */
using System; using System.Linq; using System.Threading.Tasks; using System.Net; using System.Net.Http; using System.Text; using System.Text.Json; using ClassNote.Native; using Microsoft.UI; using Microsoft.UI.Windowing; using Microsoft.UI.Composition.SystemBackdrops; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media; using Microsoft.UI.Xaml.Media.Imaging; using Microsoft.UI.Text; using Microsoft.UI.Input; using Windows.System; using WinRT.Interop;
namespace ClassNote.Desktop;
public sealed partial class MainWindow : Window {
  /// <summary>
  /// Lays out seven day columns from Monday. There is one header row plus one row per class period,
  /// each sized to fit that week's courses.
  /// </summary>
  void RenderWeek(DateOnly monday,DateOnly today){BoardWeek.Text=$"{monday:MM/dd} – {monday.AddDays(6):MM/dd}";WeeklyGrid.Children.Clear();WeeklyGrid.ColumnDefinitions.Clear();WeeklyGrid.RowDefinitions.Clear();var days=Enumerable.Range(0,7).Select(offset=>ScheduleForDay(monday.AddDays(offset)).Item2).ToArray();
    // The row count is the latest course End, or 11 when the week has no courses, clamped to
    // 11–32. For example, a latest End of 14 gives 14 rows, 8 gives 11, and 40 gives 32. The
    // school rules are looked up for the Sunday of the week.
    int rowCount=Math.Clamp(days.SelectMany(items=>items).Select(course=>course.End).DefaultIfEmpty(11).Max(),11,32);var school=ActiveSchool(monday.AddDays(6));
    BoardClockLegend.Text=school==null?"时段取自同步的节次设置":"齐齐哈尔工程学院 · 第 3、4 节按教学区；周末按周末作息";
    // Column 0 is a fixed 62-pixel period axis, and the seven day columns share the remaining
    // width equally.
    WeeklyGrid.ColumnDefinitions.Add(new(){Width=new(62)});for(int c=0;c<7;c++)WeeklyGrid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});WeeklyGrid.RowDefinitions.Add(new(){Height=new(39)});
    // Blank background cells for every period are added before any course button, so the buttons
    // come later in Children and are drawn on top.
    for(int row=1;row<=rowCount;row++)WeeklyGrid.RowDefinitions.Add(new(){Height=new(41)});AddWeekCell(0,0,"节次",0xffEEF0FA,0xff2D3451);for(int day=1;day<=7;day++){var date=monday.AddDays(day-1);
      AddWeekCell(0,day,$"{date.ToString("ddd",Chinese)}\n{date:MM/dd}",date==today?0xffDDDAFA:0xffF4F4FC,0xff25294B);
      for(int period=1;period<=rowCount;period++)AddWeekCell(period,day,"",date==today?0xffF0ECFE:0xffF7F7FC,0xff25294B);
      // Courses that start outside 1..rowCount are skipped. The colour comes from a wrapping uint
      // hash of the title, so one title keeps the same colour every week. For example, "AB" gives
      // 0*31+65=65, then 65*31+66=2081, and the colour index is 2081 % ChalkColors.Length.
      foreach(var course in days[day-1]){if(course.Start<1||course.Start>rowCount)continue;int kind=(int)(course.Title.Aggregate(0u,(hash,ch)=>hash*31+ch)%ChalkColors.Length);
        var button=new Button{Padding=new(3,2,3,2),Margin=new(2),CornerRadius=new(7),HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Center,Background=Paint(ChalkColors[kind]),Foreground=Paint(0xff25294B),Content=new TextBlock{Text=(course.Status=="cancelled"?"停课 · ":"")+course.Title+(course.Location.Length>0?"\n"+course.Location:"")+"\n"+course.Clock.Display,TextTrimming=TextTrimming.CharacterEllipsis,TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center,FontSize=10,MaxLines=5}};
        // date is declared inside the loop, so each handler opens the schedule for its own day.
        // The row span is clamped between 1 and the rows left below Start: Start 10 and End 14
        // with 11 rows gives span 2, and an End before Start gives 1.
        button.Click+=(_,_)=>{selectedDay=date;RenderSchedule();Navigation.SelectedItem=ScheduleNav;};Place(button,course.Start,day,1);Grid.SetRowSpan(button,Math.Clamp(course.End-course.Start+1,1,rowCount-course.Start+1));WeeklyGrid.Children.Add(button);}}
    // With school rules, Axis can report that this period runs to a later one. In that case one
    // label cell spans the merged rows and reads "3–4", and period jumps to last so the loop
    // continues after the merge. Without school rules, each period gets its own row with its saved
    // time range.
    for(int period=1;period<=rowCount;period++){var time=SavedPeriod(period).Range;var (last,clock)=school?.Axis(period)??(period,time.Replace("–","\n"));var axis=last==period?period.ToString(System.Globalization.CultureInfo.InvariantCulture):$"{period}–{last}";
      AddWeekCell(period,0,$"{axis}\n{clock.Replace("–","\n")}",0xffF1F2FA,0xff373D5A,last-period+1);period=last;}}
  /// <summary>
  /// Draws one grid cell with a light border; an empty label leaves it blank, and rows sets how
  /// many grid rows it spans.
  /// </summary>
  void AddWeekCell(int row,int column,string label,uint fill,uint ink,int rows=1){var cell=new Border{Background=Paint(fill),BorderBrush=Paint(0xffFDFDFF),BorderThickness=new(.65)};
    if(label.Length>0)cell.Child=new TextBlock{Text=label,FontSize=11,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,TextAlignment=TextAlignment.Center,Foreground=Paint(ink),LineHeight=12};
    Place(cell,row,column,1);Grid.SetRowSpan(cell,rows);WeeklyGrid.Children.Add(cell);}
  /// <summary>
  /// Unfinished tasks sort first. Within each group, tasks sort by due text, with an empty due date
  /// replaced by "9999" so undated tasks follow dated ones. Only the first four are shown.
  /// </summary>
  void RenderBoardTasks(){BoardTasks.Children.Clear();var rows=cloudTasks.OrderBy(r=>NativeServices.Text(r,"status")=="done").ThenBy(r=>NativeServices.Text(r,"due").Length==0?"9999":NativeServices.Text(r,"due")).ToArray();foreach(var task in rows.Take(4)){bool completed=NativeServices.Text(task,"status")=="done";
      var check=new CheckBox{Content=new TextBlock{Text=NativeServices.Text(task,"title"),TextTrimming=TextTrimming.CharacterEllipsis,MaxLines=1},IsChecked=completed};
      // The box is disabled while the save runs, and the new status is taken from its checked
      // state. If SaveTaskAsync returns false, the box goes back to its earlier state and is
      // enabled again.
      check.Click+=async(_,_)=>{check.IsEnabled=false;if(!await SaveTaskAsync(task,NativeServices.Text(task,"title"),NativeServices.Text(task,"detail"),NativeServices.Text(task,"due"),check.IsChecked==true?"done":"todo","independent")){check.IsChecked=completed;check.IsEnabled=true;}};BoardTasks.Children.Add(check);}
    if(rows.Length==0)BoardTasks.Children.Add(new TextBlock{Text=classNoteToken==null?"登录后查看你的待办":"暂无待办",FontSize=13,Margin=new(0,5,0,5)});
    // Progress counts every task, not only the four shown; an empty list gives 0 instead of
    // dividing by zero. For example, 3 done out of 8 gives 37.5.
    int done=rows.Count(r=>NativeServices.Text(r,"status")=="done");BoardProgress.Value=rows.Length==0?0:done*100.0/rows.Length;BoardProgressLabel.Text=$"任务进度  {done} / {rows.Length}";}
  /// <summary>
  /// Shows the first three entries of notes in their current order, each in an equal-width column.
  /// </summary>
  void RenderBoardNotes(){BoardNotes.Children.Clear();BoardNotes.ColumnDefinitions.Clear();var latest=notes.Take(3).ToArray();if(latest.Length==0)BoardNotes.Children.Add(new TextBlock{Text=classNoteToken==null?"登录后查看最近笔记":"没有笔记，点击「新建笔记」开始记录。",FontSize=13});
    for(int i=0;i<latest.Length;i++){BoardNotes.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});var card=NoteButton(latest[i],false);card.MinHeight=80;Grid.SetColumn(card,i);BoardNotes.Children.Add(card);}}
  void OpenAllTasks_Click(object sender,RoutedEventArgs e)=>NavigateTo("tasks");void OpenFocus_Click(object sender,RoutedEventArgs e)=>Navigation.SelectedItem=FocusNav;void OpenNotes_Click(object sender,RoutedEventArgs e)=>Navigation.SelectedItem=NotesNav;
  /// <summary>
  /// Selects the menu item whose Tag equals key; when none matches, the selection becomes null.
  /// </summary>
  void NavigateTo(string key)=>Navigation.SelectedItem=Navigation.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(item=>item.Tag as string==key);
  /// <summary>
  /// When signed out, this opens the connections page. Otherwise schedule, tasks and notes are
  /// synced at the same time.
  /// </summary>
  async void HomeSync_Click(object sender,RoutedEventArgs e){if(classNoteToken==null){Navigation.SelectedItem=ConnectionsNav;return;}await Task.WhenAll(SyncScheduleAsync(),SyncTasksAsync(),SyncNotesAsync());}
  /// <summary>
  /// A query that is empty after trimming does nothing.
  /// </summary>
  async void HomeSearch_Submitted(AutoSuggestBox sender,AutoSuggestBoxQuerySubmittedEventArgs args){string query=args.QueryText.Trim();if(query.Length==0)return;
    HomeSearchStatus.Text="正在读取云端数据库…";HomeSearchResults.Children.Clear();
    // The desktop shares the database and never needs separate search data.
    await SyncNotesAsync();try{HomeSearchResults.Children.Add(new TextBlock{Text="课表与待办",Foreground=Brush("SecondaryText"),FontSize=11});
      // Task matches come from the tasks already loaded, checking title and detail; at most three
      // are shown.
      foreach(var row in cloudTasks.Where(row=>Hits(query,NativeServices.Text(row,"title"),NativeServices.Text(row,"detail"))).Take(3))HomeSearchResults.Children.Add(Button("☑  "+NativeServices.Text(row,"title"),(_,_)=>NavigateTo("tasks")));
      // Courses come from a server query with the search text, and at most two are listed.
      var cloudRows=NativeServices.Items(await NativeServices.JsonAsync(NativeServices.Route(NativeServices.ClassNote,"/api/me/website",("query",query)),classNoteToken),"courses");
      foreach(var item in cloudRows.Take(2))HomeSearchResults.Children.Add(Button("📖  "+NativeServices.Text(item,"title"),(_,_)=>NavigateTo("notes")));
      HomeSearchResults.Children.Add(new TextBlock{Text="笔记与资料",Foreground=Brush("SecondaryText"),FontSize=11});
      // Note matches use the list just synced, checking title and excerpt; at most four are shown.
      // Clicking one switches to the notes page and opens it in the editor.
      foreach(var note in notes.Where(row=>Hits(query,NativeServices.Text(row,"title"),NativeServices.Text(row,"excerpt"))).Take(4)){HomeSearchResults.Children.Add(Button((NativeServices.Text(note,"type")=="paper"?"📄  ":"✎  ")+NativeServices.Text(note,"title"),async(_,_)=>{NavigateTo("notes");await EditNoteAsync(NativeServices.Text(note,"id"));}));}
      HomeSearchStatus.Text="已读取云端数据库。";
    }catch(Exception ex){HomeSearchStatus.Text="暂时无法读取手机同步的数据。";HomeSearchResults.Children.Add(new TextBlock{Text=""+ex.Message,FontSize=11,TextWrapping=TextWrapping.Wrap,Foreground=Brush("SecondaryText")});}}
  /// <summary>
  /// True when any value contains the query as a case-insensitive substring under the current
  /// culture.
  /// </summary>
  static bool Hits(string query,params string[] values)=>values.Any(value=>value.Contains(query,StringComparison.CurrentCultureIgnoreCase));
  /// <summary>
  /// Unpacks 0xAARRGGBB. For example, 0xff25294B gives alpha 255, red 0x25, green 0x29 and blue
  /// 0x4B.
  /// </summary>
  static SolidColorBrush Paint(uint argb)=>new(ColorHelper.FromArgb((byte)(argb>>24),(byte)(argb>>16),(byte)(argb>>8),(byte)argb));
  void ResetNotes(){notes.Clear();noteFilter="";RenderNotes();}
  /// <summary>
  /// If there is no token, or a sync is already running, this returns at once without waiting. A
  /// reply is dropped if the window closed or the account changed during the request, so one
  /// account's notes never replace another's. Errors only show a status while the window is open,
  /// and notesBusy is always cleared.
  /// </summary>
  async Task SyncNotesAsync(){var accountBefore=classNoteToken;if(accountBefore==null||notesBusy)return;notesBusy=true;try{var response=await NativeServices.JsonAsync(NativeServices.Route(NativeServices.ClassNote,"/api/me/website"),accountBefore);if(closed||accountBefore!=classNoteToken)return;notes.Clear();notes.AddRange(NativeServices.Items(response,"notes"));RenderNotes();}catch(Exception)when(!closed){NotesStatus.Text="暂时无法读取云端笔记。";}finally{notesBusy=false;}}
  void NotesSearch_Submitted(AutoSuggestBox sender,AutoSuggestBoxQuerySubmittedEventArgs args){noteFilter=args.QueryText.Trim();RenderNotes();}
  /// <summary>
  /// The filter matches title, excerpt or course name, and an empty filter keeps every note.
  /// </summary>
  void RenderNotes(){NotesRows.Children.Clear();var rows=notes.Where(row=>noteFilter.Length==0||Hits(noteFilter,NativeServices.Text(row,"title"),NativeServices.Text(row,"excerpt"),NativeServices.Text(row,"courseName"))).ToArray();NotesStatus.Text=classNoteToken==null?"登录课记后查看云端笔记。":$"{rows.Length} 篇笔记";
    // RenderHome runs afterwards so the dashboard's note cards follow the same sync.
    foreach(var note in rows)NotesRows.Children.Add(NoteButton(note,false));RenderHome();}
  /// <summary>
  /// singleLine limits the excerpt to one line instead of three.
  /// </summary>
  Button NoteButton(JsonElement note,bool singleLine){var panel=new StackPanel{Spacing=3};panel.Children.Add(new TextBlock{Text=NativeServices.Text(note,"title"),TextTrimming=TextTrimming.CharacterEllipsis,FontWeight=FontWeights.SemiBold});
    var meta=NativeServices.Text(note,"excerpt");if(meta!=null&&meta.Length>0)panel.Children.Add(new TextBlock{Text=meta,FontSize=12,TextTrimming=TextTrimming.CharacterEllipsis,MaxLines=singleLine?1:3,TextWrapping=TextWrapping.Wrap});
    var button=new Button{Content=panel,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch,Padding=new(10,7,10,7)};button.Click+=async(_,_)=>await EditNoteAsync(NativeServices.Text(note,"id"));return button;}
  async void NewNote_Click(object sender,RoutedEventArgs e)=>await EditNoteAsync(null);
  /// <summary>
  /// The detail request starts before the dialog opens, so loading overlaps with building it. Its
  /// continuation runs off the UI thread and only turns a failed request into null.
  /// </summary>
  async Task EditNoteViaNotesApiAsync(string? existing){BusyText.Text="正在读取笔记";BusyOverlay.Visibility=Visibility.Visible;Task<JsonElement?>? detailTask=null;
    if(existing!=null)detailTask=NativeServices.JsonAsync(NativeServices.Route(NativeServices.ClassNote,"/api/notes/"+existing),classNoteToken!).ContinueWith(task=>task.IsCompletedSuccessfully?task.Result.GetProperty("note"):(JsonElement?)null,TaskScheduler.Default);
    // A new note starts with today's date plus a default title; an existing note starts empty
    // until its detail arrives.
    var title=new TextBox{PlaceholderText="标题",Text=existing==null?DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd")+" 课堂笔记":"",Margin=new(0,0,0,12)};
    var editor=new TextBox{PlaceholderText="输入内容",AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=260};ScrollViewer.SetVerticalScrollBarVisibility(editor,ScrollBarVisibility.Auto);
    var panel=new StackPanel{Width=540};panel.Children.Add(title);panel.Children.Add(new TextBlock{Text="Markdown、链接、图片和公式会保存。",Foreground=Brush("SecondaryText"),FontSize=11,Margin=new(0,0,0,4)});panel.Children.Add(editor);
    var dialog=new ContentDialog{XamlRoot=Content.XamlRoot,Title=existing==null?"新建笔记":"编辑笔记",PrimaryButtonText="保存",CloseButtonText="取消",Content=new ScrollViewer{Content=panel}};
    // Filling the text boxes is queued back onto the UI thread because the continuation runs
    // elsewhere. The busy overlay is hidden whether or not the detail loaded.
    if(detailTask!=null)_=detailTask.ContinueWith(task=>DispatcherQueue.TryEnqueue(()=>{JsonElement? detail=task.IsCompletedSuccessfully?task.Result:null;if(detail!=null){title.Text=NativeServices.Text(detail.Value,"title")??"";editor.Text=NativeServices.Text(detail.Value,"body")??"";}BusyOverlay.Visibility=Visibility.Collapsed;}));
    else BusyOverlay.Visibility=Visibility.Collapsed;
    // Cancelling, or a title that is blank after trimming, saves nothing. The token is read again
    // at save time.
    if(await dialog.ShowAsync()!=ContentDialogResult.Primary||title.Text.Trim().Length==0)return;var account=classNoteToken!;BusyText.Text="正在保存到 ClassNote";BusyOverlay.Visibility=Visibility.Visible;
    try{var body=new System.Collections.Generic.Dictionary<string,object?>{["title"]=title.Text.Trim(),["body"]=editor.Text,["type"]="note"};
      // A new note is created with POST and an existing one is replaced with PUT; the list is then
      // synced again.
      await NativeServices.JsonAsync(NativeServices.Route(NativeServices.ClassNote,existing==null?"/api/notes":"/api/notes/"+existing),account,existing==null?"POST":"PUT",body);await SyncNotesAsync();MessageText.Text="笔记已保存";}
    catch(Exception ex){MessageText.Text=ex.Message;}finally{BusyOverlay.Visibility=Visibility.Collapsed;}}
  // Learning hub: one page, one task. Each tool has its own page; Back returns here.
  void LearningSearch_Changed(object sender,TextChangedEventArgs args){if(LearningTiles!=null)RenderLearningTiles();}
  /// <summary>
  /// Only a change in whole-pixel width rebuilds the tiles, so height-only resizes are ignored.
  /// </summary>
  void LearningTiles_SizeChanged(object sender,SizeChangedEventArgs args){if((int)args.PreviousSize.Width!=(int)args.NewSize.Width)RenderLearningTiles();}
  /// <summary>
  /// An empty query matches every tool because every string contains the empty string.
  /// </summary>
  void RenderLearningTiles(){var tools=new (string Title,string Detail,string Icon,Action Open)[]{
    ("知识库","查找知识卡、收藏、标记掌握","\uE8F1",OpenKnowledge),("复习挑战","到期卡片、自由练习和回忆自评","\uE81C",()=>_=OpenReviewAsync()),("单词","今日词卡、发音和生词本","\uE82D",()=>_=OpenVocabularyAsync()),
    ("笔记","查看、搜索和编辑课程笔记","\uE70F",()=>Navigation.SelectedItem=NotesNav),("考研题库","离线刷 408、回看错题和原卷","\uE8A5",OpenExamBank),("问 AI","查看历史、继续提问和停止生成","\uE8F2",()=>_=OpenStudyChatAsync("")),
    ("论文学习","阅读云端论文和生成分段讲解","\uE8A5",()=>_=OpenPaperLibraryAsync()),("数学实验室","绘制函数、读坐标、复制公式","\uE8EF",OpenStudyMath),
    ("专注","番茄钟和专注记录","\uE916",()=>Navigation.SelectedItem=FocusNav),("学习通","手动记录课程任务和完成情况","\uE73A",OpenLearningPlatformTasks)};var query=LearningSearch.Text.Trim();var entries=tools.Where(tool=>tool.Title.Contains(query,StringComparison.CurrentCultureIgnoreCase)||tool.Detail.Contains(query,StringComparison.CurrentCultureIgnoreCase)).ToArray();
    // A narrow desktop window must stay readable. Choose three, two, or one column from its actual width.
    int columns=LearningTiles.ActualWidth>=705?3:LearningTiles.ActualWidth>=475?2:1;
    LearningTiles.Children.Clear();LearningTiles.RowDefinitions.Clear();LearningTiles.ColumnDefinitions.Clear();
    for(int c=0;c<columns;c++)LearningTiles.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
    // A new row starts every columns items, and a tile goes to row i/columns and column i%columns.
    // Ten tools in three columns fill four rows, with the last tile alone in column 0.
    for(int i=0;i<entries.Length;i++){if(i%columns==0)LearningTiles.RowDefinitions.Add(new(){Height=GridLength.Auto});var tool=entries[i];
      // Turning off hit testing on the content lets clicks reach the button itself.
      var content=new StackPanel{Spacing=6};content.IsHitTestVisible=false;content.Children.Add(new FontIcon{Glyph=tool.Icon,FontSize=22,HorizontalAlignment=HorizontalAlignment.Left});
      content.Children.Add(StudyLabel(tool.Title,18,true));content.Children.Add(StudyLabel(tool.Detail,13,false));
      var button=new Button{Content=content,Padding=new(16),MinHeight=108,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Left};
      // The tile title is set as the accessible name for screen readers.
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button,tool.Title);button.Click+=(_,_)=>tool.Open();Grid.SetColumn(button,i%columns);Grid.SetRow(button,i/columns);LearningTiles.Children.Add(button);}
    if(entries.Length==0)LearningTiles.Children.Add(StudyLabel("没有匹配的学习工具。",14,false));}
  // Obtaining evidence stays in the existing platform; ClassNote records the results.
  void OpenLearningPlatformTasks(){Navigation.SelectedItem=TasksNav;TaskScopePicker.SelectedIndex=1;_=SyncTasksAsync();}
  void ReturnToLearning_Click(object sender,RoutedEventArgs args)=>ShowLearningHub();
  void ShowLearningHub(){CloseLearningDetail();LearningHub.Visibility=Visibility.Visible;RenderLearningTiles();}
  /// <summary>
  /// Cancels any chat polling and advances studyEpoch. It also clears the detail page's controls,
  /// rows and view, and pauses speech.
  /// </summary>
  void CloseLearningDetail(){studyChatPolling?.Cancel();studyChatPolling=null;studyEpoch++;ExitBusy();LearningDetail.Visibility=Visibility.Collapsed;LearningControls.Children.Clear();LearningRows.Children.Clear();LearningView.Child=null;studySpeech?.Pause();}
  /// <summary>
  /// The previous detail is closed first, so nothing from the last tool remains when the new title
  /// is shown.
  /// </summary>
  void BeginLearning(string title){CloseLearningDetail();LearningHub.Visibility=Visibility.Collapsed;LearningDetail.Visibility=Visibility.Visible;LearningTitle.Text=title;LearningStatus.Text="";}
}
