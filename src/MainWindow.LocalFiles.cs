/*
 * Lets the user add local audio files to the playlist and provides a reusable confirm dialog built
 * from caller-supplied controls. AddFilesAsync opens a multi-select picker owned by this window
 * and skips paths already in songs. For each new file it reads the music tags for title and
 * artist, then appends a SongRow. ConfirmFieldsAsync stacks the given fields in a dialog and reports
 * whether the primary button was chosen.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.Media.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

namespace ClassNote.Desktop;

public sealed partial class MainWindow
{
    async void AddFilesAsync()
    {
        try
        {
            FileOpenPicker picker=new();
            // Desktop WinUI pickers need an owner window handle, so the picker is initialized with
            // this window's handle before it is shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker,WinRT.Interop.WindowNative.GetWindowHandle(this));
            foreach(string extension in new[]{".mp3",".m4a",".aac",".wav",".flac",".ogg",".opus",".wma",".aiff"}) picker.FileTypeFilter.Add(extension);
            var files=await picker.PickMultipleFilesAsync();
            foreach(StorageFile file in files)
            {
                // Paths are compared ignoring case, so picking the same file again, even with
                // different letter case, adds it only once.
                if(songs.Any(x=>string.Equals(x.Track.Id,file.Path,StringComparison.OrdinalIgnoreCase)))continue;
                // The title falls back to the file's display name, and the artist stays empty when
                // the tags can't be read.
                string title=file.DisplayName,artist="";
                try
                {
                    var props=await file.Properties.GetMusicPropertiesAsync();
                    if(!string.IsNullOrWhiteSpace(props.Title))title=props.Title;
                    artist=props.Artist;
                }catch(COMException){}
                songs.Add(new SongRow(new NativeTrack(title,artist,"本地",file.Path)));
            }
            // Runs whenever anything was picked, even if every file was a duplicate, and shows the
            // total count rather than the number added.
            if(files.Count>0)MusicMessage.Text=$"播放列表共有 {songs.Count} 首歌曲。";
        }
        catch(Exception){MusicMessage.Text="无法读取所选文件。";}
    }

    async Task<bool> ConfirmFieldsAsync(string title,string action,params UIElement[] fields)
    {
        var panel=new StackPanel{Spacing=12,MinWidth=285};
        foreach(UIElement field in fields)panel.Children.Add(field);
        var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=title,Content=panel,PrimaryButtonText=action,CloseButtonText="取消",DefaultButton=ContentDialogButton.Primary};
        // Returns false for the close button and for any other dismissal.
        return await dialog.ShowAsync()==ContentDialogResult.Primary;
    }
}
