/*
 * Reads and writes the launcher window's settings as JSON at data/game/settings.json, using Wire
 * for encoding and Paths.AtomicWrite for saving. Load returns a fresh default object when the file
 * can't be read or decoded. Save replaces the whole file, so every setting is written together.
 */
using System.Text.Json;

namespace Velvotra.Launcher.Desktop;

/// <summary>This window's own settings, kept in game/settings.json.</summary>
public sealed class LauncherSettings
{
    public bool SkipWhenCurrent { get; set; }
    public DateTimeOffset? LastCheck { get; set; }
    public string? LastCheckVersion { get; set; }
    public bool ShortcutsCreated { get; set; }
}

public static class SettingsStore
{
    private static string PathIn(string data) => Path.Combine(data, "game", "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static LauncherSettings Load(string data)
    {
        // Only I/O, access, invalid-data and JSON errors fall back to defaults, and any other
        // exception reaches the caller. A truncated file such as "{" gives defaults, as the
        // settings test checks.
        try { return Wire.Decode<LauncherSettings>(File.ReadAllBytes(PathIn(data))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        { return new(); }
    }

    public static void Save(string data, LauncherSettings settings) => Paths.AtomicWrite(PathIn(data), Wire.Encode(settings));
}
