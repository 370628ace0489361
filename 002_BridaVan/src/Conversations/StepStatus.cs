namespace BridaVan.Conversations;

/// <summary>
/// Outcome of a single agent turn, i.e. one LLM round-trip including any tool executions
/// it triggered. Determines whether the conversation loop continues, stops, or hands
/// control back to the runner.
/// </summary>
public enum StepStatus
{
    /// <summary>
    /// The agent produced tool calls, which must be executed before the next
    /// LLM round-trip.
    /// </summary>
    Continue,

    /// <summary>
    /// The agent is finished with the task: its turn ended with plain text (the task's
    /// final result). Stops the conversation loop.
    /// </summary>
    Done,

    /// <summary>
    /// The agent turn failed.
    /// </summary>
    Failed,

    /// <summary>
    /// The agent requested an out-of-turn handback to the runner
    /// (e.g. as part of a speaker switch).
    /// </summary>
    Handoff,

}
