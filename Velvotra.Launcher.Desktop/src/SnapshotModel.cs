/*
 * Declares four sealed positional records that compare by value, with defaults on trailing
 * parameters so callers can omit them.
 */
namespace Velvotra.Launcher.Desktop;

public sealed record ReadOut(string Label, string Value, string Tail = "");
public sealed record Para(string Key, string Text, int Number = 0);
public sealed record Bar(int Lit, bool Sweep = false, bool Stopped = false, string Detail = "");
public sealed record Btn(string Id, string Label, bool Main = false, bool Enabled = true, bool Focus = false);
