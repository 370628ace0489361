namespace BridaVan.AppData.Settings;

/// <summary>
/// The settings document was written by a newer version of BridaVan.
/// </summary>
public sealed class SettingFromNewerVersionException(string document) : MachineSettingException("The setting document was written by a newer version of BridaVan.")
{
    /// <summary>The document file name, never the folder it lives in.</summary>
    public string Document { get; } = document;
}
