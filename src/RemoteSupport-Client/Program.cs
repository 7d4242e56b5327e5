/*
 * Entry point: runs App with the detected platform and a classic desktop lifetime.
 */
using Avalonia;

namespace RemoteSupport.Client;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
