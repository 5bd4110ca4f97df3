/*
 * Checks the launcher's path rules: which relative paths Validate refuses, which files IsPersonal
 * treats as the player's own, and that Under resolves a path inside a root but will not follow a
 * symbolic link out of it.
 */
namespace Velvotra.Launcher.Tests;

public class PathsTests
{
	[Theory]
	[InlineData("../x")]
	[InlineData("/etc/passwd")]
	[InlineData("a\\b")]
	[InlineData("a//b")]
	[InlineData("Velvotra/CON.txt")]
	[InlineData("com1.log")]
	[InlineData("name.")]
	[InlineData("a:b")]
	[InlineData("")]
	public void Validate_refuses_unsafe_paths(string path) => Assert.Throws<InvalidDataException>(() => Paths.Validate(path));

	[Fact]
	public void Validate_accepts_ordinary_game_paths()
	{
		Paths.Validate("Velvotra/Content/Paks/Velvotra.pak");
		// This passes even though CON.txt is refused, so a device name counts only as the whole
		// name before the extension, not as a prefix.
		Paths.Validate("CONSOLE.txt");
	}

	/// <summary>
	/// Matching ignores case: lower-case velvotra/replays and an upper-case .QPMR extension are
	/// both personal, while the game's own pak file is not.
	/// </summary>
	[Theory]
	[InlineData("Velvotra/Saved/Config/Game.ini", true)]
	[InlineData("velvotra/replays/a.bin", true)]
	[InlineData("Velvotra/Demos2/a", false)]
	[InlineData("x.QPMR", true)]
	[InlineData("keys/me.private.pem", true)]
	[InlineData("Velvotra/Content/Paks/Velvotra.pak", false)]
	public void IsPersonal_marks_player_files(string path, bool personal) => Assert.Equal(personal, Paths.IsPersonal(path));

	[Fact]
	public void Under_stays_inside_the_root_and_refuses_links()
	{
		var root = Directory.CreateTempSubdirectory("velvotra-paths-").FullName;
		Assert.Equal(Path.Combine(root, "a", "b"), Paths.Under(root, "a/b"));
		// The link points at the system temp folder outside the root, so resolving a path through
		// it must throw instead of leaving the root.
		Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.GetTempPath());
		Assert.Throws<IOException>(() => Paths.Under(root, "link/x"));
		Directory.Delete(root, true);
	}
}
