using System.Text.Json;
using BridaVan.Conversations.Truncation;
using BridaVan.Messages;
using BridaVan.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Conversations;

/// <summary>
/// The inline speaker: sends the conversation to the model and turns the
/// response into a <see cref="StepResult"/> — recording the turn when the
/// model calls tools or stops, asking for a call again when it stops for tool
/// use without naming a tool, and reporting a handoff when the turn calls a
/// speaker's switch tool. Tool execution is the agent's.
/// </summary>
public sealed class VlmStepHandler(ILogger? logger = null) : IStepHandler
{
    /// <summary>The tool-name prefix marking a speaker-switch tool.</summary>
    internal const string SwitchHandlerToolPrefix = "switch_speaker";

    private const string NoToolFeedback = "No tool name was provided in your response. Please provide a valid tool call.";

    private readonly ILogger _logger = logger ?? NullLogger.Instance;

    public string Name => "AgentSpeaker";

    public async Task<StepResult> ExecuteStepAsync(
        Conversation conversation,
        CancellationToken cancellationToken = default)
    {
        var truncationStrategy = conversation.TruncationStrategy;
        // The model is asked only when a user turn is pending; an empty history or a trailing
        // assistant message yields Done with nothing to add, so repeat calls are harmless.
        if (truncationStrategy.FullMessages.Count == 0
            || truncationStrategy.FullMessages[^1].Role != MessageRole.User)
        {   // Nothing to do, as the conversation hasn't progressed since the last result.
            _logger.LogDebug("Last message not from user, nothing to do");
            return new StepResult { Status = StepStatus.Done };
        }

        // Must run before the request, which sends TruncatedMessages rather than the full history.
        await truncationStrategy.TruncateIfNeededAsync(cancellationToken).ConfigureAwait(false);

        var response = await RequestResponseAsync(conversation, cancellationToken).ConfigureAwait(false);

        // Stop-reason failures are checked first, so a response cut at the token limit is Failed
        // even if it carries tool calls.
        return FailedStepFor(response, conversation.Options) ?? NextStepFor(response);
    }

    /// <summary>
    /// Sends the truncated history to the conversation's model through
    /// <see cref="ModelCall"/>, tools and the options' extras attached.
    /// </summary>
    private static Task<Message> RequestResponseAsync(Conversation conversation, CancellationToken cancellationToken)
    {
        var options = conversation.Options;
        // With no tool history, FirstTools and ToolChanges both go out as null.
        var changes = conversation.ToolHistory;
        return ModelCall.SendAsync(
            conversation.VlmProvider,
            new CreateMessageRequest
            {
                Messages = conversation.TruncationStrategy.TruncatedMessages,
                Tools = conversation.Tools.ToDefinitions(),
                FirstTools = changes?.Item1,
                ToolChanges = changes?.Item2,
                MaxTokens = options.MaxTokens,
                System = options.System,
                Thinking = options.Thinking,
                ToolChoice = options.ToolChoice,
                Temperature = options.Temperature,
                ProviderOptions = options.ProviderOptions
            },
            conversation.Hooks,
            cancellationToken);
    }

    /// <summary>
    /// A ready-made <see cref="StepStatus.Failed"/> result for the stop
    /// reasons that end the turn without progress, or <c>null</c> when the
    /// response may proceed.
    /// </summary>
    private StepResult? FailedStepFor(Message response, ActOptions options)
    {
        // Each failed result still carries the response, so the history keeps what the model
        // produced.
        if (response.StopReason == StopReason.MaxTokens)
        {
            _logger.LogError(
                "Model stopped due to reaching the maximum token limit of {MaxTokens} tokens",
                options.MaxTokens);
            return new StepResult { Status = StepStatus.Failed, MessagesToAdd = [response] };
        }

        if (response.StopReason == StopReason.ModelContextWindowExceeded)
        {
            // A completed message, not an error, hence a failed step rather
            // than a thrown exception.
            _logger.LogError("Model stopped because the conversation exceeded its context window");
            return new StepResult { Status = StepStatus.Failed, MessagesToAdd = [response] };
        }

        if (response.StopReason == StopReason.Refusal)
        {
            // The model declined to process the request; this ends the conversation.
            _logger.LogError(
                "Model refused to process the request (category: {Category}, explanation: {Explanation})",
                response.StopDetails?.Category ?? "n/a",
                response.StopDetails?.Explanation ?? "n/a");
            return new StepResult { Status = StepStatus.Failed, MessagesToAdd = [response] };
        }

        return null;
    }

    /// <summary>
    /// The step result for a proceeding response:
    /// <list type="bullet">
    /// <item><description>tool_use without any tool call: ask for the call
    ///   again;</description></item>
    /// <item><description>a speaker-switch tool call with a readable request
    ///   becomes a handoff (<see cref="StepStatus.Handoff"/>);</description></item>
    /// <item><description>any other tool call continues; otherwise
    ///   done.</description></item>
    /// </list>
    /// </summary>
    private StepResult NextStepFor(Message response)
    {
        // Computed once: it decides both the request for a tool call and Continue versus Done.
        var hasToolUseBlock = response.Content.Any(block => block is ToolUseBlock);
        if (response.StopReason == StopReason.ToolUse && !hasToolUseBlock)
        {
            return AskForToolCall(response);
        }

        // Only the first switch call counts. If its input is unreadable, the turn falls through to
        // Continue and the call is left to tool execution like any other.
        if (SpeakerSwitch.FirstIn(response) is { } switchCall && SpeakerSwitch.Read(switchCall.Input) is { } handoff)
        {
            return new StepResult
            {
                Status = StepStatus.Handoff,
                NextHandler = handoff.Speaker,
                HandoffContext = handoff.Context,
                MessagesToAdd = [response]
            };
        }

        // Any tool call means Continue, whatever the stop reason; a turn without tool calls is
        // Done.
        return new StepResult
        {
            Status = hasToolUseBlock ? StepStatus.Continue : StepStatus.Done,
            MessagesToAdd = [response]
        };
    }

    /// <summary>
    /// The model stopped to use tools but named none: this conversation is
    /// not done — record what it has and ask for the call again as a user
    /// turn. An empty response gets a stand-in text block so that the
    /// recorded message is not empty.
    /// </summary>
    private StepResult AskForToolCall(Message response)
    {
        _logger.LogWarning("Model returned stop_reason 'tool_use' but content contains no tool_use blocks");
        // Only a wholly empty response is replaced; one with other blocks, such as text, is
        // recorded as sent.
        var stand = response.Content.Count == 0
            ? response with { Content = [new TextBlock { Text = "I need to use a tool for this task." }] }
            : response;
        // The trailing user message makes the next ExecuteStepAsync call the model again instead
        // of returning Done.
        return new StepResult
        {
            Status = StepStatus.Continue,
            MessagesToAdd = [stand, Message.User(NoToolFeedback)]
        };
    }
}
