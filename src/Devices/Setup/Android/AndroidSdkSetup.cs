using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Set up the Android SDK: the SDK being what runs the phone, with its own prerequisite
/// subject: the host's virtualisation, which no amount of clicking turns on.
/// <para>
/// It downloads a JDK, the command-line tools and the SDK, accepts the SDK's licences
/// (that every emulator needs before it will start) and procures platform-tools for the
/// shared set. Everything takes the lifecycle lock, so a second operation waits for the
/// first instead of interleaving with it.
/// </para>
/// </summary>
public sealed class AndroidSdkSetup : SetupBase
{
    private readonly AndroidSdk _sdk;
    private readonly EmulatorAcceleration? _acceleration;
    public const string Id = "android-sdk";

    /// <summary>Spoken once here, where the reason and the remedy meet.</summary>
    internal static Prerequisite NoVirtualization { get; } = new(
        Label: "hardware virtualization (in a virtual machine: nested virtualization)",
        IsFulfilled: false,
        Detail: "This computer can't run the Android emulator: hardware virtualization isn't available"
            + " (for example in a virtual machine without nested virtualization). Use a physical Android"
            + " device instead.");

    /// <summary>
    /// Downloads the command-line tools, a JDK where there is none, and with them the SDK:
    /// about 1 to 1.5 GB from Google.
    /// </summary>
    public static SetupOperation Install { get; } = new(
        Id: "install", Label: "Install the Android SDK",
        Blurb: "Downloads the command-line tools and a JDK if missing, accepts the Android SDK"
            + " licences, and installs platform-tools and the emulator: about 1 to 1.5 GB from Google.",
        Icon: "download", false, true, false);

    /// <summary>Stops running emulators first, then deletes the SDK folder.</summary>
    public static SetupOperation DeleteSdk { get; } = new(
        Id: "delete-sdk", Label: "Delete the Android SDK", Icon: "trash-2",
        IsDestructive: true, RequiresConsent: true,
        Blurb: "Stops running emulators and deletes the Android SDK folder in use, with the JDK"
            + " inside it.");

    /// <summary>
    /// Downloads the current JDK and replaces the older downloaded one with it.
    /// </summary>
    public static SetupOperation UpdateJdk { get; } = new(
        Id: "update-jdk", Label: "Update Java", Icon: "refresh-cw",
        Blurb: "Downloads the current Java and replaces BridaVan's older download with it.");

    // The emulator checks itself and exits; an accelerator that can't start hangs instead,
    // so the question has a clock of its own.
    private static readonly TimeSpan AccelCheckTimeout = TimeSpan.FromSeconds(20);

    public AndroidSdkSetup(
        AndroidSdk sdk,
        AndroidPlatformToolsSetup platformTools,
        TimeProvider? clock = null,
        EmulatorAcceleration? acceleration = null)
        : base(
            setupId: Id,
            label: "Android SDK",
            clock: clock,
            purpose: "The command-line tools, a Java and the emulator an Android emulator runs on.")
    {
        _sdk = sdk;
        _acceleration = acceleration;
        PlatformTools = platformTools;
    }

    public AndroidPlatformToolsSetup PlatformTools { get; }

    /// <summary>What this setup drives, for the commands built on the facade.</summary>
    public AndroidSdk Sdk => _sdk;

    /// <summary>
    /// The toolchain's prerequisites, led by the missing hardware virtualization where this
    /// computer cannot accelerate the emulator.
    /// </summary>
    protected override async Task<IReadOnlyList<Prerequisite>> ReadPrerequisitesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<Prerequisite> toolchain =
            await _sdk.ReadToolchainPrerequisitesAsync(cancellationToken);

        // The toolchain is read before acceleration is checked; when the emulator can't run, the
        // missing virtualization leads the list so it is shown first.
        return await CannotAccelerateAsync(cancellationToken)
            ? [NoVirtualization, .. toolchain]
            : toolchain;
    }

    /// <summary>
    /// True when this computer cannot run the emulator at all.
    /// <para>
    /// Only a host verdict of unusable is questioned further: where the emulator can be
    /// asked, its own <c>-accel-check</c> decides; where it is absent or can't be asked,
    /// the host verdict stands.
    /// </para>
    /// </summary>
    private async Task<bool> CannotAccelerateAsync(CancellationToken cancellationToken)
    {
        // A null acceleration source counts as usable, so only a host explicitly judged unusable
        // pays for running the emulator.
        if (_acceleration?.HostVerdict != AccelerationVerdict.Unusable)
            return false;

        // No emulator to ask: the host verdict stands.
        if (_sdk.Emulator.ResolvePath() is not { } emulator)
            return true;

        // A tolerated failure of the check falls back to the host verdict, so a hung or crashing
        // emulator still reports no virtualization.
        try
        {
            ProcessResult access = await _sdk.Runner.RunAsync(
                executable: emulator,
                arguments: ["-accel-check"],
                stdin: null,
                timeout: AccelCheckTimeout,
                environment: null,
                cancellationToken: cancellationToken);

            // The emulator's own check overrides the host verdict, so an unusable host verdict can
            // still end in false.
            return !EmulatorAcceleration.AccelCheckSaysUsable(access);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            return true;
        }
    }

    /// <summary>
    /// Install until there is an SDK; its presence is the gate.
    /// <para>
    /// Delete and JDK updates have their own methods, so they are not offered here.
    /// </para>
    /// </summary>
    protected override IReadOnlyList<SetupOperation> Offered =>
        Status is SetupStatus.Missing ? [Install] : [];

    protected override async Task RunAsync(
        SetupOperation operation, IProgress<SetupProgress>? progress, CancellationToken cancellationToken)
    {
        // Only Install is dispatched here; Delete and JDK updates run through RunSideAsync
        // instead, so reaching this with them is a mistake.
        if (operation.Id != Install.Id)
            throw new NotSupportedException(
                $"'{operation.Id}' is declared by {SetupId}, and no dispatch handles it.");

        // Platform-tools first, then the rest of the toolchain.
        await PlatformTools.EnsurePresentAsync(progress, cancellationToken);

        // Runs only after platform-tools are present; a failure there stops the toolchain install.
        await _sdk.InstallToolchainAsync(progress, cancellationToken);
    }

    /// <summary>Deletes the bootstrapped Android SDK.</summary>
    /// <param name="progress">Coarse progress of the deletion.</param>
    /// <param name="cancellationToken">Cancellation for the whole operation.</param>
    /// <param name="whileLocked">Runs while the setup's lifecycle is held.</param>
    /// <param name="afterDelete">Runs after the deletion.</param>
    public async Task RemoveSdkAsync(
        IProgress<SetupProgress>? progress = null,
        CancellationToken cancellationToken = default,
        Func<Task>? whileLocked = null,
        Action? afterDelete = null)
    {
        // The recheck below runs only when the deletion succeeded, since an exception leaves
        // before it.
        await RunSideAsync(
            DeleteSdk,
            (relay, token) => _sdk.RemoveSdkCoreAsync(
                progress: relay, whileLocked: whileLocked, afterDelete: afterDelete,
                cancellationToken: token),
            progress, cancellationToken);

        // The platform-tools' status is read again now that the SDK is gone.
        await PlatformTools.RecheckAsync(cancellationToken);
    }

    /// <summary>
    /// Downloads the current JDK and switches to it; false where no downloaded JDK is in use.
    /// </summary>
    public async Task<bool> UpdateDownloadedJdkAsync(
        IProgress<SetupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Null when no downloaded JDK is in use: nothing is downloaded and the lock is never
        // taken.
        if (await _sdk.Jdk.DownloadedRootAsync(cancellationToken) is not { } root)
            return false;

        await RunSideAsync(
            UpdateJdk, (relay, token) => _sdk.Jdk.ReplaceAsync(root, relay, token),
            progress, cancellationToken);

        return true;
    }

    /// <summary>
    /// Runs side work under the lifecycle's exclusion; when refused, names the operation
    /// that holds it.
    /// </summary>
    private async Task RunSideAsync(
        SetupOperation operation,
        Func<IProgress<SetupProgress>?, CancellationToken, Task> work,
        IProgress<SetupProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Captured before the attempt, because the operation holding the lock may have finished by
        // the time the refusal is reported.
        SetupOperation? running = (Status as SetupStatus.Busy)?.Operation;

        if (!await TryRunExclusiveAsync(operation, work, progress, cancellationToken))
        {
            // The message prefers the current busy operation, then the one seen before the
            // attempt, then a generic wording.
            throw new ProvisionerBusyException(
                setupId: SetupId,
                sdkRoot: _sdk.SdkRootInUse,
                message: $"The Android SDK in {_sdk.SdkRootInUse} is busy: {((Status as SetupStatus.Busy)?.Operation ?? running)?.Label ?? "another operation"} runs. "
                    + "Wait for it to finish, then try again.");
        }
    }
}
