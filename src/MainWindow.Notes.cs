/*
 * Creates or edits one online note in a modal dialog. EditNoteAsync needs a sign-in token and
 * otherwise switches to the connections page, while notesBusy stops two edits from overlapping.
 * For an existing id it loads the note first and fills in the fields. Saving PUTs the new text
 * along with the loaded revision, flags, topics and shares, so fields the dialog doesn't edit are
 * sent back as they were read. After a successful save it resyncs the notes list and shows the
 * notes page, but only if the window is still open and the token is unchanged.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ClassNote.Desktop;

public sealed partial class MainWindow
{
    async Task EditNoteAsync(string? existing)
    {
        // The token is captured once, and later comparisons with classNoteToken detect a sign-out
        // or account change during an await so that stale results are dropped.
        string? token=classNoteToken;
        if(token==null){ Navigation.SelectedItem=ConnectionsNav; return; }
        if(notesBusy)return;
        notesBusy=true;
        bool saved=false;
        try
        {
            // A new note gets a 32-character hex GUID as its id, so the same PUT route serves both
            // create and edit.
            string id=existing ?? Guid.NewGuid().ToString("N");
            Uri uri=NativeServices.Route(NativeServices.ClassNote,$"/api/me/website/notes/{Uri.EscapeDataString(id)}");
            // For a new note old stays default with an Undefined kind, which every later ValueKind
            // check treats as having no earlier note.
            JsonElement old=existing==null?default:NativeServices.Value(await NativeServices.JsonAsync(uri,token),"note");
            // Returning here still runs the finally block, so notesBusy is always cleared.
            if(closed||token!=classNoteToken)return;
            var title=new TextBox{Header="标题",Text=NativeServices.Text(old,"title"),MaxLength=150};
            var body=new TextBox{Header="正文",Text=NativeServices.Text(old,"content"),MaxLength=120000,Height=230,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap};
            var status=new TextBlock{TextWrapping=TextWrapping.Wrap};
            var panel=new StackPanel{Spacing=8,MinWidth=330};
            panel.Children.Add(title);panel.Children.Add(body);panel.Children.Add(status);
            var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=existing==null?"新建笔记":"编辑笔记",Content=panel,PrimaryButtonText="保存",CloseButtonText="取消"};
            dialog.PrimaryButtonClick+=async(_,args)=>{ if(token!=classNoteToken)return;
                // Cancel is set before the await so that a failed save leaves the dialog open with
                // its error in the status line, and only a successful save clears it.
                args.Cancel=true;var deferral=args.GetDeferral();
                try{
                    // For a new note this sends base_revision 0 with recommended, is_public,
                    // topics and shares as null. For an edit, all of these are copied from the
                    // loaded note, for example base_revision 7 if the note read was at revision 7.
                    await NativeServices.JsonAsync(uri,token,HttpMethod.Put,new{title=title.Text.Trim(),content=body.Text
                        ,base_revision=old.ValueKind==JsonValueKind.Object?old.GetProperty("revision").GetInt32():0
                        ,recommended=old.ValueKind==JsonValueKind.Object?(bool?)old.GetProperty("recommended").GetBoolean():null
                        ,is_public=old.ValueKind==JsonValueKind.Object?(bool?)old.GetProperty("is_public").GetBoolean():null
                        ,topics=old.ValueKind==JsonValueKind.Object?JsonFingerprint.Strings(NativeServices.Value(old,"topics")):null
                        ,shares=old.ValueKind==JsonValueKind.Object?JsonFingerprint.Strings(NativeServices.Value(old,"shares")):null});
                    saved=true;args.Cancel=false;
                }catch(Exception ex) when(!closed){status.Text=ex is InvalidOperationException?ex.Message:"未能保存笔记，请重试。";}
                finally{deferral.Complete();}
            };
            await dialog.ShowAsync();
        }
        catch(Exception ex) when(!closed){NotesStatus.Text=ex is InvalidOperationException?ex.Message:"未能保存笔记，请重试。";return;}
        finally{notesBusy=false;}
        // Runs after the finally block, so notesBusy is already false when the resync starts.
        if(saved && !closed && token==classNoteToken){ await SyncNotesAsync(); Navigation.SelectedItem=NotesNav; }
    }
}
