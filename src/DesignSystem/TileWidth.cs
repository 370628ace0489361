namespace BridaVan.DesignSystem;

/// <summary>The smallest width of a tile in a <see cref="Components.TileGrid"/>; only Narrow changes the grid.</summary>
public enum TileWidth
{
    Wide,
    Narrow,
    Compact,
}
