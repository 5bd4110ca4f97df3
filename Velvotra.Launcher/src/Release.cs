namespace Velvotra.Launcher;

/// <summary>What installation.json records: the current and previous versions and the highest release seen.</summary>
public sealed record InstallState(Installed? Current, Installed? Previous, long HighestSequence, string? HighestId);

/// <summary>One installed version: its folder, the file that starts it, and the signed release it came from
/// (null for an adopted folder).</summary>
public sealed record Installed(string Root, string EntryPoint, string Version, string? ManifestId);

/// <summary>The signed envelope a feed serves: the base64 release bytes and their signature.</summary>
public sealed record SignedRelease(string KeyId, string Payload, string Signature);

/// <summary>A release whose envelope passed Wire.Verify; Id is the digest of the signed payload.</summary>
public sealed record VerifiedRelease(Release Release, byte[] Envelope, string Id);

public sealed record Release(int Format, string Product, string Platform, long Sequence, string Version,
	string MinimumLauncher, DateTimeOffset Published, DateTimeOffset Expires, string[] Notes,
	IReadOnlyList<GameFile> Files, string EntryPoint);

public sealed record GameFile(string Path, long Size, string Hash, IReadOnlyList<Chunk> Chunks, bool Executable = false);

/// <summary>A decoded piece of a file (Hash, Size) and its encoded download (DownloadHash, DownloadSize).</summary>
public sealed record Chunk(string Hash, long Size, string DownloadHash, long DownloadSize);

public enum LaunchMode { Online, Offline, OfflineUnlockable }

/// <summary>The update service could not be reached or gave no usable answer: a transport failure, not a bad
/// release.</summary>
public sealed class UpdateUnreachableException(string message, Exception inner) : IOException(message, inner);

/// <summary>Bytes downloaded so far, and what is happening ("Downloading path", "Ready", "Verified path").</summary>
public sealed record UpdateProgress(long Downloaded, string Message);

/// <summary>Calls its handler on the reporting thread, unlike Progress, which posts to a captured context.</summary>
public sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
{
	public void Report(T value) => handler(value);
}

/// <summary>Timestamped lines appended to Folder/Velvotra.log. Without a folder nothing is written, and a write
/// never throws: callers log from catch blocks.</summary>
public static class LauncherLog
{
	private static readonly object Gate = new();
	public static string? Folder { get; set; }

	public static void Write(string line)
	{
		if (Folder is not { } folder) return;
		try
		{
			lock (Gate)
			{
				Directory.CreateDirectory(folder);
				File.AppendAllText(Path.Combine(folder, "Velvotra.log"), $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
			}
		}
		catch (Exception) { }
	}
}
