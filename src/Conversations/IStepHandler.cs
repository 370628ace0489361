using System.Text.Json.Nodes;
using BridaVan.Messages;

namespace BridaVan.Conversations;

/// <summary>The result of a single conversation turn, reported back to the
/// speaker loop.</summary>
public sealed record StepResult
{
    /// <summary>
    /// The turn's status — the handler's contract with the loop.
    /// </summary>
    public required StepStatus Status { get; init; }

    /// <summary>The messages appended to the history on completion.</summary>
    public IReadOnlyList<Message> MessagesToAdd { get; init; } = [];

    /// <summary>The requested next speaker's name, when
    /// <see cref="Status"/> is <see cref="StepStatus.Handoff"/>, else
    /// <c>null</c>.</summary>
    public string? NextHandler { get; init; }

    /// <summary>The context object forwarded with a switch to a speaker,
    /// else <c>null</c>.</summary>
    public JsonObject? HandoffContext { get; init; }
}

/// <summary>
/// A conversation step handler: one speaker of the conversation, whose
/// <see cref="StepResult.Status"/> tells the loop how to go on.
/// </summary>
public interface IStepHandler
{
    /// <summary>
    /// Keep this stable across calls: a handoff's NextHandler identifies the next speaker by name.
    /// </summary>
    string Name { get; }

    /// <summary>Check if this handler can process the given conversation; when
    /// <c>true</c>, <see cref="ExecuteStepAsync"/> is likely to run next.</summary>
    bool CanHandle(Conversation conversation) => true;

    /// <summary>
    /// Model-side failures come back as a result rather than an exception: VlmStepHandler reports
    /// max-token, context-window and refusal stops as Failed and keeps the response in
    /// MessagesToAdd.
    /// </summary>
    Task<StepResult> ExecuteStepAsync(
        Conversation conversation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Hook run once each time this speaker is switched to: the context object
    /// forwarded with the switch is available as <paramref name="context"/>,
    /// <c>null</c> when omitted.
    /// </summary>
    ValueTask OnActivateAsync(
        System.Text.Json.Nodes.JsonObject? context,
        CancellationToken cancellationToken = default) => default;
}
