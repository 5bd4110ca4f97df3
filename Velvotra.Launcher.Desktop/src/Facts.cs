namespace Velvotra.Launcher.Desktop;

/// <summary>One thing everybody reads: the launcher's whole state, computed in
/// one place from the Phase (the launcher's own decision), the install record,
/// the staging folder and the signed manifest. Nothing here is parsed back out
/// of sentences.</summary>
public sealed record Facts
{
    /// <summary>
    /// Facts is a record, so two instances are equal only when every property matches. A change
    /// goes through a with-expression, which yields a new instance.
    /// </summary>
    public Phase Phase { get; init; }

    public string? Installed { get; init; }  // null = not installed
    public string? Previous { get; init; }  // null = none
    public string? Latest { get; init; }  // null = unknown

    // What a full update downloads, from the signed manifest.
    public long DownloadBytes { get; init; }

    // The channel named in the read-outs: where the next update comes from.
    public string Channel { get; init; } =
        OperatingSystem.IsWindows() ? "Beta · Windows" : "Beta · Linux";

    public string Host { get; init; } = "updates.example";  // shown where checked
    public string Key { get; init; } = "<beta-key>";  // the release signing key's id, shortened

    public bool Unlocked { get; init; }  // Play is open while a slow check goes on

    // The heading above the release notes.
    public string NotesTitle { get; init; } = "";

    /// <summary>
    /// Record equality compares this array by reference, not by content, so pass the same instance
    /// when the notes have not changed.
    /// </summary>
    public string[] Notes { get; init; } = [];  // identical string[] holds compare equal, so equal lines do not repaint

    // Progress, straight from the activity.
    public long Received { get; init; }

    /// <summary>
    /// Defaults to 0, so any share of Received needs a zero check: 512 of 2048 bytes is 25%.
    /// </summary>
    public long ReceivedTotal { get; init; }

    public double Speed { get; init; }  // bytes per second, 0 elsewhere

    public int FilesDone { get; init; }

    /// <summary>
    /// Also 0 unless set. For example, 3 of 12 files done is a quarter.
    /// </summary>
    public int FilesTotal { get; init; }

    public string CurrentFile { get; init; } = "";

    public TimeSpan Elapsed { get; init; }

    // Why a verification or apply stopped.
    public string FailCode { get; init; } = "E-OTHER";

    public string FailReason { get; init; } = "";

    public string FailSentence { get; init; } = "";

    // How far a failed update got, in bytes; 0 = nothing received.
    public long StoppedAt { get; init; }

    // When the game was last checked, and what it said; null = never.
    public DateTimeOffset? LastCheck { get; init; }

    /// <summary>
    /// Has no initializer, so it is null, not empty, until set.
    /// </summary>
    public string? LastCheckVersion { get; init; }

    // A launcher update waiting for the player
    public string? LauncherNew { get; init; }

    public long LauncherBytes { get; init; }

    public bool GamePending { get; init; }  // a game update waits behind it

    public bool Skip { get; init; }

    public bool HasManifest { get; init; }

    // The activity line over the bar while busy; one decision for both.
    public bool Busy { get; init; }

    public string BusyHeading { get; init; } = "";

    public string BusySub { get; init; } = "";

    public string BusyDetail { get; init; } = "";

    // Failure card text for the Problem screen.
    public string ProblemHeading { get; init; } = "";

    public string ProblemSub { get; init; } = "";

    // The note line: errors beat warnings beat the update count.
    public string Note { get; init; } = "";

    // Only cancelling a verify/reinstall works; an apply keeps going. One place.
    public bool CanCancel { get; init; } = true;
}
