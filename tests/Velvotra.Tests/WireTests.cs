/*
 * Tests release signing, verification and chunk encoding. One key, made when the class is first
 * used, signs a minimal valid release; each refusal case changes one thing, signs it and expects
 * an InvalidDataException whose message contains a given fragment. Other tests check that an
 * installed release stays valid past its expiry and that a chunk decodes only to its exact size.
 */
using System.Text;
using Velvotra.Launcher.Stubs;

namespace Velvotra.Launcher.Tests;

public class WireTests
{
	/// <summary>
	/// Static fields initialise in order, so Work exists before Key is made in it, and all tests
	/// share both.
	/// </summary>
	private static readonly string Work = Directory.CreateTempSubdirectory("velvotra-wire-").FullName;
	private static readonly (string KeyId, string PrivatePem, string PublicPem) Key = Feed.Key(Work);
	private static readonly Trust Trust = new(Key.KeyId, Key.PublicPem);

	private static Release Valid(string product = "velvotra", string entry = "Velvotra.sh")
	{
		// The chunk describes the three bytes of "abc" with a five-byte encoded form hashed from
		// "enc"; no chunk bytes are served here.
		var chunk = new Chunk(Wire.Hash("abc"u8), 3, Wire.Hash("enc"u8), 5);
		// Sequence 5 equals the sequence the tests pass to Verify, and the window from an hour ago
		// to a day ahead keeps the release unexpired.
		return new(1, product, "linux-x64", 5, "1.0.0", "0.0.0", DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(1),
			["NEW: x"], [new GameFile(entry, 3, chunk.Hash, [chunk], true)], entry);
	}

	[Fact]
	public void Verify_accepts_a_signed_release_and_identifies_its_payload()
	{
		var envelope = Wire.Sign(Valid(), Key.KeyId, Key.PrivatePem);
		var verified = Wire.Verify(envelope, Trust, "linux-x64", 5);
		Assert.Equal(5, verified.Release.Sequence);
		// The id is the hash of the decoded payload bytes, not of the whole envelope.
		Assert.Equal(Wire.Hash(Convert.FromBase64String(Wire.Decode<SignedRelease>(envelope).Payload)), verified.Id);
	}

	/// <summary>
	/// Each key names one change made in Verify_refuses; the value is a fragment the error message
	/// must contain.
	/// </summary>
	public static TheoryData<string, string> Refusals => new()
	{
		{ "key", "Unknown release signing key" },
		{ "tampered", "signature is invalid" },
		{ "platform", "different game or platform" },
		{ "older", "older update" },
		{ "launcher", "newer version of Velvotra" },
		{ "expired", "expired" },
		{ "personal", "Unsafe or duplicate" },
		{ "sizes", "Incomplete file description" },
		{ "inconsistent", "Inconsistent update chunk" },
		{ "entry", "Missing game executable" },
		{ "conflict", "Conflicting paths" },
		{ "package", "Unexpected launcher package contents" },
		{ "duplicate", "Duplicate JSON property" },
	};

	[Theory, MemberData(nameof(Refusals))]
	public void Verify_refuses(string change, string message)
	{
		// The package case starts from a launcher release whose entry is Velvotra, so only the
		// added extra.dll should make it fail.
		var r = change == "package" ? Valid("velvotra-launcher", "Velvotra") : Valid();
		var file = r.Files[0];
		var chunk = file.Chunks[0];
		// "sizes" claims 4 bytes over chunks holding 3, "inconsistent" reuses one chunk hash with
		// a different download size, and "conflict" puts a file under the entry file as if it were
		// a folder.
		r = change switch
		{
			"platform" => r with { Platform = "win-x64" },
			"older" => r with { Sequence = 4 },
			"launcher" => r with { MinimumLauncher = "99.0" },
			"expired" => r with { Published = DateTimeOffset.UtcNow.AddDays(-2), Expires = DateTimeOffset.UtcNow.AddMinutes(-1) },
			"personal" => r with { Files = [file, file with { Path = "Velvotra/Saved/x.ini" }] },
			"sizes" => r with { Files = [file with { Size = 4 }] },
			"inconsistent" => r with { Files = [file, file with { Path = "b", Chunks = [chunk with { DownloadSize = 6 }] }] },
			"entry" => r with { Files = [file with { Executable = false }] },
			"conflict" => r with { Files = [file, file with { Path = "Velvotra.sh/x" }] },
			"package" => r with { Files = [file, file with { Path = "extra.dll" }] },
			_ => r,
		};
		// The "key" case signs with the right private key under an unknown id, so the refusal
		// comes from the id alone.
		var envelope = Wire.Sign(r, change == "key" ? "other" : Key.KeyId, Key.PrivatePem);
		// Tampering swaps in a payload with sequence 9 while keeping the signature made over the
		// original.
		if (change == "tampered") envelope = Wire.Encode(Wire.Decode<SignedRelease>(envelope) with { Payload = Convert.ToBase64String(Wire.Encode(r with { Sequence = 9 })) });
		// This inserts a second keyId property at the start of the envelope object, which decoding
		// must refuse.
		if (change == "duplicate") envelope = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(envelope).Replace("{\"keyId\"", "{\"keyId\":\"x\",\"keyId\""));
		// Passing r.Product makes the expected product follow the case, so the package case is
		// checked as a launcher release.
		var e = Assert.Throws<InvalidDataException>(() => Wire.Verify(envelope, Trust, "linux-x64", 5, false, r.Product));
		Assert.Contains(message, e.Message);
	}

	[Fact]
	public void Verify_keeps_an_installed_release_valid_after_it_expires()
	{
		var r = Valid() with { Published = DateTimeOffset.UtcNow.AddDays(-2), Expires = DateTimeOffset.UtcNow.AddMinutes(-1) };
		// With sequence 0 and the flag for an already installed release, Verify accepts the
		// expired release.
		Assert.Equal("1.0.0", Wire.Verify(Wire.Sign(r, Key.KeyId, Key.PrivatePem), Trust, "linux-x64", 0, true).Release.Version);
	}

	[Fact]
	public void Chunks_decode_to_their_size_only()
	{
		var data = TestFeed.Bytes(100_000, 7);
		var encoded = Wire.EncodeChunk(data);
		// Encoding the same data twice gives identical bytes.
		Assert.Equal(encoded, Wire.EncodeChunk(data));
		Assert.Equal(data, Wire.DecodeChunk(encoded, data.Length));
		// Asking for one byte fewer or one byte more than the real length both throw, so the
		// expected size must match exactly.
		Assert.Throws<InvalidDataException>(() => Wire.DecodeChunk(encoded, data.Length - 1));
		Assert.Throws<InvalidDataException>(() => Wire.DecodeChunk(encoded, data.Length + 1));
	}
}
