namespace BridaVan.Projects.Forge;

/// <summary>
/// What a forge run produces.
/// </summary>
public enum ForgeKind
{
    Test,
    Prompt,
    Tool,
}
