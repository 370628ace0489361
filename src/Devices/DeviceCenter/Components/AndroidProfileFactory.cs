using BridaVan.Devices.Declarations;
using BridaVan.Devices.Materialization.Adb;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

namespace BridaVan.Devices.DeviceCenter.Components;

/// <summary>Turns a phone adb reports into an Android device profile.</summary>
public static class AndroidProfileFactory
{
    /// <summary>
    /// A blank name takes the phone's model; the id comes from the name and gets a numeric
    /// suffix while one of <paramref name="existingIds"/> holds it.
    /// </summary>
    public static Profile FromAdbDevice(AdbDeviceInfo device, IReadOnlyCollection<string> existingIds,
        string? name, string? description, string? devicePrompt)
    {
        string shown = string.IsNullOrWhiteSpace(name) ? device.DisplayName : name.Trim();
        string baseId = ProfileNaming.Slugify(shown);
        string id = baseId;
        for (int n = 2; existingIds.Contains(id); n++) id = $"{baseId}-{n}";
        return DeviceDrafts.AndroidDevice(new DeviceIdentity(id, shown, description, devicePrompt), device.Serial).Profile!;
    }
}
