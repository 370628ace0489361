namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Where an Android package's toolchain comes from.
/// </summary>
public enum ToolchainSource
{
    /// <summary>
    /// Taken from the machine's own installation.
    /// </summary>
    Installed,

    /// <summary>
    /// Unpacked from a download.
    /// </summary>
    Downloaded
}
