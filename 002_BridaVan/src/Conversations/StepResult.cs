using BridaVan.Messages;
using System.Text.Json.Nodes;

namespace BridaVan.Conversations;

/// <summary>
/// Outcome of a step handler running one turn.
/// </summary>
public sealed record StepResult
{
    /// <summary>
    /// What to do next: continue with tools, hand off to another handler, finish successfully, or fail.
    /// </summary>
    public required StepStatus Status { get; init; }
    /// <summary>
    /// The message(s) this step produced, appended to the conversation in order. Usually one (assistant);
    /// an agent loop may add more (e.g. a tool-result message).
    /// </summary>
    public IReadOnlyList<Message> MessagesToAdd { get; init; } = [];
    /// <summary>Only set when <see cref="Status"/> is <see cref="StepStatus.Handoff"/>.</summary>
    public string? NextHandler { get; init; }
    /// <summary>
    /// Optional handoff context — a small JSON object (e.g. <c>{"task": "click the menu"}</c>) forwarded to
    /// the new handler's <see cref="IStepHandler.OnActivateAsync"/> so it can add an initial/context message.
    /// Only meaningful with <see cref="StepStatus.Handoff"/>.
    /// </summary>
    public JsonObject? HandoffContext { get; init; }
}
