namespace BridaVan.DesignSystem;

/// <summary>
/// Options for registering the BridaVan design system.
/// </summary>
/// <param name="ShowGallery">
/// Whether the component gallery is enabled.
/// </param>
public sealed record DesignSystemOptions(bool ShowGallery);
