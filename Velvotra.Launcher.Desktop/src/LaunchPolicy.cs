using System.Security.Cryptography;
using System.Text.Json;

namespace Velvotra.Launcher.Desktop;

/// <summary>What the last update check found. BackupOnly: no usable answer, the installed game is all there is;
/// Weak: an answer that failed its checks; Failed: any other failure.</summary>
public enum CheckStatus { Unread, UpToDate, UpdateAvailable, LauncherUpdateAvailable, BackupOnly, Weak, Failed }

/// <summary>How a failed check is classed, and how the game starts after each outcome.</summary>
public static class LaunchPolicy
{
    public static CheckStatus Classify(Exception e, CancellationToken token) => e switch
    {
        UpdateUnreachableException or HttpRequestException => CheckStatus.BackupOnly,
        // A stalled service ran out of time; a cancel of the caller's own is no answer about the service.
        OperationCanceledException when !token.IsCancellationRequested => CheckStatus.BackupOnly,
        InvalidDataException or JsonException or FormatException or CryptographicException => CheckStatus.Weak,
        _ => CheckStatus.Failed,
    };

    /// <summary>Without an answer yet, online opens once the game itself reaches the service; after an answer that
    /// failed its checks, or any other outcome, the game starts offline.</summary>
    public static LaunchMode ModeFor(CheckStatus status) =>
        status is CheckStatus.Unread or CheckStatus.BackupOnly ? LaunchMode.OfflineUnlockable : LaunchMode.Offline;
}
