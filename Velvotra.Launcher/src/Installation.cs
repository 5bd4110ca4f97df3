using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Velvotra.Launcher;

public sealed class Installation {
    /// <summary>
    /// The game product reads the beta channel and the launcher its own, one file per platform,
    /// e.g. "channels/beta/win-x64.json".
    /// </summary>
    private string Channel => (Product == "velvotra" ? "channels/beta/" : "channels/launcher/") + Platform + ".json";
    public string Root { get; }
    public Trust Trust { get; }
    public string Platform { get; }
    public string Product { get; }
    private readonly Func<bool> gameRunning;
    private string StatePath => Paths.Under(Root, "installation.json");

    public Installation(string root, Trust trust, string platform, Func<bool>? running = null,
        string product = "velvotra") {
        Root = Path.GetFullPath(root);
        Paths.NoLinks(Root);
        Trust = trust;
        Platform = platform;
        if (product is not ("velvotra" or "velvotra-launcher"))
            throw new ArgumentException("Unknown product.");
        Product = product;
        // By default the game counts as running when a game process sits under any game root; the
        // launcher product never reports running.
        gameRunning = running ?? (product == "velvotra"
            ? () => GameProcesses.AnyUnder(GameRoots(), null)
            : () => false);
    }

    /// <summary>
    /// With no state file the state is empty: no versions and highest sequence 0.
    /// </summary>
    public InstallState State => !File.Exists(StatePath)
        ? new(null, null, 0, null)
        : Wire.Decode<InstallState>(File.ReadAllBytes(StatePath));

    // Every folder game data can live in: the install root and the folders installation.json points at.
    public IReadOnlyCollection<string> GameRoots() {
        var roots = new List<string> { Root };
        try {
            var s = State;
            foreach (var i in new[] { s.Current, s.Previous })
                if (i is not null) roots.Add(i.Root);
        } catch (Exception e) when (e is IOException or InvalidDataException or JsonException
            or UnauthorizedAccessException) { }
        return roots;
    }

    public bool IsGameRunning() => gameRunning();

    /// <summary>
    /// Returns false once the limit has passed while the game still runs. A zero limit returns at
    /// once, and cancellation throws from Task.Delay.
    /// </summary>
    public async Task<bool> WaitForGameExit(TimeSpan limit, CancellationToken token, TimeSpan? poll = null) {
        var clock = Stopwatch.StartNew();
        while (gameRunning()) {
            if (clock.Elapsed >= limit) return false;
            await Task.Delay(poll ?? TimeSpan.FromMilliseconds(250), token);
        }
        return true;
    }

    /// <summary>
    /// Exclusive handle (FileShare.None) held until the caller disposes it. A second holder gets
    /// the friendlier IOException. The lock file itself is left in place.
    /// </summary>
    private FileStream Lock() {
        Paths.NoLinks(Root);
        Directory.CreateDirectory(Root);
        try {
            return new(Paths.Under(Root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException e) {
            throw new IOException("Another Velvotra window is using this installation. Close it and try again.", e);
        }
    }

    private void RequireClosed() {
        if (gameRunning()) throw new IOException("Close Velvotra before changing the installation.");
    }

    private void Save(InstallState state) => Paths.AtomicWrite(StatePath, Wire.Encode(state));
    public const string OfflineFlag = "-QpmOfflineOnly", UnlockFlag = "-QpmOnlineAfterCheck",
        NoSplashFlag = "-nosplash";

    // The game's binary, relative to an extracted game folder.
    public static string GameBinary(string platform)
        => platform == "win-x64" ? "Velvotra/Binaries/Win64/Velvotra-Win64-Shipping.exe"
            : "Velvotra/Binaries/Linux/Velvotra-Linux-Shipping";

    public void Adopt(string folder) {
        if (Product != "velvotra") throw new IOException("Launcher adoption is not supported.");
        using var guard = Lock();
        RequireClosed();
        var full = Path.GetFullPath(folder);
        Paths.NoLinks(full);
        // The install root itself, or anything under it, is never adopted.
        if (full.Equals(Root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(Root + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
            throw new IOException(
                "Choose your existing extracted game folder, outside this Velvotra folder's game folder.");
        // A folder holding a whole install (this install's parent, or one with its own game folder) is not an
        // extracted game.
        var parent = Path.GetDirectoryName(Root);
        // && binds tighter than ||: the parent comparison needs a parent, while the
        // game/installation.json check applies on its own.
        if (parent is not null && Path.TrimEndingDirectorySeparator(full).Equals(Path.TrimEndingDirectorySeparator(parent), StringComparison.OrdinalIgnoreCase)
            || File.Exists(Path.Combine(full, "game", "installation.json")))
            throw new IOException("That is a Velvotra folder with its own game folder, not an extracted game. Choose the extracted game folder.");
        var entry = Platform == "win-x64" ? "Velvotra.exe" : "Velvotra.sh";
        if (!File.Exists(Paths.Under(full, entry)))
            throw new IOException($"This folder does not contain {entry}. Select the extracted game folder.");
        // The game's binary must be there too, not only the entry point.
        var binary = GameBinary(Platform);
        if (!File.Exists(Paths.Under(full, binary)))
            throw new IOException($"This folder doesn't hold the game ({binary.Replace('/', Path.DirectorySeparatorChar)} is missing). Select the extracted game folder.");
        var s = State;
        // An adopted folder has no manifest id, so verified repair refuses it and rollback skips
        // its hash check. The old current becomes previous, and the old previous is dropped from
        // the state.
        Save(s with { Current = new(full, entry, "Existing installation", null), Previous = s.Current });
    }

    public async Task<VerifiedRelease> Check(Uri feed, Download download, CancellationToken token) {
        var state = State;
        var verified = Wire.Verify(await Fetch(download, new Uri(feed, Channel), token), Trust, Platform,
            state.HighestSequence, false, Product);
        // Early refusal without the lock: a release number already recorded with different files
        // is never accepted.
        if (verified.Release.Sequence == state.HighestSequence && state.HighestId is not null && verified.Id != state.HighestId)
            throw new InvalidDataException("This release number was already used for different files. Your game was kept.");
        using (Lock()) {
            var locked = State;
            // Re-read under the lock: another window may have raised the highest sequence since
            // the first read, so a lower sequence, or the same sequence with a different id, is
            // refused here before anything is saved.
            if (verified.Release.Sequence < locked.HighestSequence
                || verified.Release.Sequence == locked.HighestSequence && locked.HighestId is not null
                && verified.Id != locked.HighestId)
                throw new InvalidDataException("An older or conflicting update was served.");
            // The highest sequence and its id are saved before the release is returned, so a later
            // feed serving an older release is refused even if this one is never installed.
            Save(locked with { HighestSequence = verified.Release.Sequence, HighestId = verified.Id });
        }
        return verified;
    }

    // Only a body that at least decodes as an envelope is an answer: anything else (a captive-portal page, say) is
    // reported as an unreachable update service rather than handed to the signature check.
    internal static async Task<byte[]> Fetch(Download download, Uri uri, CancellationToken token) {
        byte[] bytes;
        try {
            bytes = await download.Manifest(uri, token);
        } catch (Exception e) when (e is IOException or InvalidDataException or HttpRequestException)
        {
            // Transport failures become UpdateUnreachableException, so callers treat them as
            // offline rather than as a bad release.
            throw new UpdateUnreachableException("The update service gave no usable answer (" + e.Message + ")", e);
        }
        try {
            // Only the shape is checked here; the signature is checked by the caller.
            Wire.Decode<SignedRelease>(bytes);
        } catch (JsonException e) {
            throw new UpdateUnreachableException("The update service's answer is not an update description (a sign-in page?)", e);
        }
        return bytes;
    }

    /// <summary>
    /// Installs a verified release into a new version folder and makes it current. Each distinct chunk comes from
    /// the cache, then from an installed file under the same path, then from the feed; the cache keeps what a
    /// cancelled try fetched. Player files are carried over, the old current becomes previous (a repair of the
    /// current release keeps the previous one), and the cache and old versions are cleared afterwards.
    /// </summary>
    public async Task Apply(VerifiedRelease release, Uri feed, Download download, IProgress<UpdateProgress>? progress,
        CancellationToken token) {
        using var guard = Lock();
        RequireClosed();
        var state = State;
        var verified = Wire.Verify(release.Envelope, Trust, Platform, state.HighestSequence, false, Product);
        var need = RequiredFreeSpaceFor(verified);
        if (FreeSpace(Root) is { } free && free < need)
            throw new IOException($"Not enough free space: the update needs {need / 1048576} MB and the drive has {free / 1048576} MB.");
        PruneLocked(state, partialOnly: true);

        // Gather every distinct chunk into the cache, verified.
        var cache = Path.Combine(Root, "cache");
        Directory.CreateDirectory(cache);
        // Chunks no installed release holds are the ones DownloadEstimate counts; installed files under the same
        // path are read where they hold a chunk.
        var estimated = new HashSet<string>(verified.Release.Files.SelectMany(f => f.Chunks).Select(c => c.Hash), StringComparer.Ordinal);
        var paths = new HashSet<string>(verified.Release.Files.Select(f => f.Path), StringComparer.Ordinal);
        var sources = new Dictionary<string, (string File, long Offset)>(StringComparer.Ordinal);
        foreach (var installed in InstalledReleases(state)) {
            var root = Locate(state.Current?.ManifestId == installed.Id ? state.Current : state.Previous)!;
            foreach (var f in installed.Release.Files) {
                long offset = 0;
                foreach (var c in f.Chunks) {
                    estimated.Remove(c.Hash);
                    if (paths.Contains(f.Path)) sources.TryAdd(c.Hash, (Paths.Under(root, f.Path), offset));
                    offset += c.Size;
                }
            }
        }
        long downloaded = 0;
        foreach (var (file, chunk) in verified.Release.Files.SelectMany(f => f.Chunks.Select(c => (f, c))).DistinctBy(x => x.c.Hash)) {
            token.ThrowIfCancellationRequested();
            var cached = Paths.Under(cache, chunk.Hash);
            if (File.Exists(cached) && Wire.HashFileSync(cached) == chunk.Hash) {
                if (estimated.Contains(chunk.Hash)) downloaded += chunk.DownloadSize;
                continue;
            }
            if (sources.TryGetValue(chunk.Hash, out var source) && ReadAt(source.File, source.Offset, chunk.Size) is { } piece
                && Wire.Hash(piece) == chunk.Hash) {
                Paths.AtomicWrite(cached, piece);
                continue;
            }
            progress?.Report(new(downloaded, "Downloading " + file.Path));
            var data = await download.ChunkData(new Uri(feed, "chunks/" + chunk.DownloadHash), chunk.DownloadSize, token);
            if (data.Length != chunk.DownloadSize || Wire.Hash(data) != chunk.DownloadHash)
                throw new InvalidDataException("A downloaded piece of " + file.Path + " failed its check.");
            var decoded = Wire.DecodeChunk(data, chunk.Size);
            if (Wire.Hash(decoded) != chunk.Hash) throw new InvalidDataException("A downloaded piece of " + file.Path + " failed its check.");
            Paths.AtomicWrite(cached, decoded);
            downloaded += chunk.DownloadSize;
            progress?.Report(new(downloaded, "Downloading " + file.Path));
        }
        progress?.Report(new(downloaded, "Ready to install " + verified.Release.Version));

        // A new version folder, file by file; the signed release written last marks it complete.
        var name = verified.Release.Sequence + "-" + verified.Id[..12];
        var folder = Path.Combine(Root, "versions", name);
        if (Directory.Exists(folder)) folder += "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
        foreach (var f in verified.Release.Files) {
            token.ThrowIfCancellationRequested();
            var path = Paths.Under(folder, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                foreach (var c in f.Chunks) await output.WriteAsync(await File.ReadAllBytesAsync(Paths.Under(cache, c.Hash), token), token);
            }
            if (f.Executable && !OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            if (await Wire.HashFile(path, token) != f.Hash) throw new InvalidDataException("The installed file " + f.Path + " failed its check.");
            progress?.Report(new(downloaded, "Verified " + f.Path));
        }
        foreach (var source in ExtraSources(state)) CopyExtras(source, folder, token);
        Paths.AtomicWrite(Paths.Under(folder, "release.signed.json"), verified.Envelope);

        token.ThrowIfCancellationRequested();
        RequireClosed();
        var now = State;
        var repair = now.Current?.ManifestId == verified.Id;
        Save(now with { Current = new(folder, verified.Release.EntryPoint, verified.Release.Version, verified.Id),
            Previous = repair ? now.Previous : now.Current });
        ClearCache();
        PruneLocked(State);
    }

    // The bytes of one installed chunk, or null when the file is shorter or unreadable.
    private static byte[]? ReadAt(string file, long offset, long size) {
        try {
            using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            input.Position = offset;
            var bytes = new byte[size];
            return input.ReadAtLeast(bytes, bytes.Length, false) == size ? bytes : null;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    public long DownloadEstimate(VerifiedRelease release) {
        var have = new HashSet<string>(StringComparer.Ordinal);
        foreach (var installed in InstalledReleases(State))
            foreach (var f in installed.Release.Files)
                foreach (var c in f.Chunks)
                    have.Add(c.Hash);
        // Each chunk hash counts once, and hashes found in any verified installed release count
        // nothing. New chunks A (10), B (20), A again, with A installed, estimate 20.
        return release.Release.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Hash).Where(c => !have.Contains(c.Hash))
            .Sum(c => c.DownloadSize);
    }

    // The verified releases behind the installed versions, recovered from their own signed envelopes. An entry only
    // counts when the envelope verifies and hashes to the id the state recorded.
    private List<VerifiedRelease> InstalledReleases(InstallState state) {
        var releases = new List<VerifiedRelease>();
        foreach (var installed in new[] { state.Current, state.Previous }) {
            if (installed?.ManifestId is null) continue;
            var root = Locate(installed);
            if (root is null) continue;
            try {
                var path = Paths.Under(root, "release.signed.json");
                if (!File.Exists(path)) continue;
                // Sequence floor 0: an installed release may be older than the highest one seen
                // and must still verify.
                var release = Wire.Verify(File.ReadAllBytes(path), Trust, Platform, 0, true, Product);
                // An envelope that verifies but hashes to a different id than the state recorded
                // is ignored.
                if (release.Id == installed.ManifestId) releases.Add(release);
            } catch (Exception e) when (e is IOException or InvalidDataException or JsonException or FormatException
                or UnauthorizedAccessException or CryptographicException) { }
        }
        return releases;
    }

    /// <summary>
    /// Each distinct chunk costs nothing when cached. Otherwise it costs its size, plus its
    /// download size unless an installed version holds it. A 256 MiB margin (268,435,456 bytes) is
    /// added.
    /// </summary>
    public static long RequiredFreeSpace(Release release, long extras,
        IReadOnlySet<string>? cached = null, IReadOnlySet<string>? installed = null) {
        var files = release.Files.Sum(f => f.Size);
        // Example: files totalling 1000 MB and one uncached, uninstalled chunk of size 100 MB and
        // download 60 MB need 1000 + 160 + extras + 256 MB.
        var downloads = release.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Hash).Sum(c =>
            (cached?.Contains(c.Hash) ?? false) ? 0L
                : c.Size + ((installed?.Contains(c.Hash) ?? false) ? 0L : c.DownloadSize));
        return files + downloads + extras + 256L * 1048576;
    }

    public long RequiredFreeSpaceFor(VerifiedRelease release) {
        var state = State;
        // Extras are counted only for the game product, because only its versions carry player
        // files that get copied on update.
        return RequiredFreeSpace(release.Release, Product == "velvotra" ? ExtrasSize(ExtraSources(state)) : 0,
            CachedChunks(release.Release), InstalledChunks(state, release.Release));
    }

    // What this install's own cache already holds, judged by size alone (chunk names are hashes).
    private HashSet<string> CachedChunks(Release release) {
        var have = new HashSet<string>(StringComparer.Ordinal);
        var cache = Path.Combine(Root, "cache");
        if (!Directory.Exists(cache)) return have;
        foreach (var c in release.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Hash))
            try {
                var path = Paths.Under(cache, c.Hash);
                var info = new FileInfo(path);
                if (info.Exists && info.Length == c.Size) have.Add(c.Hash);
            } catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { }
        return have;
    }

    // Chunks the installed versions already hold under the same file paths as the new release.
    private HashSet<string> InstalledChunks(InstallState state, Release release) {
        var have = new HashSet<string>(StringComparer.Ordinal);
        // Only chunks under the same file path as in the new release count as installed.
        var paths = new HashSet<string>(release.Files.Select(f => f.Path), StringComparer.Ordinal);
        foreach (var installed in InstalledReleases(state))
            foreach (var f in installed.Release.Files) {
                if (!paths.Contains(f.Path)) continue;
                foreach (var c in f.Chunks) have.Add(c.Hash);
            }
        return have;
    }

    // Test seams: the free space of a volume, and this process's executable path.
    public Func<string, long?>? FreeSpaceProbe { get; init; }
    public Func<string>? ProcessPathProbe { get; init; }

    // An unreadable or unready volume is simply unsized.
    private long? FreeSpace(string path) {
        if (FreeSpaceProbe is not null) return FreeSpaceProbe(path);
        try {
            var drive = new DriveInfo(Path.GetPathRoot(path)!);
            // A volume that is not ready reports no size rather than zero.
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        } catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    // Paths compare case-insensitively on Windows and exactly elsewhere.
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    private static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    // Every installed version folder that can be located, current first, each once.
    private List<string> ExtraSources(InstallState state) {
        List<string> sources = [];
        foreach (var installed in new[] { state.Current, state.Previous }) {
            var root = Locate(installed);
            // The same folder recorded as both current and previous is counted once.
            if (root is null || sources.Contains(root, PathComparer)) continue;
            sources.Add(root);
        }
        return sources;
    }

    // A recorded version may have been moved aside. When its folder name is a version folder name and this install's
    // versions folder holds a folder of that name with the same release id, that folder is the same version.
    // States without a manifest id stay unlocatable.
    private string? Locate(Installed? i) {
        if (i is null) return null;
        try {
            // An existing recorded folder always wins. Otherwise only a version-named folder under
            // this install's versions folder carrying the same release id is accepted.
            if (Directory.Exists(i.Root)) return Path.GetFullPath(i.Root);
            if (i.ManifestId is null) return null;
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(i.Root));
            if (!IsVersionFolderName(name)) return null;
            var candidate = Path.Combine(Root, "versions", name);
            return Directory.Exists(candidate) && ReleaseIdOf(candidate) == i.ManifestId ? candidate : null;
        } catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException
            or IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    // Identity straight off the folder's own envelope file, with no signature check: it is only ever compared
    // against the installed state's recorded manifest id.
    private static string? ReleaseIdOf(string folder)
    {
        var envelope = Envelope(folder);
        var payload = envelope is null ? null : Payload(envelope);
        return payload is null ? null : Wire.Hash(payload);
    }

    // Best-effort: anything unreadable, oversized or linked is no envelope.
    private static SignedRelease? Envelope(string folder)
    {
        try {
            var path = Path.Combine(folder, "release.signed.json");
            var info = new FileInfo(path);
            // Files over Wire.MaxManifest (16 MiB) and reparse points are refused before any byte is
            // read.
            if (!info.Exists || info.Length > Wire.MaxManifest || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return null;
            return Wire.Decode<SignedRelease>(File.ReadAllBytes(path));
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
            or JsonException or ArgumentException) {
            return null;
        }
    }

    // The embedded release payload bytes, or null when the payload is not valid base64.
    private static byte[]? Payload(SignedRelease signed)
    {
        try {
            return Convert.FromBase64String(signed.Payload);
        } catch (FormatException) {
            return null;
        }
    }

    // A human label for files merged in from a version folder: its release version, made safe for a file name, or
    // the folder's own name when none can be read.
    private static string LabelOf(string folder) {
        string? version = null;
        try {
            if (Envelope(folder) is { } signed && Payload(signed) is { } payload)
                version = Wire.Decode<Release>(payload).Version;
        } catch (Exception e) when (e is InvalidDataException or JsonException or ArgumentException) { }
        // Characters other than letters, digits, space, '.', '-', '+' and '_' become '_', so
        // "1.2/beta" gives "1.2_beta". Edge spaces and dots are trimmed.
        var name = new string((version ?? "")
            .Select(c => char.IsLetterOrDigit(c) || c is ' ' or '.' or '-' or '+' or '_' ? c : '_').ToArray()).Trim(' ', '.');
        if (name.Length > 40) name = name[..40].TrimEnd(' ', '.');
        // An empty or unreadable version falls back to the folder name.
        return name.Length == 0 ? Path.GetFileName(folder) : name;
    }

    /// <summary>
    /// Paths relative to a version folder that hold the player's own files.
    /// </summary>
    private static readonly string[] Extras = ["Velvotra/Sounds/Custom", "Velvotra/Replays",
        "Velvotra/Demos", "Velvotra/Q3Assets", "Q3Assets", "Velvotra/Binaries/Win64/Q3Assets",
        "Velvotra/Binaries/Linux/Q3Assets"];

    private static long ExtrasSize(IEnumerable<string> sources) {
        long size = 0;
        foreach (var source in sources) {
            foreach (var extra in Extras) {
                try {
                    var folder = Paths.Under(source, extra);
                    if (!Directory.Exists(folder)) continue;
                    // Reparse points are skipped so linked content is never counted.
                    foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })) size += file.Length;
                } catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { }
            }
        }
        return size;
    }

    private static void CopyExtras(string source, string target, CancellationToken token) {
        foreach (var extra in Extras) {
            var folder = Paths.Under(source, extra);
            if (Directory.Exists(folder)) Copy(folder);
        }
        void Copy(string folder) {
            Paths.NoLinks(folder);
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder)) {
                token.ThrowIfCancellationRequested(); Paths.NoLinks(entry);
                if (Directory.Exists(entry)) { Copy(entry); continue; }
                // Slashes are normalised before Paths.Under builds the target.
                var relative = Path.GetRelativePath(source, entry).Replace('\\', '/');
                var destination = Paths.Under(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // An existing destination is kept; the copy never overwrites.
                if (!File.Exists(destination)) File.Copy(entry, destination, false);
            }
        }
    }

    // Copies files another installed version holds that the common target does not (custom sounds, replays): a prune
    // never takes the player's files along. A differing file is kept under a name labelled with the folder it came
    // from. Returns how many files were copied.
    public static int MergeExtras(string source, string? into, string label, CancellationToken token)
    {
        var copied = 0;
        foreach (var extra in Extras) {
            var folder = Paths.Under(source, extra);
            if (Directory.Exists(folder)) Merge(folder);
        }
        return copied;

        void Merge(string folder) {
            Paths.NoLinks(folder);
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder)) {
                token.ThrowIfCancellationRequested();
                Paths.NoLinks(entry);
                if (Directory.Exists(entry)) { Merge(entry); continue; }
                // Thrown only when a file is actually found, so empty extras folders merge even
                // without a target.
                if (into is null) throw new IOException("there is no managed current version to copy it into");
                var relative = Path.GetRelativePath(source, entry).Replace('\\', '/');
                var destination = MergeDestination(entry, into, relative, label);
                if (destination is null) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Never overwrites. A file appearing at the destination after the check makes this
                // throw, and a prune then keeps the source folder.
                File.Copy(entry, destination, false);
                copied++;
            }
        }
    }

    // The target of the same relative path while nothing is there; otherwise a labelled variant
    // (Taunt (label).wav, then numbered). Null when the same bytes already sit at one of those names.
    private static string? MergeDestination(string file, string into, string relative, string label)
    {
        // folder keeps its trailing slash ("" at the top level). For ".cfg" the extension is the
        // whole name, so the name is used whole with no extension.
        var folder = relative[..(relative.LastIndexOf('/') + 1)];
        var name = relative[(relative.LastIndexOf('/') + 1)..];
        var extension = Path.GetExtension(name);
        var names = name[..^extension.Length];
        if (names.Length == 0) { names = name; extension = ""; }
        // For "Replays/Taunt.wav" with label "1.4" the names tried are "Replays/Taunt.wav", then
        // "Replays/Taunt (1.4).wav", then "Replays/Taunt (1.4 2).wav", up to attempt 99. A
        // directory at a candidate name is passed over.
        for (var attempt = 0; attempt < 100; attempt++) {
            var candidate = Paths.Under(into, attempt == 0 ? relative
                : folder + names + " (" + label + (attempt > 1 ? " " + attempt : "") + ")" + extension);
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            if (File.Exists(candidate) && SameBytes(file, candidate)) return null;
        }
        throw new IOException("Too many differing copies of " + relative);
    }

    // Streams both files instead of loading a possibly large replay/demo whole.
    private static bool SameBytes(string a, string b)
    {
        var infoA = new FileInfo(a); var infoB = new FileInfo(b);
        // A length mismatch returns false before either file is opened.
        if (!infoA.Exists || !infoB.Exists || infoA.Length != infoB.Length) return false;
        using var streamA = File.OpenRead(a); using var streamB = File.OpenRead(b);
        var left = new byte[81920]; var right = new byte[81920];
        int read;
        do
        {
            // A full buffer is read from a, then exactly that many bytes from b. A short read from
            // b means a mismatch. Zero bytes from both means both ended with every block equal.
            read = streamA.ReadAtLeast(left, left.Length, false);
            if (streamB.ReadAtLeast(right.AsSpan(0, read), read, false) != read) return false;
            if (read == 0) return true;
        } while (left.AsSpan(0, read).SequenceEqual(right.AsSpan(0, read)));
        return false;
    }

    public static bool IsVersionFolderName(string name) => VersionFolder.IsMatch(name);
    /// <summary>
    /// Example "42-0123456789ab", with an optional "-" and 8 more lowercase hex digits. A 19-digit
    /// sequence beyond the range of long parses to 0 in SequenceOf and sorts last.
    /// </summary>
    private static readonly Regex VersionFolder = new("^[0-9]{1,19}-[0-9a-f]{12}(-[0-9a-f]{8})?$", RegexOptions.CultureInvariant);

    // A launcher handover is still in progress: its marker sits in the install root or in the launcher folder beside it.
    public bool HandoverPending() {
        var parent = Path.GetDirectoryName(Root);
        return File.Exists(Path.Combine(Root, "handover.json"))
               || (parent is not null && File.Exists(Path.Combine(parent, "launcher", "handover.json")));
    }

    // Every recorded version whose folder name exists under this install's versions folder, with the same release
    // id, but under another directory than the recorded one is re-pointed at it. Only an actual edit is saved.
    // True when the state changed.
    public bool Rehome() {
        if (!File.Exists(StatePath)) return false;
        using var guard = Lock();
        var s = State;
        var rehomed = s with { Current = Rehomed(s.Current), Previous = Rehomed(s.Previous) };
        // InstallState and Installed are records compared by value, so an unchanged state is not
        // rewritten.
        if (rehomed == s) return false;
        Save(rehomed);
        LauncherLog.Write("installation.json re-pointed at this folder's own versions (current " + rehomed.Current?.Root
            + ", previous " + rehomed.Previous?.Root + ")");
        return true;
    }

    private Installed? Rehomed(Installed? i) {
        if (i?.ManifestId is null) return i;
        try {
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(i.Root));
            if (!IsVersionFolderName(name)) return i;
            var candidate = Path.Combine(Root, "versions", name);
            // A record already naming this candidate stays as it is, so Rehome saves nothing.
            if (Path.TrimEndingDirectorySeparator(Path.GetFullPath(i.Root)).Equals(candidate, PathComparison)) return i;
            return Directory.Exists(candidate) && ReleaseIdOf(candidate) == i.ManifestId ? i with { Root = candidate } : i;
        } catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException
            or IOException) {
            return i;
        }
    }

    public string[] Prune() {
        using var guard = Lock();
        RequireClosed();
        return PruneLocked(State);
    }

    // What stops PruneLocked from deleting anything, or null when nothing does: no recorded current version, or a
    // recorded version whose path is unreadable, whose folder is gone, or that lies outside the versions folder
    // where it should not.
    public string? PruneBlocker(InstallState state)
    {
        if (state.Current is null)
            return "installation.json records no current version";
        var versions = Path.Combine(Root, "versions");
        foreach (var (installed, label) in new[] { (state.Current, "current"), (state.Previous, "previous") }) {
            if (installed is null) continue;
            string recorded;
            try {
                recorded = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installed.Root));
            } catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) {
                return "installation.json names an unreadable " + label + " version path";
            }
            // Missing outright also refuses: every on-disk version would otherwise be judged against a record that
            // names nothing.
            if (!Directory.Exists(recorded))
                return "installation.json names a " + label + " version folder that no longer exists (" + recorded + ")";
            // A recorded folder outside versions is only accepted without a manifest id and away from the install root.
            if (!IsManaged(recorded))
                if (installed.ManifestId is not null || recorded.Equals(Root, PathComparison)
                    || GameProcesses.IsUnder(recorded, Root))
                    return "installation.json names a " + label + " version outside " + versions + " (" + recorded + ")";
        }
        return null;
    }

    private bool IsManaged(string path)
    {
        try {
            return string.Equals(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))),
                Path.Combine(Root, "versions"), PathComparison);
        } catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) {
            return false;
        }
    }

    // Numeric value of a folder name's leading sequence digits, 0 when unreadable.
    private static long SequenceOf(string name)
        => long.TryParse(name.AsSpan(0, Math.Max(0, name.IndexOf('-'))), out var sequence) ? sequence : 0;

    private string[] PruneLocked(InstallState state, bool partialOnly = false)
    {
        var versions = Path.Combine(Root, "versions");
        // Nothing is pruned while a launcher handover is pending.
        if (!Directory.Exists(versions) || HandoverPending()) return [];
        Paths.NoLinks(versions);
        var unpruneable = state.Current is null && state.Previous is null;
        var blocker = PruneBlocker(state);
        // An empty state with partialOnly still goes ahead despite the blocker; in that mode only
        // folders without a release.signed.json are removed, so no complete version is lost.
        if (blocker is not null && !(partialOnly && unpruneable)) {
            LauncherLog.Write("Pruning skipped: " + blocker + ". Nothing under versions was deleted.");
            return [];
        }
        var kept = new List<string>();
        foreach (var installed in new[] { state.Current, state.Previous })
            if (installed is not null) kept.Add(Path.GetFullPath(installed.Root));
        var protectedIds = new HashSet<string>(new[] { state.Current?.ManifestId, state.Previous?.ManifestId }
            .OfType<string>(), StringComparer.Ordinal);
        // Player files are pulled out of a folder before it is deleted, into the current version, but only when that
        // lives under this install's versions folder; otherwise the merge fails and the folder is kept.
        var target = state.Current is not null && IsManaged(state.Current.Root) ? Path.GetFullPath(state.Current.Root) : null;
        // A folder holding this very process is never deleted.
        var ownProcess = ProcessPathProbe is not null ? ProcessPathProbe() : Environment.ProcessPath;
        var pruned = new List<string>();
        // By sequence (numeric leading digits), then by name.
        foreach (var info in new DirectoryInfo(versions).EnumerateDirectories().Where(d =>
            (d.Attributes & FileAttributes.ReparsePoint) == 0
            && IsVersionFolderName(d.Name)).OrderByDescending(d => SequenceOf(d.Name)).ThenByDescending(d => d.Name, StringComparer.Ordinal).ToList()) {
            var full = Path.GetFullPath(info.FullName);
            // Skipped: a kept version folder, any folder containing one or lying inside one, the
            // folder holding this process, and any folder with a game process running under it.
            if (kept.Any(k => k.Equals(full, PathComparison) || GameProcesses.IsUnder(k, full) || GameProcesses.IsUnder(full, k))
                || ownProcess is not null && GameProcesses.IsUnder(ownProcess, full)
                || GameProcesses.AnyUnder([full], null)) continue;
            if (partialOnly && File.Exists(Path.Combine(full, "release.signed.json"))) continue; // a complete version: never pruned here
            var id = ReleaseIdOf(full);
            // A folder carrying a protected release id is kept even though its path differs from
            // the recorded one.
            if (id is not null && protectedIds.Contains(id)) continue;
            try {
                // Player files are merged before any delete. With no managed target, the merge
                // throws on the first file it finds and the folder is kept; a folder with no
                // player files merges with nothing to do.
                MergeExtras(full, target, LabelOf(full), CancellationToken.None);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) {
                LauncherLog.Write("Kept " + info.Name + ": its player files could not all be copied into the current version (" + e.Message + ")");
                continue;
            }
            // The player's files are safe in the kept version; a delete that cannot finish only costs the space.
            try {
                DeleteTree(full);
                pruned.Add(info.Name);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                LauncherLog.Write("Could not finish deleting " + info.Name + " (its player files were copied first): " + e.Message);
            }
        }
        if (pruned.Count > 0) LauncherLog.Write("Pruned " + string.Join(", ", pruned));
        return pruned.ToArray();
    }

    internal static void DeleteTree(string folder) {
        var directory = new DirectoryInfo(folder);
        // A link is removed, never entered.
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) {
            directory.Delete(false);
            return;
        }
        foreach (var entry in directory.EnumerateFileSystemInfos()) {
            if (entry is DirectoryInfo subdirectory) {
                if ((subdirectory.Attributes & FileAttributes.ReparsePoint) != 0) subdirectory.Delete(false);
                else DeleteTree(subdirectory.FullName);
            } else {
                // Read-only is cleared first, because a read-only file cannot be deleted on
                // Windows.
                if ((entry.Attributes & FileAttributes.ReadOnly) != 0) entry.Attributes &= ~FileAttributes.ReadOnly;
                entry.Delete();
            }
        }
        directory.Delete(false);
    }

    private void ClearCache() {
        // A linked cache folder is refused rather than cleared, and linked files in it are left alone.
        var cache = Path.Combine(Root, "cache");
        if (!Directory.Exists(cache)) return;
        Paths.NoLinks(cache);
        // Only top-level files are removed; subfolders are left as they are.
        foreach (var file in new DirectoryInfo(cache).EnumerateFiles()) {
            if ((file.Attributes & FileAttributes.ReparsePoint) == 0) file.Delete();
        }
    }

    public async Task<string[]> VerifyCurrent(CancellationToken token) {
        var current = State.Current ?? throw new IOException("No game is installed yet.");
        if (current.ManifestId is null)
            throw new IOException("Update this existing installation once to enable verified repair.");
        // Throws when the envelope is missing. The verified id must still equal the recorded one.
        var envelope = await File.ReadAllBytesAsync(Paths.Under(current.Root, "release.signed.json"), token);
        var verified = Wire.Verify(envelope, Trust, Platform, 0, true, Product);
        if (verified.Id != current.ManifestId) throw new InvalidDataException("Installed release metadata changed.");
        var bad = new List<string>();
        foreach (var f in verified.Release.Files) {
            var path = Paths.Under(current.Root, f.Path);
            // The size is compared first, so a file of the wrong length is never hashed.
            var ok = File.Exists(path) && new FileInfo(path).Length == f.Size
                && await Wire.HashFile(path, token) == f.Hash;
            if (!ok) bad.Add(f.Path);
        }
        return bad.ToArray();
    }

    public VerifiedRelease? InstalledRelease(Installed? installed)
    {
        if (installed?.ManifestId is null)
            return null;
        try {
            var envelope = File.ReadAllBytes(Paths.Under(installed.Root, "release.signed.json"));
            var verified = Wire.Verify(envelope, Trust, Platform, 0, true, Product);
            return verified.Id == installed.ManifestId ? verified : null;
        } catch (Exception e) when (e is IOException or InvalidDataException or JsonException or FormatException or UnauthorizedAccessException
            or CryptographicException)
        { return null; }
    }

    public async Task Rollback(CancellationToken token = default) {
        using var guard = Lock(); RequireClosed();
        var state = State;
        var previous = state.Previous ?? throw new IOException("There is no previous installation to restore.");
        ValidateInstalled(previous);
        if (previous.ManifestId is not null) {
            var env = File.ReadAllBytes(Paths.Under(previous.Root, "release.signed.json"));
            var prior = Wire.Verify(env, Trust, Platform, 0, true, Product);
            // Every file of the previous release is hashed before switching, so a damaged previous
            // version is never made current.
            foreach (var file in prior.Release.Files) {
                var path = Paths.Under(previous.Root, file.Path);
                if (!File.Exists(path) || await Wire.HashFile(path, token) != file.Hash)
                    throw new IOException("The previous installation is damaged. Repair the current game instead.");
            }
        }
        // Checked again after hashing, since the game may have been started meanwhile outside this
        // launcher. Only the state swaps; no files move.
        token.ThrowIfCancellationRequested(); RequireClosed(); Save(state with { Current = previous, Previous = state.Current });
    }

    private void ValidateInstalled(Installed current) {
        Paths.NoLinks(current.Root); Paths.Validate(current.EntryPoint);
        if (current.ManifestId is not null) {
            var env = File.ReadAllBytes(Paths.Under(current.Root, "release.signed.json"));
            var verified = Wire.Verify(env, Trust, Platform, 0, true, Product);
            // The entry point must match the signed release too, so an edited state cannot point
            // the launch at another file.
            if (verified.Id != current.ManifestId || verified.Release.EntryPoint != current.EntryPoint) throw new InvalidDataException("Installed release metadata changed.");
        }
        if (!File.Exists(Paths.Under(current.Root, current.EntryPoint))) throw new IOException("The game executable is missing. Use Verify / repair.");
    }

    // Whether the current installation is the given latest release; false when there is none.
    public static bool IsLatest(InstallState state, VerifiedRelease? latest)
        => latest is not null && state.Current?.ManifestId == latest.Id;

    public static string[] LaunchArguments(LaunchMode mode, bool noSplash = false) {
        // Online passes no flags and OfflineUnlockable both offline flags. Any other mode passes
        // the offline flag alone, and -nosplash always comes last.
        List<string> arguments = mode switch {
            LaunchMode.Online => [],
            LaunchMode.OfflineUnlockable => [OfflineFlag, UnlockFlag],
            _ => [OfflineFlag]
        };
        if (noSplash) arguments.Add(NoSplashFlag);
        return arguments.ToArray();
    }

    public ProcessStartInfo PreparePlay(VerifiedRelease? latest, bool offline = false)
        => PreparePlay(latest, offline ? LaunchMode.Offline : LaunchMode.Online, false);

    public ProcessStartInfo PreparePlay(VerifiedRelease? latest, LaunchMode mode, bool noSplash) {
        // Only the game product is ever launched from here.
        if (Product != "velvotra") throw new IOException("Use verified launcher handover.");
        var state = State;
        var current = state.Current ?? throw new IOException("Install the game first.");
        if (mode == LaunchMode.Online) {
            if (latest is null) throw new IOException("Check for updates before playing online.");
            // The latest envelope is verified again against the highest sequence seen now. Online
            // play also needs the current version and the recorded highest id both to be that
            // release.
            var bound = Wire.Verify(latest.Envelope, Trust, Platform, state.HighestSequence, false, "velvotra");
            if (!IsLatest(state, bound) || state.HighestId != bound.Id)
                throw new IOException("Update Velvotra before playing online.");
        }
        ValidateInstalled(current);
        // UseShellExecute is false so ArgumentList is passed as is and the entry point runs
        // directly, from its version folder.
        var start = new ProcessStartInfo(Paths.Under(current.Root, current.EntryPoint)) {
            WorkingDirectory = current.Root, UseShellExecute = false };
        foreach (var argument in LaunchArguments(mode, noSplash)) start.ArgumentList.Add(argument);
        return start;
    }

    // Restores a previously saved state, but never lowers the highest release seen: the higher sequence of the two
    // and its id are kept.
    internal void RestoreActivation(InstallState before)
    {
        using var guard = Lock();
        var current = State;
        if (before.Current is not null) ValidateInstalled(before.Current);
        // HighestId follows whichever state has the higher sequence, and ties keep the current
        // one. Before 5/A and now 7/B saves 7/B. Before 7/A and now 7/B also saves 7/B.
        Save(before with {
            HighestSequence = Math.Max(before.HighestSequence, current.HighestSequence),
            HighestId = current.HighestSequence >= before.HighestSequence ? current.HighestId : before.HighestId });
    }

    public void Play(VerifiedRelease? latest = null, bool offline = false)
        => Play(latest, offline ? LaunchMode.Offline : LaunchMode.Online, false)?.Dispose();

    public Process? Play(VerifiedRelease? latest, LaunchMode mode, bool noSplash) {
        // The check and the start happen under the install lock, so two windows cannot both start
        // the game.
        using (Lock()) {
            RequireClosed();
            return Process.Start(PreparePlay(latest, mode, noSplash));
        }
    }
}
