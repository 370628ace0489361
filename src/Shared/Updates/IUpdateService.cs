namespace BridaVan.Shared.Updates;

/// <summary>
/// Checks for, downloads and installs BridaVan updates.
/// </summary>
public interface IUpdateService
{
    /// <summary>Current state.</summary>
    UpdateState State { get; }

    /// <summary>Version currently running.</summary>
    string InstalledVersion { get; }

    /// <summary>Newest version known to the publisher. Empty if never checked or an error occurred.</summary>
    string AvailableVersion { get; }

    /// <summary>Download progress 0-100.</summary>
    int DownloadProgressPercent { get; }

    /// <summary>Error describing the last failure. Empty if ok.</summary>
    string Error { get; }

    /// <summary>Why an update can't be installed right now, or an empty string if it isn't blocked.</summary>
    string InstallBlockedReason { get; }

    /// <summary>When the publisher was last really asked rather than restored from this machine's memory.</summary>
    DateTimeOffset? LastCheckTime { get; }

    /// <summary>
    /// Whether an available update downloads and installs on its own, or waits for somebody to ask.
    /// </summary>
    bool AutoUpdateEnabled { get; }

    /// <summary>Turn <see cref="AutoUpdateEnabled"/> on or off, remembered on this machine across restarts.</summary>
    Task SetAutoUpdateEnabledAsync(bool enabled);

    /// <summary>Raised whenever <see cref="State"/> or any progress/result property changes.</summary>
    event Action? OnChange;

    /// <summary>
    /// Called once on app startup — fires off a check off the main thread without blocking the UI.
    /// </summary>
    void RunStartupCheck();

    /// <summary>Check the remote manifest for a newer version.</summary>
    Task CheckForUpdatesAsync();

    /// <summary>Download the available update. Only valid from <see cref="UpdateState.UpdateAvailable"/>.</summary>
    Task DownloadAsync();

    /// <summary>Launch the staged installer and exit. Only valid from <see cref="UpdateState.ReadyToInstall"/>.</summary>
    Task InstallAsync();
}

/// <summary>Phase of the updater state machine.</summary>
public enum UpdateState
{
    /// <summary>This build doesn't update itself at all.</summary>
    Disabled,

    /// <summary>Nothing known yet, no check made this session.</summary>
    Idle,

    /// <summary>Contacting the update endpoint.</summary>
    Checking,

    /// <summary>Already at <see cref="IUpdateService.AvailableVersion"/>.</summary>
    UpToDate,

    /// <summary>A newer version exists but hasn't been downloaded yet.</summary>
    UpdateAvailable,

    /// <summary>Downloading the installer; see <see cref="IUpdateService.DownloadProgressPercent"/>.</summary>
    Downloading,

    /// <summary>Installer is staged as one file; <see cref="IUpdateService.InstallAsync"/> will launch it and exit.</summary>
    ReadyToInstall,

    /// <summary>Installer launched detached; the host is expected to terminate shortly.</summary>
    Installing,

    /// <summary>Last operation failed; see <see cref="IUpdateService.Error"/>.</summary>
    Failed,
    // The names the update service and its surfaces give these states.
    Available = UpdateAvailable,
    Ready = ReadyToInstall,
    UpdateReady = ReadyToInstall,
    Unsupported = Disabled,
    NotAvailable = UpToDate,
    Launching = Installing,
    Applying = Installing,
}
