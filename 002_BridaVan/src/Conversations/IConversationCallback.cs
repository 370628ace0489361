using BridaVan.Messages;

namespace BridaVan.Conversations;

/// <summary>
/// Observation points around the conversation, its control loop (the run against the whole
/// conversation), each step, handler switches, and tool execution. All methods are optional
/// (no-op by default) — override only what you need.
/// </summary>
public interface IConversationCallback
{
    // CONVERSATION LEVEL
    /// <summary>Fired before the first step.</summary>
    ValueTask OnConversationStartAsync(Conversation conversation, CancellationToken cancellationToken = default) => default;

    /// <summary>
    /// Fired after the last step, on both the normal path and when a tool/network exception propagates. Always balanced with <see cref="OnConversationStartAsync"/>.
    /// </summary>
    ValueTask OnConversationEndAsync(Conversation conversation, CancellationToken cancellationToken = default) => default;


    // CONTROL LOOP LEVEL
    /// <summary>Fired before the control loop starts.</summary>
    ValueTask OnControlLoopStartAsync(Conversation conversation, CancellationToken cancellationToken = default) => default;

    /// <summary>
    /// Fired after the control loop finished. Always balanced with <see cref="OnControlLoopStartAsync"/>.
    /// </summary>
    ValueTask OnControlLoopEndAsync(Conversation conversation, CancellationToken cancellationToken = default) => default;

    // STEP LEVEL
    /// <summary>Fired at the start of each step, after pending guidance has been added.</summary>
    ValueTask OnStepStartAsync(Conversation conversation, int stepIndex, CancellationToken cancellationToken = default) => default;

    /// <summary>Fired after a step has finished.</summary>
    ValueTask OnStepEndAsync(Conversation conversation, int stepIndex, StepResult result, CancellationToken cancellationToken = default) => default;

    /// <summary>Fired when the current step handler changes.</summary>
    ValueTask OnHandlerSwitchAsync(Conversation conversation, string fromHandler, string toHandler, CancellationToken cancellationToken = default) => default;

    // TOOL EXECUTION
    /// <summary>Fired before a step's tools run.</summary>
    ValueTask OnToolExecutionStartAsync(Conversation conversation, IReadOnlyList<string> toolNames, CancellationToken cancellationToken = default) => default;

    /// <summary>
    /// Fired after a step's tools have finished.
    /// </summary>
    ValueTask OnToolExecutionEndAsync(Conversation conversation, IReadOnlyList<string> toolNames, CancellationToken cancellationToken = default) => default;

    // TRUNCATION
    /// <summary>Fired after a truncation-summary model call, with its usage.</summary>
    ValueTask OnTruncationSummarizeAsync(Usage usage, CancellationToken cancellationToken = default) => default;
}
