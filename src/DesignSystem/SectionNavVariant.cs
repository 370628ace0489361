namespace BridaVan.DesignSystem;

/// <summary>How a <see cref="Components.SectionNav"/> lays out its links.</summary>
public enum SectionNavVariant
{
    List,
    Sidebar,
    Inline,
}
