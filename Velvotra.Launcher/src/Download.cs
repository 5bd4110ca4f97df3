namespace Velvotra.Launcher;

/// <summary>Fetches update descriptions and chunks. Only https is used, except in test mode, which also admits an
/// http feed on this machine.</summary>
public sealed class Download(bool test) : IDisposable
{
	private readonly HttpClient http = new();

	public void ValidateUri(Uri uri)
	{
		if (!uri.IsAbsoluteUri || !(uri.Scheme == Uri.UriSchemeHttps || test && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
			throw new ArgumentException("The update service address must be an https address: " + uri);
	}

	public Task<byte[]> Manifest(Uri uri, CancellationToken token) => Get(uri, Wire.MaxManifest, token);

	/// <summary>One encoded chunk, refused when it is longer than the release says.</summary>
	public Task<byte[]> ChunkData(Uri uri, long size, CancellationToken token) => Get(uri, size, token);

	private async Task<byte[]> Get(Uri uri, long max, CancellationToken token)
	{
		ValidateUri(uri);
		using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
		response.EnsureSuccessStatusCode();
		if (response.Content.Headers.ContentLength > max) throw new InvalidDataException("The download is larger than expected.");
		await using var body = await response.Content.ReadAsStreamAsync(token);
		using var memory = new MemoryStream();
		var buffer = new byte[81920];
		int read;
		while ((read = await body.ReadAsync(buffer, token)) > 0)
		{
			if (memory.Length + read > max) throw new InvalidDataException("The download is larger than expected.");
			memory.Write(buffer, 0, read);
		}
		return memory.ToArray();
	}

	public void Dispose() => http.Dispose();
}
