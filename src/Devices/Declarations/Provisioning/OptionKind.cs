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
    FreeText,
    /// <summary>One value picked from the listed choices.</summary>
    Choice,
    /// <summary>Free text.</summary>
    Text,
    /// <summary>One value of a fixed list.</summary>
    Enum,
    /// <summary>On or off.</summary>
    Boolean
}
