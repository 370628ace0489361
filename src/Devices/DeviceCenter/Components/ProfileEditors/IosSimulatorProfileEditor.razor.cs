using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.DeviceCenter.Components.ProfileFields;
using BridaVan.Devices.Materialization.IosSimulator;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Editor for an iOS simulator profile; renders its fields into the shared provisioning and
/// timeouts sections and builds the profile from the entered values.
/// </summary>
public class IosSimulatorProfileEditor : ProfileEditorBase
{
    private string _deviceType = "iPhone 15";
    private string _runtime = "";
    private string _lifecycle = "Persistent";
    private PhaseTimeouts? _timeouts;
    private int? _connectTimeoutMs;
    private IosProvisionSpec? _stored;
    /// <summary>
    /// True when the stored spec has no device type, meaning an existing simulator is used rather
    /// than one created from a type.
    /// </summary>
    private bool _adopted;
    private bool _headless;

    [Inject]
    private DeviceProfileService DeviceProfiles { get; set; } = default!;

    /// <summary>With nothing recorded, Connect counts from this.</summary>
    private static readonly TimeSpan ConnectDefault =
        new Declarations.Specs.IosClientSpec("", false, "localhost", Declarations.Specs.IosClientSpec.DefaultCompanionPort).ConnectLimit();

    /// <summary>
    /// Simulator name derived from the initial profile and the current name, so it follows renames
    /// while editing.
    /// </summary>
    private string Sim => DeviceDrafts.SimName(Initial, Name);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // SectionContent with a given SectionName renders into the matching outlet elsewhere, so
        // these fields appear in the shared editor layout.
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "bridavan-device-editor-provisioning");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<IosSimulatorFields>(3);
            section.AddComponentParameter(4, "SimName", Sim);
            section.AddComponentParameter(5, "Adopted", _adopted);
            section.AddComponentParameter(6, "StoredLifecycle", _stored?.Lifecycle);
            section.AddComponentParameter(7, "DeviceType", _deviceType);
            section.AddComponentParameter(8, "DeviceTypeChanged",
                EventCallback.Factory.Create<string>(this, value => _deviceType = value));
            section.AddComponentParameter(9, "Runtime", _runtime);
            section.AddComponentParameter(10, "RuntimeChanged",
                EventCallback.Factory.Create<string>(this, value => _runtime = value));
            section.AddComponentParameter(11, "Lifecycle", _lifecycle);
            section.AddComponentParameter(12, "LifecycleChanged",
                EventCallback.Factory.Create<string>(this, value => _lifecycle = value));
            section.AddComponentParameter(13, "Headless", _headless);
            section.AddComponentParameter(14, "HeadlessChanged",
                EventCallback.Factory.Create<bool>(this, value => _headless = value));
            section.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n\n");
        builder.OpenComponent<SectionContent>(16);
        builder.AddComponentParameter(17, "SectionName", "bridavan-device-editor-timeouts");
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<TimeoutFields>(19);
            section.AddComponentParameter(20, "Operations", IosSimulatorInstanceOperations.All);
            section.AddComponentParameter(21, "ConnectDefault", ConnectDefault);
            section.AddComponentParameter(22, "Timeouts", _timeouts);
            section.AddComponentParameter(23, "TimeoutsChanged",
                EventCallback.Factory.Create<PhaseTimeouts?>(this, value => _timeouts = value));
            section.AddComponentParameter(24, "ConnectTimeoutMs", _connectTimeoutMs);
            section.AddComponentParameter(25, "ConnectTimeoutMsChanged",
                EventCallback.Factory.Create<int?>(this, value => _connectTimeoutMs = value));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Taken before the stored spec is read so the connect timeout is set even when there is no
        // stored iOS provision.
        _connectTimeoutMs = InitialConnectTimeoutMs;
        if (InitialDevice?.Provision is IosProvisionSpec stored)
        {
            _stored = stored;
            // Adopted is decided from the stored device type before the fallback below replaces a
            // null type with the default.
            _adopted = stored.DeviceType is null;
            _deviceType = stored.DeviceType ?? _deviceType;
            _runtime = stored.Runtime ?? "";
            _headless = stored.Headless;
            _lifecycle = ProfileEditorLifecycle.PresetName(stored.Lifecycle);
            _timeouts = stored.TimeoutMs;
        }
    }

    /// <summary>
    /// Existing profiles are passed along with the draft, so the result can depend on them as well
    /// as on the entered fields.
    /// </summary>
    public override ProfileBuildResult Build(
        string id, string name, string? description, string? devicePrompt
    ) => DeviceDrafts.IosSimulator(
        Identity(id, name, description, devicePrompt, _connectTimeoutMs),
        _deviceType, _runtime, _headless,
        _lifecycle, _timeouts,
        DeviceProfiles.Profiles);
}
