namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// The platform of a connected companion device, as reported by the controller.
/// </summary>
public enum CompanionPlatform
{
    /// <summary>
    /// Platform values as the controller reports them for a companion device.
    /// </summary>
    Ios,
    Android,

    /// <summary>No companion platform reported (the capability sets then add no settling scroll).</summary>
    None,
}
