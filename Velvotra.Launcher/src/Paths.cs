namespace Velvotra.Launcher;

/// <summary>Protects player data and prevents archives or links from escaping the installation.</summary>
public static class Paths
{
	public static void Validate(string path)
	{
		// Windows-invalid characters are refused on every platform so one manifest installs
		// everywhere; ':' also excludes drive letters.
		if (string.IsNullOrEmpty(path) || path.Length > 230 || path.Contains('\\') ||
			path.StartsWith('/') || path.Any(c => char.IsControl(c) || "<>:\"|?*".Contains(c)))
			throw new InvalidDataException("Unsafe file path.");
		foreach (string part in path.Split('/'))
		{
			// NUL, CON, PRN, AUX, COM1-9, and LPT1-9 are reserved on Windows even with extensions.
			var stem = part.Split('.')[0];
			// Only the part before the first dot counts, so "con.txt" and "COM1.log" are both
			// reserved.
			var upper = stem.ToUpperInvariant();
			bool reserved = upper is "CON" or "PRN" or "AUX" or "NUL" ||
				(upper.Length == 4 && (upper.StartsWith("COM") || upper.StartsWith("LPT")) && char.IsDigit(upper[3]));
			// Windows drops trailing dots and spaces, which would let a segment alias a different
			// name.
			if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || reserved)
				throw new InvalidDataException("Unsafe path segment.");
		}
	}

	/// <summary>Game updates never own or install on top of player-created data.</summary>
	public static bool IsPersonal(string path)
	{
		// Folder names match any segment case-insensitively; the suffix rules apply to the whole
		// path.
		return path.Split('/').Any(s => new[] { "Saved", "Profile", "Replays", "Demos", "Q3Assets", "Custom", ".launcher" }
				.Contains(s, StringComparer.OrdinalIgnoreCase)) ||
			path.EndsWith(".swdemo", StringComparison.OrdinalIgnoreCase) ||
			path.EndsWith(".qpmr", StringComparison.OrdinalIgnoreCase) ||
			path.EndsWith(".private.pem", StringComparison.OrdinalIgnoreCase) ||
			path.EndsWith("identity.json", StringComparison.OrdinalIgnoreCase);
	}

	public static string Under(string root, string relative)
	{
		Validate(relative);
		string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
		// The trailing separator keeps root "/games/sw" from accepting "/games/sw2/x".
		string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
		var compare = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
		if (!full.StartsWith(prefix, compare)) throw new InvalidDataException("Path escapes the installation.");
		// Links are checked after the lexical check, because a textually contained path can still
		// resolve elsewhere through one.
		NoLinks(full);
		return full;
	}

	/// <summary>Refuses symlinks and Windows reparse points anywhere on a literal path. Game files must
	/// be real: writing through a link can escape the installation.</summary>
	public static void NoLinks(string path)
	{
		// Walks from the path up to the filesystem root; GetDirectoryName yields null at the root
		// and ends the loop.
		for (string p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)!)
		{
			FileAttributes a = FileAttributes.None;
			try { a = File.GetAttributes(p); }
			catch (FileNotFoundException) { }          // not-found exceptions derive from IOException
			catch (DirectoryNotFoundException) { }     // and must be allowed to pass this and throw the real one
			if ((a & FileAttributes.ReparsePoint) != 0)
				throw new IOException("Choose a real folder, not a link or junction: " + p);
		}
	}

	public static void AtomicWrite(string path, byte[] data)
	{
		NoLinks(path);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// The temporary file sits beside the target so the move is a rename on the same volume;
		// CreateNew with a random suffix never reuses an existing file.
		string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
		using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(data); f.Flush(true); }
		// Flush(true) above reaches the disk before this replace, so a crash leaves either the old
		// or the new content.
		File.Move(temp, path, true);
	}

	public static string Platform =>
		OperatingSystem.IsWindows() ? "win-x64" :
		OperatingSystem.IsLinux() ? "linux-x64" : throw new PlatformNotSupportedException();
}
