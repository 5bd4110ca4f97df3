// STAND-IN for the Velvotra update service (see Feed.cs). Usage:
//   game <folder>                                 make the stand-in game folder
//   publish <work> <port> --game <folder> | --launcher <folder> --sequence N [--version V] [--notes "A|B"]
//           [--minimum-launcher V] [--days N]     add a release to the feed and write <work>/test-config.json
//                                                 (the version defaults to this launcher's own)
//   serve <work> <port>                           serve <work>/feed on 127.0.0.1:<port> until stopped
using Velvotra.Launcher.Stubs;

string? Option(string key) => Array.IndexOf(args, key) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

switch (args.FirstOrDefault())
{
	case "game":
		Feed.Game(args[1]);
		Console.WriteLine("Stand-in game made in " + Path.GetFullPath(args[1]));
		break;
	case "publish":
		var launcher = Option("--launcher");
		var release = Feed.Publish(args[1], launcher ?? Option("--game")!, launcher is null ? "velvotra" : "velvotra-launcher",
			long.Parse(Option("--sequence")!), Option("--version") ?? Velvotra.Launcher.Wire.LauncherVersion, (Option("--notes") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries),
			Option("--minimum-launcher") ?? "0.0.0", double.Parse(Option("--days") ?? "30"));
		Console.WriteLine($"Published {release.Product} {release.Version} (sequence {release.Sequence}, {release.Files.Count} files); configuration: {Feed.TestConfig(args[1], int.Parse(args[2]))}");
		break;
	case "serve":
		Console.WriteLine($"Serving {Feed.Root(args[1])} on http://127.0.0.1:{args[2]}/");
		await Feed.Serve(Feed.Root(args[1]), int.Parse(args[2]), CancellationToken.None);
		break;
	default:
		Console.Error.WriteLine("Usage: game <folder> | publish <work> <port> --game|--launcher <folder> --sequence N --version V [--notes \"A|B\"] [--minimum-launcher V] [--days N] | serve <work> <port>");
		return 1;
}
return 0;
