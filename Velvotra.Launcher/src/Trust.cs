namespace Velvotra.Launcher;

/// <summary>A separately installed signer trust set. Replacing it requires a launcher update.</summary>
public sealed record Trust(string KeyId, string PublicKeyPem);
