using System.Reflection;

namespace Velvotra.Launcher.Desktop;

public sealed class LauncherContext
{
    public required string Data { get; init; }
    public string? Config { get; init; }
    public bool Test => Config is not null;
    public required Bootstrap Bootstrap { get; init; }
    public Uri? Feed { get; init; }
    public required Installation Game { get; init; }
    public required SelfUpdate Self { get; init; }
    public required Download Download { get; init; }
    public required string[] Args { get; init; }
    public bool UpdateNow { get; init; }
    public string? SelfUpdated { get; init; }
    public string? Refusal { get; init; }

    /// <summary>
    /// Returns the value after the first occurrence of key, or null when the key is absent or is
    /// the last argument.
    /// </summary>
    public static string? Option(string[] args, string key)
    {
        var i = Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    public static LauncherContext FromArgs(string[] args)
    {
        var data = Path.GetFullPath(Option(args, "--data-dir") ?? DesktopIntegration.DefaultDataFolder());
        var config = Option(args, "--test-config");
        // A test configuration must not fall back to the default data folder, so an explicit
        // --data-dir is required.
        if (config is not null && Option(args, "--data-dir") is null)
            throw new ArgumentException("Test configuration requires an isolated --data-dir.");

        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("VelvotraLauncher.bootstrap.json")!;
        using var input = new MemoryStream();
        stream.CopyTo(input);
        // A test configuration file replaces the built-in bootstrap entirely.
        var bootstrap = Wire.Decode<Bootstrap>(config is null ? input.ToArray() : File.ReadAllBytes(config));

        var download = new Download(config is not null);
        Uri? feed = null;
        if (!string.IsNullOrEmpty(bootstrap.Feed))
        {
            // The trailing slash makes relative names resolve beneath the feed path instead of
            // replacing its last segment.
            feed = new Uri(bootstrap.Feed.TrimEnd('/') + "/");
            // An invalid feed throws here, so the caller records it as a startup error.
            download.ValidateUri(feed);
        }

        return new LauncherContext
        {
            Data = data,
            Config = config,
            Bootstrap = bootstrap,
            Feed = feed,
            Download = download,
            Args = args,
            Self = new SelfUpdate(data, bootstrap.Trust, Paths.Platform),
            Game = new Installation(Path.Combine(data, "game"), bootstrap.Trust, Paths.Platform, null, "velvotra"),
            UpdateNow = args.Contains("--update-now"),
            SelfUpdated = Option(args, "--self-updated"),
            Refusal = PortableGuard.Refusal(data),
        };
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    public static bool ShiftHeld()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // 0x10 is the Shift virtual key, and bit 0x8000 means it is down right now.
        try { return (GetAsyncKeyState(0x10) & 0x8000) != 0; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }
}
