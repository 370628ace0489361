using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;
using BridaVan.Devices.Declarations.Drafts;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Materialization.Idp;
using IdpLifecycle = BridaVan.Devices.Declarations.Provisioning.Lifecycle;

namespace BridaVan.Devices.Profiles;

// A remote VM device's draft - the settings the Device Center's editor and an editor file name.
internal static class RemoteVmDraft
{
    public const string CloudProvider = "cloud_provider";
    public const string Lifecycle = "lifecycle";
    public const string Preset = "preset";
    public const string MachineType = "machine_type";
    public const string SourceImage = "source_image";
    public const string DiskSizeGb = "disk_size_gb";
    public const string TerminationMinutes = "termination_minutes";

    // The cloud providers by number.
    private const int GoogleCloudProvider = 0;
    private const int AwsProvider = 1;
    private const int AzureProvider = 2;

    public static string DefaultCloud => CloudName(AzureProvider);

    public const string DefaultLifecycle = "ephemeral";

    // What a new remote VM starts from.
    private const int DefaultDiskSizeGb = 60;
    private const int DefaultTerminationMinutes = 120;
    private const string CustomLifecycle = "custom";
    public static IReadOnlyList<string> Names { get; } =
        ["cloud_provider", "lifecycle", "preset", "machine_type", "source_image", "disk_size_gb", "termination_minutes"];

    // Each cloud provider's name in a draft, and its number.
    public static IReadOnlyList<(string Name, int Number)> Clouds { get; } =
        [
            ("google_cloud", GoogleCloudProvider),
            ("aws", AwsProvider),
            ("azure", AzureProvider)
        ];

    public static IReadOnlyList<(string Name, string Preset)> Lifecycles { get; } =
        [
            ("persistent", "Persistent"),
            ("ephemeral", "Ephemeral"),
            ("always_on", "AlwaysOn")
        ];

    // The spec a draft is layered over when no remote VM is stored.
    private static readonly IdpProvisionSpec New = new(IdpLifecycle.Ephemeral, null, AzureProvider)
    {
        DiskSizeGb = DefaultDiskSizeGb,
        TerminationMinutes = DefaultTerminationMinutes
    };

    public static ProfileBuildResult Build(DeviceIdentity identity, IReadOnlyDictionary<string, string> values)
    {
        var settings = new DraftSettings(values, DeviceDraftKind.RemoteDevice, Names);
        if (settings.Error is { } unrecognized)
        {
            return ProfileBuildResult.Fail(unrecognized);
        }

        try
        {
            // A stored device whose provision is not an IDP spec counts as new, so the
            // preset-or-machine check below applies.
            var current = identity.StoredDevice?.Provision as IdpProvisionSpec;
            var spec = Spec(settings, current);

            // A new remote VM needs a preset, or both a machine type and a source image.
            if (current == null && spec.PresetId == null &&
                (spec.InstanceType == null || spec.SourceImage == null))
            {
                return ProfileBuildResult.Fail(
                    "A remote VM needs a preset, or a machine_type and a source_image, as the IDP console lists them." );
            }
            return DeviceDrafts.RemoteVm(identity, spec);
        }
        catch (FormatException exception)
        {
            return ProfileBuildResult.Fail(exception.Message);
        }
    }

    // The remote VM's settings, with cloud providers and lifecycles by their names.
    public static IEnumerable<DeviceSetting> SettingsOf(IdpProvisionSpec spec) =>
        [
            new DeviceSetting(CloudProvider, CloudName(spec.CloudProvider)),
            new DeviceSetting(Lifecycle, LifecycleName(spec.Lifecycle)),
            new DeviceSetting(Preset, spec.PresetId),
            new DeviceSetting(MachineType, spec.InstanceType),
            new DeviceSetting(SourceImage, spec.SourceImage),
            new DeviceSetting(DiskSizeGb, Number(spec.DiskSizeGb)),
            new DeviceSetting(TerminationMinutes, Number(spec.TerminationMinutes))
        ];

    private static IdpProvisionSpec Spec(DraftSettings settings, IdpProvisionSpec? stored)
    {
        var current = stored ?? New;
        // The cloud is matched by name or by its number, e.g. "aws" or "1". A blank value keeps
        // the current cloud.
        var cloudProvider = settings.Text(CloudProvider, null) is { } named ? CloudOf(named) : current.CloudProvider;
        // A different cloud cannot keep the old machine.
        var changed = cloudProvider == current.CloudProvider
            ? current
            : current with
            {
                CloudProvider = cloudProvider,
                PresetId = null,
                PresetName = null,
                InstanceType = null,
                SourceImage = null
            };

        // The lifecycle is read from the unchanged spec; a cloud switch does not affect it.
        var lifecycle = ProfileEditorLifecycle.FromPreset(LifecyclePreset(settings, current), current.Lifecycle);
        return Machine(settings, changed) with
        {
            Lifecycle = lifecycle,
            TerminationMinutes = settings.Optional(TerminationMinutes, current.TerminationMinutes)
        };
    }

    // A preset and a machine type with its source image exclude each other: a kept preset would override the
    // machine just saved.
    private static IdpProvisionSpec Machine(DraftSettings settings, IdpProvisionSpec spec) =>
        settings.Text(Preset, spec.PresetId) is { } preset
            ? spec with
            {
                PresetId = preset,
                PresetName = preset == spec.PresetId ? spec.PresetName : null,
                InstanceType = null,
                SourceImage = null,
                DiskSizeGb = null
            }
            : spec with
            {
                PresetId = null,
                PresetName = null,
                InstanceType = settings.Text(MachineType, spec.InstanceType),
                SourceImage = settings.Text(SourceImage, spec.SourceImage),
                DiskSizeGb = settings.Optional(DiskSizeGb, spec.DiskSizeGb)
            };

    // The lifecycle preset the draft names, or the current one's. An unknown name is refused with the names that
    // are known.
    private static string LifecyclePreset(DraftSettings settings, IdpProvisionSpec start) =>
        settings.Text(Lifecycle, null) is { } named &&
        !string.Equals(named, CustomLifecycle, StringComparison.OrdinalIgnoreCase)
            ? Lifecycles.FirstOrDefault(l => string.Equals(l.Name, named, StringComparison.OrdinalIgnoreCase)).Preset
                ?? throw new FormatException($"{Lifecycle} is {string.Join(", ", Lifecycles.Select(l => l.Name))}, not '{named}'.")
            : ProfileEditorLifecycle.PresetName(start.Lifecycle);

    private static int CloudOf(string named)
    {
        foreach (var (name, number) in Clouds)
        {
            // A draft may give the cloud's number as text as well as its name.
            if (string.Equals(name, named, StringComparison.OrdinalIgnoreCase) ||
                named == number.ToString(CultureInfo.InvariantCulture))
            {
                return number;
            }
        }
        throw new FormatException(
            $"{CloudProvider} is {string.Join(", ", Clouds.Select(c => c.Name))}, not '{named}'.");
    }

    /// <summary>
    /// A number with no known cloud is shown as its digits, which CloudOf reads back only if it is
    /// 0, 1 or 2.
    /// </summary>
    private static string CloudName(int number) =>
        Clouds.FirstOrDefault(c => c.Number == number).Name ?? number.ToString(CultureInfo.InvariantCulture);

    // A lifecycle that no named preset is, is called custom.
    private static string LifecycleName(IdpLifecycle lifecycle)
    {
        var preset = ProfileEditorLifecycle.PresetName(lifecycle);
        // The default tuple's Name is null for a preset outside Lifecycles, which selects custom.
        // Custom keeps the current lifecycle in LifecyclePreset.
        return Lifecycles.FirstOrDefault(l => l.Preset == preset).Name ?? CustomLifecycle;
    }

    private static string? Number(int? value) => value?.ToString(CultureInfo.InvariantCulture);
}
