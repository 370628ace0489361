namespace BridaVan.DesignSystem;

/// <summary>The column width of a <see cref="Components.CenteredStage"/>: Medium, Wide, or narrow for anything else.</summary>
public enum StageWidth
{
    Narrow,
    Medium,
    Wide,
    Xl,
}
