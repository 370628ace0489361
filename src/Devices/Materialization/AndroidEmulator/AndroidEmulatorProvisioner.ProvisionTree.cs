using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Declarations;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    public string ProviderId => Id;

    public bool Supports(TargetSpec target) =>
        target is { Type: TargetType.Local, Platform: Platform.Android, Form: FormFactor.Handheld };

    /// <summary>The instance for the spec's named AVD; a spec without a system image names an
    /// existing AVD.</summary>
    public IInstance Resolve(
        ProvisionSpec spec,
        DeviceRef.ProfileRef profile)
    {
        var own = Own(spec);
        // Whether a system image is present decides who owns the AVD. With no image the
        // provisioner never creates it and only uses an existing one.
        var create = own.SystemImage is null ? CreatedBy.External : CreatedBy.Provisioner;
        var avd = HandleOf(own);
        return new AndroidEmulatorInstance(this, spec, DeviceRef.ForInstance(profile, ProviderId, avd), create);
    }

    public IInstance Reconstruct(ProvisionLease lease)
        => new AndroidEmulatorInstance(this, lease);
}
