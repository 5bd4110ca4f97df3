/*
 * Runs the launcher's single window as a small state machine: every screen is a Facts record
 * handed to Show, which builds the view state from it. Progress callbacks from worker threads
 * never touch controls; they Post changes through Set, and a 100 ms paint timer draws only the
 * newest state. Once the window opens, housekeeping runs and then CheckFlow asks for Velvotra's
 * own update before the game's, turning the outcome into a CheckStatus and a screen. Buttons and
 * keys arrive in OnCommand and lead to Play, Update, LauncherUpdate, Find, Repair or Previous,
 * each of which refuses to start while the work token source is set. Closing during an operation
 * cancels that token, and the window closes from the operation's finally block once it has
 * stopped.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Velvotra.Launcher.Desktop;

/// <summary>The launcher window: checks for updates of Velvotra and the game, installs them and starts the game.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Null when startup failed; in that case OnCommand answers only close and minimise, so the
    /// flow methods that dereference it with ! are never reached.
    /// </summary>
    private readonly LauncherContext? ctx;
    private readonly LauncherView view = new();
    private Facts facts = new();
    /// <summary>
    /// Result of the latest check; it decides what Play and Update do. CheckFlow resets it to
    /// Unread before asking the service again.
    /// </summary>
    private CheckStatus status;
    /// <summary>
    /// Game release offered by the latest successful check; it stays null when the check failed or
    /// when the release needed a newer Velvotra.
    /// </summary>
    private VerifiedRelease? available;
    /// <summary>
    /// Velvotra's own release from the latest check; LauncherUpdate does nothing while it is null.
    /// </summary>
    private VerifiedRelease? launcherAvailable;
    /// <summary>
    /// The single in-flight operation: non-null means busy. Run and Play create it and clear it in
    /// their finally blocks, and the Closing handler cancels it.
    /// </summary>
    private CancellationTokenSource? work;
    /// <summary>
    /// closing marks a close that waits for work to stop; shiftHeld latches once Shift is seen and
    /// is never cleared; dirty is raised by Set and consumed by the paint timer.
    /// </summary>
    private bool closing, shiftHeld, checkRunning, selfUpdateFailed, gameNeedsNewProgram, dirty;
    private DateTime checkedAt = DateTime.MinValue; // when status was last refreshed; stale ⇒ re-check on Play
    private LauncherSettings settings = new();
    /// <summary>
    /// Advances the progress bar's sweep animation. The phase wraps at 28, so one full sweep takes
    /// 28 × 110 ms ≈ 3.1 s.
    /// </summary>
    private readonly DispatcherTimer sweep = new() { Interval = TimeSpan.FromMilliseconds(110) };
    /// <summary>
    /// Coalesces progress reports: fifty Set calls inside one 100 ms interval produce a single Show
    /// with the last of them.
    /// </summary>
    private readonly DispatcherTimer paint = new() { Interval = TimeSpan.FromMilliseconds(100) };

    public MainWindow(LauncherContext? context, Exception? startupError)
    {
        this.ctx = context;
        this.Title = "Velvotra";
        this.Width = LauncherView.W;
        this.Height = LauncherView.H;
        this.CanResize = false;
        this.WindowDecorations = WindowDecorations.None;
        this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The window has no system decorations, so the view draws its own caption; dragging it is
        // handled by DragCaption below.
        this.Background = Kit.S("#07080b");
        try
        {
            using MemoryStream icon = new(Kit.AssetBytes("velvotra.ico"));
            this.Icon = new WindowIcon(icon);
        }
        catch (Exception) { /* the icon is a nicety (a bad .ico resource must not kill the window) */ }
        this.Content = this.view;
        // The returned task is discarded; OnCommand itself awaits the chosen action.
        this.view.Command += id => _ = this.OnCommand(id);
        // BeginMoveDrag can throw InvalidOperationException when no drag is possible at that
        // moment; swallowing it keeps a stray press from ending the window.
        this.view.DragCaption += e => { try { this.BeginMoveDrag(e); } catch (InvalidOperationException) { } };
        this.sweep.Tick += (_, _) => { this.view.SweepPhase = (this.view.SweepPhase + 1) % 28; this.view.InvalidateVisual(); };
        // Only the newest state is ever painted: a download reporting every block must not queue a paint per update.
        this.paint.Tick += (_, _) => { if (this.dirty) { this.dirty = false; this.Show(this.facts); } };
        this.paint.Start();
        // Sampled once here; a Shift held while Velvotra starts stops the skip-when-current auto
        // start for this whole session.
        this.shiftHeld = LauncherContext.ShiftHeld();
        // A refused game folder shows only its message and returns before the Opened and Closing
        // handlers are attached, so no check, clean-up or shortcut setup runs and only keys stay
        // live.
        if (context?.Refusal is { } refusal) { this.Show(new Facts { Phase = Phase.Extract, ProblemSub = refusal, Busy = true }); this.KeyDown += this.OnKey; return; }
        if (context is not null) this.settings = SettingsStore.Load(context.Data);
        // A startup error that still produced a context is shown as a note on the Checking screen
        // rather than as a problem.
        this.facts = this.Base() with { Phase = Phase.Checking, Note = startupError?.Message ?? "" };
        if (context is null) this.facts = this.facts with { Phase = Phase.Problem, ProblemHeading = "Velvotra couldn't start", ProblemSub = startupError?.Message ?? "Unknown error." };
        this.Show(this.facts);
        // Housekeeping and the check run only once the window is on screen.
        this.Opened += async (_, _) =>
        {
            if (context is null) return;
            // After a self-update the new copy confirms it took over; a failure here is only
            // logged so the check still runs.
            if (context.SelfUpdated is not null)
                try { context.Self.Acknowledge(context.SelfUpdated); LauncherLog.Write($"Self-update acknowledged (Velvotra {Wire.LauncherVersion})"); }
                catch (Exception e) { LauncherLog.Write($"Self-update acknowledgment failed: {e.Message}"); }
            SelfUpdate self = context.Self;
            // Clean-up gets 30 s right after a self-update, presumably while the old program's
            // files may still be held, and 2 s on an ordinary start; it runs on the thread pool
            // and only logs what it couldn't remove.
            TimeSpan cleanUpTime = TimeSpan.FromSeconds(context.SelfUpdated is not null ? 30 : 2);
            _ = Task.Run(async () => { List<string> left = await self.CleanUp(cleanUpTime); if (left.Count > 0) LauncherLog.Write($"Left from a self-update (removed next time): {string.Join(", ", left)}"); });
            // After the game moved, installation.json is re-pointed at the right folder.
            try { if (context.Game.Rehome()) this.Show(this.Base() with { Phase = Phase.Checking }); }
            catch (Exception e) { LauncherLog.Write($"installation.json not re-pointed: {e.Message}"); }
            // Shortcuts and focus are set up before the check starts, because Startup can end by
            // launching the game and closing the window.
            this.DesktopSetup();
            this.view.Focus();
            await this.Startup();
        };
        // A running operation is cancelled on close; the window closes once it has stopped.
        this.Closing += (_, e) => { if (this.work is not null) { e.Cancel = true; this.closing = true; this.work.Cancel(); } };
        // Timers are stopped so no tick paints into a closed window, and the download client is
        // disposed only here, after every operation has ended.
        this.Closed += (_, _) => { this.sweep.Stop(); this.paint.Stop(); this.ctx?.Download.Dispose(); };
        this.KeyDown += this.OnKey;
    }

    /// <summary>
    /// Builds a screen from the installation record and settings on top of the current facts.
    /// Fields a caller doesn't override, Phase included, carry over from what is on screen now.
    /// </summary>
    private Facts Base()
    {
        if (this.ctx is null) return new();
        // A corrupt or held installation.json must not crash the window: the error is shown instead.
        InstallState state;
        // Reading State can throw; the error screen is returned in place of a normal one and keeps
        // Busy set.
        try { state = this.ctx.Game.State; }
        catch (Exception e) { return new Facts { Phase = Phase.Problem, ProblemHeading = "The installation record couldn't be read", ProblemSub = $"Keep this folder for recovery: {this.ctx.Game.Root} ({e.Message})", Busy = true }; }
        VerifiedRelease? installed = this.ctx.Game.InstalledRelease(state.Current);
        string host = this.ctx.Feed?.Host ?? "updates.velvotra.example";
        return this.facts with
        {
            Installed = state.Current?.Version,
            Previous = state.Previous?.Version,
            HasManifest = state.Current?.ManifestId is not null,
            Host = host,
            Key = this.ctx.Bootstrap.Trust.KeyId.Length >= 8 ? this.ctx.Bootstrap.Trust.KeyId[..8] : this.ctx.Bootstrap.Trust.KeyId,
            Skip = this.settings.SkipWhenCurrent,
            LastCheck = this.settings.LastCheck,
            LastCheckVersion = this.settings.LastCheckVersion,
            Notes = this.available?.Release.Notes ?? installed?.Release.Notes ?? Array.Empty<string>(),
            NotesTitle = this.available is not null ? $"What's new in {this.available.Release.Version}"
                       : installed is not null ? $"What's new in {installed.Release.Version} (installed)" : "",
        };
    }

    /// <summary>
    /// Paints immediately and stores f as the current facts, so a later Set or with-expression
    /// builds on it. The IsEnabled test keeps a running sweep from being restarted on every
    /// repaint.
    /// </summary>
    private void Show(Facts f)
    {
        this.facts = f;
        ViewState state = LauncherScreens.Build(f);
        this.view.State = state;
        if (state.Bar?.Sweep == true) { if (!this.sweep.IsEnabled) this.sweep.Start(); }
        else this.sweep.Stop();
    }

    /// <summary>
    /// Changes the facts without painting; the paint timer draws the result on its next tick.
    /// Callers from worker threads reach it through Dispatcher.UIThread.Post.
    /// </summary>
    private void Set(Func<Facts, Facts> change) { this.facts = change(this.facts); this.dirty = true; }

    // ---------------------------------------------------------------- Flow

    private async Task Startup()
    {
        // If Velvotra was started to continue a game update, the game may still be running here.
        if (this.ctx!.UpdateNow && this.ctx.Game.IsGameRunning())
        {
            // With --update-now the game may still be closing. It gets up to 60 s, and the wait is
            // given CancellationToken.None rather than the work token.
            this.Show(this.Base() with { Phase = Phase.WaitingForGame });
            LauncherLog.Write("Waiting for the game to close (--update-now)");
            if (!await this.ctx.Game.WaitForGameExit(TimeSpan.FromSeconds(60), CancellationToken.None))
            {
                LauncherLog.Write("The game is still running after 60 s");
                // The player can press Update on this screen; OnCommand checks again whether the
                // game still runs.
                this.Show(this.Base() with { Phase = Phase.GameStillRunning });
                return;
            }
            LauncherLog.Write("The game closed; checking for the update");
        }
        // With --update-now the up-to-date auto start is disabled, so the window stays open after
        // the update.
        await this.CheckFlow(updateNow: this.ctx.UpdateNow, allowSkip: !this.ctx.UpdateNow);
    }

    /// <summary>Checks Velvotra's own update first, then the game's, and shows the outcome. A second call while a
    /// check is running returns at once.</summary>
    private async Task CheckFlow(bool updateNow, bool allowSkip, string note = "")
    {
        if (this.ctx!.Feed is null)    // No endpoint: the flow stops here.
        {
            this.Show(this.Base() with { Phase = Phase.Problem, Note = note, ProblemHeading = "Downloads aren't configured in this copy of Velvotra", ProblemSub = "Use Game > Find existing game… to play a game you already have." });
            return;
        }
        // Guards against overlapping checks; a second call returns without touching status or the
        // screen.
        if (this.checkRunning) return;
        this.checkRunning = true;
        this.status = CheckStatus.Unread;          // A check still in flight must not leave Play acting on the previous result.
        // Cleared together with status so a failed check leaves no release from the previous run
        // to be installed or launched.
        this.available = null;
        this.launcherAvailable = null;
        this.gameNeedsNewProgram = false;
        // Unlocked starts false and becomes true either after 3 s of checking or when the check
        // ends, whichever comes first.
        this.Show(this.Base() with { Phase = Phase.Checking, Unlocked = false, Note = note, Busy = false });
        // Start time of the check, used below to keep the Starting screen up for at least 900 ms.
        DateTime started = DateTime.UtcNow;
        // A stalled endpoint must not hold the check for longer than a minute.
        using CancellationTokenSource clock = new(TimeSpan.FromSeconds(60));
        // Fires once after 3 s, only if the check is still unread and still on the Checking
        // screen. It is disposed in the finally block, so a finished check can't be unlocked late.
        IDisposable unlock = DispatcherTimer.RunOnce(delegate { if (this.status == CheckStatus.Unread && this.facts.Phase == Phase.Checking) this.Show(this.facts with { Unlocked = true }); }, TimeSpan.FromSeconds(3));
        // Filled only by the catch block below; the VerifyFailed screen and the default problem
        // screen read them.
        string failCode = "", failReason = "", failSentence = "";
        try
        {
            // Velvotra's own update is checked before the game's.
            this.launcherAvailable = await this.ctx!.Self.Check(this.ctx.Feed!, this.ctx.Download, clock.Token);
            // A Velvotra update counts as pending only when it applies, this copy can replace
            // itself, and no self-update has failed in this session; the last condition keeps a
            // failed one from being offered again.
            bool selfPending = !this.selfUpdateFailed && this.ctx.Self.Applies(this.launcherAvailable) && this.ctx.Self.CanReplaceItself();
            if (this.ctx.Self.Applies(this.launcherAvailable) && !this.ctx.Self.CanReplaceItself())
                LauncherLog.Write($"Velvotra {this.launcherAvailable.Release.Version} is out, but this copy isn't {this.ctx.Self.Program}, so it doesn't update itself");
            try
            {
                // May throw when the release needs a newer Velvotra; that is caught below only
                // while a self-update is pending, otherwise it reaches the outer catch.
                this.available = await this.ctx!.Game.Check(this.ctx.Feed!, this.ctx.Download, clock.Token);
            }
            // When the game's release needs a newer Velvotra, Velvotra's own update is offered first.
            catch (InvalidDataException e) when (selfPending && e.Message.Contains("newer version of Velvotra", StringComparison.Ordinal))
            {
                this.gameNeedsNewProgram = true;
                LauncherLog.Write("The game's release needs the newer Velvotra first");
            }
            InstallState state = this.ctx.Game.State;
            // A pending Velvotra update outranks the game's status. When the game's release needed
            // the newer Velvotra, available is null but selfPending is true, so IsLatest never
            // decides that case.
            this.status = selfPending ? CheckStatus.LauncherUpdateAvailable : Installation.IsLatest(state, this.available) ? CheckStatus.UpToDate : CheckStatus.UpdateAvailable;
            this.checkedAt = DateTime.UtcNow;
            // The check time is stored in settings even when no game release came back; the
            // version is updated only when one did.
            this.settings.LastCheck = DateTimeOffset.UtcNow;
            if (this.available is not null) this.settings.LastCheckVersion = this.available.Release.Version;
            this.SaveSettings();
            LauncherLog.Write($"Check: {this.status} (latest {this.available?.Release.Version ?? "?"}, sequence {this.available?.Release.Sequence ?? 0}; Velvotra {this.launcherAvailable.Release.Version})");
        }
        catch (Exception e)
        {
            // Passing CancellationToken.None classifies the failure on its own terms, without
            // taking it as a cancellation requested through a token.
            this.status = LaunchPolicy.Classify(e, CancellationToken.None);
            (failCode, failReason, failSentence) = DescribeCheckFailure(e);
            LauncherLog.Write($"Check failed ({this.status}, {failCode}): {e.Message}");
        }
        finally { unlock.Dispose(); this.checkRunning = false; }
        // Unlocked is forced true here so Play is never held back after the check has ended.
        Facts f = this.Base() with { Note = note, Unlocked = true };
        if (this.status is CheckStatus.UpToDate or CheckStatus.UpdateAvailable or CheckStatus.LauncherUpdateAvailable)
            f = f with { Latest = this.available?.Release.Version, DownloadBytes = this.available is null ? 0 : this.ctx.Game.DownloadEstimate(this.available) };
        switch (this.status)
        {
            case CheckStatus.UpToDate:
                // Shift held at any moment of a skipping check still shows the screen.
                if (allowSkip && this.settings.SkipWhenCurrent && !this.shiftHeld && !LauncherContext.ShiftHeld())
                {
                    // The Starting screen stays up while the check finishes lingering, so a fast
                    // check still shows that a launch is coming.
                    this.Show(f with { Phase = Phase.Starting });
                    // A check that took 300 ms lingers another 600 ms; one that took 1.2 s gives a
                    // negative span and no delay.
                    TimeSpan linger = TimeSpan.FromMilliseconds(900) - (DateTime.UtcNow - started);
                    if (linger > TimeSpan.Zero) await Task.Delay(linger);
                    // Shift is tested again after the delay. If it was pressed, the code falls
                    // through to the UpToDate screen; if not, break skips that screen.
                    if (!this.shiftHeld && !LauncherContext.ShiftHeld()) { await this.Play(LaunchMode.Online); break; }
                }
                this.Show(f with { Phase = Phase.UpToDate });
                break;
            case CheckStatus.UpdateAvailable:
                // No installed version means the game was never installed, which gets its own
                // screen rather than the update screen.
                this.Show(f with { Phase = f.Installed is null ? Phase.NotInstalled : Phase.UpdateAvailable });
                // The automatic update of --update-now runs only over an existing installation, or
                // right after Velvotra replaced itself.
                if (updateNow && (f.Installed is not null || this.ctx!.SelfUpdated is not null)) await this.Update();
                break;
            case CheckStatus.LauncherUpdateAvailable:
                // When the game's own release also waits, its notes are shown on the same screen.
                bool bothWaiting = this.GamePending();
                // Not null here: LauncherUpdateAvailable is set only when selfPending held, and
                // selfPending required this release to apply.
                Release launcher = this.launcherAvailable!.Release;
                // LauncherBytes adds DownloadSize over every chunk of every file: two files with
                // chunks of 3 and 4 bytes and of 5 bytes give 12.
                this.Show(f with
                {
                    Phase = Phase.LauncherUpdate,
                    LauncherNew = launcher.Version,
                    LauncherBytes = launcher.Files.Sum(x => x.Chunks.Sum(c => c.DownloadSize)),
                    GamePending = bothWaiting,
                    NotesTitle = bothWaiting && this.available is not null ? $"What's new in {this.available.Release.Version}" : $"What's new in Velvotra {launcher.Version}",
                    Notes = bothWaiting && this.available is not null ? this.available.Release.Notes : launcher.Notes
                });
                // Under --update-now Velvotra's own update starts without a click.
                if (updateNow) await this.LauncherUpdate();
                break;
            case CheckStatus.BackupOnly:
                // BackupOnly still allows playing offline when a game is installed; with none
                // installed a separate screen is shown.
                this.Show(f with { Phase = f.Installed is null ? Phase.NoGameOffline : Phase.Offline });
                break;
            case CheckStatus.Weak:
                // Weak carries the code, reason and sentence from DescribeCheckFailure so the
                // player sees why the answer was refused.
                this.Show(f with { Phase = Phase.VerifyFailed, FailCode = failCode, FailReason = failReason, FailSentence = failSentence });
                break;
            default:
                // Every other status, including Unread, ends on a general problem screen with the
                // failure sentence.
                this.Show(f with { Phase = Phase.Problem, ProblemHeading = "The update check didn't finish", ProblemSub = failSentence });
                break;
        }
    }

    /// <summary>Whether the game's own update still waits to be applied.</summary>
    private bool GamePending() => this.gameNeedsNewProgram || (this.available is not null && !Installation.IsLatest(this.ctx!.Game.State, this.available));

    /// <summary>
    /// Maps a failed check to a code, a short reason and a sentence. Apart from the network case,
    /// it matches on message text in a fixed order where the first match wins: a message containing
    /// both "signature" and "expired" gives E-EXPIRED.
    /// </summary>
    private static (string Code, string Reason, string Sentence) DescribeCheckFailure(Exception e)
    {
        string text = e.Message;
        if (e is UpdateUnreachableException)
            return ("E-NETWORK", "no usable answer", "The update service didn't give a usable answer (a Wi-Fi sign-in page?). You can still play offline.");
        if (text.Contains("expired", StringComparison.OrdinalIgnoreCase) || text.Contains("invalid date", StringComparison.OrdinalIgnoreCase))
            return ("E-EXPIRED", "expired or future-dated", "The update description is out of date (or your PC's clock is wrong), so nothing was installed. You can still play offline.");
        if (text.Contains("signature", StringComparison.OrdinalIgnoreCase) || text.Contains("signing key", StringComparison.OrdinalIgnoreCase))
            return ("E-SIGNATURE", "bad signature", "The update description isn't signed by Velvotra, so it was ignored. You can still play offline.");
        if (text.Contains("older", StringComparison.OrdinalIgnoreCase) || text.Contains("already used", StringComparison.OrdinalIgnoreCase))
            return ("E-ROLLBACK", "older release", "The service offered an older release than one you've seen, so it was ignored. You can still play offline.");
        if (text.Contains("newer version of Velvotra", StringComparison.OrdinalIgnoreCase))
            return ("E-PROGRAM", "needs a newer Velvotra", "This release needs a newer Velvotra. Download it from updates.velvotra.example; you can still play offline.");
        // Tested after the message matches, so an IOException whose text mentions a signature is
        // still reported as E-SIGNATURE.
        if (e is IOException)
            return ("E-LOCAL", "local error", text);
        // An empty message falls back to a fixed sentence, so the screen never shows a blank
        // reason.
        return ("E-FORMAT", "unreadable", text.Length > 0 ? text : "The update description couldn't be read. You can still play offline.");
    }

    // ---------------------------------------------------------------- Actions

    private async Task OnCommand(string id)
    {
        // With no context, or while the game folder is refused, only closing and minimising answer.
        if (this.ctx is null || this.ctx.Refusal is not null)
        {
            // Any other command is ignored here, because the flow methods need a context without a
            // refusal.
            if (id is "close" or "exit") this.Close(); else if (id == "min") this.WindowState = WindowState.Minimized;
            return;
        }
        // Commands are the button ids from the view; an unknown id falls through the switch and
        // does nothing.
        switch (id)
        {
            // Play picks the launch mode from the check: while checking it is OfflineUnlockable,
            // when up to date Online, and otherwise whatever LaunchPolicy.ModeFor gives for the
            // status.
            case "play":
                // Play during a check launches OfflineUnlockable at once rather than waiting for
                // the result.
                if (this.facts.Phase == Phase.Checking) await this.Play(LaunchMode.OfflineUnlockable);
                else if (this.status == CheckStatus.UpToDate)
                {
                    // A result older than 2 minutes is refreshed first: checked 3 minutes ago, the
                    // check runs again, and if it no longer says UpToDate the new screen stays and
                    // nothing launches.
                    if (DateTime.UtcNow - this.checkedAt > TimeSpan.FromMinutes(2))
                    {
                        await this.CheckFlow(updateNow: false, allowSkip: false);
                        if (this.status != CheckStatus.UpToDate) return;
                    }
                    await this.Play(LaunchMode.Online);
                }
                else await this.Play(LaunchPolicy.ModeFor(this.status));
                break;
            // An unfinished check counts as refused too, so the offline action behaves the same way before and while a check is in flight.
            case "offline": await this.Play(this.facts.Phase is Phase.Checking or Phase.Offline or Phase.VerifyFailed or Phase.Problem || this.status != CheckStatus.UpToDate ? LaunchPolicy.ModeFor(this.status) : LaunchMode.Offline); break;
            case "retry": await this.CheckFlow(false, allowSkip: false); break;
            case "update":
                // GameStillRunning is shown when --update-now arrived while the game was still running.
                if (this.facts.Phase == Phase.GameStillRunning)
                {
                    // The running game is tested again on click; only when it has closed does the
                    // check re-run with the automatic update.
                    if (this.ctx!.Game.IsGameRunning()) this.Show(this.facts with { Note = "Velvotra is still running. Close it, then click Update." });
                    else await this.CheckFlow(updateNow: true, allowSkip: false);
                    break;
                }
                // A pending Velvotra update is installed before anything else; without a usable
                // game result the check runs again with updateNow, and otherwise the offered
                // release is applied.
                if (this.status == CheckStatus.LauncherUpdateAvailable) await this.LauncherUpdate();
                else if (this.available is null || this.status is not (CheckStatus.UpToDate or CheckStatus.UpdateAvailable)) await this.CheckFlow(updateNow: true, allowSkip: false);
                else await this.Update();
                break;
            case "launcher": await this.LauncherUpdate(); break;
            // Cancels the running operation; its failure handler then receives an
            // OperationCanceledException and shows the stopped screen.
            case "cancel": this.work?.Cancel(); break;
            case "find": await this.Find(); break;
            case "verify": await this.Repair(); break;
            case "previous": await this.Previous(); break;
            case "skip":
                // The toggle is saved at once; a failed save is only logged, and the setting still
                // holds for this session.
                this.settings.SkipWhenCurrent = !this.settings.SkipWhenCurrent;
                this.SaveSettings();
                this.Show(this.facts with { Skip = this.settings.SkipWhenCurrent });
                break;
            case "whatsnew":
            {
                Facts b = this.Base();       // Notes of the available release when there is one, else of what is installed.
                this.Show(this.facts with { Notes = b.Notes, NotesTitle = b.NotesTitle });
                // The notes area shows new text, so it scrolls back to the top.
                this.view.ResetScroll();
                break;
            }
            // The folder that holds the log and the installation and settings files, as listed on
            // the About screen.
            case "logs": OpenFolder(Path.Combine(this.ctx!.Data, "game")); break;
            case "about":
                // Reuses the notes panel for About; Phase is unchanged, so the current buttons
                // stay.
                this.Show(this.facts with
                {
                    NotesTitle = "About",
                    Notes = new[]
                    {
                        $"VELVOTRA: version {Wire.LauncherVersion} (this window; it updates itself and the game).",
                        $"SIGNING KEY: {this.ctx!.Bootstrap.Trust.KeyId}.",
                        $"FOLDER: {this.ctx.Data}",
                        "FILES: game\\installation.json (the game), game\\settings.json (this window's setting), game\\Velvotra.log.",
                    }
                });
                this.view.ResetScroll();
                break;
            case "close": case "exit": this.Close(); break;
            case "min": this.WindowState = WindowState.Minimized; break;
        }
    }

    /// <summary>
    /// Launches the game and waits for it to show up. It holds work itself rather than going
    /// through Run, so the launch can't overlap an operation and the returned handle is disposed on
    /// every path.
    /// </summary>
    private async Task Play(LaunchMode mode)
    {
        // An operation and a launch never overlap; each action checks work first, and the launch holds it too.
        if (this.work is not null) return;
        // A cancellation during the wait is absorbed only when it comes from closing; any other
        // failure, including a cancel button press, ends on the problem screen. In either case the
        // finally block releases work and finishes a pending close.
        this.work = new CancellationTokenSource();
        try
        {
            // The release is passed only for an Online launch. The returned handle is disposed on
            // every exit from this block, including the close path.
            using (this.ctx!.Game.Play(mode == LaunchMode.Online ? this.available : null, mode, true))
            {
                LauncherLog.Write($"Game started ({mode})");
                // When no check result is known, the installed version is shown as the one being
                // started.
                this.Show(this.facts with { Phase = Phase.Starting, Latest = this.facts.Latest ?? this.facts.Installed, Note = mode == LaunchMode.Online ? "" : "Offline for now: online opens once a check succeeds." });
                // The game gets sixty seconds to open its window; after that the condition is reported.
                Stopwatch clock = Stopwatch.StartNew();
                // Polls every 250 ms for up to 60 s, at most 240 polls; the delay uses the work
                // token, so closing the window ends the wait early.
                while (clock.Elapsed < TimeSpan.FromSeconds(60))
                {
                    await Task.Delay(250, this.work.Token);
                    List<GameProcess> matches = GameProcesses.Matching(this.ctx.Game.GameRoots()).ToList();
                    // On Windows the game counts as open once a matching process has a main
                    // window; elsewhere any matching process is enough, but only after 3 s. Then
                    // the launcher closes.
                    if (OperatingSystem.IsWindows() ? matches.Any(p => p.MainWindow != 0) : matches.Count > 0 && clock.Elapsed > TimeSpan.FromSeconds(3)) { this.Close(); return; }
                }
                LauncherLog.Write("No game window within 60 s");
                // After the timeout the up-to-date screen returns when the status allows it;
                // otherwise the current phase is kept and only the note changes.
                this.Show(this.facts with { Phase = this.status == CheckStatus.UpToDate ? Phase.UpToDate : this.facts.Phase, Note = "The game didn't open a window within a minute. See Velvotra.log, or try Play again." });
                return;
            }
        }
        // Closing the window during the wait stops only the wait; the game goes on.
        catch (OperationCanceledException) when (this.closing) { }
        catch (Exception e) { this.Problem("Velvotra didn't start", e); }
        finally { this.work.Dispose(); this.work = null; if (this.closing) this.Close(); }
    }

    /// <summary>Downloads and installs the available game release, showing progress, speed and verified files.</summary>
    private async Task Update()
    {
        // The release is read once and kept in a local, so a later check that replaces available
        // doesn't change what is being installed.
        if (this.available is null || this.work is not null) return;
        VerifiedRelease release = this.available;
        // The screen before the download, used for the version named in failure sentences.
        Facts old = this.facts;
        long total = this.ctx!.Game.DownloadEstimate(release);
        int files = release.Release.Files.Count;
        Stopwatch clock = Stopwatch.StartNew();
        long received = 0;
        // Smoothed download speed: with a previous 5 MB/s and a new 10 MB/s reading it becomes 5 ×
        // 0.7 + 10 × 0.3 = 6.5 MB/s.
        double speed = 0;                          // bytes per second
        long lastBytes = 0;
        TimeSpan lastAt = clock.Elapsed;
        // Names of files reported as verified; the set also serves as the lock for received,
        // speed, lastBytes and lastAt, which the callback updates.
        HashSet<string> verified = new(StringComparer.Ordinal);
        this.Show(old with { Phase = Phase.Downloading, Latest = release.Release.Version, Received = 0, ReceivedTotal = total, FilesTotal = files, FilesDone = 0, Busy = true, Note = "" });
        // May run on a worker thread; touches no control, it only posts a snapshot to be drawn.
        InlineProgress<UpdateProgress> reporter = new(p =>
        {
            lock (verified)
            {
                received = p.Downloaded;
                // Speed is recomputed only after more than one second has passed since the last
                // sample, so short bursts don't swing the figure.
                if (clock.Elapsed - lastAt > TimeSpan.FromSeconds(1))
                {
                    // For example, 4,000,000 bytes received over 2 s gives an instant reading of
                    // 2,000,000 bytes per second.
                    double instant = (received - lastBytes) / (clock.Elapsed - lastAt).TotalSeconds;
                    speed = speed <= 0 ? instant : speed * 0.7 + instant * 0.3;   // gentle smoothing so the figure does not flicker
                    lastBytes = received;
                    lastAt = clock.Elapsed;
                }
                // The 9 characters of "Verified " are cut off to leave the file name; the set
                // ignores a file reported twice.
                if (p.Message.StartsWith("Verified ", StringComparison.Ordinal)) verified.Add(p.Message[9..]);
                // The phase reads Downloading until received reaches the estimate or a "Ready"
                // message arrives, and Verifying after that.
                bool downloading = received < total && !p.Message.StartsWith("Ready", StringComparison.Ordinal);
                // The text after the first space is the file name, for both Verified and
                // Downloading messages; other messages clear it.
                string file = p.Message.StartsWith("Verified ", StringComparison.Ordinal) || p.Message.StartsWith("Downloading ", StringComparison.Ordinal) ? p.Message[(p.Message.IndexOf(' ') + 1)..] : "";
                int done = verified.Count;
                // The values are copied into locals under the lock, so each posted change carries
                // this report's snapshot.
                Dispatcher.UIThread.Post(() => this.Set(f => f with { Phase = downloading ? Phase.Downloading : Phase.Verifying, Received = received, Speed = speed, FilesDone = done, CurrentFile = file }));
            }
        });
        // Apply runs on the thread pool so the UI thread stays free; the token from Run lets
        // Cancel and Close stop it.
        bool ok = await this.Run(async token =>
        {
            await Task.Run(() => this.ctx!.Game.Apply(release, this.ctx.Feed!, this.ctx.Download, reporter, token), token);
        }, e =>
        {
            // A stop returns to the update screen with a fresh size estimate, so Update can be
            // pressed again.
            if (e is OperationCanceledException) { this.Show(this.Base() with { Phase = Phase.UpdateAvailable, Latest = release.Release.Version, DownloadBytes = this.ctx.Game.DownloadEstimate(release), Busy = false, Note = "Stopped. The next Update carries on from where it stopped." }); return; }
            (string code, string reason, string sentence) = DescribeApplyFailure(e, old.Installed ?? "your installed version");
            LauncherLog.Write($"Update failed ({code}): {e.Message}");
            // StoppedAt keeps how far the download got before the failure, next to the expected
            // total.
            this.Show(this.Base() with { Phase = Phase.UpdateFailed, Latest = release.Release.Version, FailCode = code, FailReason = reason, FailSentence = sentence, StoppedAt = received, ReceivedTotal = total, Busy = false });
        });
        // A failure has already been shown by the handler above.
        if (!ok) return;
        // The installed release is now current, so the status is set without a new check;
        // resetting checkedAt keeps a Play within two minutes from checking again.
        this.status = CheckStatus.UpToDate;
        this.checkedAt = DateTime.UtcNow;
        LauncherLog.Write($"Installed {release.Release.Version} ({received} bytes downloaded)");
        this.Show(this.Base() with { Phase = Phase.Done, Latest = release.Release.Version, Received = received, FilesTotal = files, Elapsed = clock.Elapsed, Busy = false });
    }

    /// <summary>
    /// Turns an install failure into a code, a reason and a sentence naming the version still
    /// installed. Tests run in order, so a message about free space during a download gives
    /// E-SPACE, not E-NETWORK.
    /// </summary>
    private static (string Code, string Reason, string Sentence) DescribeApplyFailure(Exception e, string old)
    {
        string text = e.Message;
        if (text.Contains("free space", StringComparison.OrdinalIgnoreCase)) return ("E-SPACE", "not enough disk space", $"{text} You're still on {old}.");
        if (text.Contains("Close Velvotra", StringComparison.Ordinal)) return ("E-RUNNING", "the game is running", "Velvotra is running, so nothing was changed. Close it, then Try again.");
        if (text.Contains("Another Velvotra window", StringComparison.Ordinal)) return ("E-BUSY", "another window is open", "Another Velvotra window is using the game folder. Close it, then Try again.");
        // Tested before the network case, so a verification failure is never reported as a lost
        // connection.
        if (e is InvalidDataException) return ("E-VERIFY", "failed verification", $"A downloaded piece failed its check, so nothing was installed. You're still on {old}.");
        if (e is HttpRequestException || text.Contains("download", StringComparison.OrdinalIgnoreCase)) return ("E-NETWORK", "connection lost", $"The connection dropped, so nothing was installed. You're still on {old}.");
        if (text.Contains("too long", StringComparison.OrdinalIgnoreCase)) return ("E-PATH", "folder path too long", text);
        return ("E-OTHER", "unexpected error", $"{text} Nothing was installed; you're still on {old}.");
    }

    /// <summary>Installs Velvotra's own update and restarts into it; when that fails, the game check runs again.</summary>
    private async Task LauncherUpdate()
    {
        // Needs a Velvotra release from the last check and no running operation.
        if (this.launcherAvailable is null || this.work is not null) return;
        VerifiedRelease candidate = this.launcherAvailable;
        // Whether the game's update still waits decides the arguments handed to the new Velvotra.
        List<string> forward = SelfUpdate.ForwardArguments(this.ctx!.Args, this.GamePending());
        this.Show(this.facts with { Phase = Phase.LauncherUpdating, Busy = true, Received = 0, ReceivedTotal = candidate.Release.Files.Sum(f => f.Chunks.Sum(c => c.DownloadSize)) });
        // Only the byte count is reported here; this screen shows no file names or speed.
        InlineProgress<UpdateProgress> reporter = new(p => Dispatcher.UIThread.Post(() => this.Set(f => f with { Received = p.Downloaded })));
        bool restarted = false;
        Exception? failure = null;
        bool ok = await this.Run(async token =>
        {
            // ApplyAndRestart can return false without throwing; then failure stays null and the
            // method returns below without showing anything.
            restarted = await Task.Run(() => this.ctx!.Self.ApplyAndRestart(candidate, this.ctx.Feed!, this.ctx.Download, forward, reporter, token), token);
        }, e => failure = e);
        // The new Velvotra has started, so this copy closes; work is null again by now, so the
        // Closing handler lets the close through.
        if (restarted)
        {
            LauncherLog.Write($"Velvotra {candidate.Release.Version} took over" + (forward.Contains("--update-now") ? " (it goes on with the game's update)" : ""));
            this.closing = true;
            this.Close();
            return;
        }
        if (failure is null) return;
        // A stop returns to the Velvotra update screen, where Update starts again.
        if (failure is OperationCanceledException) { this.Show(this.facts with { Phase = Phase.LauncherUpdate, Busy = false, Note = "Stopped. Update carries on from where it stopped." }); return; }
        this.selfUpdateFailed = true;              // the re-check reports the game's update instead of offering this one again
        LauncherLog.Write($"Velvotra's own update didn't finish: {failure.Message}");
        // The trailing period is trimmed so the message fits inside the brackets: "Disk full."
        // becomes "(Disk full)".
        await this.CheckFlow(updateNow: false, allowSkip: false, note: $"Velvotra couldn't update itself ({failure.Message.TrimEnd('.')}). You can still update the game and play.");
    }

    private async Task Find()
    {
        if (this.work is not null) return;
        // Only one folder can be picked; an empty result means the picker was dismissed, and
        // nothing changes.
        var picked = await this.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Select your extracted Velvotra game folder", AllowMultiple = false });
        if (picked.Count == 0) return;
        try
        {
            // Adopt takes the chosen folder as the game; a refusal ends on the problem screen, and
            // on success the check runs again for the adopted version.
            this.ctx!.Game.Adopt(picked[0].Path.LocalPath);
            LauncherLog.Write("Adopted an existing game folder");
            await this.CheckFlow(updateNow: false, allowSkip: false, note: "Existing game found. Its original files were kept.");
        }
        catch (Exception e) { this.Problem("That folder couldn't be used", e); }
    }

    /// <summary>
    /// Verifies the installed files against their release. With none damaged it only re-checks;
    /// otherwise it re-checks and runs Update whenever the check produced a release.
    /// </summary>
    private async Task Repair()
    {
        if (this.work is not null) return;
        this.Show(this.facts with { Phase = Phase.Busy, Busy = true, BusyHeading = "Verifying installed files…", BusySub = $"Checking every file of {this.facts.Installed} against its signed release.", BusyDetail = "Nothing is changed unless a file is damaged." });
        string[] bad = Array.Empty<string>();
        bool ok = await this.Run(async token => { bad = await this.ctx!.Game.VerifyCurrent(token); }, e => this.Problem("Verify / repair didn't finish", e));
        if (!ok) return;
        LauncherLog.Write($"Verify: {bad.Length} damaged file(s)");
        if (bad.Length == 0) { await this.CheckFlow(updateNow: false, allowSkip: false, note: "All installed game files passed verification."); return; }
        await this.CheckFlow(updateNow: false, allowSkip: false);
        // Without a release from the service, the damaged files are only reported and nothing is
        // changed.
        if (this.available is null) { this.Show(this.facts with { Note = $"{bad.Length} file(s) need repair, and the update service can't be reached now. Retry later." }); return; }
        await this.Update();
    }

    /// <summary>
    /// Restores the previous version through Rollback, then re-checks so the screen and status
    /// describe the restored install.
    /// </summary>
    private async Task Previous()
    {
        if (this.work is not null) return;
        this.Show(this.facts with { Phase = Phase.Busy, Busy = true, BusyHeading = "Restoring the previous version…", BusySub = $"Checking {this.facts.Previous} against its signed release first.", BusyDetail = "Your current version is kept as the previous one." });
        bool ok = await this.Run(token => this.ctx!.Game.Rollback(token), e => this.Problem("The previous version couldn't be restored", e));
        if (!ok) return;
        LauncherLog.Write("Previous version restored");
        // The note reads the version again from the record after the rollback.
        await this.CheckFlow(updateNow: false, allowSkip: false, note: $"Previous version restored: {this.ctx!.Game.State.Current?.Version}.");
    }

    /// <summary>One long operation at a time; closing the window waits for it to stop. Returns false when it failed
    /// (the failure has already been handed to <paramref name="failed"/>).</summary>
    private async Task<bool> Run(Func<CancellationToken, Task> action, Action<Exception> failed)
    {
        if (this.work is not null) return false;
        this.work = new CancellationTokenSource();
        try
        {
            await action(this.work.Token);
            return true;
        }
        // A failure is handed to the caller to show; it never escapes.
        catch (Exception e) { failed(e); return false; }
        finally { this.work.Dispose(); this.work = null; if (this.closing) this.Close(); }
    }

    /// <summary>
    /// Logs the failure and shows the problem screen; sub, when given, is appended after the
    /// exception message.
    /// </summary>
    private void Problem(string heading, Exception e, string? sub = null)
    {
        LauncherLog.Write($"{heading}: {e.Message}");
        this.Show(this.Base() with { Phase = Phase.Problem, ProblemHeading = heading, ProblemSub = sub is null ? e.Message : $"{e.Message} {sub}", Busy = false });
    }

    /// <summary>
    /// Only IO and access failures are caught and logged; any other exception reaches the caller.
    /// </summary>
    private void SaveSettings()
    {
        try { SettingsStore.Save(this.ctx!.Data, this.settings); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { LauncherLog.Write($"Settings not saved: {e.Message}"); }
    }

    /// <summary>
    /// On Windows the folder is opened through the shell; elsewhere xdg-open receives it as a
    /// single argument through ArgumentList, so spaces in the path need no quoting. The process
    /// handle is released without waiting.
    /// </summary>
    private static void OpenFolder(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            ProcessStartInfo info = OperatingSystem.IsWindows()
                ? new(folder) { UseShellExecute = true }
                : new("xdg-open") { UseShellExecute = false };
            if (!OperatingSystem.IsWindows()) info.ArgumentList.Add(folder);
            Process.Start(info)?.Dispose();
        }
        // The log folder is only a convenience; failing to open it must never bring the window down.
        catch (Exception e) { LauncherLog.Write($"Log folder not opened: {e.Message}"); }
    }

    /// <summary>Shortcuts are made once, so one the player removed is not put back on every start. The outcome is
    /// only logged.</summary>
    private void DesktopSetup()
    {
        try
        {
            // No shortcuts for a copy that can't replace itself, and none once created, so a
            // removed shortcut stays removed.
            if (this.settings.ShortcutsCreated || !this.ctx!.Self.CanReplaceItself()) return;
            // The PNG icon is used only off Windows.
            byte[]? png = OperatingSystem.IsWindows() ? null : Kit.AssetBytes("velvotra-256.png");
            List<string> made = DesktopIntegration.CreateShortcuts(DesktopIntegration.Places(this.ctx.Data, this.ctx.Test), this.ctx.Self.Program, this.ctx.Data, png);
            LauncherLog.Write($"Shortcuts made: {made.Count}");
            // The flag is stored even when no shortcut was made, so the attempt isn't repeated on
            // the next start.
            this.settings.ShortcutsCreated = true;
            this.SaveSettings();
        }
        catch (Exception e) { LauncherLog.Write($"Desktop setup skipped: {e.Message}"); }
    }

    /// <summary>
    /// Shift latches shiftHeld for the rest of the session. An open menu gets the key first, then
    /// Alt+G and Alt+H open the Game and Help menus, Enter and Space press the focused enabled
    /// button, and the page keys scroll the notes by 150.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.LeftShift or Key.RightShift) this.shiftHeld = true;
        if (this.view.MenuKey(e.Key)) { e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Alt && e.Key is Key.G or Key.H)
        {
            this.view.ShowMenu(e.Key == Key.G ? "game" : "help");
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Enter or Key.Space)
        {
            Btn? focused = this.view.State.Buttons.FirstOrDefault(b => b.Focus && b.Enabled);
            if (focused is not null) { _ = this.OnCommand(focused.Id); e.Handled = true; }
        }
        else if (e.Key == Key.PageDown) this.view.ScrollNotes(150);
        else if (e.Key == Key.PageUp) this.view.ScrollNotes(-150);
    }
}
