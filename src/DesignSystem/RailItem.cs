namespace BridaVan.DesignSystem;

/// <summary>A page in the product rail. Order in the list decides order on screen.</summary>
/// <param name="StartsGroup">Draw a divider above this item.</param>
public sealed record RailItem(string Label, string Icon, string Url, bool StartsGroup = false,
    string? Tour = null, bool Updating = false);
