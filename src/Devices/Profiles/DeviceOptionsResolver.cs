using BridaVan.Devices.Declarations.Drafts;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Provisioning;
using AndroidEmulator = BridaVan.Devices.Materialization.AndroidEmulator;
using IosSimulator = BridaVan.Devices.Materialization.IosSimulator;

namespace BridaVan.Devices.Profiles;

/// <summary>
///     Builds the option groups of every draft from the provisioners' own
///     lookups. New-device fills the groups in when the renderer asks for them
///     (on selecting a step) and once more validates from the groups it holds.
///
///     <para>
///         Lookups can be slow, but the renderer waits for them - so each
///         lookup gets <see cref="MaxWait"/>, after which its fallback stands in.
///     </para>
/// </summary>
public sealed class DeviceOptionsResolver
{
    /// <summary>
    /// Applies to each lookup separately, not to a whole resolve.
    /// </summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Either provisioner may be null; its draft kind then falls back to defaults or empty options.
    /// </summary>
    private readonly AndroidEmulator.AndroidEmulatorProvisioner? androidProvisioner;
    private readonly IosSimulator.IosSimulatorProvisioner? iosProvisioner;

    public DeviceOptionsResolver(AndroidEmulator.AndroidEmulatorProvisioner? android, IosSimulator.IosSimulatorProvisioner? ios)
    {
        androidProvisioner = android;
        iosProvisioner = ios;
    }

    /// <summary>
    /// Browser, companion and remote VM groups come from static lists and never wait; only emulated
    /// and simulated devices do lookups.
    /// </summary>
    public async Task<ProvisionOptions> ResolveAsync(DeviceDraftKind kind, CancellationToken cancellationToken = default) =>
        kind switch
        {
            DeviceDraftKind.Browser => new ProvisionOptions([
                new OptionGroup(
                    "browser",
                    "Browser engine",
                    OptionKind.Choice,
                    [.. DeviceDrafts.Browsers.Select(b => new OptionValue(b, b, true))],
                    "chromium",
                    true)
            ]),
            DeviceDraftKind.CompanionDevice => new ProvisionOptions([
                new OptionGroup(
                    "model",
                    "Phone model; one with a known viewport fills it in",
                    OptionKind.Choice,
                    [.. Declarations.Specs.CompanionDeviceModels.All.Select(m => new OptionValue(m.Id, m.Name, true))],
                    "iphone-16",
                    true)
            ]),
            DeviceDraftKind.RemoteBridaVanVm => RemoteVm,
            DeviceDraftKind.EmulatedDevice => await AndroidAsync(cancellationToken).ConfigureAwait(false),
            DeviceDraftKind.SimulatedDevice => await IosAsync(cancellationToken).ConfigureAwait(false),
            _ => ProvisionOptions.Empty,
        };

    private async Task<ProvisionOptions> AndroidAsync(CancellationToken cancellationToken)
    {
        // This image is always offered and preselected, even when neither the lookup nor the disk
        // scan finds it.
        var defaultImage = AndroidEmulator.AndroidEmulatorProvisioner.DefaultSystemImage;
        // A system image lookup that runs out of time falls back to the images
        // on disk; hardware profiles fall back to none.
        var images = androidProvisioner is null
            ? (IReadOnlyList<AndroidEmulator.AndroidSystemImage>)[]
            : await WithinAsync(androidProvisioner.ListSystemImagesAsync(false, CancellationToken.None), () => Installed(androidProvisioner), cancellationToken).ConfigureAwait(false);
        // The two Android lookups are awaited one after the other, so the worst case is about
        // twice MaxWait, 8 seconds; the iOS pair below has the same bound.
        var definitions = androidProvisioner is null
            ? (IReadOnlyList<AndroidEmulator.AndroidDeviceDefinition>)[]
            : await WithinAsync(androidProvisioner.ListDeviceDefinitionsAsync(CancellationToken.None), () => [], cancellationToken).ConfigureAwait(false);
        return new ProvisionOptions([
            new OptionGroup(
                "system_image",
                "System image",
                OptionKind.Choice,
                [.. Ensure(images.Select(i => new OptionValue(i.Package, i.Package, i.Installed)), defaultImage)],
                defaultImage,
                true),
            new OptionGroup(
                "device_definition",
                "Hardware profile",
                OptionKind.Choice,
                [.. Ensure(definitions.Select(d => new OptionValue(d.Id, d.Name, true)), "pixel_9")],
                "pixel_9",
                false)
        ]);
    }

    private async Task<ProvisionOptions> IosAsync(CancellationToken cancellationToken)
    {
        // Simulators are offered only on macOS; elsewhere, or with no provisioner, the draft gets
        // no groups at all.
        if (iosProvisioner is null || !OperatingSystem.IsMacOS())
        {
            return ProvisionOptions.Empty;
        }
        // Runtimes get no ensured entry because their default is null, read as the newest
        // installed.
        var runtimes = await WithinAsync(iosProvisioner.ListRuntimesAsync(false, CancellationToken.None), () => [], cancellationToken).ConfigureAwait(false);
        var deviceTypes = await WithinAsync(iosProvisioner.ListDeviceTypesAsync(false, CancellationToken.None), () => [], cancellationToken).ConfigureAwait(false);
        return new ProvisionOptions([
            new OptionGroup("runtime", "iOS runtime (empty: the newest installed)", OptionKind.Choice, [.. runtimes.Select(r => new OptionValue(r.Identifier, r.Name, true))], null, false),
            new OptionGroup("device_type", "Device type", OptionKind.Choice, [.. Ensure(deviceTypes.Select(t => new OptionValue(t.Name, t.Name, true)), "iPhone 15")], "iPhone 15", true)
        ]);
    }

    /// <summary>The images on disk under the detected SDK, marked installed.</summary>
    private static IReadOnlyList<AndroidEmulator.AndroidSystemImage> Installed(AndroidEmulator.AndroidEmulatorProvisioner android)
    {
        // With no SDK detected, the timeout fallback is empty and only the default image remains.
        var sdk = android.Sdk.DetectedSdkRootOrNull();
        // A scan of the disk lists only images present there, so each is marked installed
        // regardless of what the scan reports.
        return sdk is null ? [] : [.. AndroidEmulator.AndroidEmulatorProvisioner.ScanInstalledSystemImages(sdk).Select(i => i with { Installed = true })];
    }

    /// <summary>The lookup beats the wait or the fallback stands in.</summary>
    private static async Task<IReadOnlyList<T>> WithinAsync<T>(Task<IReadOnlyList<T>> lookup, Func<IReadOnlyList<T>> fallback, CancellationToken cancellationToken)
    {
        try
        {
            // WaitAsync only stops waiting: the lookup keeps running, and it was started with
            // CancellationToken.None, so the caller's token cancels the wait but never the lookup
            // itself.
            return await lookup.WaitAsync(MaxWait, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Only a timeout falls back; a cancelled wait and a failing lookup both propagate to
            // the caller.
            return fallback();
        }
    }

    private static IEnumerable<OptionValue> Ensure(IEnumerable<OptionValue> values, string value)
    {
        var list = values.ToList();
        // A default missing from the lookup is put first as an available choice, so the group's
        // default always names one of its own values; an empty lookup yields just the default.
        return list.Exists(v => v.Value == value) ? list : [new OptionValue(value, value, true), .. list];
    }

    /// <summary>
    ///     The remote VM offer: the cloud provider and the lifecycle, which
    ///     defaults to ```ephemeral```.
    /// </summary>
    private static readonly ProvisionOptions RemoteVm = new([
        new OptionGroup(
            "cloud_provider",
            "Cloud provider",
            OptionKind.Choice,
            [.. RemoteVmDraft.Clouds.Select(c => new OptionValue(c.Item1, c.Item1, true))],
            RemoteVmDraft.DefaultCloud,
            true),
        new OptionGroup("lifecycle", "Lifecycle: persistent stops on Stop, ephemeral terminates, always_on never tears down", OptionKind.Choice,
            [.. RemoteVmDraft.Lifecycles.Select(l => new OptionValue(l.Item1, l.Item1, true))], "ephemeral", true)
    ]);
}
