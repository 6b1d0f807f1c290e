using Windows.Graphics;
using Windows.Graphics.Imaging;
using Microsoft.UI.Xaml;
using Windows.Media.Casting;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO.Compression;
using Microsoft.UI.Windowing;
using System.Text.Json;
using Windows.System;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI;
using Windows.UI.Popups;
using Windows.Media.Playback;
using Windows.Media.Core;
using Windows.Foundation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace ClassNote.Desktop;

public sealed partial class MainWindow : Window { private sealed record SongRow(string Number, string Title, string Source, string Format, NativeTrack Track); }
