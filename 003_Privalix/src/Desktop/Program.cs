/*
 * Configures the Avalonia desktop app with platform detection, the Inter font and trace logging,
 * then starts it.
 */
using Avalonia;
using Avalonia.Controls;

namespace Privalix.Desktop;

internal static class Program
{
    /// <summary>
    /// With OnExplicitShutdown, closing every window does not end the process; it keeps running
    /// until shutdown is requested explicitly.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
