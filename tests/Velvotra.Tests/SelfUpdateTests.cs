/*
 * Tests the launcher's self-update: the arguments passed on to the relaunched program, which
 * release versions count as newer, and what a failed handover must leave behind. The last test
 * publishes a launcher package through a local feed and drives Check, Applies and ApplyAndRestart
 * in that order.
 */
namespace Velvotra.Launcher.Tests;

public class SelfUpdateTests
{
	[Fact]
	public void ForwardArguments_carries_the_users_arguments_and_asks_for_the_game_update()
	{
		// --self-updated and its value are dropped, the other options keep their order, and
		// --update-now is dropped too and appended at the end only when the flag is true.
		string[] args = ["--data-dir", "d", "--self-updated", "x", "--update-now", "--test-config", "c"];
		Assert.Equal(["--data-dir", "d", "--test-config", "c", "--update-now"], SelfUpdate.ForwardArguments(args, true));
		Assert.Equal(["--data-dir", "d", "--test-config", "c"], SelfUpdate.ForwardArguments(args, false));
	}

	[Theory]
	[InlineData("99.0.0", true)]
	[InlineData("1.0.0", false)]
	[InlineData("0.9", false)]
	public void Applies_only_to_a_newer_program(string version, bool applies)
	{
		// 99.0.0 applies while 1.0.0 and 0.9 do not, so an equal or older version is refused,
		// whether it has two parts or three.
		var release = new Release(1, "velvotra-launcher", "linux-x64", 1, version, "0.0.0", default, default, [], [], "Velvotra");
		Assert.Equal(applies, new SelfUpdate(Path.GetTempPath(), new("k", ""), "linux-x64").Applies(new(release, [], "id")));
	}

	[Fact]
	public async Task A_handover_that_cannot_start_the_new_program_puts_everything_back()
	{
		using var feed = new TestFeed();
		var data = Path.Combine(feed.Work, "data");
		var package = Path.Combine(feed.Work, "package");
		Directory.CreateDirectory(package);
		// A text file given mode 0b111_101_101 (rwxr-xr-x) can be installed as the program but
		// cannot be started, which forces the handover to fail.
		File.WriteAllText(Path.Combine(package, "Velvotra"), "not a program");
		File.SetUnixFileMode(Path.Combine(package, "Velvotra"), (UnixFileMode)0b111_101_101);
		feed.Publish(package, 1, "99.0.0", "velvotra-launcher");
		Directory.CreateDirectory(data);
		File.WriteAllText(Path.Combine(data, "Velvotra"), "old program");
		var self = new SelfUpdate(data, feed.Trust, "linux-x64");
		var candidate = await self.Check(feed.Uri, feed.Download, default);
		Assert.True(self.Applies(candidate));

		// After the failed start, the old program must be back in place, no handover.json may
		// remain, and the launcher installation must record no current release.
		await Assert.ThrowsAsync<IOException>(() => self.ApplyAndRestart(candidate, feed.Uri, feed.Download, ["--data-dir", data], null, default));
		Assert.Equal("old program", File.ReadAllText(self.Program));
		Assert.False(File.Exists(Path.Combine(data, "launcher", "handover.json")));
		Assert.Null(new Installation(Path.Combine(data, "launcher"), feed.Trust, "linux-x64", null, "velvotra-launcher").State.Current);
		// A zero age lets CleanUp consider everything, so an empty result means nothing was left
		// over from the failed attempt.
		Assert.Empty(await self.CleanUp(TimeSpan.Zero));
	}
}
