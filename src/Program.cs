/*
 * Entry point: lets Velopack handle its install and update hooks first, then starts the Avalonia
 * app with the classic desktop lifetime.
 */
using Avalonia;
using Velopack;

namespace ZenroFen;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
