// STAND-IN for the Velvotra update service, which can't be had here. It makes a feed of signed release
// descriptions and chunks from folders, with the launcher core's own Wire (Sign, Hash, the chunk encoding) and an
// RSA key of 3072 bits that it generates, and serves the feed folder on 127.0.0.1. It also makes the stand-in game.
using System.Net;
using System.Security.Cryptography;

namespace Velvotra.Launcher.Stubs;

public static class Feed
{
	/// <summary>The folder served: channels/&lt;channel&gt;/&lt;platform&gt;.json and chunks/&lt;download hash&gt;.</summary>
	public static string Root(string work) => Path.Combine(work, "feed");

	/// <summary>The signing key kept beside (never inside) the served folder; made on first use.</summary>
	public static (string KeyId, string PrivatePem, string PublicPem) Key(string work)
	{
		var path = Path.Combine(work, "release-key.pem");
		using var rsa = RSA.Create();
		if (File.Exists(path)) rsa.ImportFromPem(File.ReadAllText(path));
		else { rsa.KeySize = 3072; Directory.CreateDirectory(work); File.WriteAllText(path, rsa.ExportPkcs8PrivateKeyPem()); }
		return (Wire.Hash(rsa.ExportSubjectPublicKeyInfo())[..16], rsa.ExportPkcs8PrivateKeyPem(), rsa.ExportSubjectPublicKeyInfoPem());
	}

	/// <summary>Writes the bootstrap-format configuration that points the launcher at this feed.</summary>
	public static string TestConfig(string work, int port)
	{
		var key = Key(work);
		var path = Path.Combine(work, "test-config.json");
		File.WriteAllBytes(path, Wire.Encode(new { Feed = $"http://127.0.0.1:{port}/", Trust = new Trust(key.KeyId, key.PublicPem) }));
		return path;
	}

	/// <summary>Publishes the files of a folder as the newest release of a product: its chunks, then its signed
	/// description in the product's channel.</summary>
	public static Release Publish(string work, string folder, string product, long sequence, string version, string[] notes,
		string minimumLauncher = "0.0.0", double days = 30, string platform = "linux-x64")
	{
		var chunks = Path.Combine(Root(work), "chunks");
		Directory.CreateDirectory(chunks);
		var files = new List<GameFile>();
		foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
		{
			var relative = Path.GetRelativePath(folder, path).Replace('\\', '/');
			// Player files, a copied-in signed description and what the stand-in game records are never part of a release.
			if (Paths.IsPersonal(relative) || relative is "release.signed.json" or "arguments.txt") continue;
			var bytes = File.ReadAllBytes(path);
			var pieces = new List<Chunk>();
			for (var offset = 0; offset < bytes.Length; offset += Wire.ChunkSize)
			{
				var piece = bytes.AsSpan(offset, Math.Min(Wire.ChunkSize, bytes.Length - offset));
				var encoded = Wire.EncodeChunk(piece);
				var chunk = new Chunk(Wire.Hash(piece), piece.Length, Wire.Hash(encoded), encoded.Length);
				File.WriteAllBytes(Path.Combine(chunks, chunk.DownloadHash), encoded);
				pieces.Add(chunk);
			}
			files.Add(new GameFile(relative, bytes.Length, Wire.Hash(bytes), pieces, (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0));
		}
		var entry = product == "velvotra" ? (platform == "win-x64" ? "Velvotra.exe" : "Velvotra.sh") : Wire.LauncherEntry(platform);
		var now = DateTimeOffset.UtcNow;
		var release = new Release(1, product, platform, sequence, version, minimumLauncher, now.AddMinutes(-5), now.AddDays(days),
			notes, files, entry);
		var key = Key(work);
		var channel = Path.Combine(Root(work), "channels", product == "velvotra" ? "beta" : "launcher", platform + ".json");
		Directory.CreateDirectory(Path.GetDirectoryName(channel)!);
		File.WriteAllBytes(channel, Wire.Sign(release, key.KeyId, key.PrivatePem));
		return release;
	}

	/// <summary>Makes the stand-in game: Velvotra.sh records its arguments beside itself, then runs the binary, a
	/// copy of a system program that stays running until it is closed.</summary>
	public static void Game(string folder)
	{
		var binary = Path.Combine(folder, Installation.GameBinary("linux-x64"));
		Directory.CreateDirectory(Path.GetDirectoryName(binary)!);
		File.Copy("/usr/bin/sleep", binary, true);
		var script = Path.Combine(folder, "Velvotra.sh");
		File.WriteAllText(script, "#!/bin/sh\n# STAND-IN for the Velvotra game: records its arguments, then runs the stand-in binary until closed.\n" +
			"here=$(dirname \"$0\")\nprintf '%s\\n' \"$*\" > \"$here/arguments.txt\"\nexec \"$here/Velvotra/Binaries/Linux/Velvotra-Linux-Shipping\" infinity\n");
		File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
		var pak = Path.Combine(folder, "Velvotra", "Content", "Paks", "Velvotra.pak");
		Directory.CreateDirectory(Path.GetDirectoryName(pak)!);
		if (!File.Exists(pak)) File.WriteAllBytes(pak, RandomNumberGenerator.GetBytes(9 * 1024 * 1024));
	}

	/// <summary>Serves a folder's files on 127.0.0.1 until the token is cancelled.</summary>
	public static async Task Serve(string root, int port, CancellationToken token)
	{
		using var listener = new HttpListener();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		using var stop = token.Register(listener.Stop);
		while (!token.IsCancellationRequested)
		{
			HttpListenerContext context;
			try { context = await listener.GetContextAsync(); }
			catch (Exception) when (token.IsCancellationRequested) { return; }
			var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
			using var response = context.Response;
			if (path.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path))
			{
				var bytes = await File.ReadAllBytesAsync(path, token);
				response.ContentLength64 = bytes.Length;
				await response.OutputStream.WriteAsync(bytes, token);
			}
			else response.StatusCode = 404;
		}
	}
}
