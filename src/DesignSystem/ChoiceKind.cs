namespace BridaVan.DesignSystem;

/// <summary>Whether a <see cref="Components.ChoiceCard"/> is one of a radio group or a checkbox.</summary>
public enum ChoiceKind
{
    Radio,
    Checkbox,
}
