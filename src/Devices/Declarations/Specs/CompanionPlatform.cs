namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// A platform a companion client can run on.
/// </summary>
public enum CompanionPlatform
{
    /// <summary>
    /// The companion client runs only on mobile platforms.
    /// </summary>
    Ios,
    Android
}
