namespace BridaVan.DesignSystem;

/// <summary>The color of a <see cref="Components.TextLink"/>; only Muted changes it.</summary>
public enum TextLinkTone
{
    Link,
    Primary,
    Muted,
}
