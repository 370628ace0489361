using BridaVan.Messages;

namespace BridaVan.Caching;

/// <summary>
/// In-memory representation of a cache (trajectory) file: metadata plus the recorded
/// tool-use trajectory.
/// </summary>
public sealed class CacheFile
{
    /// <summary>Cache file metadata, validity and execution statistics.</summary>
    public required CacheMetadata Metadata { get; set; }

    /// <summary>The recorded trajectory: the tool-use steps replayed on cached execution.</summary>
    public required IReadOnlyList<ToolUseBlock> Trajectory { get; set; }

    /// <summary>
    /// Runtime-variable parameters referenced within the trajectory, by name.
    /// </summary>
    public Dictionary<string, string> CacheParameters { get; set; } = [];
}
