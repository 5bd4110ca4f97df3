/*
 * Tests the desktop launcher's pure logic and its window. LaunchPolicy sorts check failures into
 * statuses and maps each status to a launch mode. LauncherScreens.Build turns Facts into headings,
 * buttons, bars and menus. Window tests run on one shared headless Avalonia session, where they
 * render real frames and press keys. One of them drives MainWindow against a local feed with a
 * game and a launcher release installed. PortableGuard folder refusals and the SettingsStore round
 * trip are checked last.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Velvotra.Launcher.Desktop;

namespace Velvotra.Launcher.Tests;

public class LaunchPolicyTests
{
	/// <summary>
	/// Transport failures map to BackupOnly: the unreachable wrapper, a refused request and a
	/// timeout-style TaskCanceledException with no caller cancel. Bad-content errors
	/// (InvalidDataException, JsonException) map to Weak, and an access error maps to Failed.
	/// </summary>
	public static TheoryData<Exception, CheckStatus> Failures => new()
	{
		{ new UpdateUnreachableException("no answer", new HttpRequestException()), CheckStatus.BackupOnly },
		{ new HttpRequestException("refused"), CheckStatus.BackupOnly },
		{ new TaskCanceledException("timeout"), CheckStatus.BackupOnly },
		{ new InvalidDataException("The update signature is invalid."), CheckStatus.Weak },
		{ new JsonException("bad"), CheckStatus.Weak },
		{ new UnauthorizedAccessException("denied"), CheckStatus.Failed },
	};

	[Theory, MemberData(nameof(Failures))]
	public void Classify_sorts_failures_into_no_answer_weak_answer_and_problem(Exception e, CheckStatus status) =>
		Assert.Equal(status, LaunchPolicy.Classify(e, CancellationToken.None));

	/// <summary>
	/// The same cancellation type that counts as no answer becomes Failed once the caller's own
	/// token is cancelled, so a user's cancel never unlocks online play.
	/// </summary>
	[Fact]
	public void Classify_does_not_count_a_cancel_of_the_callers_own_as_no_answer() =>
		Assert.Equal(CheckStatus.Failed, LaunchPolicy.Classify(new OperationCanceledException(), new CancellationToken(true)));

	/// <summary>
	/// Only Unread and BackupOnly leave online play unlockable. Any status that means an answer
	/// came but was bad or failed locks the game to Offline.
	/// </summary>
	[Theory]
	[InlineData(CheckStatus.Unread, LaunchMode.OfflineUnlockable)]
	[InlineData(CheckStatus.BackupOnly, LaunchMode.OfflineUnlockable)]
	[InlineData(CheckStatus.Weak, LaunchMode.Offline)]
	[InlineData(CheckStatus.Failed, LaunchMode.Offline)]
	public void ModeFor_unlocks_online_only_while_no_answer_came(CheckStatus status, LaunchMode mode) =>
		Assert.Equal(mode, LaunchPolicy.ModeFor(status));
}

public class LauncherScreensTests
{
	[Fact]
	public void NotInstalled_offers_the_install_with_its_size()
	{
		// 5,767,168 bytes is 5.5 × 1,048,576, so the size tail reads "· 5.5 MB" in binary
		// megabytes.
		var v = LauncherScreens.Build(new Facts { Phase = Phase.NotInstalled, Latest = "0.9", DownloadBytes = 5_767_168 });
		Assert.Equal("Install Velvotra 0.9", v.Heading);
		Assert.Equal(new Btn("update", "Install", true, true, true), v.Buttons.Single());
		Assert.Equal("· 5.5 MB", v.ReadOuts[1].Tail);
		// Nothing is installed yet, so verification has nothing to check and stays disabled.
		Assert.False(v.GameMenu.Single(m => m.Id == "verify").Enabled);
	}

	[Fact]
	public void Downloading_fills_the_bar_by_the_share_received()
	{
		// 50 of 200 bytes received is 25%, which gives the label "Updating 25%" and lights 8 bar
		// cells.
		var v = LauncherScreens.Build(new Facts { Phase = Phase.Downloading, Installed = "0.8", Latest = "0.9", Received = 50, ReceivedTotal = 200, Busy = true });
		Assert.Equal(8, v.Bar!.Lit);
		Assert.Equal("Updating 25%", v.Buttons[1].Label);
		// While busy, every game menu item except those with an empty id and exit is disabled.
		Assert.All(v.GameMenu.Where(m => m.Id is not ("" or "exit")), m => Assert.False(m.Enabled));
	}

	[Fact]
	public void Checking_unlocks_Play_only_for_an_installed_game()
	{
		// Unlocked enables the first button only when an installed version exists. A Checking
		// screen shows a sweeping bar instead of a share.
		Assert.True(LauncherScreens.Build(new Facts { Phase = Phase.Checking, Installed = "0.8", Unlocked = true }).Buttons[0].Enabled);
		Assert.False(LauncherScreens.Build(new Facts { Phase = Phase.Checking, Unlocked = true }).Buttons[0].Enabled);
		Assert.True(LauncherScreens.Build(new Facts { Phase = Phase.Checking }).Bar!.Sweep);
	}

	[Fact]
	public void Offline_and_failure_screens_show_help_steps_and_a_note_replaces_the_explanation()
	{
		// Even with release notes given, the offline screen shows the "What still works" section,
		// whose last numbered step is 3.
		var offline = LauncherScreens.Build(new Facts { Phase = Phase.Offline, Installed = "0.8", Notes = ["NEW: x"] });
		Assert.Equal("What still works", offline.Section);
		Assert.Equal(3, offline.Notes.Last().Number);
		// 12 << 20 and 40 << 20 are 12 and 40 MiB, read out as "12 of 40 MB", and the bar is
		// marked stopped.
		var failed = LauncherScreens.Build(new Facts { Phase = Phase.UpdateFailed, StoppedAt = 12 << 20, ReceivedTotal = 40 << 20, FailSentence = "Dropped." });
		Assert.Equal("12 of 40 MB", failed.ReadOuts[0].Value);
		Assert.True(failed.Bar!.Stopped);
		// On the Problem screen a Note takes the place of ProblemSub as the sub line.
		Assert.Equal("Stopped.", LauncherScreens.Build(new Facts { Phase = Phase.Problem, ProblemSub = "x", Note = "Stopped." }).Sub);
	}

	[Fact]
	public void NotesOf_splits_only_upper_case_labels()
	{
		// Only an upper-case word before the colon becomes a label. "Fixed: x" and "12:30 patch"
		// stay whole, and the blank entry yields no paragraph.
		Assert.Equal([new Para("FIXED", "crash on exit"), new Para("", "Fixed: x"), new Para("", "12:30 patch")],
			LauncherScreens.NotesOf(["FIXED: crash on exit", "Fixed: x", "  ", "12:30 patch"]));
	}
}

public class LauncherWindowTests
{
	/// <summary>
	/// The platform is headless but drawing is real Skia (UseHeadlessDrawing false), so
	/// CaptureRenderedFrame returns actual pixels for the scroll test to compare.
	/// </summary>
	public static AppBuilder BuildAvaloniaApp() =>
		AppBuilder.Configure<App>().UseSkia().UseHarfBuzz().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

	/// <summary>
	/// One session serves the whole class, and each window test dispatches its work onto that
	/// session's UI thread.
	/// </summary>
	private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(LauncherWindowTests));

	[Fact]
	public Task The_scroll_arrow_and_channel_scroll_notes_that_overflow() => Session.Dispatch(() =>
	{
		// Fourteen notes that each wrap over two lines overflow the notes pane, so it has
		// something to scroll.
		string[] notes = Enumerable.Range(1, 14).Select(i => $"NEW: note {i}, long enough to wrap onto a second line in the pane of the window.").ToArray();
		// The window is sized to LauncherView's W by H so that the fixed points below land on the
		// notes scroll bar.
		var window = new Window { Width = LauncherView.W, Height = LauncherView.H, Content = new LauncherView { State = LauncherScreens.Build(new Facts { Phase = Phase.NotInstalled, Latest = "0.9", NotesTitle = "What's new in 0.9", Notes = notes }) } };
		window.Show();
		byte[] Frame()
		{
			// The locked frame is copied as RowBytes × Height bytes into a managed array so that
			// two frames can be compared byte for byte.
			using var frame = window.CaptureRenderedFrame()!.Lock();
			var pixels = new byte[frame.RowBytes * frame.Size.Height];
			Marshal.Copy(frame.Address, pixels, 0, pixels.Length);
			return pixels;
		}
		// The down arrow, then the channel below the thumb.
		foreach (var at in new Point[] { new(603, 520), new(603, 490) })
		{
			window.MouseMove(at);
			// The frame is captured after the hover, so only the click's effect can change it.
			byte[] before = Frame();
			window.MouseDown(at, MouseButton.Left);
			window.MouseUp(at, MouseButton.Left);
			// A different frame means the notes moved, whether the arrow or the channel was
			// clicked.
			Assert.NotEqual(before, Frame());
		}
	}, CancellationToken.None);

	[Fact]
	public async Task Play_during_the_check_keeps_the_check_from_starting_the_game_again()
	{
		using var feed = new TestFeed();
		var data = Path.Combine(feed.Work, "data");
		var game = feed.Installation();
		// Game 0.9 is published at sequence 1 and installed, so the window's check will find the
		// game current.
		feed.Publish(feed.Game("v"), 1, "0.9");
		await game.Apply(await game.Check(feed.Uri, feed.Download, default), feed.Uri, feed.Download, null, default);
		string started = Path.Combine(game.State.Current!.Root, "started.txt");
		// Velvotra.sh is replaced by a script that appends one line to started.txt per start, so
		// the line count equals the number of starts.
		File.WriteAllText(Path.Combine(game.State.Current.Root, "Velvotra.sh"), $"#!/bin/sh\necho >> '{started}'\n");
		var package = Directory.CreateDirectory(Path.Combine(feed.Work, "launcher")).FullName;
		File.WriteAllText(Path.Combine(package, "Velvotra"), "program");
		File.SetUnixFileMode(Path.Combine(package, "Velvotra"), (UnixFileMode)0b111_101_101);
		// The launcher release carries the running LauncherVersion, and SelfUpdate.Applies needs a
		// strictly newer version, so no self-update interrupts the test.
		feed.Publish(package, 1, Wire.LauncherVersion, "velvotra-launcher");
		// SkipWhenCurrent lets the check start the game by itself once it finds 0.9 current; that
		// is the second start this test guards against.
		SettingsStore.Save(data, new LauncherSettings { SkipWhenCurrent = true });
		var context = new LauncherContext { Data = data, Bootstrap = new(feed.Uri.ToString(), feed.Trust), Feed = feed.Uri, Game = game, Self = new SelfUpdate(data, feed.Trust, "linux-x64"), Download = feed.Download, Args = [] };
		string[] starts = await Session.Dispatch(async () =>
		{
			var window = new MainWindow(context, null);
			window.Show();
			// Game > Play offline while the check is out; the check then finds the game current and skips to Play.
			window.KeyPress(Key.G, RawInputModifiers.Alt, PhysicalKey.G, "g");
			foreach (var key in new[] { Key.Up, Key.Up, Key.Enter }) window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
			// Two seconds give the check time to finish and either start the game or see that it
			// already started.
			await Task.Delay(2000);
			window.Close();
			return File.ReadAllLines(started);
		}, CancellationToken.None);
		// Exactly one line means the menu's Play started the game and the check didn't start it
		// again.
		Assert.Single(starts);
	}
}

public class DesktopFolderTests
{
	[Fact]
	public void PortableGuard_refuses_temporary_and_zip_folders_only()
	{
		Assert.NotNull(PortableGuard.Refusal(Path.Combine(Path.GetTempPath(), "Velvotra")));
		Assert.NotNull(PortableGuard.Refusal("/home/me/Downloads/Velvotra.zip/Velvotra"));
		Assert.Null(PortableGuard.Refusal("/home/me/Games/Velvotra"));
	}

	[Fact]
	public void Settings_survive_a_save_and_a_damaged_file_gives_the_defaults()
	{
		var data = Directory.CreateTempSubdirectory("velvotra-settings-").FullName;
		SettingsStore.Save(data, new LauncherSettings { SkipWhenCurrent = true, LastCheckVersion = "0.9" });
		Assert.True(SettingsStore.Load(data).SkipWhenCurrent);
		File.WriteAllText(Path.Combine(data, "game", "settings.json"), "{");
		Assert.False(SettingsStore.Load(data).SkipWhenCurrent);
		Directory.Delete(data, true);
	}
}
