/*
 * Tests Installation against a local feed through check, apply and the steps that follow. The
 * Install helper publishes a folder as version "1.<sequence>", checks it and applies it,
 * optionally collecting progress messages. Check rejects sequences older than the highest
 * recorded. Apply reuses unchanged chunks, keeps player files and prunes old versions. A cancelled
 * apply resumes from cached chunks, while refusals leave the state unswitched. Repair, rollback,
 * adopting a folder, PreparePlay's flags and Prune's moving of player files are checked last.
 */
namespace Velvotra.Launcher.Tests;

public class InstallationTests
{
	/// <summary>
	/// ChunkSize + 100 bytes makes Big span two chunks, so a file can be partly cached.
	/// </summary>
	private static readonly byte[] Big = TestFeed.Bytes(Wire.ChunkSize + 100, 1);

	/// <summary>
	/// Sequence 2 yields version "1.2". The progress handler runs inline, so log holds every
	/// message by the time Apply returns.
	/// </summary>
	private static async Task<VerifiedRelease> Install(TestFeed feed, Installation game, string folder, long sequence, List<string>? log = null)
	{
		feed.Publish(folder, sequence, "1." + sequence);
		var release = await game.Check(feed.Uri, feed.Download, default);
		await game.Apply(release, feed.Uri, feed.Download, new InlineProgress<UpdateProgress>(p => log?.Add(p.Message)), default);
		return release;
	}

	[Fact]
	public async Task Check_records_the_highest_release_and_refuses_an_older_one()
	{
		using var feed = new TestFeed();
		var game = feed.Installation();
		var folder = feed.Game("v");
		feed.Publish(folder, 2);
		var release = await game.Check(feed.Uri, feed.Download, default);
		// The check records sequence 2 and that release's Id as the highest seen.
		Assert.Equal((2L, release.Id), (game.State.HighestSequence, game.State.HighestId));
		feed.Publish(folder, 1);
		// Republishing at sequence 1 is refused as older than the recorded highest.
		Assert.Contains("older", (await Assert.ThrowsAsync<InvalidDataException>(() => game.Check(feed.Uri, feed.Download, default))).Message);
		File.Delete(Path.Combine(feed.Work, "feed", "channels", "beta", "linux-x64.json"));
		// Once the channel file is deleted, the check gets no usable answer, which is reported as
		// unreachable rather than as a bad release.
		await Assert.ThrowsAsync<UpdateUnreachableException>(() => game.Check(feed.Uri, feed.Download, default));
	}

	[Fact]
	public async Task Apply_installs_then_updates_only_what_changed_keeping_player_files_and_pruning()
	{
		using var feed = new TestFeed();
		var game = feed.Installation();
		var folder = feed.Game("v", ("Velvotra/Content/big.pak", Big), ("Velvotra/small.dat", [1, 2, 3]));
		var first = await Install(feed, game, folder, 1);
		var v1 = game.State.Current!;
		// Version folders are named "<sequence>-<first 12 characters of the release Id>".
		Assert.Equal(Path.Combine(game.Root, "versions", "1-" + first.Id[..12]), v1.Root);
		Assert.Equal(Big, File.ReadAllBytes(Path.Combine(v1.Root, "Velvotra/Content/big.pak")));
		// The executable bit comes from the UserExecute flag recorded at publish time.
		Assert.True(File.GetUnixFileMode(Path.Combine(v1.Root, "Velvotra.sh")).HasFlag(UnixFileMode.UserExecute));
		Assert.True(File.Exists(Path.Combine(v1.Root, "release.signed.json")));
		// A replay is a player file, so it must be carried into the next version folder.
		Directory.CreateDirectory(Path.Combine(v1.Root, "Velvotra/Replays"));
		File.WriteAllText(Path.Combine(v1.Root, "Velvotra/Replays/r.qpmr"), "mine");

		File.WriteAllBytes(Path.Combine(folder, "Velvotra/small.dat"), [4, 5, 6]);
		var log = new List<string>();
		await Install(feed, game, folder, 2, log);
		// Only small.dat changed, so it is the only file downloaded. big.pak is reported as
		// verified, not downloaded.
		Assert.Equal(["Downloading Velvotra/small.dat"], log.Where(m => m.StartsWith("Downloading")).Distinct());
		Assert.Contains("Verified Velvotra/Content/big.pak", log);
		var state = game.State;
		Assert.Equal((v1, "1.2"), (state.Previous, state.Current!.Version));
		Assert.Equal("mine", File.ReadAllText(Path.Combine(state.Current.Root, "Velvotra/Replays/r.qpmr")));
		// After a successful apply the chunk cache is emptied.
		Assert.Empty(Directory.GetFiles(Path.Combine(game.Root, "cache")));

		File.WriteAllBytes(Path.Combine(folder, "Velvotra/small.dat"), [7]);
		await Install(feed, game, folder, 3);
		// After the third install, v1 is neither current nor previous, so it is pruned and two
		// version folders remain.
		Assert.False(Directory.Exists(v1.Root));
		Assert.Equal(2, Directory.GetDirectories(Path.Combine(game.Root, "versions")).Length);
	}

	[Fact]
	public async Task A_cancelled_apply_keeps_its_chunks_for_the_next_try()
	{
		using var feed = new TestFeed();
		var game = feed.Installation();
		feed.Publish(feed.Game("v", ("a.pak", Big), ("b.pak", TestFeed.Bytes(500, 2))), 1);
		var release = await game.Check(feed.Uri, feed.Download, default);
		using var cancel = new CancellationTokenSource();
		// Cancels on the first report with bytes counted, which happens after the first chunk has
		// arrived.
		var progress = new InlineProgress<UpdateProgress>(p => { if (p.Downloaded > 0) cancel.Cancel(); });
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => game.Apply(release, feed.Uri, feed.Download, progress, cancel.Token));
		Assert.Null(game.State.Current);
		// The failed apply leaves nothing current but keeps exactly one downloaded chunk in the
		// cache.
		Assert.Single(Directory.GetFiles(Path.Combine(game.Root, "cache")));

		var downloads = new List<long>();
		// The estimate is taken after the cancel, so it excludes the cached chunk. The largest
		// Downloaded reported equals it, which shows the cached chunk isn't fetched again.
		var estimate = game.DownloadEstimate(release);
		await game.Apply(release, feed.Uri, feed.Download, new InlineProgress<UpdateProgress>(p => downloads.Add(p.Downloaded)), default);
		Assert.Equal(estimate, downloads.Max());
		Assert.Equal("1.0", game.State.Current!.Version);
	}

	[Fact]
	public async Task Apply_refuses_a_damaged_chunk_a_running_game_and_too_little_space_without_switching()
	{
		using var feed = new TestFeed();
		var folder = feed.Game("v", ("a.pak", TestFeed.Bytes(1000, 3)));
		var release = feed.Publish(folder, 1);
		var verified = await feed.Installation().Check(feed.Uri, feed.Download, default);

		// A running-game probe that returns true makes Apply refuse with a request to close the
		// game.
		var running = await Assert.ThrowsAsync<IOException>(() => feed.Installation(() => true).Apply(verified, feed.Uri, feed.Download, null, default));
		Assert.Contains("Close Velvotra", running.Message);

		// A probe reporting 1000 free bytes triggers the space refusal before any versions folder
		// is created.
		var full = new Installation(feed.Installation().Root, feed.Trust, "linux-x64", () => false) { FreeSpaceProbe = _ => 1000 };
		Assert.Contains("free space", (await Assert.ThrowsAsync<IOException>(() => full.Apply(verified, feed.Uri, feed.Download, null, default))).Message);
		Assert.False(Directory.Exists(Path.Combine(full.Root, "versions")));

		var chunk = release.Files.Single(f => f.Path == "a.pak").Chunks[0];
		// The chunk is overwritten with zeros of the same length, so it fits the size limit but
		// its content no longer matches.
		File.WriteAllBytes(Path.Combine(feed.Work, "feed", "chunks", chunk.DownloadHash), new byte[chunk.DownloadSize]);
		await Assert.ThrowsAsync<InvalidDataException>(() => feed.Installation().Apply(verified, feed.Uri, feed.Download, null, default));
		// A fresh Installation on the same root reads the saved state and still finds nothing
		// current.
		Assert.Null(feed.Installation().State.Current);
	}

	[Fact]
	public async Task Repair_rewrites_a_damaged_file_and_keeps_the_previous_version_for_rollback()
	{
		using var feed = new TestFeed();
		var game = feed.Installation();
		var folder = feed.Game("v", ("a.pak", TestFeed.Bytes(1000, 4)));
		await Install(feed, game, folder, 1);
		File.WriteAllBytes(Path.Combine(folder, "a.pak"), TestFeed.Bytes(1000, 5));
		var second = await Install(feed, game, folder, 2);
		var previous = game.State.Previous;
		File.WriteAllText(Path.Combine(game.State.Current!.Root, "a.pak"), "damaged");
		// VerifyCurrent lists the relative path of each file that no longer matches, here only
		// a.pak.
		Assert.Equal(["a.pak"], await game.VerifyCurrent(default));

		// Reapplying the same release repairs the file while Previous and the manifest Id stay
		// unchanged.
		await game.Apply(await game.Check(feed.Uri, feed.Download, default), feed.Uri, feed.Download, null, default);
		Assert.Empty(await game.VerifyCurrent(default));
		Assert.Equal((previous, second.Id), (game.State.Previous, game.State.Current!.ManifestId));

		await game.Rollback();
		// Rollback swaps the two versions: 1.1 becomes current and the second release becomes
		// previous.
		Assert.Equal(("1.1", second.Id), (game.State.Current!.Version, game.State.Previous!.ManifestId));
		File.WriteAllText(Path.Combine(game.State.Previous.Root, "a.pak"), "damaged");
		// Rollback refuses a damaged previous version, and its message names the damage.
		Assert.Contains("damaged", (await Assert.ThrowsAsync<IOException>(() => game.Rollback())).Message);
	}

	[Fact]
	public void Adopt_takes_an_extracted_game_folder_and_refuses_one_without_the_binary()
	{
		using var feed = new TestFeed();
		var game = feed.Installation();
		var folder = feed.Game("extracted");
		game.Adopt(folder);
		// An adopted folder is recorded in place with entry Velvotra.sh, the label "Existing
		// installation" and no manifest Id.
		Assert.Equal(new Installed(folder, "Velvotra.sh", "Existing installation", null), game.State.Current);
		File.Delete(Path.Combine(folder, Installation.GameBinary("linux-x64")));
		Assert.Contains("doesn't hold the game", Assert.Throws<IOException>(() => game.Adopt(folder)).Message);
		// A folder inside the installation's own versions tree is refused as well.
		Assert.Throws<IOException>(() => game.Adopt(Path.Combine(game.Root, "versions")));
	}

	[Fact]
	public async Task PreparePlay_starts_online_only_on_the_latest_release_and_passes_the_mode_flags()
	{
		using var feed = new TestFeed();
		var game = feed.Installation();
		var release = await Install(feed, game, feed.Game("v"), 1);
		// Online play needs the verified latest release, and without one the error asks for a
		// check.
		Assert.Contains("Check for updates", Assert.Throws<IOException>(() => game.PreparePlay(null, LaunchMode.Online, false)).Message);
		Assert.Empty(game.PreparePlay(release, LaunchMode.Online, false).ArgumentList);
		Assert.Equal(["-QpmOfflineOnly", "-nosplash"], game.PreparePlay(null, LaunchMode.Offline, true).ArgumentList);
		// OfflineUnlockable adds -QpmOnlineAfterCheck, and the true argument adds -nosplash.
		Assert.Equal(["-QpmOfflineOnly", "-QpmOnlineAfterCheck"], game.PreparePlay(null, LaunchMode.OfflineUnlockable, false).ArgumentList);
		File.Delete(Path.Combine(game.State.Current!.Root, "Velvotra.sh"));
		// A missing entry point is refused before anything starts.
		Assert.Contains("missing", Assert.Throws<IOException>(() => game.PreparePlay(null, LaunchMode.Offline, false)).Message);
	}

	[Fact]
	public async Task Prune_removes_stray_versions_after_moving_their_player_files_into_the_current_one()
	{
		using var feed = new TestFeed();
		var game = feed.Installation();
		await Install(feed, game, feed.Game("v"), 1);
		var stray = Path.Combine(game.Root, "versions", "0-0123456789ab");
		Directory.CreateDirectory(Path.Combine(stray, "Velvotra/Replays"));
		File.WriteAllText(Path.Combine(stray, "Velvotra/Replays/old.qpmr"), "r");
		// Prune names each stray folder it removes, after moving its replay into the current
		// version.
		Assert.Equal(["0-0123456789ab"], game.Prune());
		Assert.True(File.Exists(Path.Combine(game.State.Current!.Root, "Velvotra/Replays/old.qpmr")));
		Directory.CreateDirectory(stray);
		Directory.CreateDirectory(Path.Combine(feed.Work, "data", "launcher"));
		File.WriteAllText(Path.Combine(feed.Work, "data", "launcher", "handover.json"), "\"x\"");
		// With handover.json in data/launcher, Prune removes nothing, even though the stray folder
		// exists again.
		Assert.Empty(game.Prune());
	}
}
