namespace BridaVan.DesignSystem;

/// <summary>The scale of a <see cref="Components.CardTitle"/>, rendered as its is-{size} class.</summary>
public enum CardTitleSize
{
    Panel,
    Small,
    Large,
    Display,
    Hero,
    Step,
}
