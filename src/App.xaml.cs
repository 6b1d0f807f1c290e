/*
 * Starts the WinUI app by creating and activating its single MainWindow on launch.
 */
using Microsoft.UI.Xaml;

namespace ClassNote.Desktop;

public partial class App : Application
{
    private Window? window;

    public App() => InitializeComponent();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        window = new MainWindow();
        window.Activate();
    }
}
