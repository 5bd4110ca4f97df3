namespace Velvotra.Launcher.Desktop;

/// <summary>The update feed host and the trust setting the launcher starts with.</summary>
public sealed record Bootstrap(string Feed, Trust Trust);
