namespace BridaVan.AppData.Settings;

/// <summary>Base for failures of the machine settings.</summary>
public abstract class MachineSettingException(string message, Exception? innerException = null)
    : Exception(message, innerException);
