using BridaVan.Messages;

namespace BridaVan.Caching;

/// <summary>
/// On-disk representation of a cached trajectory (the JSON file the
/// <c>CacheExecutor</c> loads): metadata plus the replayed steps.
/// </summary>
public sealed class CacheFile
{
    /// <summary>Validity and quality metadata recorded alongside the trajectory.</summary>
    public required CacheMetadata Metadata { get; set; }

    /// <summary>
    /// The recorded trajectory: the tool-use blocks the <c>CacheExecutor</c> replays instead of
    /// the agent, each carrying the visual representation recorded for visual validation.
    /// </summary>
    public required IReadOnlyList<ToolUseBlock> Trajectory { get; set; }

    /// <summary>
    /// The parameters the trajectory contains, keyed by name.
    /// </summary>
    public Dictionary<string, string> CacheParameters { get; set; } = new();
}
