/*
 * Wire signs and checks release manifests and encodes the chunks they describe. Sign serializes a
 * Release with the shared JSON options, signs those exact bytes with RSA-PSS over SHA-256, and
 * wraps them as base64 in a SignedRelease envelope. Verify reverses this. It caps the size,
 * decodes strictly, matches the key id and checks the signature. It then checks the release
 * fields, every file and chunk, and path conflicts, and returns a VerifiedRelease with the payload
 * digest. Chunks are at most 4 MiB decoded, deflated at a fixed level, and must inflate to exactly
 * their declared size.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Velvotra.Launcher;

/// <summary>Canonical UTF-8 manifests and deterministic package encoding.</summary>
public static class Wire
{
	/// <summary>Equal, fixed 4 MiB decoded chunks keep identical files from recompressing across versions.</summary>
	public const int ChunkSize = 4 * 1024 * 1024;
	/// <summary>
	/// Byte cap on the whole envelope, checked in Verify before any parsing.
	/// </summary>
	public const int MaxManifest = 16 * 1024 * 1024;

	/// <summary>
	/// Disallowing unmapped members makes an unknown property a deserialization error rather than
	/// silently dropped data.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = false,
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
	};

	/// <summary>
	/// The three-part version is the ceiling that Verify compares a release's MinimumLauncher
	/// against.
	/// </summary>
	public static string LauncherVersion => typeof(Wire).Assembly.GetName().Version!.ToString(3);

	public static string Hash(ReadOnlySpan<byte> data)
	{
		// Gives 64 lower-case hex characters, the exact form IsHash accepts.
		return Convert.ToHexStringLower(SHA256.HashData(data));
	}

	public static async Task<string> HashFile(string path, CancellationToken token = default)
	{
		await using var f = File.OpenRead(path);
		return Convert.ToHexStringLower(await SHA256.HashDataAsync(f, token));
	}

	/// <summary>Synchronous digest of an installed file. A shared read handle avoids failures while another handle is open.</summary>
	public static string HashFileSync(string path)
	{
		using FileStream f = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		return Convert.ToHexStringLower(SHA256.HashData(f));
	}

	public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);

	public static T Decode<T>(byte[] bytes)
	{
		// Reject duplicate names: extension properties must not be ignorable.
		using JsonDocument d = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 24 });
		CheckDuplicates(d.RootElement);
		// A document that deserializes to null, such as the literal null, becomes an error instead
		// of a null result.
		return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Empty document.");
	}

	/// <summary>
	/// Recursive walk over objects and arrays. The comparison is ordinal, so names differing only
	/// in case are not duplicates here.
	/// </summary>
	internal static void CheckDuplicates(JsonElement e)
	{
		if (e.ValueKind == JsonValueKind.Object)
		{
			HashSet<string> seen = new(StringComparer.Ordinal);
			foreach (JsonProperty p in e.EnumerateObject())
			{
				if (!seen.Add(p.Name)) throw new InvalidDataException("Duplicate JSON property.");
				CheckDuplicates(p.Value);
			}
		}
		else if (e.ValueKind == JsonValueKind.Array)
		{
			foreach (JsonElement it in e.EnumerateArray()) CheckDuplicates(it);
		}
	}

	public static bool IsHash(string? s)
	{
		// A null string fails because the null-conditional length is null, not 64. Upper-case hex
		// also fails.
		return s?.Length == 64 && s.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
	}

	public static byte[] Sign(Release release, string keyId, string privatePem)
	{
		byte[] payload = Encode(release);
		using RSA key = RSA.Create();
		key.ImportFromPem(privatePem);
		// NIST-approved minimum for release signatures.
		if (key.KeySize < 3072) throw new InvalidDataException("Use a release signing key of at least 3072 bits.");
		// The signed bytes travel as base64, so Verify checks exactly what was signed, not a
		// re-serialization.
		return Encode(new SignedRelease(keyId, Convert.ToBase64String(payload),
			Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256,
				RSASignaturePadding.Pss))));
	}

	public static VerifiedRelease Verify(byte[] envelope, Trust trust, string platform, long minimumSequence = 0, bool installed = false, string product = "velvotra")
	{
		if (envelope.Length > MaxManifest) throw new InvalidDataException("Update description is too large.");
		var signed = Decode<SignedRelease>(envelope);
		// A key id mismatch is rejected before any cryptography is done.
		if (signed.KeyId != trust.KeyId) throw new InvalidDataException("Unknown release signing key.");
		var payload = Convert.FromBase64String(signed.Payload);
		using var key = RSA.Create();
		key.ImportFromPem(trust.PublicKeyPem);
		// The 3072-bit floor applies to the trusted public key as well as to signing.
		if (key.KeySize < 3072 || !key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256,
			RSASignaturePadding.Pss))
			throw new InvalidDataException("The update signature is invalid. Nothing has been installed.");
		// Only the payload bytes that passed the signature check are decoded.
		var r = Decode<Release>(payload);

		if (r.Format != 1 || r.Product != product || (product != "velvotra" && product != "velvotra-launcher") || r.Platform != platform)
			throw new InvalidDataException("This release is for a different game or platform.");
		// A sequence equal to minimumSequence is accepted. Anything below it, or below 1, is
		// refused.
		if (r.Sequence < 1 || r.Sequence < minimumSequence)
			throw new InvalidDataException("An older update was served. Your installation was kept.");
		// Bound and sanitize release text shown by the launcher UI.
		if (string.IsNullOrWhiteSpace(r.Version) || r.Version.Length > 80 || r.Version.Any(char.IsControl))
			throw new InvalidDataException("Invalid release version.");
		// Example: MinimumLauncher "1.4" against launcher "1.3.0" gives 1.4 > 1.3.0, so the
		// release is refused.
		if (!Version.TryParse(r.MinimumLauncher, out var needed) || needed > Version.Parse(LauncherVersion))
			throw new InvalidDataException("This release needs a newer version of Velvotra. Download it from the official release page.");
		// A replayed signed manifest must not remain installable forever, even with a newer sequence.
		if (r.Expires <= r.Published || (!installed && (r.Expires < DateTimeOffset.UtcNow || r.Published > DateTimeOffset.UtcNow.AddHours(24))))
			throw new InvalidDataException("This update description has expired or has an invalid date. You can still play your installed game.");
		if (r.Notes == null || r.Notes.Length > 40 || r.Notes.Any(static n => n == null || n.Length > 1000) ||
			r.Files == null || r.Files.Count is < 1 or > 100000) throw new InvalidDataException("Invalid release contents.");

		// Case-insensitive, so "Data/a" and "data/A" count as duplicates.
		HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
		// Keyed by decoded hash. A repeated hash must carry an equal Chunk record, using record
		// value equality.
		Dictionary<string, Chunk> chunks = new();
		long total = 0;
		// Sizes and hashes must be lower-case hexadecimal and within protocol limits.
		foreach (GameFile f in r.Files)
		{
			Paths.Validate(f.Path);
			if (Paths.IsPersonal(f.Path) || f.Path.Equals("release.signed.json", StringComparison.OrdinalIgnoreCase) || !paths.Add(f.Path) || f.Size < 0 || f.Size > 64L << 30 || !IsHash(f.Hash) ||
				f.Chunks == null) throw new InvalidDataException("Unsafe or duplicate update file.");
			// checked turns overflow into an exception. Each file is capped at 64 GiB and the
			// running total at 128 GiB.
			total = checked(total + f.Size);
			if (total > 128L << 30) throw new InvalidDataException("Update exceeds size limit.");
			long fileSize = 0;
			foreach (Chunk chunk in f.Chunks)
			{
				// DownloadSize may exceed ChunkSize by 64 KiB because deflated incompressible data
				// can grow slightly.
				if (!IsHash(chunk.Hash) || !IsHash(chunk.DownloadHash) || chunk.Size is < 1 or > ChunkSize ||
					chunk.DownloadSize is < 1 or > ChunkSize + 65536) throw new InvalidDataException("Invalid update chunk.");
				fileSize += chunk.Size;
				if (chunks.TryGetValue(chunk.Hash, out Chunk? other) && other != chunk) throw new InvalidDataException("Inconsistent update chunk.");
				chunks[chunk.Hash] = chunk;
			}
			// Example: a 10 MiB file needs chunks summing to it, such as 4, 4 and 2 MiB.
			if (fileSize != f.Size) throw new InvalidDataException("Incomplete file description.");
		}
		if (product == "velvotra-launcher")
		{
			// A launcher package holds only its entry point, README.md and licenses/, with at most
			// 1000 files and 512 MiB.
			if (!Version.TryParse(r.Version, out _) || !LauncherEntries(platform).Contains(r.EntryPoint, StringComparer.Ordinal) ||
				total > 512L << 20 || r.Files.Count > 1000 || r.Files.Any(f => f.Path != r.EntryPoint && f.Path != "README.md" &&
				!f.Path.StartsWith("licenses/", StringComparison.Ordinal))) throw new InvalidDataException("Unexpected launcher package contents.");
		}
		Paths.Validate(r.EntryPoint);
		// The entry point must be listed and flagged executable.
		if (!paths.Contains(r.EntryPoint) || !r.Files.Any(f => f.Path == r.EntryPoint && f.Executable))
			throw new InvalidDataException("Missing game executable.");
		// No file's path may also be used as an implicit directory by another entry.
		foreach (string p in paths)
		{
			// Walks each ancestor prefix. For "a/b" and "a/b/c.txt", the prefix "a/b" is found, so
			// Verify throws.
			var i = p.LastIndexOf('/');
			while (i > 0)
			{
				if (paths.Contains(p[..i])) throw new InvalidDataException("Conflicting paths.");
				i = p.LastIndexOf('/', i - 1);
			}
		}
		// The digest covers the signed payload, not the envelope.
		return new VerifiedRelease(r, envelope, Hash(payload));
	}

	/// <summary>The download form of a decoded chunk: raw deflate at a fixed level, so equal chunks always encode
	/// to equal bytes.</summary>
	public static byte[] EncodeChunk(ReadOnlySpan<byte> chunk)
	{
		using var output = new MemoryStream();
		// leaveOpen keeps output usable. Disposing the deflate stream writes the final block
		// before ToArray.
		using (var deflate = new DeflateStream(output, CompressionLevel.SmallestSize, true)) deflate.Write(chunk);
		return output.ToArray();
	}

	/// <summary>Decodes a downloaded chunk, refusing data that expands past the size the release gives.</summary>
	public static byte[] DecodeChunk(byte[] data, long size)
	{
		using var deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
		var chunk = new byte[size];
		// A short stream returns fewer bytes. A further readable byte means the data expands past
		// size, so both cases are refused.
		if (deflate.ReadAtLeast(chunk, chunk.Length, false) != size || deflate.ReadByte() != -1)
			throw new InvalidDataException("A downloaded chunk does not decode to its size.");
		return chunk;
	}

	/// <summary>
	/// The single launcher entry name. LauncherEntries also allows the alternate name.
	/// </summary>
	public static string LauncherEntry(string platform) => platform == "win-x64" ? "Velvotra.exe" : "Velvotra";
	public static string[] LauncherEntries(string platform) => platform == "win-x64"
		? ["Velvotra.exe", "VelvotraLauncher.exe"]
		: ["Velvotra", "VelvotraLauncher"];
}
