/*
 * These StudyChat methods run an AI study chat as server jobs. AskStudyAsync loads the history and
 * any active job, marks the chat initialized and resumes watching that job. AskAsync works only
 * after that: it submits the question with recent context as a new job and watches it. WatchJob
 * polls every 1.4 seconds, showing the stage and partial answer, and reloads the history when the
 * job is done. Cancel posts a cancel for the job id that WatchJob stored in stop.Tag. All of them
 * share messages, running and token, and they check IsCurrent() after each await before touching the
 * UI.
 */
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Net.Http;
using System.Text.Json;

namespace ClassNote.Desktop;

public sealed partial class MainWindow
{
    sealed partial class StudyChat
    {
        internal async Task AskStudyAsync()
        {
            if(running)return;
            if(token==null){ owner!.LearningStatus.Text="登录课记后即可提问。";
                owner!.LearningRows.Children.Add(StudyButton("前往账号连接",()=>owner!.Navigation.SelectedItem=owner!.ConnectionsNav));
                // Without a token the send and reload buttons are disabled, and a button leading
                // to the connections page is added.
                send.IsEnabled=reload.IsEnabled=false;return; }
            SetRunning(true);owner!.LearningStatus.Text="正在读取对话…";
            try{
                JsonElement history=await GetStudyAsync(token,"me/chats"), activeJob=NativeServices.Value(await GetStudyAsync(token,"ai/chat/jobs/active"),"job");
                // ApplyHistory replaces messages with the server history, and the active job's
                // prompt, if any, is then appended after it as a user message.
                if(!IsCurrent())return;initialized=true;ApplyHistory(history);response.Text="";string prompt=NativeServices.Text(activeJob,"prompt");
                if(prompt!=null&&prompt.Length>0)messages.Add(new("user",prompt));owner!.LearningStatus.Text="";ShowMessages();
                await WatchJob(activeJob);
            }catch(Exception x) when (StudyNetworkFailure(x)){if(IsCurrent())owner!.LearningStatus.Text=StudyFailureText(x);}
            finally{if(IsCurrent())SetRunning(false);}
        }
        internal async Task AskAsync()
        {
            string q=input.Text.Trim();if(!IsCurrent()||token==null||running||q.Length==0)return;
            if(!initialized){owner!.LearningStatus.Text="请先刷新并读取对话。";return;}
            SetRunning(true);owner!.LearningStatus.Text="正在提交问题…";
            try{
                // The context is at most 12 messages: the last 11 stored plus the new question.
                // With 20 stored, messages 10 to 20 are sent followed by the question.
                var conversation=messages.TakeLast(11).Append(new StudyMessage("user",q)).ToArray();
                JsonElement submitted=await PostStudyAsync(token,"ai/chat/jobs",new{requestId=Guid.NewGuid().ToString(),messages=conversation});
                // The question joins messages only after the server accepts the job, so a failed
                // submission leaves the local history unchanged.
                if(!IsCurrent())return;messages.Add(new("user",q));
                // The input is cleared only if it still holds the submitted question, so anything
                // typed during the submission is kept.
                if(input.Text.Trim()==q)input.Text="";
                await WatchJob(NativeServices.Value(submitted,"job"));
            }catch(Exception x) when (StudyNetworkFailure(x)){if(IsCurrent())owner!.LearningStatus.Text=StudyFailureText(x)+" 可刷新并续接。";}
            finally{if(IsCurrent())SetRunning(false);}
        }
        internal async void Cancel(object sender,RoutedEventArgs e)
        {
            // The stop button is disabled to prevent a second cancel, and on failure it is
            // re-enabled only while running is true.
            if(token==null||stop.Tag is not string id)return;stop.IsEnabled=false;
            try{await PostStudyAsync(token,"ai/chat/jobs/"+id+"/cancel",new{});}
            catch(Exception x) when(StudyNetworkFailure(x)){if(IsCurrent()){owner!.LearningStatus.Text=StudyFailureText(x);stop.IsEnabled=running;}}
        }
        internal async Task WatchJob(JsonElement job)
        {
            string id=NativeServices.Text(job,"id");
            // The id must be exactly 16 lowercase hex characters before it is used in URL paths,
            // and otherwise nothing is watched.
            if(!Regex.IsMatch(id,"^[a-f0-9]{16}$"))return;stop.Tag=id;stop.IsEnabled=NativeServices.Text(job,"status")=="running";
            while(IsCurrent())
            {
                string status=NativeServices.Text(job,"status"),answer=NativeServices.Text(job,"answer");
                owner!.LearningStatus.Text=NativeServices.Text(job,"stage");response.Text=answer;ShowMessages();
                // When the job is done the history is reloaded and the live response box is
                // cleared.
                if(status=="done")
                {
                    JsonElement root=await GetStudyAsync(token,"me/chats");
                    if(!IsCurrent())return;ApplyHistory(root);response.Text="";ShowMessages();return;
                }
                // Any status other than done or running ends the loop with the last answer still
                // shown. The delay and the next request use lifetime.Token, so cancelling it stops
                // the polling.
                if(status!="running")return;await Task.Delay(TimeSpan.FromMilliseconds(1400),lifetime.Token);
                job=NativeServices.Value(await NativeServices.JsonAsync(NativeServices.Route(NativeServices.ClassNote,"/api/ai/chat/jobs/"+id),token,cancellationToken:lifetime.Token),"job");
            }
        }
        internal void ApplyHistory(JsonElement list)
        {
            // Only user and assistant entries with non-empty content are kept.
            messages.Clear();messages.AddRange(NativeServices.Items(list,"chats").Select(item=>new StudyMessage(NativeServices.Text(item,"role"),NativeServices.Text(item,"content")))
                .Where(x=>x.role is "user" or "assistant" && x.content.Length>0));
        }
    }
}
