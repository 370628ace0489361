namespace BridaVan.DesignSystem;

/// <summary>The scale of a <see cref="Components.Stat"/>'s numeral, rendered as its is-{size} class.</summary>
public enum StatSize
{
    Regular,
    Compact,
    Prominent,
}
