using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Components.ProfileFields;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// The AndroidEmulator editor: the AVD's system image and device profile (adopt-existing on reopen),
/// plus the emulator lifecycle, per-phase timeouts, and a connect-timeout override.
/// </summary>
public partial class AndroidEmulatorProfileEditor
{
    private bool _headless;
    private string _systemImage = AndroidEmulatorProvisioner.DefaultSystemImage;
    private string _deviceProfile = "pixel_9";
    private string _lifecycle = "Persistent";
    private PhaseTimeouts _timeouts;
    private int? _connectTimeoutMs;
    private AndroidProvisionSpec? _stored;
    private bool _adopted;

    /// <summary>
    /// Computed once from an empty client spec, so it reflects the spec's built-in connect limit,
    /// not any saved override.
    /// </summary>
    private static readonly TimeSpan ConnectDefault = new AndroidClientSpec("").ConnectLimit();

    [Inject]
    private DeviceProfileService DeviceProfiles { get; set; } = null!;

    private string Avd => DeviceDrafts.AvdName(Initial, Name);

    protected override void OnInitialized()
    {
        _connectTimeoutMs = InitialConnectTimeoutMs;
        // Fields keep their defaults unless the reopened device was provisioned as an Android
        // emulator.
        if (InitialDevice?.Provision is AndroidProvisionSpec spec)
        {
            _stored = spec;
            // A stored spec with no system image marks an adopted, already existing AVD; the
            // default image below only fills the field.
            _adopted = spec.SystemImage is null;
            _systemImage = spec.SystemImage ?? AndroidEmulatorProvisioner.DefaultSystemImage;
            _deviceProfile = spec.DeviceDefinition ?? "pixel_9";
            _headless = spec.Headless;
            // Maps the stored lifecycle back to a preset name so the lifecycle field shows a known
            // choice.
            _lifecycle = ProfileEditorLifecycle.PresetName(spec.Lifecycle);
            _timeouts = spec.TimeoutMs;
        }
    }

    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt) =>
        DeviceDrafts.AndroidEmulator(Identity(id, name, description, devicePrompt, _connectTimeoutMs),
            _systemImage, _deviceProfile, _headless, _lifecycle, _timeouts, DeviceProfiles.Profiles);
}
