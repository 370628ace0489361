namespace BridaVan.DesignSystem;

/// <summary>A titled group of links in the page sidebar.</summary>
public sealed record SectionGroup(string Title, IReadOnlyList<SectionLink> Links);
