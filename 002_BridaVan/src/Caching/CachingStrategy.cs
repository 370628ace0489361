namespace BridaVan.Caching;

/// <summary>
/// Represents the caching strategy for trajectory execution.
/// </summary>
public enum CachingStrategy
{
    /// <summary>
    /// Records all trajectory step tool use for later playback.
    /// Can be played back with /execute command.
    /// Note: continue_cache will fail when using this strategy since the agent must be able to update the cache during resume (amongst other reasons).
    /// </summary>
    Record,

    /// <summary>
    /// Executes trajectory steps from cached version.
    /// Can resume from last position when agent stops.
    /// </summary>
    Execute,

    /// <summary>
    /// Automatically determines whether to record or execute based on cache state.
    /// If no cached trajectory is found (outdated or not yet recorded), records the trajectory.
    /// When executing a cached trajectory, the client verifies if the execution was successful and the agentic system (LLM) can provide a fix if needed.
    /// </summary>
    Auto
}
