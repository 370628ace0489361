namespace BridaVan.AppData.Settings;

/// <summary>
/// A value outside the accepted range. Only the key travels with it, not the
/// rejected value.
/// </summary>
public sealed class InvalidSettingValueException(string key, string message) : MachineSettingException(message)
{
    /// <summary>The dotted key the value was rejected for.</summary>
    public string Key { get; } = key;
}
