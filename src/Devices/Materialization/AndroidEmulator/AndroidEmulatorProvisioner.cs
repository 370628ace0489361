using System.Runtime.InteropServices;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Materialization.Adb;
using BridaVan.Devices.Setup;
using BridaVan.Devices.Setup.Android;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

/// <summary>
/// Provisioner instances for Android emulators (AVDs), driven through the Android SDK command-line
/// tools.
///
/// Every external program goes through an injectable <see cref="IProcessRunner"/> so the provisioner
/// can be unit-tested with deterministic canned output, without Android Studio or a real SDK.
/// </summary>
public sealed partial class AndroidEmulatorProvisioner : IProvisioner, IInstanceDiscovery
{
    /// <summary>
    /// API 36 images require GLES3.1, so on Intel macOS hosts they are kept out of the offered
    /// images.
    /// </summary>
    public const int FirstApiNeedingGles31 = 36;

    /// <summary>
    /// The name CreateAsync falls back to when the spec names no AVD, and the name offered as the
    /// default in the options form.
    /// </summary>
    public const string DefaultAvdName = "bridavan-android";
    private const string AvdNameOption = "AvdName";
    private const string SystemImageOption = "SystemImage";
    private const string AbiX64 = "x86_64";
    private const string AbiArm64 = "arm64-v8a";
    private const string Api34 = "android-34";
    private const string GoogleApis = "google_apis";

    /// <summary>The arch that runs natively on this host: Apple Silicon gets a native arm64 image;
    /// other hosts keep x86_64.</summary>
    private static string DefaultAbi =>
        RuntimeInformation.OSArchitecture == Architecture.Arm64 ? AbiArm64 : AbiX64;

    /// <summary>
    /// On an Apple Silicon host this reads system-images;android-34;google_apis;arm64-v8a, and on
    /// other hosts the same package ending in x86_64.
    /// </summary>
    public static string DefaultSystemImage => $"system-images;{Api34};{GoogleApis};{DefaultAbi}";

    private const string AvdmanagerName = "avdmanager";
    private const string EmulatorName = "emulator";

    public const string Id = "android";
    public const string DefaultDeviceProfile = "pixel_9";
    private const string SystemImagesDir = "system-images";
    private const string NotEnoughSpace = "Not enough space";
    private const string DiskSpaceHint = "Free up space on that drive, then press Start again.";
    /// <summary>
    /// This is shared by the unusable-AVD exception and the inspection detail, so both report the
    /// same reason in the same words.
    /// </summary>
    private const string UnusableAvdReason = "registered, but avdmanager cannot use it — usually its system image was removed";

    readonly AndroidSdk _sdk;

    /// <summary>Serialises refreshes of <see cref="_cachedImages"/>.</summary>
    private readonly SemaphoreSlim _imagesGate = new(1, 1);

    /// <summary>
    /// Stays null until the first successful catalog load. The fallback results (installed or
    /// curated images only) are never stored here, so the next call asks sdkmanager again.
    /// </summary>
    private IReadOnlyList<AndroidSystemImage>? _cachedImages;

    /// <summary>
    /// How long adb may keep an emulator unlisted before one idle-server restart: a quarter of
    /// the adb stage's limit, at most <see cref="AdbUnlistedLongest"/>.
    /// </summary>
    private static TimeSpan AdbUnlistedBeforeRestart(TimeSpan adbOnlineLimit) =>
        TimeSpan.FromTicks(Math.Min(AdbUnlistedLongest.Ticks, adbOnlineLimit.Ticks / AdbUnlistedShareOfLimit));

    /// <param name="sdk">The SDK tools, with the process runner they are driven through.</param>
    /// <param name="sdkSetup">The setup of the shared SDK.</param>
    public AndroidEmulatorProvisioner(AndroidSdk sdk, AndroidSdkSetup sdkSetup)
    {
        _sdk = sdk;
        SdkSetup = sdkSetup;
    }

    /// <param name="runner">Process runner to drive the SDK tools through; a default one is created if omitted.</param>
    /// <param name="resolveTool">Tool-path resolver; defaulted if omitted.</param>
    /// <param name="downloader">Component downloader; defaulted if omitted.</param>
    /// <param name="sdkRootOverride">Explicit SDK root, taking precedence over env vars and defaults.</param>
    /// <param name="resolveJavaHome">Java-home resolver; defaulted if omitted.</param>
    /// <param name="resolveProxy">URI→proxy resolver; defaulted if omitted.</param>
    /// <param name="useDownloadedJdk">Installs (if needed) and activates the downloaded JDK; defaulted if omitted.</param>
    public AndroidEmulatorProvisioner(
        IProcessRunner? runner = null,
        Func<string, string?>? resolveTool = null,
        IFileDownloader? downloader = null,
        string? sdkRootOverride = null,
        Func<string?>? resolveJavaHome = null,
        Func<Uri, Uri?>? resolveProxy = null,
        Func<CancellationToken, Task<bool>>? useDownloadedJdk = null)
        : this(new AndroidSdk(
            runner, resolveTool, downloader, sdkRootOverride, resolveJavaHome, resolveProxy, useDownloadedJdk))
    {
    }

    /// <summary>
    /// Builds the SDK setup over the same AndroidSdk instance, so the setups and the provisioner
    /// drive one shared tool set and runner.
    /// </summary>
    private AndroidEmulatorProvisioner(AndroidSdk sdk)
        : this(sdk, new AndroidSdkSetup(sdk, new AndroidPlatformToolsSetup(sdk, null), null, null))
    {
    }

    /// <summary>The resolved Android SDK tools.</summary>
    public AndroidSdk Sdk => _sdk;

    /// <summary>The setup of the SDK this provisioner uses.</summary>
    public AndroidSdkSetup SdkSetup { get; }

    /// <summary>The platform-tools setup, part of the shared SDK's setup.</summary>
    public AndroidPlatformToolsSetup PlatformToolsSetup => SdkSetup.PlatformTools;

    /// <summary>
    /// <c>ANDROID_AVD_HOME</c>: where AVDs live. Only for tests; applied through the
    /// <see cref="AvdmanagerTool"/>.
    /// </summary>
    internal string? AvdHomeOverride
    {
        get => _sdk.Avdmanager.HomeOverride;
        init => _sdk.Avdmanager.HomeOverride = value;
    }

    /// <summary>
    /// The SDK's temp directory. Only for tests.
    /// </summary>
    internal string? TempDirOverride
    {
        get => _sdk.TempDirOverride;
        init => _sdk.TempDirOverride = value;
    }

    /// <summary>
    /// Console discovery and the <c>kill</c> command. Only for tests.
    /// </summary>
    internal IEmulatorConsoles? ConsolesOverride
    {
        get => _sdk.Emulator.Consoles;
        init => _sdk.Emulator.Consoles = value;
    }

    /// <summary>Removes the SDK through its setup, purging the named AVDs' leftovers as part of it.</summary>
    public Task RemoveSdkAsync(
        IReadOnlyList<string> avdNames,
        IProgress<SetupProgress>? progress = null,
        CancellationToken cancellationToken = default,
        Func<Task>? whileLocked = null)
        => SdkSetup.RemoveSdkAsync(
            progress, cancellationToken, whileLocked, () =>
            {
                // This runs inside the SDK removal, so AVD folders and .ini files do not outlive
                // the SDK whose images they point at. A purge failure is returned, not thrown, so
                // it does not stop the removal.
                foreach (var avdName in avdNames)
                {
                    PurgeAvdResidue(avdName);
                }
            });

    /// <summary>
    /// What creating this profile's resources needs: the platform tools and the SDK tools.
    /// </summary>
    public IReadOnlyList<ISetup> Needs(ProvisionSpec spec) => [PlatformToolsSetup, SdkSetup];

    IReadOnlyList<ISetup> IInstanceDiscovery.Needs => [PlatformToolsSetup, SdkSetup];

    /// <summary>The runner shared with the SDK tools.</summary>
    private IProcessRunner Runner => _sdk.Runner;

    public ProviderCategory Category => ProviderCategory.Native;

    /// <summary>
    /// A caller's phases object is reused as it is, so nested operations (Delete calling Stop)
    /// report into one operation. Only a standalone call gets its own phases object.
    /// </summary>
    private static OperationPhases PhasesOf(
        OperationPhases? phases,
        InstanceOperation operation,
        string avd,
        ProvisionSpec? spec)
        => phases ?? new OperationPhases(Id, $"'{avd}'", operation, spec?.TimeoutMs);

    /// <summary>
    /// Creates the named AVD from the system image, with the named device definition when one
    /// is given; <c>-f</c> only when a fresh one was asked for.
    /// </summary>
    private async Task CreateAvdAsync(
        string avd,
        string image,
        string? device,
        bool fresh,
        TimeSpan limit,
        CancellationToken cancellationToken)
    {
        // The handle goes to -n unchanged. The handle and the AVD name are the same string
        // everywhere in this class.
        var args = new List<string> { "create", "avd", "-n", avd, "-k", image };
        if (!string.IsNullOrWhiteSpace(device))
        {
            args.Add("-d");
            args.Add(device);
        }

        // Without -f, avdmanager refuses to overwrite an AVD that already exists. CreateAsync
        // therefore reaches this point without -f only once the AVD is neither listed nor
        // registered.
        if (fresh)
        {
            args.Add("-f");
        }

        // "no" answers avdmanager's prompt, which would otherwise wait on stdin.
        var result = await _sdk.Avdmanager.RunAsync(args, stdin: "no\n", timeout: limit, cancellationToken: cancellationToken);
        if (result.Ok)
        {
            return;
        }

        throw new ToolFailedException(
            ProviderId,
            AvdmanagerName,
            result.ExitCode,
            $"Couldn't create the emulator '{avd}' (exit {result.ExitCode}). Check that no other emulator has that name, " +
            "and that its system image is complete in Settings → AgentOS → Android, then try again.",
            AndroidSdk.MeaningfulOutput(result));
    }

    /// <summary>A crash earns exactly one software-rendering rerun; a second crash throws the
    /// rerun's own crash, with its captured output, instead of a misleading timeout.</summary>
    private async Task<BootAttempt> RelaunchAfterCrashAsync(
        EmulatorLaunch launch,
        BootAttempt attempt,
        ProvisionSpec spec,
        OperationPhases phases,
        CancellationToken cancellationToken)
    {
        // The pause lets the exited process's output and the adb state settle before the next
        // launch.
        await Task.Delay(PollInterval, cancellationToken);
        // A run that already used software graphics has nothing left to escalate to. Its crash is
        // final, and the error carries that run's own output.
        if (attempt.Retry.Software)
        {
            throw EmulatorCrashed(launch.Avd, attempt.Process, spec, launch.Emulator);
        }

        var relaunched = await LaunchAsync(
            launch,
            attempt.Retry with { Software = true },
            phases,
            why: "retrying with software graphics",
            cancellationToken);
        // The rerun keeps its ColdBoot toggle. The record is copied with only Software switched
        // on.
        await Task.Delay(AndroidSdk.TeardownSettleDelay, cancellationToken);
        return relaunched;
    }

    /// <summary>The response to a stage that never completes: drop the run and boot it cold
    /// (<c>-no-snapshot-load</c>), once.</summary>
    private async Task<BootAttempt> RelaunchColdAsync(
        EmulatorLaunch launch,
        BootAttempt attempt,
        OperationPhases phases,
        CancellationToken cancellationToken)
    {
        // Only the adb stage earns the cold relaunch that answers a hung adb transport; the
        // other stages end the boot outright at their bound.
        if (attempt.Phase != AndroidEmulatorPhases.AdbOnline || attempt.Retry.ColdBoot)
        {
            throw phases.TimedOut(attempt.Phase);
        }

        // The hung run is killed before the relaunch. Otherwise two emulators would contend for
        // the same AVD.
        attempt.Process.Kill();
        await Task.Delay(AndroidSdk.TeardownSettleDelay, cancellationToken);
        return await LaunchAsync(
            launch,
            attempt.Retry with { ColdBoot = true },
            phases,
            why: "adb could not reach it, starting without the saved state",
            cancellationToken);
    }

    /// <summary>
    /// One look at whether the run has produced a device ready to use: its serial once adb
    /// lists it and it reports boot completion, <c>null</c> while it is still booting — with a
    /// reconnect for an offline transport, and a restart of adb's idle server tried when adb
    /// cannot list it.
    /// </summary>
    private async Task<string?> BootedSerialAsync(
        BootAttempt attempt,
        string avd,
        OperationPhases phases,
        CancellationToken cancellationToken)
    {
        // Looking the serial up by AVD name comes first. Taking a serial that was not running
        // before launch is the fallback for an emulator that does not yet answer "emu avd name".
        // Once found, the serial is kept for the rest of the attempt.
        attempt.Serial ??= await SerialForAvdAsync(avd, cancellationToken)
                          ?? (await RunningEmulatorSerialsAsync(cancellationToken)).Except(attempt.Before).FirstOrDefault();
        if (attempt.Serial is not { } serial)
        {
            return null;
        }

        // Stages only move forward. This transition fires only once, on the first poll that finds
        // a serial.
        if (attempt.Phase == AndroidEmulatorPhases.Launch)
        {
            EnterPhase(attempt, AndroidEmulatorPhases.AdbOnline, phases, serial);
        }

        // A null state means adb did not list the serial, or "adb devices" itself failed. That is
        // the case where an idle-server restart is considered.
        switch (await DeviceStateAsync(serial, cancellationToken))
        {
            case AdbDeviceState.Offline:
                // One reconnect kick per poll; the deadline is the failure.
                await RunAdbAsync(["reconnect", "offline"], cancellationToken);
                return null;

            case null:
                await RestartAdbServerOnceAsync(attempt, avd, phases, cancellationToken);
                return null;

            // Other states (unauthorized and so on) just wait out the stage's bound.
            case not AdbDeviceState.Device:
                return null;
        }

        // The BootCompleted stage's bound starts only once adb reports the device, so a slow
        // transport cannot use up the boot budget.
        if (attempt.Phase == AndroidEmulatorPhases.AdbOnline)
        {
            EnterPhase(attempt, AndroidEmulatorPhases.BootCompleted, phases, serial);
        }

        if (!await BootCompletedAsync(serial, cancellationToken))
        {
            return null;
        }

        phases.Report(new ProvisionProgress("Ready", serial));
        return serial;
    }

    private async Task<bool> BootCompletedAsync(string serial, CancellationToken cancellationToken)
    {
        var result = await RunAdbAsync(["-s", serial, "shell", "getprop", "sys.boot_completed"], cancellationToken);
        // Only the exact string "1" counts as complete. Empty output from a device still booting,
        // or a failed shell call, both mean not yet.
        return result.Ok && result.Stdout.Trim() == "1";
    }

    /// <summary>
    /// Waits this device's own transport out of <see cref="AdbDeviceState.Offline"/>, no longer
    /// than its stage — with one <c>adb reconnect offline</c>, and one server restart when adb stops
    /// listing the emulator altogether. Failing to come online is ok: the caller reports the
    /// stage's timeout.
    /// </summary>
    private async Task<bool> EnsureTransportOnlineAsync(string serial, TimeSpan wait, CancellationToken cancellationToken)
    {
        // A transport that is already online skips the reconnect kick entirely.
        if (await DeviceStateAsync(serial, cancellationToken) is AdbDeviceState.Device)
        {
            return true;
        }

        await RunAdbAsync(["reconnect", "offline"], cancellationToken);
        var since = DateTimeOffset.UtcNow;
        var deadline = since + wait;
        var restartTried = false;
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var state = await DeviceStateAsync(serial, cancellationToken);
            if (state is AdbDeviceState.Device)
            {
                return true;
            }

            // At most one restart per wait, and only after adb has kept the serial unlisted for a
            // share of the wait. Merely offline transports never trigger it.
            if (state is null && !restartTried &&
                DateTimeOffset.UtcNow - since > AdbUnlistedBeforeRestart(wait))
            {
                restartTried = true;
                await RestartIdleAdbServerAsync(cancellationToken);
            }

            await Task.Delay(SettleDelay, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// Restarts adb's server, but only while it lists no devices at all, so no other transport
    /// is lost by the restart.
    /// </summary>
    private async Task<bool> RestartIdleAdbServerAsync(CancellationToken cancellationToken)
    {
        var listed = await RunAdbAsync(["devices"], cancellationToken);
        // A failed listing also skips the restart. Without a trustworthy list, any other device
        // could be cut off by it.
        if (!listed.Ok || AdbService.ParseDevices(listed.Stdout).Count > 0)
        {
            return false;
        }

        await RunAdbAsync(["kill-server"], cancellationToken);
        await RunAdbAsync(["start-server"], cancellationToken);
        return true;
    }
}
