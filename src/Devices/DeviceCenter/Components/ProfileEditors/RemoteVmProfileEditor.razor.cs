using System.Globalization;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.DeviceCenter.Components.ProfileFields;
using BridaVan.Devices.Materialization.Idp;
using BridaVan.Devices.Profiles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Editor for a remote VM profile; fields are held as text and parsed only at build time, so
/// partial input never throws while typing.
/// </summary>
public class RemoteVmProfileEditor : ProfileEditorBase
{
    private const string DefaultDiskSizeGb = "60";
    private const string DefaultTerminationMinutes = "120";

    /// <summary>
    /// Provider is kept as text for the field; the same 2 is the fallback when the text does not
    /// parse in Provision.
    /// </summary>
    private string _cloudProvider = 2.ToString(CultureInfo.InvariantCulture);
    private string _presetId = "";
    private string _machineType = "";
    private string _sourceImage = "";
    private string _diskSizeGb = DefaultDiskSizeGb;
    private string _terminationMinutes = DefaultTerminationMinutes;
    private string _lifecycle = "Ephemeral";
    private PhaseTimeouts? _timeouts;
    private int? _connectTimeoutMs;
    private IdpProvisionSpec? _stored;

    /// <summary>With nothing recorded, Connect counts from this.</summary>
    private static readonly TimeSpan ConnectDefault =
        new Declarations.Specs.AgentOSClientSpec("localhost", Declarations.Specs.AgentOSClientSpec.DefaultControllerPort, false, null).ConnectLimit();

    /// <summary>
    /// Blank or whitespace-only input becomes null; other input is trimmed, e.g. " n2 " gives "n2".
    /// </summary>
    private static string? Text(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Invariant culture keeps parsing the same across locales; blank or non-numeric text, or
    /// values beyond int range, give null rather than failing.
    /// </summary>
    private static int? Number(string value) =>
        int.TryParse(Text(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "bridavan-device-editor-provisioning");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<RemoteVmFields>(3);
            section.AddComponentParameter(4, "StoredLifecycle", _stored?.Lifecycle);
            section.AddComponentParameter(5, "CloudProvider", _cloudProvider);
            section.AddComponentParameter(6, "CloudProviderChanged",
                EventCallback.Factory.Create<string>(this, value => _cloudProvider = value));
            section.AddComponentParameter(7, "Preset", _presetId);
            section.AddComponentParameter(8, "PresetChanged",
                EventCallback.Factory.Create<string>(this, value => _presetId = value));
            section.AddComponentParameter(9, "MachineType", _machineType);
            section.AddComponentParameter(10, "MachineTypeChanged",
                EventCallback.Factory.Create<string>(this, value => _machineType = value));
            section.AddComponentParameter(11, "SourceImage", _sourceImage);
            section.AddComponentParameter(12, "SourceImageChanged",
                EventCallback.Factory.Create<string>(this, value => _sourceImage = value));
            section.AddComponentParameter(13, "DiskSizeGb", _diskSizeGb);
            section.AddComponentParameter(14, "DiskSizeGbChanged",
                EventCallback.Factory.Create<string>(this, value => _diskSizeGb = value));
            section.AddComponentParameter(15, "TerminationMinutes", _terminationMinutes);
            section.AddComponentParameter(16, "TerminationMinutesChanged",
                EventCallback.Factory.Create<string>(this, value => _terminationMinutes = value));
            section.AddComponentParameter(17, "Lifecycle", _lifecycle);
            section.AddComponentParameter(18, "LifecycleChanged",
                EventCallback.Factory.Create<string>(this, value => _lifecycle = value));
            section.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n\n");
        builder.OpenComponent<SectionContent>(20);
        builder.AddComponentParameter(21, "SectionName", "bridavan-device-editor-timeouts");
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<TimeoutFields>(23);
            section.AddComponentParameter(24, "Operations", IdpInstanceOperations.All);
            section.AddComponentParameter(25, "ConnectDefault", ConnectDefault);
            section.AddComponentParameter(26, "Timeouts", _timeouts);
            section.AddComponentParameter(27, "TimeoutsChanged",
                EventCallback.Factory.Create<PhaseTimeouts?>(this, value => _timeouts = value));
            section.AddComponentParameter(28, "ConnectTimeoutMs", _connectTimeoutMs);
            section.AddComponentParameter(29, "ConnectTimeoutMsChanged",
                EventCallback.Factory.Create<int?>(this, value => _connectTimeoutMs = value));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _connectTimeoutMs = InitialConnectTimeoutMs;
        if (InitialDevice?.Provision is IdpProvisionSpec stored)
        {
            _stored = stored;
            _cloudProvider = stored.CloudProvider.ToString(CultureInfo.InvariantCulture);
            _presetId = stored.PresetId ?? "";
            _machineType = stored.InstanceType ?? "";
            _sourceImage = stored.SourceImage ?? "";
            // A stored null leaves the field empty instead of showing the default, so saving again
            // keeps it null.
            _diskSizeGb = stored.DiskSizeGb?.ToString(CultureInfo.InvariantCulture) ?? "";
            _terminationMinutes = stored.TerminationMinutes?.ToString(CultureInfo.InvariantCulture) ?? "";
            _lifecycle = ProfileEditorLifecycle.PresetName(stored.Lifecycle);
            _timeouts = stored.TimeoutMs;
        }
    }

    public override ProfileBuildResult Build(
        string id, string name, string? description, string? devicePrompt
    ) => DeviceDrafts.RemoteVm(
        Identity(id, name, description, devicePrompt, _connectTimeoutMs),
        Provision());

    private IdpProvisionSpec Provision()
    {
        // Any non-blank preset id makes the preset the source of machine type, image and disk
        // size.
        var fromPreset = !string.IsNullOrWhiteSpace(_presetId);
        var presetId = Text(_presetId);
        var lifecycle = ProfileEditorLifecycle.FromPreset(_lifecycle, _stored?.Lifecycle);
        // Building on the stored spec with a with-expression keeps its other members as they were;
        // a new profile starts from the chosen lifecycle.
        var stored = _stored ?? new IdpProvisionSpec(lifecycle);
        // With a preset, machine type, image and disk size are cleared even if their fields still
        // hold text, so the preset alone decides them.
        return stored with
        {
            Lifecycle = lifecycle,
            TimeoutMs = _timeouts,
            CloudProvider = Number(_cloudProvider) ?? 2,
            InstanceType = fromPreset ? null : Text(_machineType),
            SourceImage = fromPreset ? null : Text(_sourceImage),
            DiskSizeGb = fromPreset ? null : Number(_diskSizeGb),
            PresetId = presetId,
            PresetName = presetId == stored.PresetId ? stored.PresetName : null,
            TerminationMinutes = Number(_terminationMinutes),
        };
    }
}
