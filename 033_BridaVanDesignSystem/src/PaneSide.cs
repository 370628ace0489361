namespace BridaVan.DesignSystem;

/// <summary>The side of the window a pane sits on.</summary>
public enum PaneSide
{
    Left,
    Right,
}
