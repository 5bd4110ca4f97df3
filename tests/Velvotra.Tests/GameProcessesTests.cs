/*
 * Tests how GameProcesses recognises the game. IsGameName must accept the game's script and binary
 * names but not launcher-like names. Matching and AnyUnder keep processes whose path lies under a
 * given root, or whose path is unknown.
 */
namespace Velvotra.Launcher.Tests;

public class GameProcessesTests
{
	[Theory]
	[InlineData("Velvotra", true)]
	[InlineData("Velvotra.sh", true)]
	[InlineData("Velvotra-Linux-", true)]
	[InlineData("Velvotra-Win64-Shipping", true)]
	[InlineData("VelvotraLauncher", false)]
	[InlineData("VelvotraX", false)]
	[InlineData("", false)]
	public void IsGameName_matches_the_game_and_never_the_launcher(string name, bool game) => Assert.Equal(game, GameProcesses.IsGameName(name));

	[Fact]
	public void Matching_keeps_games_under_a_root_and_those_it_cannot_inspect()
	{
		GameProcess[] live =
		[
			new("Velvotra-Linux-", "/games/v/Velvotra/Binaries/Linux/Velvotra-Linux-Shipping"),
			new("Velvotra-Linux-", "/games/v2/Velvotra/Binaries/Linux/Velvotra-Linux-Shipping"),
			new("Velvotra.sh", null),
			new("bash", "/games/v/bash"),
		];
		var found = GameProcesses.Matching(["/games/v"], live).ToList();
		// live[1] sits under /games/v2, which shares the text prefix /games/v but not the folder,
		// so it is excluded. The null-path script is kept, and bash fails the name test.
		Assert.Equal([live[0], live[2]], found);
		Assert.False(GameProcesses.AnyUnder(["/games/v"], [live[1]]));
	}
}
