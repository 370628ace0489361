using BridaVan.DeviceCenter.Components.ProfileFields;
using BridaVan.DeviceManagement;
using BridaVan.Drivers.Ios;
using BridaVan.Drivers.Provisioning;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Editor for a managed iOS simulator profile; Build succeeds only on macOS and only when no other
/// simulator profile already uses the same simulator name.
/// </summary>
public class IosSimulatorProfileEditor : ProfileEditorBase
{
    [Inject] private DeviceProfileService DeviceProfiles { get; set; } = null!;

    /// <summary>
    /// Default device type, also used when an existing profile has none or the field is left blank.
    /// </summary>
    private string _deviceType = "iPhone 15";
    private string _runtime = "";
    private bool _headless;
    private string _lifecycle = "Persistent";

    /// The generated simulator name, for display.
    private string Sim => (Initial as IosSimulatorProfile)?.Provision?.Options
        .Get("SimName") ?? ProfileNaming.DeriveSimName(Name);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<IosSimulatorFields>(0);
        builder.AddComponentParameter(1, "SimName", Sim);
        builder.AddComponentParameter(2, "DeviceType", _deviceType);
        builder.AddComponentParameter(3, "DeviceTypeChanged", EventCallback.Factory.Create<string>(this, v => _deviceType = v));
        builder.AddComponentParameter(4, "Runtime", _runtime);
        builder.AddComponentParameter(5, "RuntimeChanged", EventCallback.Factory.Create<string>(this, v => _runtime = v));
        builder.AddComponentParameter(6, "Lifecycle", _lifecycle);
        builder.AddComponentParameter(7, "LifecycleChanged", EventCallback.Factory.Create<string>(this, v => _lifecycle = v));
        builder.AddComponentParameter(8, "Headless", _headless);
        builder.AddComponentParameter(9, "HeadlessChanged", EventCallback.Factory.Create<bool>(this, v => _headless = v));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Edits keep the stored settings; a new profile, or one with no Provision, keeps the field
        // defaults.
        if (Initial is IosSimulatorProfile p && p.Provision is { } s)
        {
            _deviceType = s.Options.Get("DeviceType") ?? "iPhone 15";
            _runtime = s.Options.Get("Runtime") ?? "";
            // Any Headless value other than "true" in any letter case loads as false.
            _headless = string.Equals(s.Options.Get("Headless"), "true", StringComparison.OrdinalIgnoreCase);
            _lifecycle = ProfileEditorLifecycle.PresetName(s.Lifecycle);
        }
    }

    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt)
    {
        if (!OperatingSystem.IsMacOS())
            return ProfileBuildResult.Fail("iOS simulators can only be provisioned on macOS. Add this profile on a Mac.");

        // An edited profile keeps its stored SimName, so renaming it does not change the simulator
        // name; a new profile derives it from the current name.
        var sim = Sim;
        // The profile's own id is skipped so re-saving an edit does not clash with itself; the
        // name match ignores case.
        var clash = DeviceProfiles.Profiles.OfType<IosSimulatorProfile>().Any(i => i.Id != id
            && i.Provision != null && string.Equals(
                i.Provision.Options.Get("SimName"), sim, StringComparison.OrdinalIgnoreCase));
        if (clash)
            return ProfileBuildResult.Fail($"A simulator named '{sim}' already exists. Choose a different profile name.");

        var m = new Dictionary<string, string>
        {
            ["SimName"] = sim,
            ["DeviceType"] = string.IsNullOrWhiteSpace(_deviceType) ? "iPhone 15" : _deviceType.Trim(),
            ["Headless"] = _headless ? "true" : "false",
        };
        // Runtime is written only when given, so a blank field leaves the option out instead of
        // storing an empty string.
        if (!string.IsNullOrWhiteSpace(_runtime)) m["Runtime"] = _runtime.Trim();

        var profile = new IosSimulatorProfile
        {
            Id = id, Name = name,
            Description = Trimmed(description),
            DevicePrompt = Trimmed(devicePrompt),
            Icon = Icon("smartphone"),
            Udid = "",
            Managed = true,
            Provision = new ProvisionSpec(new TargetSpec(TargetType.Vm, Platform.Ios, "", FormFactor.Mobile), "ios", new OptionValues(m),
                ProfileEditorLifecycle.FromPreset(_lifecycle)),
        };
        return ProfileBuildResult.Ok(profile);
    }
}
