using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>The app context's answer to the part of feasibility Forge cannot pass itself.</summary>
public sealed class FfmpegSetupService : IFfmpegSetupService
{
    /// <summary>
    /// A generation counter: each refresh takes a number, and only the latest one may publish its
    /// status.
    /// </summary>
    private long _refreshes;

    public FfmpegSetupService()
        : this(
            FfmpegLocator.LocateAsync,
            broken => RepairFor(broken.Ffmpeg),
            ManualInstallForCurrentPlatform()
        ) { }

    internal FfmpegSetupService(
        Func<CancellationToken, Task<FfmpegLocation>> locate,
        Func<FfmpegBinaries, FfmpegManualInstall> repairFor,
        FfmpegManualInstall manualInstall
    )
    {
        _locate = locate;
        _repairFor = repairFor;
        ManualInstall = manualInstall;
    }

    private readonly Func<CancellationToken, Task<FfmpegLocation>> _locate;
    private readonly Func<FfmpegBinaries, FfmpegManualInstall> _repairFor;

    public FfmpegSetupStatus Status => Volatile.Read(ref _status);

    public FfmpegManualInstall ManualInstall { get; }

    public event Action? Changed;

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var refresh = Interlocked.Increment(ref _refreshes);
        // Runs on the thread pool so the blocking login-shell wait in the locator never holds the
        // caller's thread.
        var status = await Task.Run(() => CheckAsync(cancellationToken), cancellationToken);
        // A slower, older refresh finishing after a newer one is discarded, so a stale status
        // never overwrites a fresh one.
        if (refresh != Interlocked.Read(ref _refreshes))
            return;

        Volatile.Write(ref _status, status);
        // Raised after the status is written, so handlers reading Status see the new value.
        Changed?.Invoke();
    }

    private async Task<FfmpegSetupStatus> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            var location = await _locate(cancellationToken).ConfigureAwait(false);
            // Missing when no pair was found, Broken when a pair exists but failed verification; a
            // working pair carries no advice.
            return location switch
            {
                { Binaries: null } => new FfmpegSetupStatus(FfmpegSetupState.Missing, null, null),
                { Problem: null } => new FfmpegSetupStatus(FfmpegSetupState.Available, null, null),
                { Problem: var problem, Binaries: var binaries } => new FfmpegSetupStatus(
                    FfmpegSetupState.Broken,
                    problem,
                    _repairFor(binaries)
                ),
            };
        }
        catch (Exception ex) when (Shared.Boundary.Tolerates(ex))
        {
            // A failed check is reported as Broken with install advice rather than thrown, so the
            // setup view always has a state.
            return new FfmpegSetupStatus(
                FfmpegSetupState.Broken,
                "Checking for ffmpeg failed: " + ex.Message,
                ManualInstall
            );
        }
    }

    private FfmpegSetupStatus _status = FfmpegSetupStatus.Unknown;

    internal static FfmpegManualInstall ManualInstallForCurrentPlatform()
    {
        if (OperatingSystem.IsWindows())
            return new(
                "Install it with winget (Windows Package Manager) in a terminal:",
                "winget install --id Gyan.FFmpeg -e"
            );

        if (OperatingSystem.IsMacOS())
            return new(
                "Install it with Homebrew (brew.sh) in a terminal:",
                "brew install ffmpeg"
            );

        return new(
            "Install it with your distribution's package manager — on Debian or Ubuntu:",
            "sudo apt install ffmpeg"
        );
    }

    /// <summary>
    /// Telling someone who installed ffmpeg with a package manager to install it again is the wrong
    /// advice — nothing is missing, something is wrong, and a fresh install of the same recipe ends
    /// in "Nothing to do" while every Re-check keeps failing.
    ///
    /// Which manager is read off the platform rather than offered all at once, so the reader is not
    /// handed competing recipes with nothing saying which one applies.
    /// </summary>
    internal static FfmpegManualInstall ReinstallForCurrentPlatform()
    {
        if (OperatingSystem.IsWindows())
            return new(
                "Reinstall it with winget (Windows Package Manager) in PowerShell:",
                "winget uninstall --id Gyan.FFmpeg -e; winget install --id Gyan.FFmpeg -e"
            );

        if (OperatingSystem.IsMacOS())
            return new(
                "Reinstall it with Homebrew (brew.sh) in a terminal:",
                "brew reinstall ffmpeg"
            );

        return new(
            "Reinstall it with your distribution's package manager — on Debian or Ubuntu:",
            "sudo apt install --reinstall ffmpeg"
        );
    }

    /// <summary>
    /// Judged by the path ffmpeg actually answered from rather than by what happens to be installed
    /// on this machine — a machine with more than one ffmpeg should be told about the one that is
    /// broken.
    /// </summary>
    internal static FfmpegManualInstall RepairFor(string binary) =>
        RepairFor(
            Path.GetFullPath(binary),
            PackageManagerPrefix(),
            ReinstallForCurrentPlatform(),
            ManualInstallForCurrentPlatform()
        );

    /// <summary>
    /// The prefix test is case-insensitive, e.g. a WinGet path under %LOCALAPPDATA% matches however
    /// it is cased.
    /// </summary>
    internal static FfmpegManualInstall RepairFor(
        string binary,
        string? packageManagerPrefix,
        FfmpegManualInstall reinstall,
        FfmpegManualInstall install
    ) =>
        packageManagerPrefix is not null
        && binary.StartsWith(packageManagerPrefix, StringComparison.OrdinalIgnoreCase)
            ? reinstall
            : install with
            {
                Instructions =
                    "This ffmpeg isn't one the package manager installed, so a reinstall won't fix it. "
                    + "TestForge uses any ffmpeg that works. "
                    + install.Instructions,
            };

    /// <summary>Where this platform's package manager puts ffmpeg.</summary>
    private static string? PackageManagerPrefix()
    {
        if (OperatingSystem.IsWindows())
        {
            var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            // The trailing separator stops a sibling folder whose name merely begins with "WinGet"
            // from matching.
            return string.IsNullOrEmpty(local) ? null : Path.Combine(local, "Microsoft", "WinGet") + Path.DirectorySeparatorChar;
        }

        // Homebrew's prefix depends on the CPU: /opt/homebrew on Arm64, /usr/local otherwise.
        if (OperatingSystem.IsMacOS())
            return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                    == System.Runtime.InteropServices.Architecture.Arm64
                ? "/opt/homebrew/"
                : "/usr/local/";

        return "/usr/bin/";
    }
}
