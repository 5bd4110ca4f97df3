using System.Diagnostics;

namespace Velvotra.Launcher;

public sealed record GameProcess(string Name, string? Path, nint MainWindow = 0);

/// <summary>Finds this game's processes system-wide so running players can never be missed.</summary>
public static class GameProcesses
{
	/// <summary>Primary and uniquely named inner executables. Exact game names keep the separate
	/// launcher from being matched.</summary>
	public static bool IsGameName(string name)
	{
		// Launcher names are refused first so no later prefix rule can match them.
		if (string.IsNullOrEmpty(name) || name.StartsWith("VelvotraLauncher", StringComparison.OrdinalIgnoreCase)) return false;
		return name.Equals("Velvotra", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("Velvotra.sh", StringComparison.OrdinalIgnoreCase) ||
			name.StartsWith("Velvotra-Win64", StringComparison.OrdinalIgnoreCase) ||
			name.StartsWith("Velvotra-Linu", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>True when a full path lies under root. A game under a different install's
	/// root, or anywhere outside the library, is ignored.</summary>
	public static bool IsUnder(string path, string root)
	{
		try
		{
			string full = Path.GetFullPath(path);
			// Same trailing-separator prefix rule as Paths.Under; paths that cannot be resolved
			// count as outside.
			string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
			var compare = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			return full.StartsWith(prefix, compare);
		}
		catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
	}

	/// <summary>Running game processes. AV and other services may restrict inspection of isolated data;
	/// known ordinary processes must not prevent the launcher from opening.</summary>
	public static IEnumerable<GameProcess> Live()
	{
		Process[] all;
		try { all = Process.GetProcesses(); }
		catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { yield break; }
		foreach (Process p in all)
		{
			GameProcess? live = null;
			// Each handle is disposed before the result is yielded, so a consumer that stops early
			// leaks nothing for this process.
			using (p)
			{
				string name;
				try
				{
					name = p.ProcessName;
					// The launcher itself is never reported.
					if (p.Id == Environment.ProcessId) continue;
				}
				catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { continue; }
				if (!IsGameName(name)) continue;
				string? path = null;
				nint window = 0;
				// A newly exited process or protected service can deny inspection; identity by name is
				// sufficient and intentionally does not admit any unrecognized program.
				try { path = p.MainModule?.FileName; } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException or UnauthorizedAccessException) { path = null; }
				// Window handles are read on Windows only; elsewhere they stay 0.
				try { if (OperatingSystem.IsWindows()) window = p.MainWindowHandle; } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { window = 0; }
				live = new GameProcess(name, path, window);
			}
			if (live != null) yield return live;
		}
	}

	/// <summary>True when a game process runs under any of the installation roots. A null path
	/// (access denied) counts: callers must treat the game as still running rather than declare it closed.</summary>
	public static bool AnyUnder(IReadOnlyCollection<string> roots, IEnumerable<GameProcess>? processes = null) =>
		Matching(roots, processes).Any();

	/// <summary>Running game instances under any of the installation roots. A matching process whose
	/// modules cannot be enumerated (access denied) is reported with a null path.</summary>
	public static IEnumerable<GameProcess> Matching(IReadOnlyCollection<string> roots, IEnumerable<GameProcess>? processes = null)
	{
		IEnumerable<GameProcess> found;
		try { found = (processes ?? Live()).ToList(); }
		catch (Exception) { yield break; }
		// A null path skips the root test, so a name match alone is enough to report the process.
		foreach (GameProcess p in found)
			if (IsGameName(p.Name) && (p.Path == null || roots.Any(r => IsUnder(p.Path, r))))
				yield return p;
	}
}
