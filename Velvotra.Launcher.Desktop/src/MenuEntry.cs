namespace Velvotra.Launcher.Desktop;

// The desktop shell's drop-down menu entries.
public sealed record MenuEntry(string Id, string Label, string Key = "", bool Enabled = true);
