using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Installs the Android SDK platform-tools: <c>adb</c>, through which BridaVan reaches every Android
/// device, a phone on USB or Wi-Fi as well as an emulator.
/// </summary>
public sealed class AndroidPlatformToolsSetup : SetupBase
{
    public const string Id = "android-platform-tools";

    public static SetupOperation Install { get; } = new(
        "install",
        "Install the Android platform-tools",
        "Downloads adb, Google's platform-tools, into the Android SDK folder: about 15 MB.",
        "download",
        false,
        false,
        false);

    public static SetupOperation Uninstall { get; } = new(
        "uninstall",
        "Remove the Android platform-tools",
        "Stops adb and deletes the platform-tools BridaVan installed. Phones and emulators need it again before they connect.",
        "trash-2",
        true,
        false,
        true);

    private readonly AndroidSdk _sdk;

    private bool _managed;
    private bool _inSdkFolder;

    public AndroidPlatformToolsSetup(AndroidSdk sdk, TimeProvider? clock = null)
        : base(Id, "Android platform-tools", clock,
            "adb, which BridaVan reaches every Android device through: a phone on USB or Wi-Fi, and an emulator.") => _sdk = sdk;

    protected override Task<IReadOnlyList<Prerequisite>> ReadPrerequisitesAsync(CancellationToken cancellationToken)
    {
        // Only an SDK folder known to be ours counts; a null answer is treated the same as false,
        // so removal is withheld when ownership is unknown.
        _managed = _sdk.SdkFolderIsOurs == true;
        _inSdkFolder = _sdk.PlatformTools.InSdkFolder();

        return Task.FromResult(_sdk.ReadPlatformToolsPrerequisites());
    }

    /// <summary>
    /// Uninstall is offered only for copies in our own SDK folder, so an adb found elsewhere on the
    /// machine is reported present but never deleted. Busy and other states offer nothing.
    /// </summary>
    protected override IReadOnlyList<SetupOperation> Offered =>
        Status switch
        {
            SetupStatus.Missing => [Install],
            SetupStatus.Present when _managed && _inSdkFolder => [Uninstall],
            _ => Array.Empty<SetupOperation>(),
        };

    protected override Task RunAsync(SetupOperation operation, IProgress<SetupProgress>? progress, CancellationToken cancellationToken) =>
        operation.Id switch
        {
            "install" => _sdk.PlatformTools.InstallAsync(progress, cancellationToken),
            "uninstall" => _sdk.PlatformTools.RemoveAsync(progress, cancellationToken, null),
            _ => throw new NotSupportedException($"'{operation.Id}' is declared by {SetupId}, and no dispatch handles it."),
        };

    /// <summary>
    /// Removes the platform-tools while <paramref name="whileLocked"/> runs, under the one lock
    /// the setup takes. Only platform-tools that BridaVan installed can be removed.
    /// </summary>
    public async Task RemoveAsync(Func<Task> whileLocked, IProgress<SetupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Relies on the offer list computed at the last prerequisite read, so this refuses the
        // same cases the UI hides.
        if (!Operations.Contains(Uninstall))
            throw new NotSupportedException(Label + " cannot be removed here: BridaVan removes only the platform-tools it installed.");

        // The caller's callback runs inside the removal while the lock is held, so it can stop
        // devices before the files go.
        var wrote = await TryRunExclusiveAsync(Uninstall,
            (relay, token) => _sdk.PlatformTools.RemoveAsync(relay, token, whileLocked),
            progress, cancellationToken).ConfigureAwait(false);

        if (!wrote)
            throw new ProvisionerBusyException(SetupId, _sdk.SdkRootInUse,
                $"The platform-tools in {_sdk.SdkRootInUse} are busy: {(Status as SetupStatus.Busy)?.Operation.Label ?? "another operation"} runs. Wait for it to finish, then try again.", null);
    }

    /// <summary>
    /// Gives a caller the platform-tools, waiting out an install already running. Throws when
    /// another operation holds the folder.
    /// </summary>
    internal async Task EnsurePresentAsync(IProgress<SetupProgress>? progress, CancellationToken cancellationToken)
    {
        // A run arriving mid-install waits the install out rather than dying for the lock, or
        // planning from the half-written folder.
        if (Status is SetupStatus.Busy { Operation.Id: "install" })
        {
            await WaitUntilIdleAsync(cancellationToken).ConfigureAwait(false);
        }

        // Checks again even after waiting: the finished install may have failed or been removed,
        // and a caller that found no install running still needs a fresh status before deciding to
        // install.
        await RecheckAsync(cancellationToken).ConfigureAwait(false);

        if (Status is SetupStatus.Present)
            return;

        // TryRunExclusiveAsync returns false when it could not take the lock, so a second caller
        // racing past the status check gets an exception instead of a duplicate download.
        var wrote = await TryRunExclusiveAsync(Install,
            (relay, token) => _sdk.PlatformTools.InstallAsync(relay, token),
            progress, cancellationToken).ConfigureAwait(false);

        if (!wrote)
            throw new ProvisionerBusyException(SetupId, _sdk.SdkRootInUse,
                $"The platform-tools in {_sdk.SdkRootInUse} are busy: {(Status as SetupStatus.Busy)?.Operation.Label ?? "another operation"} runs. Wait for it to finish, then try again.", null);
    }
}
