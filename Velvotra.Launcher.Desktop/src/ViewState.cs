/*
 * Gathers display values into an init-only record whose properties carry defaults, so callers set
 * only the fields that differ, using object initializers or with-expressions.
 */
namespace Velvotra.Launcher.Desktop;

// Everything a render needs, as plain values.
public sealed record ViewState {
    public ViewState() {
        // Tray is Wire.LauncherVersion up to its last dot with a v prefix, so "2.4.1" becomes
        // "v2.4"; the version must contain a dot, because otherwise LastIndexOf returns -1 and the
        // range slice throws.
        Tray = "v" + Wire.LauncherVersion[..Wire.LauncherVersion.LastIndexOf('.')];
    }

    public string Title { get; init; } = "Velvotra";
    public string Tray { get; init; }
    public string Icon { get; init; } = "globe";
    public bool IconDim { get; init; }
    public string Heading { get; init; } = "";
    public string Sub { get; init; } = "";
    public ReadOut[] ReadOuts { get; init; } = [];
    public Bar? Bar { get; init; }

    public string Section { get; init; } = "";
    public Para[] Notes { get; init; } = [];
    public bool ScrollBar { get; init; }

    public bool Skip { get; init; }
    public bool SkipEnabled { get; init; } = true;
    public Btn[] Buttons { get; init; } = [];

    public string Status1 { get; init; } = "";
    public string Status2 { get; init; } = "";
    public Led Led { get; init; }
    public string Status3 { get; init; } = "";
    public MenuEntry[] GameMenu { get; init; } = [];
    public MenuEntry[] HelpMenu { get; init; } = [];
}
