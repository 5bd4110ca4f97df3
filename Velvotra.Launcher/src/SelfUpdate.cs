using System.ComponentModel;
using System.Diagnostics;

namespace Velvotra.Launcher;

/// <summary>Velvotra's own update: the launcher channel is installed under data/launcher, then the new program takes
/// the place of this one in the data folder and is started with the user's arguments.</summary>
public sealed class SelfUpdate
{
	private readonly string data;
	private readonly Installation launcher;

	public SelfUpdate(string data, Trust trust, string platform)
	{
		this.data = Path.GetFullPath(data);
		launcher = new Installation(Path.Combine(this.data, "launcher"), trust, platform, null, "velvotra-launcher");
		Program = Path.Combine(this.data, Wire.LauncherEntry(platform));
	}

	/// <summary>The program in the data folder: the only copy that replaces itself.</summary>
	public string Program { get; }

	// The old program, kept beside the new one until the handover is over.
	private string Backup => Program + ".old";
	// Marks a handover in progress; it holds the value the new program acknowledges.
	private string Handover => Path.Combine(launcher.Root, "handover.json");

	public bool CanReplaceItself() => string.Equals(Environment.ProcessPath, Program,
		OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

	public Task<VerifiedRelease> Check(Uri feed, Download download, CancellationToken token) => launcher.Check(feed, download, token);

	/// <summary>True for a release newer than this program.</summary>
	public bool Applies(VerifiedRelease release) => Version.Parse(release.Release.Version) > Version.Parse(Wire.LauncherVersion);

	/// <summary>Installs the package, puts the new program in the place of this one and starts it. When it can't be
	/// started, the old program and the launcher's state are put back and the reason is thrown.</summary>
	public async Task<bool> ApplyAndRestart(VerifiedRelease candidate, Uri feed, Download download, List<string> forward,
		IProgress<UpdateProgress>? progress, CancellationToken token)
	{
		var before = launcher.State;
		await launcher.Apply(candidate, feed, download, progress, token);
		var installed = launcher.State.Current!;
		var value = Guid.NewGuid().ToString("N");
		Paths.AtomicWrite(Handover, Wire.Encode(value));
		try
		{
			File.Move(Program, Backup, true);
			File.Copy(Paths.Under(installed.Root, installed.EntryPoint), Program);
			var start = new ProcessStartInfo(Program) { UseShellExecute = false, WorkingDirectory = data };
			foreach (var argument in forward.Append("--self-updated").Append(value)) start.ArgumentList.Add(argument);
			Process.Start(start)?.Dispose();
			return true;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
		{
			if (File.Exists(Backup)) File.Move(Backup, Program, true);
			launcher.RestoreActivation(before);
			File.Delete(Handover);
			throw new IOException("the new program didn't start: " + e.Message, e);
		}
	}

	/// <summary>Ends the handover the old program started with this value.</summary>
	public void Acknowledge(string value)
	{
		if (!File.Exists(Handover)) throw new IOException("No self-update is waiting to be acknowledged.");
		if (Wire.Decode<string>(File.ReadAllBytes(Handover)) != value) throw new InvalidDataException("The handover belongs to another update.");
		File.Delete(Handover);
	}

	/// <summary>Removes the old program once no handover is pending, retrying while it may still be closing; returns
	/// what is left.</summary>
	public async Task<List<string>> CleanUp(TimeSpan time)
	{
		var clock = Stopwatch.StartNew();
		while (File.Exists(Backup) && !launcher.HandoverPending())
		{
			try { File.Delete(Backup); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				if (clock.Elapsed >= time) break;
				await Task.Delay(250);
			}
		}
		return File.Exists(Backup) ? [Backup] : [];
	}

	/// <summary>The user's arguments for the new program, without this start's handover, and with --update-now when
	/// the game's update waits.</summary>
	public static List<string> ForwardArguments(string[] args, bool gamePending)
	{
		var forward = new List<string>();
		for (var i = 0; i < args.Length; i++)
		{
			if (args[i] == "--self-updated") i++;
			else if (args[i] != "--update-now") forward.Add(args[i]);
		}
		if (gamePending) forward.Add("--update-now");
		return forward;
	}
}
