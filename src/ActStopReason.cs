namespace BridaVan;

/// <summary>
/// Why the agent tool-use loop ended.
/// </summary>
public enum ActStopReason
{
    /// <summary>Finished normally.</summary>
    Done,

    /// <summary>Ended with an error.</summary>
    Failed,

    /// <summary>Hit the configured maximum number of agent steps.</summary>
    MaxStepsReached
}
