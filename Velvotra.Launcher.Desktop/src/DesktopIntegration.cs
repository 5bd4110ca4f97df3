namespace Velvotra.Launcher.Desktop;

/// <summary>Refuses a data folder the game must not be installed in.</summary>
public static class PortableGuard
{
    /// <summary>The reason Velvotra can't use this folder, or null: it runs from inside a ZIP or a temporary
    /// folder.</summary>
    public static string? Refusal(string data)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(data)) + Path.DirectorySeparatorChar;
        if (full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase))
            return $"Velvotra is running from a temporary folder ({data}).";
        if (full.Split(Path.DirectorySeparatorChar).Any(part => part.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
            return $"Velvotra is running from inside a ZIP ({data}).";
        return null;
    }
}

/// <summary>The data folder and the shortcuts that start Velvotra.</summary>
public static class DesktopIntegration
{
    /// <summary>The folder the program sits in: the game installs inside it, next to the program.</summary>
    public static string DefaultDataFolder() => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    /// <summary>Where shortcuts go: the desktop (where there is one) and the applications menu, or inside the data folder in test mode.</summary>
    public static List<string> Places(string data, bool test)
    {
        if (test) return [Path.Combine(data, "shortcuts")];
        if (OperatingSystem.IsWindows())
            return [Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs)];
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var share = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg : Path.Combine(home, ".local", "share");
        var desktop = Path.Combine(home, "Desktop");
        return Directory.Exists(desktop) ? [desktop, Path.Combine(share, "applications")] : [Path.Combine(share, "applications")];
    }

    /// <summary>A shortcut to the program in each place (a .url file on Windows, a desktop entry elsewhere, with
    /// the png as its icon). Returns the shortcuts made.</summary>
    public static List<string> CreateShortcuts(List<string> places, string program, string data, byte[]? png)
    {
        string? icon = null;
        if (png is not null) Paths.AtomicWrite(icon = Path.Combine(data, "game", "velvotra-256.png"), png);
        var made = new List<string>();
        foreach (var place in places)
        {
            string path, text;
            if (OperatingSystem.IsWindows())
            {
                path = Path.Combine(place, "Velvotra.url");
                text = $"[InternetShortcut]\r\nURL={new Uri(program).AbsoluteUri}\r\nIconFile={program}\r\nIconIndex=0\r\n";
            }
            else
            {
                path = Path.Combine(place, "velvotra.desktop");
                text = $"[Desktop Entry]\nType=Application\nName=Velvotra\nExec=\"{program}\"\nPath={data}\n" + (icon is null ? "" : $"Icon={icon}\n") + "Terminal=false\nCategories=Game;\n";
            }
            Paths.AtomicWrite(path, System.Text.Encoding.UTF8.GetBytes(text));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
            made.Add(path);
        }
        return made;
    }
}
