namespace BridaVan;

/// <summary>
///     The reason an <see cref="AgentBase.ActAsync(string, AgentOptions?, System.Threading.CancellationToken)"/>
///     task finished. Corresponds to <c>StopReason</c> in the Python SDK.
/// </summary>
public enum ActStopReason
{
    /// <summary>
    ///     The agent signalled that it completed the task successfully.
    /// </summary>
    Done,

    /// <summary>
    ///     The agent signalled that it could not complete the task and did not request validation.
    /// </summary>
    Failed,

    /// <summary>
    ///     The agent loop exhausted its configured maximum of agent loop steps.
    /// </summary>
    MaxStepsReached,
}
