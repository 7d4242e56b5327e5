/*
 * Starts the Avalonia application and, under a classic desktop lifetime, shows a main window from
 * CreateMainWindow, whose MainViewModel keeps the window as its owner for clipboard access.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RemoteSupport.Client.ViewModels;
using RemoteSupport.Client.Views;

namespace RemoteSupport.Client;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window here. Under any other lifetime, none
        // is set.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Joins the main window to its view model; the tests build it the same way.</summary>
    public static MainWindow CreateMainWindow()
    {
        var window = new MainWindow();
        // The view model starts its first code and relay connection in its constructor, so
        // building the window is enough to connect.
        window.DataContext = new MainViewModel(window);
        return window;
    }
}
