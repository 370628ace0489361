using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Setup.Android;
using static BridaVan.Devices.Declarations.DeviceRef;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// Whether the AVD's registration file exists in the AVD store.
    /// </summary>
    private bool AvdRegisteredOnDisk(string avd) =>
        File.Exists(Path.Combine(AvdHome(), avd + ".ini"));

    /// <summary>
    /// Removes an AVD's folder and registration file; <c>null</c> when nothing remains. A
    /// failure comes back as typed residue instead of throwing.
    /// </summary>
    private InstanceResidueException? PurgeAvdResidue(string avd)
    {
        // The purge touches only "<avd>.avd" and "<avd>.ini" in the AVD store. Other AVDs' files
        // are left alone.
        var home = AvdHome();
        var folder = Path.Combine(home, avd + ".avd");
        try
        {
            // The folder goes before the .ini. If the folder cannot be removed, the registration
            // stays, and the AVD reads as Unusable instead of silently vanishing.
            if (Directory.Exists(folder))
            {
                AndroidSdk.DeleteDirectoryForce(folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new InstanceResidueException(
                ProviderId,
                avd,
                folder,
                $"The emulator's folder {folder} could not be removed: {ex.Message} Close the emulator, then try again.",
                ex);
        }

        var registration = Path.Combine(home, avd + ".ini");
        try
        {
            if (File.Exists(registration))
            {
                File.Delete(registration);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new InstanceResidueException(
                ProviderId,
                avd,
                registration,
                $"The emulator's file {registration} could not be removed: {ex.Message}",
                ex);
        }

        return null;
    }

    /// <summary>
    /// The AVD store: the override, else <c>ANDROID_AVD_HOME</c>, else <c>ANDROID_SDK_HOME</c>'s
    /// <c>.android/avd</c>, else the user profile's.
    /// </summary>
    private string AvdHome()
    {
        // The override wins even when it is empty, because it is tested for null only. The
        // environment variables, by contrast, must be non-empty.
        if (AvdHomeOverride is { } overridden)
        {
            return overridden;
        }

        var avdHome = Environment.GetEnvironmentVariable("ANDROID_AVD_HOME");
        if (avdHome is { Length: > 0 })
        {
            return avdHome;
        }

        var sdkHome = Environment.GetEnvironmentVariable("ANDROID_SDK_HOME");
        if (sdkHome is { Length: > 0 })
        {
            return Path.Combine(sdkHome, ".android", "avd");
        }

        // Example: with no variables set and a profile at /home/u, the store is
        // /home/u/.android/avd.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".android",
            "avd");
    }

    /// <summary>
    /// Creates an AVD named by the spec (default <see cref="DefaultAvdName"/>) from the spec's
    /// system image (the default when it names none), returning its handle. A non-fresh create
    /// over an AVD avdmanager already lists reuses it.
    /// </summary>
    /// <param name="spec">The selected Android provision spec.</param>
    /// <param name="phases">Operation phase state; defaults to a fresh one labelled with the AVD.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <exception cref="InstanceResidueException">A previous attempt left a half-removed emulator in the way (cleanup names the folder).</exception>
    /// <exception cref="ToolFailedException">Any step of creating it failed.</exception>
    internal async Task<string> CreateAsync(
        ProvisionSpec spec,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var own = Own(spec);
        var avd = HandleOf(own);
        phases = PhasesOf(phases, AndroidEmulatorInstanceOperations.Create, avd, spec);
        var image = own.SystemImage ?? DefaultSystemImage;

        // Only CreateFresh recreates an AVD. Every other policy reuses an AVD that avdmanager
        // lists.
        var fresh = spec.Lifecycle.OnConnect is CreatePolicy.CreateFresh;

        // Reuse returns before any download, so an existing AVD never triggers an image download.
        if (!fresh && await AvdExistsAsync(avd, cancellationToken))
        {
            return avd; // already exists: reuse
        }

        /* Registered on disk but not listed by avdmanager: an unusable AVD, reported rather than created over. */
        if (!fresh && AvdRegisteredOnDisk(avd))
        {
            throw new InstanceUnusableException(
                ProviderId, avd,
                UnusableAvdReason);
        }

        /* The image is about to be needed, which for a missing one means downloading it first. */
        await EnsureSystemImageAsync(image, phases, cancellationToken);

        /* A previous attempt may have died mid-removal and left a half-deleted emulator behind. Finish the removal rather than creating on top of the residue. */
        if (PurgeAvdResidue(avd) is { } residue)
        {
            throw residue;
        }

        await phases.RunAsync(
            AndroidEmulatorPhases.CreateAvd,
            $"AVD {avd}",
            token => CreateAvdAsync(avd, image, own.DeviceDefinition, fresh, phases.Limit(AndroidEmulatorPhases.CreateAvd), token),
            cancellationToken);

        return avd;
    }

    /// <summary>
    /// STRICT: the Android-native instance the handle names; a foreign reference throws. The AVD
    /// name IS the instance id (<see cref="CreateAsync"/> returns the same name).
    /// </summary>
    private static string IdOf(InstanceRef instance) =>
        instance.Provisioner == Id
            ? instance.InstanceId
            : throw new ArgumentException(
                $"{instance.Value} belongs to the {instance.Provisioner} provisioner, not {Id}.",
                nameof(instance));
}
