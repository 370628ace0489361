namespace BridaVan.DesignSystem;

/// <summary>Where a dragged row would land against a drop target (see <see cref="DropPositions"/>); None and Off draw no line.</summary>
public enum DropPosition
{
    None,
    Before,
    After,
    Off = None,
}
