namespace BridaVan.Conversations;

/// <summary>
/// Callback interface for conversation events
/// </summary>
public interface IConversationCallback
{
    /// <summary>
    /// Called after a conversation step completes with step result information
    /// </summary>
    /// <param name="conversation">The conversation instance that completed the step</param>
    /// <param name="stepIndex">The current step index in the conversation</param>
    /// <param name="result">The step result</param>
    /// <param name="cancellationToken">Cancellation token to cancel the callback</param>
    ValueTask OnStepEndAsync(Conversation conversation, int stepIndex, StepResult result, CancellationToken cancellationToken = default);
}
