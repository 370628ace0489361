using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Persistence;
using BridaVan.Tools.BridaVanController;

namespace BridaVan.Devices.Setup.AgentOs;

/// <summary>
/// Finds or installs AgentOS: a verified download, with the install directory, the
/// signature check and the move as seams so a test never touches them.
/// </summary>
/// <remarks>
/// Installs are serialised by a file lock next to the install directory.
/// </remarks>
public sealed class AgentOsInstaller
{
    private HttpClient _http;
    private IConfigService? _config;
    private string _downloadUrlFormat;
    private readonly Func<string?> _discover;
    private readonly Seams _seams;

    /// The stored path is probed first; discovery remains for when none is stored or the
    /// stored one no longer exists. Without seams, AgentOS is installed under the user's
    /// local application data and verified by the controller's release signature.
    public AgentOsInstaller(
        HttpClient http,
        IConfigService? config,
        string downloadUrlFormat,
        Func<string?>? discover = null,
        Seams? seams = null)
    {
        _http = http;
        _config = config;
        _downloadUrlFormat = downloadUrlFormat;
        // Discovery is deferred into a delegate so it runs on each lookup, not once at
        // construction; a controller installed later is still found.
        _discover = discover ?? (() => ControllerPathResolver.Resolve()?.Path);
        _seams = seams ?? new Seams(
            Path.Combine(UserLocation.In(Environment.SpecialFolder.LocalApplicationData), "agentos"),
            ControllerSignature.VerifyReleaseAsync,
            Directory.Move);
    }

    /// <summary>Whether this operating system and architecture have an AgentOS build.</summary>
    public static bool IsSupported => ControllerInstaller.IsSupported;

    /// <summary>The executable the stored path names when it is real, discovery otherwise.</summary>
    public async Task<string?> FindInstalledAsync()
    {
        // A stored path that no longer exists on disk is ignored rather than returned, so a
        // deleted controller falls through to discovery instead of failing at launch.
        string? stored;
        if (_config != null && (stored = await StoredPathAsync(_config)) != null
                            && File.Exists(stored))
            return stored;

        return _discover();
    }

    /// <summary>
    /// The installed executable, else a fresh download — verified by its signature
    /// before it is moved into the install directory. Installs are serialised by a
    /// file lock; the stored path is written only when no working one is stored.
    /// </summary>
    public async Task<string> InstallAsync(IProgress<int> percent, CancellationToken cancellationToken)
    {
        // The check before the lock keeps the common already-installed case from touching the lock
        // file at all.
        if (await FindInstalledAsync() is { } found)
            return found;

        // The lock is held until this method returns, covering the download, move and setting
        // write, so a second process cannot move into the same directory at the same time.
        using var installLock
            = await WaitForInstallLockAsync(cancellationToken);

        // the wait may have ended because a concurrent install finished
        if (await FindInstalledAsync() is { } foundNow)
            return foundNow;

        var installer = new ControllerInstaller(_http, new ControllerInstallerOptions(
            _seams.InstallDirectory)
        {
            DownloadUrlFormat = _downloadUrlFormat,
            VerifyReleaseAsync = _seams.VerifyReleaseAsync,
            MoveDirectory = _seams.MoveDirectory
        });

        // The controller installer verifies the signature before the move, so an unverified
        // download never lands in the install directory.
        var controller = await installer.InstallAsync(percent, cancellationToken);

        // A stored path that still works wins over the fresh install, so a user's own choice is
        // never overwritten; a missing or dead one is replaced.
        if (_config != null && !await HasWorkingSettingAsync(_config))
        {
            await AgentOsSettingsKeys.ControllerSection(_config)
                  .ChangeAsync(c => c with { ControllerPath = controller });
        }

        return controller;
    }

    /// <summary>
    /// Bounds the serialisation wait: an install can hold the lock for long, and the
    /// waiter must not hang with no way to stop it. Fifteen minutes is far past a
    /// normal install and still finite.
    /// </summary>
    private static readonly TimeSpan MaxInstallLockWait = TimeSpan.FromMinutes(15);

    /// <summary>
    /// With a 250 ms retry, the 15-minute bound allows at most 3600 attempts before giving up.
    /// </summary>
    private static readonly TimeSpan InstallLockRetryInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The lock a setup install takes, next to (not inside) its directory.
    /// </summary>
    /// <remarks>
    /// Exposed so code removing that directory can serialise with an install rather
    /// than racing it.
    /// </remarks>
    internal static string InstallLockPath(string installDirectory)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory)) + ".bridavan.lock";

    private async Task<FileStream> WaitForInstallLockAsync(CancellationToken cancellationToken)
    {
        // The lock path depends only on the full install directory, so every process installing to
        // the same directory contends on the same file, e.g. ".../agentos" locks
        // ".../agentos.bridavan.lock".
        var lockPath = InstallLockPath(_seams.InstallDirectory);

        // A null result means the wait ran out rather than being cancelled; it is turned into an
        // install error naming the holder's lock file.
        return await FileLock.AcquireAsync(
                   lockPath,
                   MaxInstallLockWait,
           InstallLockRetryInterval,
                   FileLockMode.Exclusive,
                   cancellationToken)
               ?? throw new ControllerInstallException(
                   $"Another BridaVan process has been installing AgentOS for {MaxInstallLockWait.TotalMinutes:0} minutes " +
                   $"and holds {lockPath}. Close the other BridaVan Desktop or bridavan mcp, then try again.");
    }

    private static async Task<string?> StoredPathAsync(IConfigService config)
    {
        var stored = await AgentOsSettingsKeys.ControllerSection(config).ReadAsync();
        return stored.ControllerPath;
    }

    private static async Task<bool> HasWorkingSettingAsync(IConfigService config)
    {
        var stored = await StoredPathAsync(config);
        // The length check is redundant with the config's normalisation but keeps this correct if
        // the section is read through another path.
        return stored != null && stored.Length > 0 && File.Exists(stored);
    }

    /// <summary>
    /// Replaces the install directory, the signature verification and the move, so a
    /// test touches neither the real install nor the real verification.
    /// </summary>
    public sealed record Seams(
        string InstallDirectory,
        Func<string, string, CancellationToken, Task<string>> VerifyReleaseAsync,
        Action<string, string> MoveDirectory);
}
