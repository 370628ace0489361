using System.Runtime.InteropServices;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Setup.Android;
using static BridaVan.Devices.Declarations.DeviceRef;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// Boots the named AVD, or hands out the emulator already running it. It boots windowed
    /// unless the spec asks for headless (<c>-no-window</c>).
    /// </summary>
    internal async Task<InstanceExport> StartAsync(
        InstanceRef instance,
        ProvisionSpec spec,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);
        var avd = instanceHandle;
        phases = PhasesOf(phases, AndroidEmulatorInstanceOperations.Start, avd, spec);

        // A running emulator is adopted as it is, not relaunched. Its transport and boot are still
        // waited on, so the caller gets a usable serial.
        var existing = await SerialForAvdAsync(avd, cancellationToken);
        if (existing is not null)
        {
            phases.Enter(AndroidEmulatorPhases.AdbOnline, existing);
            // A transport that stays offline skips the boot wait. The export is still returned,
            // and the caller reports the problem through the phases.
            if (await EnsureTransportOnlineAsync(existing, phases.Limit(AndroidEmulatorPhases.AdbOnline), cancellationToken))
            {
                await WaitForBootCompletedAsync(existing, phases, cancellationToken);
            }

            /* Already booted/booting: hand an export. */
            return ExportOf(existing);
        }

        // The emulator binary is resolved only for a launch, so adopting an already-running
        // emulator works without it.
        var emulator = _sdk.Emulator.ResolvePath() ?? throw new ToolMissingException(
            ProviderId, "The Android 'emulator' binary", "Set ANDROID_HOME, or press Set up on the device card.");

        /* The binary lives in the SDK's emulator directory; the SDK root is its parent. */
        var emulatorDir = Path.GetDirectoryName(emulator);
        // Example: for /sdk/emulator/emulator, the directory is /sdk/emulator and the SDK root is
        // /sdk. A bare file name yields no directory and no root.
        var sdkRoot = emulatorDir is not null ? Path.GetDirectoryName(emulatorDir) : null;
        var binary = new EmulatorBinary(
            emulator,
            emulatorDir,
            sdkRoot,
            await PrepareAppleSiliconAsync(sdkRoot, cancellationToken));

        return await BootAsync(avd, binary, spec, phases, cancellationToken);
    }

    /// <summary>
    /// On Apple Silicon: re-sign the emulator binaries with the hypervisor entitlement. A
    /// failure is not fatal by itself — the crash path surfaces it — so it travels onward as
    /// data instead of throwing.
    /// </summary>
    private async Task<string?> PrepareAppleSiliconAsync(string? emulatorSdkRoot, CancellationToken cancellationToken)
    {
        // Only Apple Silicon Macs are re-signed. Every other host returns no error.
        if (!OperatingSystem.IsMacOS() || RuntimeInformation.OSArchitecture != Architecture.Arm64)
        {
            return null;
        }

        if (emulatorSdkRoot is null)
        {
            return null;
        }

        return await _sdk.Emulator.ApplyHypervisorEntitlementAsync(emulatorSdkRoot, prepareLibomp: true, cancellationToken);
    }

    private static List<string> LaunchArgs(string avd, bool headless, BootRetry retry)
    {
        /* -gpu/-no-snapshot-load only on the retry paths, so the first launch's command line never changes. */
        var launchArgs = new List<string> { "-avd", avd };
        // Software rendering and a cold boot stack up when both retries happen.
        if (retry.Software)
        {
            launchArgs.Add("-gpu");
            launchArgs.Add("swiftshader_indirect");
        }

        if (retry.ColdBoot)
        {
            launchArgs.Add("-no-snapshot-load");
        }

        if (headless)
        {
            launchArgs.Add("-no-window");
        }

        return launchArgs;
    }

    /// <summary>
    /// Points the emulator at the shared SDK, and at the AVD store when the provider was given one.
    /// </summary>
    private Dictionary<string, string>? EmulatorEnvironment(EmulatorBinary emulator)
    {
        // Without an SDK root, the emulator inherits the provisioner's environment for these
        // variables. A null dictionary asks for no changes.
        Dictionary<string, string>? environment = emulator.SdkRoot is { } sdkRoot
            ? new Dictionary<string, string>
            {
                ["ANDROID_SDK_ROOT"] = sdkRoot,
                ["ANDROID_HOME"] = sdkRoot,
            }
            : null;
        // The AVD store override is passed on, so the emulator finds AVDs in the same store that
        // avdmanager created them in.
        if (AvdHomeOverride is { } avdHome)
        {
            environment ??= new Dictionary<string, string>();
            environment["ANDROID_AVD_HOME"] = avdHome;
        }

        return environment;
    }

    private static InstanceExport ExportOf(string serial) =>
        new([new AndroidClientSpec(serial)], []);

    private async Task<InstanceExport> BootAsync(
        string avd,
        EmulatorBinary emulator,
        ProvisionSpec spec,
        OperationPhases phases,
        CancellationToken cancellationToken)
    {
        var launch = new EmulatorLaunch(avd, Own(spec).Headless, emulator);
        var attempt = await LaunchAsync(launch, new BootRetry(), phases, why: null, cancellationToken);
        // The loop ends only with a serial, an exception from a crash or timeout, or cancellation.
        // Each relaunch escalates once, so it cannot loop forever on relaunches.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A crash is checked before the serial poll, so an exited run is never polled as if it
            // were still booting.
            if (attempt.Process.HasExited)
            {
                attempt = await RelaunchAfterCrashAsync(launch, attempt, spec, phases, cancellationToken);
                continue;
            }

            if (await BootedSerialAsync(attempt, avd, phases, cancellationToken) is { } serial)
            {
                return ExportOf(serial);
            }

            // The stage clock runs from PhaseSince, so each stage gets its own full limit.
            if (DateTimeOffset.UtcNow - attempt.PhaseSince > phases.Limit(attempt.Phase))
            {
                attempt = await RelaunchColdAsync(launch, attempt, phases, cancellationToken);
                continue;
            }

            var seconds = (int)(DateTimeOffset.UtcNow - attempt.PhaseSince).TotalSeconds;
            phases.Heartbeat($"AVD {avd} · {seconds}s");
            await Task.Delay(AndroidSdk.TeardownSettleDelay, cancellationToken);
        }
    }

    /// <summary>
    /// Once per launch, after adb has kept the emulator unlisted for too long: restart its idle
    /// server (see <see cref="AdbUnlistedBeforeRestart"/>), and say so in the heartbeat.
    /// </summary>
    private async Task RestartAdbServerOnceAsync(
        BootAttempt attempt,
        string avd,
        OperationPhases phases,
        CancellationToken cancellationToken)
    {
        // The restart waits until the adb stage has lasted longer than AdbUnlistedBeforeRestart of
        // its limit. It happens once per attempt, and a relaunch resets it.
        if (attempt.Phase != AndroidEmulatorPhases.AdbOnline ||
            attempt.AdbServerRestartTried ||
            DateTimeOffset.UtcNow - attempt.PhaseSince <= AdbUnlistedBeforeRestart(
                phases.Limit(AndroidEmulatorPhases.AdbOnline)))
        {
            return;
        }

        attempt.AdbServerRestartTried = true;
        if (await RestartIdleAdbServerAsync(cancellationToken))
        {
            phases.Heartbeat($"AVD {avd} · adb did not list it, restarted the adb server");
        }
    }

    /// <summary>Opens a phase on an attempt and enters it on the operation in one step.</summary>
    private static void EnterPhase(BootAttempt attempt, InstancePhase phase, OperationPhases phases, string? detail)
    {
        attempt.Phase = phase;
        attempt.PhaseSince = DateTimeOffset.UtcNow;
        phases.Enter(phase, detail);
    }

    private async Task<BootAttempt> LaunchAsync(
        EmulatorLaunch launch, BootRetry retry, OperationPhases phases, string? why, CancellationToken cancellationToken)
    {
        /* Before the launch: the serials already running, so this launch's own can be told apart. */
        var before = await RunningEmulatorSerialsAsync(cancellationToken);
        var process = Runner.StartDetached(launch.Emulator.Exe, LaunchArgs(launch.Avd, launch.Headless, retry), EmulatorEnvironment(launch.Emulator));
        phases.Enter(
            AndroidEmulatorPhases.Launch,
            why is null ? $"AVD {launch.Avd}" : $"AVD {launch.Avd} · {why}");
        return new BootAttempt(process, before, retry);
    }
}
