using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools;

/// Implemented by a tool that resolves into a set of configured tools, which are
/// substituted in place of the placeholder. Returning an empty list simply drops
/// the placeholder.
public interface IExpandingTool
{
    /// <summary>
    /// The returned tools arrive already configured. The placeholder itself is never loaded as a
    /// tool.
    /// </summary>
    IReadOnlyList<Tool> Expand();
}
