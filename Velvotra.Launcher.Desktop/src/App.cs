/*
 * Avalonia application that applies a dark Fluent theme and, under a classic desktop lifetime,
 * opens MainWindow with the static Context and StartupError.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace Velvotra.Launcher.Desktop;

public class App : Application
{
    /// <summary>
    /// Read only when the main window is built, so assign it and StartupError before framework
    /// initialization completes.
    /// </summary>
    public static LauncherContext? Context;
    public static Exception? StartupError;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.MainWindow = new MainWindow(Context, StartupError);
        base.OnFrameworkInitializationCompleted();
    }
}
