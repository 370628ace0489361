namespace BridaVan.Conversations;

/// <summary>
/// Represents the status of a conversation step
/// </summary>
public enum StepStatus
{
    /// <summary>
    /// Continue the conversation
    /// </summary>
    Continue,

    /// <summary>
    /// End the conversation - task is done
    /// </summary>
    Done,

    /// <summary>
    /// Conversation failed
    /// </summary>
    Failed,

    /// <summary>
    /// Hand off control to another speaker
    /// </summary>
    Handoff
}
