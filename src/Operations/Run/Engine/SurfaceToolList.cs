namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The tools one target was equipped with; each becomes its own surface_tools row.
/// </summary>
public sealed record SurfaceToolList(string Target, IReadOnlyList<string> Tools)
{
}
