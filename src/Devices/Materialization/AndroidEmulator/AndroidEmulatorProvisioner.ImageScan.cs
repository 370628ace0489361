using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// The emulator name this spec names: <see cref="DefaultAvdName"/> when it names none.
    /// </summary>
    private static string HandleOf(AndroidProvisionSpec spec) =>
        spec.AvdName is [] ? DefaultAvdName : spec.AvdName;

    /// <summary>
    /// The Android spec, or a wrong-provisioner throw.
    /// </summary>
    private static AndroidProvisionSpec Own(ProvisionSpec spec) =>
        spec as AndroidProvisionSpec ?? throw new ArgumentException(
            $"{nameof(AndroidEmulatorProvisioner)} was handed a {spec.GetType().Name}.",
            nameof(spec));

    /// <summary>
    /// The default profile offered for an empty form: a local emulator created on first Start.
    /// </summary>
    public Task<IReadOnlyList<DeviceProfile>> SuggestDefaultsAsync(CancellationToken cancellationToken = default)
    {
        // Persistent lifecycle together with a system image means the provisioner creates this AVD
        // the first time it starts.
        var profile = new DeviceProfile
        {
            Kind = ProviderId,
            Id = "android-emulator",
            Name = "Android Emulator",
            Description = "Local emulator, created on first Start",
            Icon = "smartphone",
            Client = new AndroidClientSpec(""),
            Provision = new AndroidProvisionSpec(
                Lifecycle.Persistent,
                null,
                DefaultAvdName,
                DefaultSystemImage,
                DefaultDeviceProfile),
        };
        return Task.FromResult<IReadOnlyList<DeviceProfile>>([profile]);
    }
}
