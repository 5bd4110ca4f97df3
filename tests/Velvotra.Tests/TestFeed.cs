/*
 * Builds one test's environment: a temporary work folder, the run-wide signing key copied into it,
 * a Trust for that key, and a feed served over HTTP on a free loopback port until disposal. Game
 * writes a game folder, Publish signs a folder into the feed, and Installation opens the game data
 * folder under Work with the same trust, so tests can publish and then install against one feed.
 */
using System.Net;
using System.Net.Sockets;
using Velvotra.Launcher.Stubs;

namespace Velvotra.Launcher.Tests;

/// <summary>A work folder with a signing key and the stand-in feed served on 127.0.0.1, for one test.</summary>
public sealed class TestFeed : IDisposable
{
	// One 3072-bit key for the whole run: making one takes a while.
	private static readonly Lazy<string> SharedKey = new(() =>
	{
		// The key is made in a throwaway folder and only its PEM text is kept; each feed writes
		// that text into its own work folder.
		var folder = Directory.CreateTempSubdirectory("velvotra-key-").FullName;
		Feed.Key(folder);
		return File.ReadAllText(Path.Combine(folder, "release-key.pem"));
	});
	private readonly CancellationTokenSource stop = new();
	public string Work { get; } = Directory.CreateTempSubdirectory("velvotra-").FullName;
	public Trust Trust { get; }
	public Uri Uri { get; }
	public Download Download { get; } = new(true);

	public TestFeed()
	{
		File.WriteAllText(Path.Combine(Work, "release-key.pem"), SharedKey.Value);
		// The shared PEM goes into Work before Feed.Key is called on that folder, the order the
		// run-wide key depends on.
		var key = Feed.Key(Work);
		Trust = new(key.KeyId, key.PublicPem);
		// Binding port 0 makes the system choose a free port, which is read back and released
		// again so Serve can bind it.
		using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); Uri = new($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"); }
		Directory.CreateDirectory(Feed.Root(Work));
		// The serving task is not awaited; the token from stop is what ends it, in Dispose.
		_ = Feed.Serve(Feed.Root(Work), Uri.Port, stop.Token);
	}

	/// <summary>A game folder holding Velvotra.sh, the game binary and the given files.</summary>
	public string Game(string name, params (string Path, byte[] Bytes)[] files)
	{
		var folder = Path.Combine(Work, name);
		// The caller's files are written first and then Velvotra.sh and the platform's game
		// binary, so a caller file at either of those paths is overwritten.
		foreach (var (path, bytes) in files.Append(("Velvotra.sh", "#!/bin/sh\n"u8.ToArray())).Append((Launcher.Installation.GameBinary("linux-x64"), new byte[] { 1 })))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
			File.WriteAllBytes(Path.Combine(folder, path), bytes);
		}
		// Mode 0b111_101_101 is rwxr-xr-x, which makes the launch script executable.
		File.SetUnixFileMode(Path.Combine(folder, "Velvotra.sh"), (UnixFileMode)0b111_101_101);
		return folder;
	}

	/// <summary>
	/// Each release gets a single note, "NEW: " plus the version; product defaults to the game, and
	/// launcher packages pass velvotra-launcher.
	/// </summary>
	public Release Publish(string folder, long sequence, string version = "1.0", string product = "velvotra") =>
		Feed.Publish(Work, folder, product, sequence, version, ["NEW: " + version]);

	/// <summary>
	/// Without a running check, the installation always sees the game as stopped.
	/// </summary>
	public Installation Installation(Func<bool>? running = null) =>
		new(Path.Combine(Work, "data", "game"), Trust, "linux-x64", running ?? (() => false));

	/// <summary>
	/// Byte i is i * 31 + seed truncated to eight bits, so seed 7 gives 7, 38, 69 and the data
	/// differs by seed.
	/// </summary>
	public static byte[] Bytes(int size, byte seed) => Enumerable.Range(0, size).Select(i => (byte)(i * 31 + seed)).ToArray();

	public void Dispose()
	{
		// Serving stops before Work, which holds the feed root, is deleted; an IOException from
		// the delete is ignored.
		stop.Cancel();
		Download.Dispose();
		try { Directory.Delete(Work, true); } catch (IOException) { }
	}
}
