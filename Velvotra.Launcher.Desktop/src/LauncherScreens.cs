using System.Globalization;

namespace Velvotra.Launcher.Desktop;

/// <summary>
/// The player-visible screen states, with the control labels and the short response after each
/// observable result. Every sentence is final prose; only the values around it (speed, size,
/// version numbers, the feed host) are computed.
/// </summary>
public static class LauncherScreens
{
    /// <summary>
    /// Sizes use 1,048,576 bytes per MB. Zero or negative shows "0 MB", and any non-zero size under
    /// 1 MB shows "1 MB" so a small download never reads as zero. Under 10 MB there is one decimal
    /// (5,767,168 → "5.5 MB"); above that the value is rounded to whole MB (15,728,640 → "15 MB").
    /// The invariant culture keeps the decimal point a '.'.
    /// </summary>
    public static string MB(long bytes) =>
        bytes <= 0 ? "0 MB"
        : bytes >= 1_048_576
            ? (bytes / (1024.0 * 1024)).ToString(bytes < 10_485_760 ? "0.0" : "0", CultureInfo.InvariantCulture) + " MB"
            : "1 MB";

    /// <summary>
    /// Parts are truncated, not rounded, and under a minute the value never shows less than "1 s".
    /// For example, 125 s gives "2 min 5 s" and 3,725 s gives "1 h 2 min".
    /// </summary>
    private static string Duration(TimeSpan t) => t.TotalSeconds < 60
        ? $"{Math.Max(1, (int)t.TotalSeconds)} s"
        : t.TotalMinutes < 60 ? $"{(int)t.TotalMinutes} min {t.Seconds} s"
        : $"{(int)t.TotalHours} h {t.Minutes} min";

    /// <summary>
    /// A line becomes a heading and text only when it starts with a label of 1 to 32 characters
    /// before the first colon. The label needs at least one letter and may hold only upper-case
    /// letters, digits, spaces and &amp; ' - /. So "FIXED: crash on exit" splits, while "Fixed: x"
    /// and "12:30 patch" stay whole.
    /// </summary>
    public static Para[] NotesOf(string[] lines)
    {
        var list = new List<Para>();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Blank or whitespace-only lines produce no paragraph.
            if (line.Length == 0) continue;
            var colon = line.IndexOf(':');
            if (colon > 0 && colon <= 32 && line[..colon].Any(char.IsLetter)
                && line[..colon].All(c => char.IsUpper(c) || c is ' ' or '&' or '\'' or '-' or '/' || char.IsDigit(c)))
                list.Add(new Para(line[..colon], line[(colon + 1)..].TrimStart()));
            else list.Add(new Para("", line));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Numbers the steps from 1 in the order given.
    /// </summary>
    private static Para[] Steps(params (string h, string t)[] steps) => steps.Select((s, i) => new Para(s.h, s.t, i + 1)).ToArray();

    /// <summary>
    /// This one array instance is handed to every ViewState, so changing its contents changes every
    /// built screen.
    /// </summary>
    private static readonly MenuEntry[] HelpMenu =
    [
        new("whatsnew", "What's new", "", true),
        new("logs", "Open log folder", "", true),
        new("", ""),
        new("about", "About Velvotra", "", true),
    ];

    /// <summary>
    /// Every entry except Exit is disabled while Busy is set. Verify also needs an installed game
    /// and a manifest, and Previous needs a known previous version, which its label then names.
    /// </summary>
    private static MenuEntry[] GameMenu(Facts f)
    {
        var idle = !f.Busy;
        var installed = f.Installed is not null;
        return
        [
            new("find", "Find existing game…", "", idle),
            new("verify", "Verify / repair", "", idle && installed && f.HasManifest),
            new("previous", f.Previous is null ? "Previous version" : $"Previous version ({f.Previous})", "", idle && f.Previous is not null),
            new("", ""),
            new("offline", "Play offline", "", idle && installed),
            new("", ""),
            new("exit", "Exit", "Alt+F4"),
        ];
    }

    /// <summary>
    /// Maps Facts to a screen with no side effects. The first switch picks the screen. The second
    /// swaps the release notes for help steps on offline, failed and waiting screens. Note and the
    /// shared fields are applied last.
    /// </summary>
    public static ViewState Build(Facts f)
    {
        // This is display text only; the checks below test f.Installed itself for null.
        var installed = f.Installed ?? "No game";
        // Empty when no latest version is known; the LauncherUpdate and Starting screens test its
        // length to pick their wording.
        var latest = f.Latest ?? "";
        var paras = NotesOf(f.Notes);
        var section = f.NotesTitle;

        var status1 = f.Installed is null ? "Not installed" : $"{f.Installed} installed";
        var ok = (Led: Led.Green, Text: "Online");
        var key = $"Signed release · key {f.Key}";

        // The bar runs from 0 to 32, with 32 full, and most fractions are floored (50 of 200 files
        // → 8). The guarded LauncherUpdate arm must stay above the unguarded one, because arms are
        // tried in order. Any phase without an arm falls to the last one, where Retry is primary
        // only when no game is installed. In the Stopped at readout, the first figure drops " MB"
        // so it reads "12 of 40 MB".
        var v = f.Phase switch
        {
            Phase.Checking => new ViewState
            {
                Icon = "globe",
                Heading = "Checking for updates…",
                Sub = $"Asking {f.Host} for the newest signed version. If it's slow, Play unlocks after 3 seconds.",
                ReadOuts = [new("Installed", installed, ""), new("Channel", f.Channel, "")],
                Bar = new Bar(0, Sweep: true, Detail: f.Unlocked
                    ? "Still checking. Play starts offline now; online opens once a check succeeds."
                    : "Usually under a second."),
                Buttons = [new("play", "Play", true, f.Unlocked && f.Installed is not null, f.Unlocked && f.Installed is not null)],
                Status1 = status1, Status2 = f.Host, Status3 = "Checking…",
            },
            Phase.UpToDate => new ViewState
            {
                Icon = "flag",
                Heading = $"Velvotra {installed} is up to date",
                Sub = "Checked just now. Press Enter or click Play.",
                ReadOuts = [new("Installed", installed, ""), new("Latest", latest, "· signed")],
                Buttons = [new("play", "Play", true, true, true)],
                Status1 = status1, Status2 = key, Led = ok.Led, Status3 = ok.Text,
            },
            Phase.UpdateAvailable => new ViewState
            {
                Icon = "dial",
                Heading = $"Update available: {latest}",
                Sub = $"{MB(f.DownloadBytes)} to download: only the parts that changed. Your settings, binds, maps, demos and records stay.",
                ReadOuts = [new("Installed", installed, ""), new("New", latest, $"· {MB(f.DownloadBytes)}")],
                Buttons = [new("update", "Update", true, true, true)],
                Status1 = status1, Status2 = key, Led = ok.Led, Status3 = ok.Text,
            },
            Phase.NotInstalled => new ViewState
            {
                Icon = "dial",
                Heading = $"Install Velvotra {latest}",
                Sub = $"{MB(f.DownloadBytes)} to download. Already have the game? Game > Find existing game… reuses its files.",
                ReadOuts = [new("Installed", "none", ""), new("New", latest, $"· {MB(f.DownloadBytes)}")],
                Buttons = [new("update", "Install", true, true, true)],
                Status1 = status1, Status2 = key, Led = ok.Led, Status3 = ok.Text,
            },
            Phase.Downloading => Downloading(f, installed, latest, status1),
            Phase.Verifying => new ViewState
            {
                Icon = "gear",
                Heading = $"Verifying {latest}…",
                Sub = $"Checking all {f.FilesTotal} files against the signed release before switching over.",
                ReadOuts = [new("Checked", $"{f.FilesDone} of {f.FilesTotal} files", ""), new("Signed", $"key {f.Key}", "")],
                Bar = new Bar(f.FilesTotal == 0 ? 0 : (int)Math.Floor(32.0 * f.FilesDone / f.FilesTotal), Detail: f.CurrentFile),
                Buttons = [new("cancel", "Cancel", false, f.CanCancel), new("busy", "Verifying…", true, false, false)],
                Status1 = status1, Status2 = "Verifying the new version", Led = ok.Led, Status3 = ok.Text,
            },
            Phase.Done => new ViewState
            {
                Icon = "flag",
                Heading = $"{latest} is installed",
                Sub = f.Previous is null ? "Click Play when you're ready." : $"Click Play when you're ready. {f.Previous} is kept as the previous version.",
                ReadOuts = [new("Installed", latest, ""), f.Previous is null ? new ReadOut("Signed", $"key {f.Key}", "") : new("Previous", f.Previous, "· kept")],
                Bar = new Bar(32, Detail: "Done in " + Duration(f.Elapsed) + $" · {MB(f.Received)} downloaded, {f.FilesTotal} files verified."),
                Buttons = [new("play", "Play", true, true, true)],
                Status1 = latest + " installed", Status2 = key, Led = ok.Led, Status3 = ok.Text,
            },
            Phase.Offline => new ViewState
            {
                Icon = "globe", IconDim = true,
                Heading = "Can't reach the update service",
                Sub = $"{f.Host} didn't answer. You can still play {installed}.",
                ReadOuts = [new("Installed", installed, ""), LastCheck(f)],
                Buttons = [new("retry", "Retry"), new("offline", "Play offline", true, f.Installed is not null, f.Installed is not null)],
                Status1 = status1, Status2 = $"No answer from {f.Host}", Led = Led.Red, Status3 = "Offline",
            },
            Phase.VerifyFailed => new ViewState
            {
                Icon = "quit",
                Heading = "The update description didn't pass its check",
                Sub = f.FailSentence.Length > 0 ? f.FailSentence : $"Nothing was installed. You can still play {installed} offline.",
                ReadOuts = [new("Installed", installed, ""), new("Reason", f.FailReason, "")],
                Buttons = [new("retry", "Retry"), new("offline", "Play offline", true, f.Installed is not null, f.Installed is not null)],
                Status1 = status1, Status2 = $"Code {f.FailCode} · see Velvotra.log", Led = Led.Red, Status3 = "Offline",
            },
            Phase.UpdateFailed => new ViewState
            {
                Icon = "quit",
                Heading = "The update didn't finish",
                Sub = f.FailSentence,
                ReadOuts = [new("Stopped at", $"{MB(f.StoppedAt).Replace(" MB", "")} of {MB(f.ReceivedTotal)}"), new("Reason", f.FailReason, "")],
                Bar = new Bar(f.ReceivedTotal == 0 ? 0 : (int)Math.Floor(32.0 * Math.Min(1.0, (double)f.StoppedAt / f.ReceivedTotal)), false, true,
                    f.StoppedAt > 0 ? $"Try again resumes from {MB(f.StoppedAt)}: the pieces that passed are kept." : "Try again starts the update again."),
                Buttons = [new("update", "Try again", true, true, true)],
                Status1 = status1, Status2 = $"Code {f.FailCode} · see Velvotra.log", Led = Led.Red, Status3 = "Update failed",
            },
            Phase.LauncherUpdate when f.GamePending => new ViewState
            {
                Icon = "dial",
                Heading = f.Installed is null ? (latest.Length > 0 ? $"Install Velvotra {latest}" : "Install Velvotra") : (latest.Length > 0 ? $"Update available: {latest}" : "Update available"),
                Sub = $"Velvotra updates itself first ({MB(f.LauncherBytes)}) and restarts, then {(latest.Length > 0 ? $"downloads {MB(f.DownloadBytes)} of the game" : "checks the game")}. Your settings, binds, maps, demos and records stay.",
                ReadOuts = [new("Installed", f.Installed ?? "none", ""), latest.Length > 0 ? new ReadOut("New", latest, $"· {MB(f.DownloadBytes)}") : new("Program", f.LauncherNew ?? "", "· signed")],
                Buttons = [new("update", f.Installed is null ? "Install" : "Update", true, true, true)],
                Status1 = status1, Status2 = key, Led = ok.Led, Status3 = ok.Text,
            },
            Phase.LauncherUpdate => new ViewState
            {
                Icon = "dial",
                Heading = "Update available",
                Sub = $"A new version of the Velvotra program is ready ({MB(f.LauncherBytes)}). It restarts by itself; your game isn't changed.",
                ReadOuts = [new("Installed", installed, ""), new("Program", f.LauncherNew ?? "", "· signed")],
                Buttons = [new("update", "Update", true, true, true)],
                Status1 = status1, Status2 = key, Led = ok.Led, Status3 = ok.Text,
            },
            Phase.LauncherUpdating => new ViewState
            {
                Icon = "globe",
                Heading = "Updating Velvotra…",
                Sub = f.GamePending ? "It restarts by itself when it's ready, then updates the game." : "It restarts by itself when it's ready. Your game isn't changed.",
                ReadOuts = [new("Program", Wire.LauncherVersion, ""), new("New", f.LauncherNew ?? "", "")],
                Bar = new Bar((int)Math.Round(32.0 * (f.ReceivedTotal == 0 ? 0.0 : Math.Min(1.0, (double)f.Received / f.ReceivedTotal))),
                    Detail: $"{MB(f.Received)} downloaded · every piece is checked as it arrives."),
                Buttons = [new("cancel", "Cancel", false, true), new("busy", "Updating…", true, false, false)],
                Status1 = status1, Status2 = $"Downloading from {f.Host}", Led = ok.Led, Status3 = ok.Text,
            },
            Phase.WaitingForGame => new ViewState
            {
                Icon = "gear",
                Heading = "Waiting for Velvotra to close…",
                Sub = "The update starts as soon as the game has closed.",
                ReadOuts = [new("Installed", installed, ""), new("Channel", f.Channel, "")],
                Bar = new Bar(0, Sweep: true, Detail: "Restart & update from the game."),
                Buttons = [new("busy", "Update", true, false, false)],
                Status1 = status1, Status2 = f.Host, Status3 = "Waiting…",
            },
            Phase.GameStillRunning => new ViewState
            {
                Icon = "quit",
                Heading = "Velvotra is still running",
                Sub = "Close the game, then click Update. Nothing has been changed.",
                ReadOuts = [new("Installed", installed, ""), new("Channel", f.Channel, "")],
                Buttons = [new("update", "Update", true, true, true)],
                Status1 = status1, Status2 = f.Host, Status3 = "Waiting",
            },
            Phase.Starting => new ViewState
            {
                Icon = "flag",
                Heading = f.Skip ? "Up to date · starting Velvotra…" : "Starting Velvotra…",
                Sub = f.Skip ? "\"Skip this window when up to date\" is on: the window closes as the game opens. It stays for an update or a problem." : "The window closes as the game opens.",
                ReadOuts = [new("Installed", installed, ""), new("Latest", latest.Length > 0 ? latest : installed, latest.Length > 0 ? "· signed" : "")],
                Bar = new Bar(32, Detail: "Hold Shift while starting Velvotra to keep this window open."),
                Buttons = [new("play", "Play", true, false, true)],
                Status1 = status1, Status2 = "Starting the game", Led = ok.Led, Status3 = ok.Text,
            },
            Phase.NoGameOffline => new ViewState
            {
                Icon = "globe", IconDim = true,
                Heading = "Velvotra isn't installed yet",
                Sub = "The update service didn't answer, so nothing can be downloaded now. Retry, or Game > Find existing game….",
                ReadOuts = [new("Installed", "none", ""), LastCheck(f)],
                Buttons = [new("retry", "Retry", true, true, true)],
                Status1 = status1, Status2 = $"No answer from {f.Host}", Led = Led.Red, Status3 = "Offline",
            },
            Phase.Extract => new ViewState
            {
                Icon = "quit",
                Heading = "Extract the Velvotra folder first",
                Sub = "Velvotra is running from inside a ZIP or a temporary folder, so it can't install the game there. Nothing was changed.",
                ReadOuts = [new("Installed", "nothing", ""), new("Changed", "nothing", "")],
                Buttons = [new("exit", "Exit", true, true, true)],
                Status1 = "Not installed", Status2 = "Extract the folder first", Led = Led.Red, Status3 = "Stopped",
            },
            Phase.Busy => new ViewState
            {
                Icon = "gear",
                Heading = f.BusyHeading,
                Sub = f.BusySub,
                ReadOuts = [new("Installed", installed, ""), new("Channel", f.Channel, "")],
                Bar = new Bar(0, Sweep: true, Detail: f.BusyDetail),
                Buttons = [new("busy", "Working…", true, false, false)],
                Status1 = status1, Status2 = f.BusyHeading.TrimEnd('…'), Status3 = "Busy",
            },
            _ => new ViewState
            {
                Icon = "quit",
                Heading = f.ProblemHeading,
                Sub = f.ProblemSub,
                ReadOuts = [new("Installed", installed, ""), f.Previous is null ? new ReadOut("Channel", f.Channel, "") : new("Previous", f.Previous, "")],
                Buttons = [new("retry", "Retry", f.Installed is null, true, f.Installed is null), new("offline", "Play offline", true, f.Installed is not null, f.Installed is not null)],
                Status1 = status1, Status2 = "See Velvotra.log", Led = Led.Red, Status3 = "Problem",
            },
        };

        (section, paras) = f.Phase switch
        {
            Phase.Offline or Phase.NoGameOffline => ("What still works", Steps(
                ("Local races, demos, settings and records:", "everything."),
                ("Online:", "opens as soon as the game itself reaches the update service and sees you're current."),
                ("Your connection is fine?", "The service may be down; it is usually back within minutes."))),
            Phase.VerifyFailed => ("What still works", Steps(
                ("Local races, demos, settings and records:", "everything."),
                ("Online:", "waits for a check that passes. Retry in a few minutes."),
                ("Is your clock right?", "A wrong date makes a good update look expired. Fix it, then Retry."))),
            Phase.UpdateFailed => ("If it keeps failing", Steps(
                ("Try again.", "A bad connection or a hotel login page is the usual cause."),
                ("Game > Verify / repair", "checks and repairs your whole game."),
                ("Still stuck?", $"Get the full game at {f.Host}, then Game > Find existing game."))),
            Phase.Extract => ("How to start Velvotra", OperatingSystem.IsWindows()
                ? Steps(
                    ("Right-click the ZIP", "you downloaded and choose Extract All…"),
                    ("Open the Velvotra folder", "it made, then Velvotra.exe."),
                    ("Keep that folder", "where you like: the game installs inside it, next to Velvotra.exe."))
                : Steps(
                    ("Extract the whole download", "into a folder you keep."),
                    ("Open the Velvotra folder", "it made, then run Velvotra."),
                    ("Keep that folder", "where you like: the game installs inside it, next to Velvotra."))),
            Phase.WaitingForGame or Phase.GameStillRunning => ("While you wait", Steps(
                ("Close the game", "from its Esc menu > Quit."),
                ("Then", "the update starts by itself."))),
            _ => (section, paras),
        };

        // A non-empty Note replaces the explanation on every screen, failure sentences included,
        // because it is applied after both switches.
        if (f.Note.Length > 0) v = v with { Sub = f.Note };
        // These are exactly the phases that show fixed help steps; only the other screens get a
        // scroll bar.
        var scrollBar = f.Phase is not (Phase.Offline or Phase.VerifyFailed or Phase.UpdateFailed
            or Phase.WaitingForGame or Phase.GameStillRunning or Phase.NoGameOffline or Phase.Extract);
        // The section heading is blanked when there are no paragraphs. Status1 falls back to the
        // installed-state text if an arm left it empty.
        return v with
        {
            Section = paras.Length == 0 ? "" : section,
            Notes = paras,
            ScrollBar = scrollBar,
            Skip = f.Skip,
            SkipEnabled = !f.Busy,
            GameMenu = GameMenu(f),
            HelpMenu = HelpMenu,
            Status1 = v.Status1.Length > 0 ? v.Status1 : status1,
        };
    }

    /// <summary>
    /// With no recorded check this shows "never". A check from today shows the local time as HH:mm;
    /// an older one shows "MMM d" with invariant, English month names. "· up to date" is added only
    /// when the version seen at that check equals the installed one.
    /// </summary>
    private static ReadOut LastCheck(Facts f)
    {
        if (f.LastCheck is not { } last) return new("Last check", "never");
        var local = last.ToLocalTime();
        var shown = local.Date == DateTime.Now.Date ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("MMM d", CultureInfo.InvariantCulture);
        return new ReadOut("Last check", shown, f.LastCheckVersion is not null && f.LastCheckVersion == f.Installed ? "· up to date" : "");
    }

    private static ViewState Downloading(Facts f, string installed, string latest, string installedText)
    {
        // Clamped to 0–1 so a Received past the total can't overfill the bar; the value is 0 while
        // the total is unknown or not positive.
        var frac = f.ReceivedTotal <= 0 ? 0.0 : Math.Min(1.0, (double)f.Received / f.ReceivedTotal);
        // Speed is in bytes per second, and a time estimate appears only above 1 byte/s, never
        // under one second. For example, 31,457,280 bytes left at 2,097,152 bytes/s gives "about
        // 15 s left".
        var left = f.Speed > 1 ? TimeSpan.FromSeconds(Math.Max(1, (f.ReceivedTotal - f.Received) / f.Speed)) : (TimeSpan?)null;
        // Shows "…" until a speed is measured.
        var speed = f.Speed > 1 ? (f.Speed / (1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB/s" : "…";
        // Floored, so 99.6% shows 99 and 100 appears only when everything is received. The bar
        // uses the same fraction (half → 16 of 32).
        var pct = (int)Math.Floor(frac * 100);
        return new ViewState
        {
            Icon = "globe",
            Heading = $"Updating to {latest}…",
            Sub = "Downloading the changed parts. Cancel keeps what's already downloaded, so the next try carries on from here.",
            ReadOuts = [new("Downloaded", $"{MB(f.Received).Replace(" MB", "")} of {MB(f.ReceivedTotal)}", ""), new("", speed, left is null ? "" : $"· about {Duration(left.Value)} left")],
            Bar = new Bar((int)Math.Floor(32 * frac), Detail: $"{pct}% · every piece is checked as it arrives."),
            Buttons = [new("cancel", "Cancel", false, f.CanCancel, false), new("busy", $"Updating {pct}%", true, false, false)],
            Status1 = installedText, Status2 = $"Downloading from {f.Host}", Led = Led.Green, Status3 = "Online",
        };
    }
}
