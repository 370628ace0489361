namespace BridaVan.AppData.Settings;

/// <summary>
/// The settings document stayed locked by another update for the whole bounded wait.
/// </summary>
public sealed class SettingBusyException(string document, TimeSpan? elapsed = default) : MachineSettingException("The setting document could not be locked, because another update stayed busy.")
{
    /// <summary>The document file name, never the folder it lives in.</summary>
    public string Document { get; } = document;
}
