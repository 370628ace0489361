using BridaVan.Drivers.Provisioning;

namespace BridaVan.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// The three named lifecycle presets a driver-specific profile editor exposes.
/// </summary>
public static class ProfileEditorLifecycle
{
    /// <summary>
    /// Only these two exact policy pairings get their own names; every other pairing is reported as
    /// Persistent.
    /// </summary>
    public static string PresetName(Lifecycle l) =>
        l.OnConnect is CreatePolicy.CreateIfMissing && l.OnDisconnect is TeardownPolicy.DeleteAfter ? "Ephemeral" :
        l.OnConnect is CreatePolicy.RequireExisting && l.OnDisconnect is TeardownPolicy.Keep ? "AlwaysOn" :
        "Persistent";

    /// <summary>
    /// Matching is case-sensitive; unknown or empty text yields Persistent.
    /// </summary>
    public static Lifecycle FromPreset(string preset) => preset switch
    {
        "Ephemeral" => Lifecycle.Ephemeral,
        "AlwaysOn" => Lifecycle.AlwaysOn,
        _ => Lifecycle.Persistent,
    };
}
