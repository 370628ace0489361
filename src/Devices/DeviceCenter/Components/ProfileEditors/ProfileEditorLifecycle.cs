namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

using BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// The provision lifecycle as the editors see it: two dropdown selections — what happens
/// when a device connects and when it disconnects. Shared by every type's editor so the
/// wording stays identical across them.
/// </summary>
public static class ProfileEditorLifecycle
{
    /// <summary>
    /// These values are both the selection ids FromPreset matches and the labels PresetName
    /// returns, so renaming one changes both.
    /// </summary>
    public const string Persistent = "Persistent";
    public const string Ephemeral = "Ephemeral";
    /// <summary>
    /// AlwaysOn and Persistent differ only on disconnect, Keep versus Stop, and both use Ensure on
    /// connect.
    /// </summary>
    public const string AlwaysOn = "AlwaysOn";
    /// <summary>
    /// Any other selection string, or Custom with no stored lifecycle, makes FromPreset return
    /// Lifecycle.Persistent.
    /// </summary>
    public const string Custom = "Custom";

    /// <summary>The preset a lifecycle reads as, or "Custom" for any other combination.</summary>
    public static string PresetName(Lifecycle l) => (l.OnConnect, l.OnDisconnect) switch
    {
        (CreatePolicy.Ensure, TeardownPolicy.Keep) => AlwaysOn,
        (CreatePolicy.Ensure, TeardownPolicy.Stop) => Persistent,
        (CreatePolicy.Create, TeardownPolicy.Destroy) => Ephemeral,
        _ => Custom,
    };

    /// <summary>
    /// The lifecycle a selection stands for: the three presets map to the built-in
    /// constants; "Custom" keeps the stored lifecycle, falling back to Persistent when
    /// there is nothing stored to keep.
    /// </summary>
    public static Lifecycle FromPreset(string preset, Lifecycle? stored = null) => preset switch
    {
        Ephemeral => Lifecycle.Ephemeral,
        AlwaysOn => Lifecycle.AlwaysOn,
        Custom when stored is not null => stored,
        _ => Lifecycle.Persistent,
    };

    /// <summary>The Custom option's label, showing what is stored.</summary>
    public static string CustomLabel(Lifecycle stored) => stored is null
        ? $"{Custom}"
        : $"{Custom} — {stored.OnConnect} on Start, {stored.OnDisconnect} on Stop";
}
