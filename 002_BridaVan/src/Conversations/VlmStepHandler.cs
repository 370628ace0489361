using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using BridaVan.Conversations.Callbacks;
using BridaVan.Conversations.OpenTelemetry;
using BridaVan.Conversations.Truncation;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Conversations;

/// <summary>
///     Agent-specific step handler that calls VlmProvider, handles responses, and manages truncation.
/// </summary>
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
[SuppressMessage("ReSharper", "ConvertIfStatementToReturnStatement")]
public sealed class VlmStepHandler(
    ILogger? logger = null
) : IStepHandler
{
    /// <summary>
    /// Any tool whose name starts with this prefix is treated as a handoff. The match is ordinal,
    /// so it is case-sensitive.
    /// </summary>
    internal const string SwitchHandlerToolPrefix = "switch_speaker";
    private const string NoToolFeedback =
        "No tool name was provided in your response. Please provide a valid tool call.";
    private readonly ILogger _logger = logger ?? NullLogger.Instance;

    public string Name => "AgentSpeaker";

    /// <summary>
    /// Outcomes: Done when no user turn is pending or the reply has no tool use. Continue when the
    /// reply uses a tool. Failed on max tokens, context overflow or refusal. Handoff on a switch
    /// tool. Every path except the idle check returns the model's reply so it enters history.
    /// </summary>
    public async Task<StepResult> ExecuteStepAsync(
        Conversation conversation,
        CancellationToken cancellationToken = default
    )
    {
        // Check truncation BEFORE calling LLM to respect the context window limit
        var truncationStrategy = conversation.TruncationStrategy;

        // Skip API call if last message is not from user
        // This second check is needed to make the conversation cancellable while waiting for a user input
        if (!(truncationStrategy.FullMessages.Count > 0
              && truncationStrategy.FullMessages[^1].Role == Role.User))
        {
            _logger.LogDebug("Last message not from user, nothing to do");
            return new StepResult { Status = StepStatus.Done };
        }

        // Truncation runs only after a pending user turn is confirmed, so an idle step never
        // triggers summarization.
        await truncationStrategy.TruncateIfNeededAsync(cancellationToken).ConfigureAwait(false);
        var options = conversation.Options;
        var assistantMessage = await conversation.VlmProvider
            .CreateMessageAsync(
                new CreateMessageRequest
                {
                    Messages = truncationStrategy.TruncatedMessages,
                    Tools = conversation.Tools.ToDefinitions(),
                    MaxTokens = options.MaxTokens,
                    System = options.System,
                    Thinking = options.Thinking,
                    ToolChoice = options.ToolChoice,
                    Temperature = options.Temperature,
                    ProviderOptions = options.ProviderOptions
                },
                cancellationToken
            )
            .ConfigureAwait(false);

        switch (assistantMessage.StopReason)
        {
            case StopReason.MaxTokens:
                _logger.LogError(
                    "Model stopped due to reaching the maximum token limit of {MaxTokens} tokens",
                    options.MaxTokens
                );
                // The cut-off reply is still added so history shows what the model produced before
                // failing.
                return new StepResult
                {
                    Status = StepStatus.Failed,
                    MessagesToAdd = [assistantMessage]
                };

            case StopReason.ModelContextWindowExceeded:
                _logger.LogError("Model stopped because the conversation exceeded its context window");
                return new StepResult
                {
                    Status = StepStatus.Failed,
                    MessagesToAdd = [assistantMessage]
                };

            case StopReason.Refusal:
                _logger.LogError(
                    "Model refused to process the request (category: {Category}, explanation: {Explanation})",
                    assistantMessage.StopDetails?.Category ?? "n/a",
                    assistantMessage.StopDetails?.Explanation ?? "n/a"
                );
                return new StepResult
                {
                    Status = StepStatus.Failed,
                    MessagesToAdd = [assistantMessage]
                };

            default:
                var hasToolUse = assistantMessage.Content.Any(block => block is ToolUseBlock);

                // Handle inconsistent stop_reason and content
                // ToolResultMessage requires tool_use blocks in the preceding assistant message,
                // so return Continue and inject a plain user-message follow-up to re-prompt cleanly.
                if (assistantMessage.StopReason == StopReason.ToolUse && !hasToolUse)
                {
                    _logger.LogWarning(
                        "Model returned stop_reason 'tool_use' but content contains no tool_use blocks"
                    );

                    // A reply with no content is replaced by a fixed text block so the appended
                    // assistant message is never empty. A reply with any content is kept as is.
                    var cleanAssistant = assistantMessage.Content.Count > 0
                        ? assistantMessage
                        : assistantMessage with
                        {
                            Content =
                                [
                                    new TextBlock { Text = "I need to use a tool for this task." }
                                ]
                        };

                    // The feedback ends history on a user turn, so the next step calls the model
                    // again instead of returning Done.
                    return new StepResult
                    {
                        Status = StepStatus.Continue,
                        MessagesToAdd =
                        [
                            cleanAssistant,
                            Message.User(NoToolFeedback)
                        ]
                    };
                }

                // Check for handoff by tool name only
                var handoffTool = assistantMessage.Content.OfType<ToolUseBlock>()
                    .FirstOrDefault(block => block.Name.StartsWith(SwitchHandlerToolPrefix, StringComparison.Ordinal));

                // Only the first matching tool block is used. Other tool calls in the same reply
                // stay in the added message but do not change the outcome.
                if (handoffTool != null)
                {
                    // A missing speaker_name gives an empty NextHandler, and a missing
                    // speaker_context gives null. A value of the wrong JSON type throws.
                    var handoffHandler = handoffTool.Input["speaker_name"]?.GetValue<string>() ?? "";
                    var handoffContext = handoffTool.Input["speaker_context"]?.AsObject();
                    return new StepResult
                    {
                        Status = StepStatus.Handoff,
                        NextHandler = handoffHandler,
                        HandoffContext = handoffContext,
                        MessagesToAdd = [assistantMessage]
                    };
                }

                // This covers all remaining stop reasons. A tool use keeps the loop going so its
                // result can follow, and anything else ends the conversation.
                return new StepResult
                {
                    Status = hasToolUse
                        ? StepStatus.Continue
                        : StepStatus.Done,
                    MessagesToAdd = [assistantMessage]
                };
        }
    }
}
