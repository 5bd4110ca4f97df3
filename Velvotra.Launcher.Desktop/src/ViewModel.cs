/*
 * Declares two enums: the launcher's Phase states and the Led colour values.
 */
namespace Velvotra.Launcher.Desktop;

public enum Phase
{
    Checking, UpToDate, UpdateAvailable, Downloading, Verifying, Done,
    Offline, VerifyFailed, UpdateFailed, LauncherUpdate, LauncherUpdating,
    WaitingForGame, GameStillRunning, Starting, NotInstalled, NoGameOffline,
    Busy, Problem, Extract
}

/// <summary>
/// None is the default value, zero.
/// </summary>
public enum Led { None, Cyan, Green, Red }
