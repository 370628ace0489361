using System.ComponentModel;
using BridaVan.Configuration;
using BridaVan.Desktop.Core.Pickers;
using BridaVan.Shared;
using BridaVan.Shared.IO;
using BridaVan.Shared.Updates;
using BridaVan.AppData.Storage;
using BridaVan.AppData.UserConfiguration;
using Microsoft.Extensions.Configuration;
using NetSparkleUpdater;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace BridaVan.Desktop.Core.Updates;

/// <summary>
/// Drives NetSparkle: update checks, Ed25519 signature verification, download with progress
/// and background install that relaunches the new version. Surfaces are thin renderings of
/// <see cref="State" />, which is maintained explicitly.
/// <para>
/// <b>Failure boundary.</b> Every sparkle call is fallible: the feed can be unreachable, the
/// filesystem refuses the staged payload, and an update in flight while the user exits must not
/// crash the session. Those calls are wrapped at the call site; a failure calls
/// <see cref="Fail" /> and surfaces as <see cref="UpdateState.Failed" />.
/// </para>
/// </summary>
public sealed class UpdateService : IUpdateService, IDisposable
{
    /// <summary>NSIS's silent-install switch, passed to the Windows installer.</summary>
    private const string NsisSilentSwitch = "/S";

    private readonly SparkleUpdater? _sparkle;
    private readonly object _gate = new();
    private readonly string _startupInstallPath;
    private readonly Timer _stallWatchdog;
    private readonly Action _requestExit;
    private readonly Func<IReadOnlyList<string>, bool>? _confirmClose;
    private readonly string _installPath;
    private AppCastItem? _pendingItem;
    private string? _downloadedPath;
    private int _startupCheckStarted;
    private readonly UserConfigSection<UpdatesConfig>? _updates;
    private readonly Task _autoUpdatePreferenceLoaded;
    private const int FullPercent = 100;

    /// <summary>How long a download may go without data before it is treated as hung.</summary>
    private static readonly TimeSpan DownloadStallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Whether the app checks for and installs updates automatically; loaded from config, default on.</summary>
    public bool AutoUpdateEnabled { get; private set; } = true;

    /// <param name="configuration">Feed settings: the appcast URL and the Ed25519 public key.</param>
    /// <param name="requestExit">Asks the app to close so the staged update can install.</param>
    /// <param name="config">Persisted auto-update toggle; kept in sync with <see cref="SetAutoUpdateEnabledAsync" />.</param>
    /// <param name="stateFilePath">NetSparkle per-install state file.</param>
    /// <param name="installPath">The install to replace; defaults to the running bundle, an override exists for tests.</param>
    /// <param name="confirmClose">
    /// Asked once before the update closes programs that run from the installation, with their
    /// names; returning <see langword="false" /> ends the install with those names as its reason.
    /// Without one, an install that would close a running program is refused.
    /// </param>
    public UpdateService(
        IConfiguration configuration,
        Action requestExit,
        IConfigService? config = null,
        string? stateFilePath = null,
        string? installPath = null,
        Func<IReadOnlyList<string>, bool>? confirmClose = null)
    {
        _requestExit = requestExit;
        _confirmClose = confirmClose;
        _updates = config is null ? null : new UserConfigSection<UpdatesConfig>(config);
        _stallWatchdog = new Timer(_ => OnDownloadStalled(), null,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        InstalledVersion = VersionInfo.App();
        _startupInstallPath = Path.Combine(
            Path.GetDirectoryName(stateFilePath) ?? AppDataPaths.Root, StartupInstallFileName);

        // An .app run straight from a DMG mount, App Translocation or the dev tree has no belonging
        // /Applications bundle; visibly refusing beats an update that verifies, downloads and quietly
        // replaces nothing. Windows has no layout-derived install location.
        var appBundle = OperatingSystem.IsMacOS() ? AppBundle.Find(AppContext.BaseDirectory) : null;
        // An explicit installPath wins, then the macOS bundle, then the base directory without its
        // trailing separator so leftover ".old" cleanup and process matching use a stable path.
        _installPath = installPath
            ?? appBundle
            ?? Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

        // Disabled unless the feed URL and public key are configured. Checking never runs code from the
        // feed: the payload is verified against the public key; signing needs the private key, which only
        // the release tooling holds.
        var appcastUrl = configuration["Updates:AppcastUrl"];
        var edPublicKey = configuration["Updates:EdPublicKey"];
        // Both values are needed; either missing or whitespace leaves the service Disabled and
        // every public operation returns early on a null _sparkle.
        if (string.IsNullOrWhiteSpace(appcastUrl) || string.IsNullOrWhiteSpace(edPublicKey))
        {
            State = UpdateState.Disabled;
            // Completed so the startup check never waits on a preference load that will not run.
            _autoUpdatePreferenceLoaded = Task.CompletedTask;

            return;
        }

        try
        {
            _sparkle = new BridaVanSparkleUpdater(
                appcastUrl,
                new Ed25519Checker(
                    SecurityMode.Strict,
                    edPublicKey,
                    "NetSparkle_Ed25519.pub"),
                appBundle,
                AppDataPaths.UpdateLog)
            {
                UserInteractionMode = UserInteractionMode.DownloadNoInstall,
                RelaunchAfterUpdate = true,
                // The Windows installer must run without dialogs, so install silently and let the
                // app do the single relaunch.
                CustomInstallerArguments = OperatingSystem.IsWindows() ? NsisSilentSwitch : string.Empty,
                Configuration = new JSONConfiguration(
                    new InformationalVersionAccessor(),
                    stateFilePath),
            };
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _sparkle = null;
            State = UpdateState.Disabled;
            _autoUpdatePreferenceLoaded = Task.CompletedTask;

            return;
        }

        // Best-effort cleanup of a <installPath>.old folder left by an interrupted update; never
        // blocks startup and never throws into the app.
        _ = Task.Run(() => UpdateFolder.RemoveLeftover(_installPath));

        _sparkle.DownloadStarted += OnDownloadStarted;
        _sparkle.DownloadMadeProgress += OnDownloadMadeProgress;
        _sparkle.DownloadFinished += OnDownloadFinished;
        _sparkle.DownloadHadError += OnDownloadHadError;
        // NetSparkle raises this when it needs the app gone to install; a failure to request exit
        // is reported instead of thrown from the event.
        _sparkle.CloseApplication += () =>
        {
            try
            {
                _requestExit();
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                Fail("Could not close the app to install the update: " + ex.Message);
            }
        };
        State = UpdateState.Idle;
        // Computed once at construction; a later permission change takes effect only at the next
        // launch.
        InstallBlockedReason = FindInstallBlocker();
        _autoUpdatePreferenceLoaded = LoadAutoUpdateEnabledAsync();
    }

    /// <summary>Reads the persisted toggle once; a missing or unreadable file keeps the default (on).</summary>
    private async Task LoadAutoUpdateEnabledAsync()
    {
        if (_updates is null)
        {
            return;
        }

        try
        {
            AutoUpdateEnabled = (await _updates.ReadAsync()).Automatic;
            OnChange?.Invoke();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Keep the default.
        }
    }

    /// <summary>Marker holding the version whose install starts were consumed, so a hang on the same release is not retried forever.</summary>
    private const string StartupInstallFileName = "startup-install.txt";

    /// <inheritdoc />
    public UpdateState State { get; private set; }

    /// <inheritdoc />
    public string? InstallBlockedReason { get; }

    /// <inheritdoc />
    public event Action? OnChange;

    /// <inheritdoc />
    public DateTimeOffset? LastCheckTime { get; private set; }

    /// <inheritdoc />
    public string InstalledVersion { get; }

    /// <inheritdoc />
    public string? AvailableVersion { get; private set; }

    /// <inheritdoc />
    public int DownloadProgressPercent { get; private set; }

    /// <inheritdoc />
    public string? Error { get; private set; }

    /// <inheritdoc />
    /// <remarks>
    /// The new state is published and stays regardless of the disk write; a failed write means
    /// only that the next launch reads the old preference, which is harmless.
    /// </remarks>
    public async Task SetAutoUpdateEnabledAsync(bool enabled)
    {
        AutoUpdateEnabled = enabled;
        OnChange?.Invoke();

        if (_updates is null)
        {
            return;
        }

        try
        {
            await _updates.ChangeAsync(c => c with { Automatic = enabled });
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Not persisted; the in-memory state above still applies for this session.
        }
    }

    /// <summary>
    /// Starts one background check for a startup install, once per process; the shell calls it at
    /// its first screen paint so the lifetime of this initiated task is owned here.
    /// </summary>
    public void RunStartupCheck()
    {
        if (_sparkle is null)
        {
            return;
        }

        // Interlocked makes the once-per-process guard hold even if the shell calls this from two
        // threads at once; only the first caller sees 0 and starts the task.
        if (Interlocked.Exchange(ref _startupCheckStarted, 1) == 1)
        {
            return;
        }

        StartupCheck = RunStartupCheckAsync();
    }

    /// <summary>Completes when the startup check and its optional install have finished; tests await it.</summary>
    internal Task? StartupCheck { get; private set; }

    /// <summary>The owned NetSparkle instance; the launch trigger checks it directly, surfaces go through this service.</summary>
    internal SparkleUpdater? Sparkle => _sparkle;

    /// <summary>Startup trigger: with automatic updates on, a found update is downloaded and installed on its own.</summary>
    private async Task RunStartupCheckAsync()
    {
        // Startup can race the preference load: waiting keeps a disabled setting from being
        // ignored for a window after launch. Manual checks are not gated on it.
        await _autoUpdatePreferenceLoaded;

        // AutoUpdateEnabled is read only after the persisted value has loaded, or failed to load
        // and kept the default.
        if (!AutoUpdateEnabled)
        {
            return;
        }

        if (InstallBlockedReason is not null)
        {
            return;
        }

        await CheckForUpdatesAsync();

        string? version;
        lock (_gate)
        {
            // Read under the gate because download events set State and _pendingItem from other
            // threads; only a Ready state after the check yields a version to install.
            version = State == UpdateState.Ready ? _pendingItem?.Version : null;
        }

        if (version is null)
        {
            return;
        }

        // A marker still holding this version means the install started at the last launch never
        // completed. Retrying it at every launch would repeat that at every launch, so the
        // downloaded ready-to-install state stays for a deliberate install.
        if (ReadStartupInstall() == version)
        {
            // The update stays downloaded and Ready after this failure, so a manual install from
            // Settings can still proceed; only the automatic retry is suppressed.
            Fail(
                $"Installing {version} at the last start did not complete, so it was not retried automatically. "
                + $"Install it from Settings → App updates, or download it from bridavan.com. Details: {AppDataPaths.UpdateLog}");

            return;
        }

        await InstallAsync();
    }

    private string? ReadStartupInstall()
    {
        try
        {
            // Trimmed so a trailing newline in the marker does not defeat the version comparison.
            return File.Exists(_startupInstallPath) ? File.ReadAllText(_startupInstallPath).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void WriteStartupInstall(string version)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_startupInstallPath)!);
            AtomicFile.WriteAllText(_startupInstallPath, version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unwritable keeps the previous behavior: the launch check retries the install.
        }
    }

    /// <inheritdoc />
    public async Task CheckForUpdatesAsync()
    {
        lock (_gate)
        {
            if (_sparkle is null)
            {
                return;
            }

            // Failed, Available, Ready, UpToDate and Idle all allow a fresh check, so a check from
            // Ready replaces the pending item with whatever the feed now offers.
            if (State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing)
            {
                // Never interrupt an in-flight check/download/install with another check.
                return;
            }

            Transition(UpdateState.Checking);
        }

        try
        {
            var result = await _sparkle.CheckForUpdatesQuietly(true);
            switch (result.Status)
            {
                case UpdateStatus.UpdateAvailable:
                    LastCheckTime = DateTimeOffset.Now;
                    // Only the first offered update is kept; any others in the result are ignored.
                    _pendingItem = result.Updates[0];
                    AvailableVersion = _pendingItem.Version;
                    Transition(UpdateState.Available);
                    // Auto-download is skipped when automatic updates are off or the install is
                    // blocked, leaving the state at Available for a manual download.
                    if (!AutoUpdateEnabled || InstallBlockedReason is not null)
                    {
                        break;
                    }

                    // Background by default: download right away; the install then waits for the next launch.
                    await DownloadAsync();
                    break;
                case UpdateStatus.UpdateNotAvailable:
                case UpdateStatus.UserSkipped:
                    LastCheckTime = DateTimeOffset.Now;
                    Transition(UpdateState.UpToDate);
                    break;
                default:
                    Fail("Could not read the update feed. Check your network connection and try again.");
                    break;
            }
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Fail("Update check failed: " + ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task DownloadAsync()
    {
        AppCastItem? item;
        lock (_gate)
        {
            if (_sparkle is null)
            {
                return;
            }

            if (State != UpdateState.Available || _pendingItem is null)
            {
                return;
            }

            item = _pendingItem;
            Transition(UpdateState.Downloading);
            // Armed inside the lock together with the transition, so a hang before NetSparkle
            // raises DownloadStarted is still caught by the timer.
            ArmStallWatchdog();
        }

        try
        {
            await _sparkle.InitAndBeginDownload(item);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Fail("Download failed: " + ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task InstallAsync()
    {
        AppCastItem? item;
        string downloadedPath;
        lock (_gate)
        {
            if (_sparkle is null)
            {
                return;
            }

            if (State != UpdateState.Ready || _pendingItem is null || _downloadedPath is null)
            {
                return;
            }

            var pendingItem = _pendingItem;
            var downloadedItemPath = _downloadedPath;
            item = pendingItem;
            downloadedPath = downloadedItemPath;
            Transition(UpdateState.Installing);
        }

        // Checked after entering Installing, so a blocked install surfaces as Failed with the
        // reason instead of returning silently.
        if (InstallBlockedReason is not null)
        {
            Fail(InstallBlockedReason);

            return;
        }

        // On false the update has already failed with a reason, so nothing more is reported here.
        if (!CloseOtherProcesses())
        {
            return;
        }

        if (item.Version is not null)
        {
            // Written before the installer runs: if the install hangs or the process dies mid-way,
            // the next launch finds this version and does not retry it automatically.
            WriteStartupInstall(item.Version);
        }

        try
        {
            // Launches the platform installer and relaunches the new version.
            await _sparkle.InstallUpdate(item, downloadedPath);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Fail("Installing the update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Closes every program running from the installation before the new copy is put in its place;
    /// an open one keeps its files, so leaving it would install a half-replaced tool.
    /// </summary>
    /// <returns>
    /// <see langword="true" /> when the install may go on; otherwise the update has already been
    /// <see cref="Fail" />ed with the reason.
    /// </returns>
    private bool CloseOtherProcesses()
    {
        // The found processes are disposed in the finally block whether the install goes on or
        // not.
        var running = InstallationProcesses.Find(_installPath);

        try
        {
            if (running.Count == 0)
            {
                return true;
            }

            var described = running.Select(InstallationProcesses.Describe).ToList();
            // Refusing is the safe default: closing programs without the user's knowledge is worse
            // than a visible failure, so no confirmation means no install.
            if (_confirmClose?.Invoke(described) != true)
            {
                Fail(NotInstalledBecause("these programs still run from the installation", described));

                return false;
            }

            // Close returns the programs that would not exit; any leftover one fails the install.
            var resisted = InstallationProcesses.Close(running);
            if (resisted.Count == 0)
            {
                return true;
            }

            Fail(NotInstalledBecause("these programs could not be closed", resisted.Select(InstallationProcesses.Describe)));

            return false;
        }
        finally
        {
            foreach (var process in running)
            {
                process.Dispose();
            }
        }
    }

    private static string NotInstalledBecause(string reason, IEnumerable<string> programs)
    {
        return
            $"The update was not installed, because {reason}: {string.Join(", ", programs)}. "
            + "Close them, then install the update from Settings → App updates.";
    }

    /// <summary>
    /// Some setups cannot receive updates at all, on macOS: no belonging <c>.app</c> bundle (a raw
    /// binary, App Translocation from a DMG), or a bundle whose folder is not writable. Elsewhere
    /// nothing blocks the install.
    /// </summary>
    private static string? FindInstallBlocker()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }

        var appBundle = AppBundle.Find(AppContext.BaseDirectory);
        if (appBundle is null)
        {
            return "This build isn't running from an installed BridaVan Desktop.app, so updates can't "
                + "be installed into it. Checking still works.";
        }

        var bundleParent = Path.GetDirectoryName(appBundle);

        // Writability is tested on the folder holding the bundle, since replacing the bundle means
        // writing beside it.
        return bundleParent is null || !IsWritable(bundleParent)
            ? "Updating needs write access to " + bundleParent + ". Reinstall BridaVan Desktop from the download page to update automatically."
            : null;
    }

    private static bool IsWritable(string directory)
    {
        try
        {
            // A random name keeps the probe from clashing with an existing file or a concurrent
            // probe.
            var probe = Path.Combine(directory, $".bridavan-write-probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private void OnDownloadStarted(AppCastItem item, string path)
    {
        DownloadProgressPercent = 0;
        Transition(UpdateState.Downloading);
        ArmStallWatchdog();
    }

    private void OnDownloadMadeProgress(object sender, AppCastItem item, ItemDownloadProgressEventArgs e)
    {
        ArmStallWatchdog();
        // NetSparkle's progress args derive from ProgressChangedEventArgs; each report re-arms the
        // watchdog, so only 60 seconds without progress counts as a stall.
        DownloadProgressPercent = ((ProgressChangedEventArgs)e).ProgressPercentage;
        OnChange?.Invoke();
    }

    private void ArmStallWatchdog()
    {
        _stallWatchdog.Change(DownloadStallTimeout, Timeout.InfiniteTimeSpan);
    }

    private void DisarmStallWatchdog()
    {
        _stallWatchdog.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>A download that stops producing data counts as hung; fail rather than spin forever.</summary>
    private void OnDownloadStalled()
    {
        // The user may have moved on (canceled into another state) while the timer was pending;
        // only a still-downloading update is failed.
        if (State != UpdateState.Downloading)
        {
            return;
        }

        try
        {
            _sparkle?.CancelFileDownload();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Canceling a download that does not exist is not an error.
        }

        Fail("Download stalled: no data for a minute. Check your connection and try again.");
    }

    private void OnDownloadFinished(AppCastItem item, string path)
    {
        // Disarmed first so a timer that fires after completion cannot turn a finished download
        // into a stall failure.
        DisarmStallWatchdog();
        _downloadedPath = path;
        DownloadProgressPercent = FullPercent;
        Transition(UpdateState.Ready);
    }

    private void OnDownloadHadError(AppCastItem item, string path, Exception exception)
    {
        Fail("Download failed: " + exception.Message);
    }

    private void Transition(UpdateState state)
    {
        State = state;
        // Error is cleared on every non-failure transition, so a stale message never shows beside
        // a later successful state.
        if (state != UpdateState.Failed)
        {
            Error = null;
        }

        OnChange?.Invoke();
    }

    private void Fail(string message)
    {
        // Every failure disarms the watchdog, so a failed download cannot fire a second stall
        // failure later.
        DisarmStallWatchdog();
        Error = message;
        State = UpdateState.Failed;
        OnChange?.Invoke();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _stallWatchdog.Dispose();
        _sparkle?.Dispose();
    }

    /// <summary>
    /// Supplies NetSparkle with the product data and the app's version, in place of its
    /// built-in assembly accessor.
    /// </summary>
    private sealed class InformationalVersionAccessor : IAssemblyAccessor
    {
        /// <inheritdoc />
        public string AssemblyTitle => "BridaVan Desktop";

        /// <inheritdoc />
        public string AssemblyVersion => VersionInfo.App();

        /// <inheritdoc />
        public string AssemblyProduct => "BridaVan Desktop";

        /// <inheritdoc />
        public string AssemblyCompany => "bridavan GmbH";

        /// <inheritdoc />
        public string AssemblyCopyright => "© bridavan GmbH. All rights reserved.";

        /// <inheritdoc />
        public string AssemblyDescription => "BridaVan Desktop";
    }
}
