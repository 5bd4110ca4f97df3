using Avalonia;

namespace Velvotra.Launcher.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Startup failures are kept rather than rethrown, so the window still opens and can show
        // them.
        try
        {
            App.Context = LauncherContext.FromArgs(args);
            // When the data folder is refused, nothing is logged.
            if (App.Context.Refusal is null)
            {
                LauncherLog.Folder = Path.Combine(App.Context.Data, "game");
                LauncherLog.Write($"Velvotra {Wire.LauncherVersion} started{(args.Contains("--update-now") ? " (--update-now)" : "")}{(App.Context.SelfUpdated is not null ? " (after its own update)" : "")}");
            }
        }
        catch (Exception ex) { App.StartupError = ex; }

        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace().StartWithClassicDesktopLifetime(args);
    }
}
