/*
 * Starts the session synchronously before the mode is chosen. A first argument of check or convert
 * runs the command line and returns its exit code; otherwise the window starts and reads the
 * session from App.Session.
 */
using Avalonia;
using Telnetia.App.Cli;
using Telnetia.App.Services;

namespace Telnetia.App;

internal static class Program
{
    /// <summary>No arguments: the window. <c>check</c> or <c>convert</c>: the command line.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var session = AppSession.StartAsync().GetAwaiter().GetResult();
        if (args.Length > 0 && args[0] is "check" or "convert")
            return CommandLine.RunAsync(session, args, Console.Out, Console.Error).GetAwaiter().GetResult();
        // Must be set before the lifetime starts, because OnFrameworkInitializationCompleted reads
        // it.
        App.Session = session;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
