using BridaVan.Messages;
using System.Text.Json.Nodes;

namespace BridaVan.Conversations;

/// <summary>
/// A step handler composes around the conversation messages to change its transcript. Handlers
/// hand off to another handler by returning a handoff result, which makes the conversation call
/// <see cref="Conversation.SwitchHandlerAsync"/>.
/// </summary>
public interface IStepHandler
{
    /// <summary>
    /// Used as the registration key and as the handoff target. StepResult.NextHandler must match it
    /// exactly, since lookup uses the dictionary's default case-sensitive comparer. An unknown name
    /// makes SwitchHandlerAsync throw.
    /// </summary>
    string Name { get; }

    /// <summary>Executes one turn of the loop and returns its result: the produced message(s), next status and optional handoff.</summary>
    Task<StepResult> ExecuteStepAsync(Conversation conversation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether this handler can act in the current conversation (default: yes).
    /// </summary>
    bool CanHandle(Conversation conversation) => true;

    /// <summary>
    /// Called when switching <i>to</i> this handler (<see cref="Conversation.SwitchHandlerAsync"/>),
    /// carrying optional JSON handoff context (see <see cref="StepResult.HandoffContext"/>).
    /// A handler may use it to add an initial message; others ignore it.
    /// </summary>
    ValueTask OnActivateAsync(JsonObject context, CancellationToken cancellationToken = default) => default;
}
