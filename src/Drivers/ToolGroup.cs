namespace BridaVan.Drivers;

/// <summary>One accessor's tools, e.g. <c>Mouse</c> → <c>[move, click\, …]</c>.</summary>
public sealed class ToolGroup
{
    public required string Name { get; init; }
    /// <summary>
    /// Required, with no empty-list default as in Tool; initializers must set it.
    /// </summary>
    public required IReadOnlyList<Tool> Tools { get; init; }
}
