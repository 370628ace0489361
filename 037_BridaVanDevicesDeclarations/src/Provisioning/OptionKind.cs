namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>The UI control kind for a discovered option.</summary>
public enum OptionKind
{
    /// <summary>
    /// This picks which input control the UI renders for an option.
    /// </summary>
    SingleSelect,
    MultiSelect,
    Number,
    Toggle,
    FreeText
}
