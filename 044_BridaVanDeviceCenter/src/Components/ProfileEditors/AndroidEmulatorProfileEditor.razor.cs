using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.DeviceCenter.Components.ProfileFields;
using BridaVan.DeviceManagement;
using BridaVan.DeviceManagement.Provisioning;
using BridaVan.Drivers.Android;
using BridaVan.Drivers.Provisioning;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Editor for an emulator that the app provisions itself. The profile is an AndroidDeviceProfile
/// with a ProvisionSpec and no serial.
/// </summary>
public class AndroidEmulatorProfileEditor : ProfileEditorBase
{
    [Inject]
    private DeviceProfileService DeviceProfiles { get; set; } = null!;

    // The AVD name is not an editable field — new profiles derive it
    // from the profile name.
    private string _systemImage = AndroidEmulatorProvisioner.DefaultSystemImage;
    private string _deviceProfile = "pixel_9";
    private bool _headless;
    private string _lifecycle = "Persistent";

    /// <summary>
    /// A saved emulator keeps its stored AVD name, so renaming the profile never points it at a
    /// different emulator. New profiles re-derive the name from Name on each render, so it follows
    /// name edits. The derived name is also the fallback when the stored option is missing.
    /// </summary>
    private string Avd => Initial is AndroidDeviceProfile { Provision: not null } existing
        ? existing.Provision.Options.Get("AvdName")
            ?? ProfileNaming.DeriveAvdName(Name)
        : ProfileNaming.DeriveAvdName(Name);

    protected override void OnInitialized()
    {
        // Only provisioned profiles load values here. Anything else keeps the field defaults.
        if (Initial is AndroidDeviceProfile { Provision: { } provision })
        {
            _systemImage = provision.Options.Get("SystemImage")
                ?? AndroidEmulatorProvisioner.DefaultSystemImage;
            _deviceProfile = provision.Options.Get("DeviceProfile")
                ?? "pixel_9";
            // Only a case-insensitive "true" turns headless on. A missing or any other value reads
            // as false.
            _headless = string.Equals(
                provision.Options.Get("Headless"),
                "true",
                StringComparison.OrdinalIgnoreCase);
            _lifecycle = ProfileEditorLifecycle.PresetName(provision.Lifecycle);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AndroidEmulatorFields>(0);
        builder.AddComponentParameter(1, "AvdName", Avd);
        builder.AddComponentParameter(2, "SystemImage", _systemImage);
        builder.AddComponentParameter(3, "SystemImageChanged",
            EventCallback.Factory.Create<string>(this, (string value) => _systemImage = value));
        builder.AddComponentParameter(4, "DeviceProfile", _deviceProfile);
        builder.AddComponentParameter(5, "DeviceProfileChanged",
            EventCallback.Factory.Create<string>(this, (string value) => _deviceProfile = value));
        builder.AddComponentParameter(6, "Headless", _headless);
        builder.AddComponentParameter(7, "HeadlessChanged",
            EventCallback.Factory.Create<bool>(this, (bool value) => _headless = value));
        builder.AddComponentParameter(8, "Lifecycle", _lifecycle);
        builder.AddComponentParameter(9, "LifecycleChanged",
            EventCallback.Factory.Create<string>(this, (string value) => _lifecycle = value));
        builder.CloseComponent();
    }

    public override ProfileBuildResult Build(
        string id,
        string name,
        string description,
        string devicePrompt)
    {
        // Read once so the clash check and the saved AvdName option use the same value.
        var avd = Avd;

        // AVD names are a global flat namespace: two managed profiles
        // may not point at the same emulator.
        var clash = DeviceProfiles.Profiles
            .OfType<AndroidDeviceProfile>()
            .FirstOrDefault(a =>
                a.Id != id &&
                a.Provision is not null &&
                string.Equals(
                    a.Provision.Options.Get("AvdName"),
                    avd,
                    StringComparison.OrdinalIgnoreCase));
        // The profile's own id is skipped, so re-saving it never clashes with itself. Names
        // compare case-insensitively, so "Pixel" and "pixel" collide.
        if (clash is not null)
            return ProfileBuildResult.Fail(
                $"An emulator named '{avd}' already exists. Choose a different profile name.");

        // A blank image falls back to the default instead of saving an empty option.
        var image = string.IsNullOrWhiteSpace(_systemImage)
            ? AndroidEmulatorProvisioner.DefaultSystemImage
            : _systemImage.Trim();

        // Headless is written as "true"/"false", which OnInitialized reads back
        // case-insensitively.
        var options = new OptionValues(new Dictionary<string, string>
        {
            ["AvdName"] = avd,
            ["SystemImage"] = image,
            ["DeviceProfile"] = _deviceProfile,
            ["Headless"] = _headless ? "true" : "false",
        });

        // Serial stays empty, and the target spec is fixed rather than taken from the form.
        return ProfileBuildResult.Ok(new AndroidDeviceProfile
        {
            Id = id,
            Name = name,
            Description = Trimmed(description),
            DevicePrompt = Trimmed(devicePrompt),
            Icon = Icon("smartphone"),
            Serial = "",
            Provision = new ProvisionSpec(
                new TargetSpec(TargetType.Emulator, Platform.Android, "34", FormFactor.Tablet),
                "android",
                options,
                ProfileEditorLifecycle.FromPreset(_lifecycle)),
        });
    }
}
