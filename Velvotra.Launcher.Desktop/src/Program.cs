/*
 * Starts the launcher by building a context from the command-line arguments, logging a start line
 * with any update flags, and then running the Avalonia desktop app. Errors while building the
 * context are kept in App.StartupError instead of stopping startup; if the app itself fails to
 * start, a small fallback window shows the error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Velvotra.Launcher.Desktop;

public static class Program
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            App.Context = LauncherContext.FromArgs(args);
            // Logging is set up only when the context has no refusal, with logs written to the
            // game folder under Data.
            if (App.Context.Refusal is null)
            {
                LauncherLog.Folder = Path.Combine(App.Context.Data, "game");
                LauncherLog.Write($"Velvotra {Wire.LauncherVersion} started{(args.Contains("--update-now") ? " (--update-now)" : "")}{(App.Context.SelfUpdated is not null ? " (after its own update)" : "")}");
            }
        }
        catch (Exception ex) { App.StartupError = ex; }

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception e)
        {
            // The window did not come up: say so instead of exiting in silence.
            var message = "Velvotra could not open: " + e.Message;
            if (e.InnerException != null) message += "\n" + e.InnerException.Message;
            var window = new Window
            {
                Title = "Velvotra",
                Width = 560,
                Height = 180,
                Content = new TextBlock
                {
                    Text = message,
                    Foreground = new SolidColorBrush(Color.Parse("#cdd6f4")),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(20),
                },
            };
            // A second app is set up without starting, only to run the fallback window; a null
            // Instance shows nothing.
            var app = AppBuilder.Configure<App>().UsePlatformDetect().SetupWithoutStarting();
            app.Instance?.Run(window);
        }
    }
}
