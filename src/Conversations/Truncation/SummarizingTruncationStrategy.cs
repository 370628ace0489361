using BridaVan.Conversations.Tokens;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Conversations.Truncation;

/// <summary>
/// A truncation strategy that uses the VLM itself to summarize older conversation history
/// when the estimated static-plus-message token total crosses the configured threshold.
/// </summary>
public class SummarizingTruncationStrategy : ITruncationStrategy
{
    /// <summary>
    /// The system message used to request a conversation summary from the VLM.
    /// </summary>
    internal const string SummarizeInstructionPrompt =
        "Please provide a concise summary of the conversation history above. " +
        "Focus on: key actions taken, results observed, current state, and any pending tasks or errors. " +
        "This summary will replace the earlier conversation history to save context space.";

    /// <summary>
    /// Default maximum tokens to request for the summary response.
    /// Overridden by <see cref="TruncationContext.Options"/> MaxTokens when set.
    /// </summary>
    internal const int DefaultSummarizeMaxTokens = 8192;

    /// <summary>
    /// Consecutive empty-summary truncations tolerated before a fallback summary is used.
    /// </summary>
    internal const int MaxConsecutiveEmptySummaries = 2;

    /// <summary>
    /// Neutral summary text substituted after repeated empty summarization responses.
    /// </summary>
    internal const string FallbackSummaryText =
        "[Earlier conversation history was omitted to conserve context; an automatic summary could not be generated.]";

    /// <summary>
    /// Acknowledgment paired after a standalone original <see cref="MessageRole.User"/> instruction.
    /// </summary>
    internal const string OriginalInstructionsAck =
        "Understood. I'll keep your original instructions in mind.";

    /// <summary>
    /// Acknowledgment paired after the summary message when the kept tail starts with <see cref="MessageRole.User"/>.
    /// </summary>
    internal const string SummaryAck =
        "Understood. I'll continue based on the conversation summary above.";

    /// <summary>
    /// Acknowledgment inserted before the summarization request when the history ends with a user message.
    /// </summary>
    internal const string RoleAlternationAck =
        "I understand. Please go ahead.";

    /// <summary>
    /// Messages in the tail that are never summarized; truncation is skipped when the history is no
    /// longer than this.
    /// </summary>
    private readonly int _nMessagesToKeep;
    private readonly int _maxMessages;
    private readonly int _absoluteTruncationThreshold;
    private readonly SimpleTokenCounter _tokenCounter = new();
    private readonly IVlmProvider? _summarizationProviderOverride;
    private readonly ILogger _logger;

    /// <summary>
    /// Full conversation history including messages removed from the truncated working history.
    /// </summary>
    private List<Message> _fullHistory = [];

    /// <summary>
    /// Compressed working list sent to the model (summary plus recent messages and anchor pairs).
    /// </summary>
    private List<Message> _truncatedHistory = [];

    /// <summary>
    /// Compressed working list sent to the model (summary plus recent messages and anchor pairs).
    /// </summary>
    private protected List<Message> TruncatedHistory => _truncatedHistory;

    /// <summary>
    /// The first <see cref="MessageRole.User"/> message in the session, preserved verbatim across truncations
    /// so the original instructions stay available after their active position is dropped.
    /// </summary>
    private Message? _firstUserMessage;

    /// <summary>
    /// Dependencies and settings read from the agent at run time.
    /// </summary>
    private TruncationContext? _context;

    /// <summary>
    /// Set when a truncation should run before the next model request.
    /// </summary>
    private bool _truncationPending;

    /// <summary>
    /// Counts truncations whose summarization attempt returned no text, reset by a usable summary.
    /// Once it reaches <see cref="MaxConsecutiveEmptySummaries"/> one neutral fallback is sent.
    /// </summary>
    private int _consecutiveEmptySummaries;

    /// <summary>
    /// Base hooks built from the attached run context and the configured logger.
    /// </summary>
    private AgentHookSet Hooks => new(_context?.Hooks, _logger);

    /// <summary>
    /// Initializes a new instance of the <see cref="SummarizingTruncationStrategy"/> class.
    /// </summary>
    /// <param name="nMessagesToKeep">
    /// The number of most recent messages to keep uncompressed.
    /// </param>
    /// <param name="maxMessages">
    /// The maximum number of messages allowed before truncation is triggered.
    /// </param>
    /// <param name="maxInputTokens">
    /// The maximum input token count considered in inference. Used with <paramref name="truncationThreshold"/> to compute
    /// the absolute token limit — sum of static tokens (system prompt + tool definitions) and per-message token counts.
    /// </param>
    /// <param name="truncationThreshold">
    /// The fraction of <paramref name="maxInputTokens"/> at which truncation is triggered (0.0–1.0).
    /// </param>
    /// <param name="summarizationProvider">
    /// An optional separate VLM provider for summarization. If <c>null</c>,
    /// the agent's provider is used.
    /// </param>
    /// <param name="logger">
    /// An optional logger. When <c>null</c>, a no-op logger is used.
    /// </param>
    public SummarizingTruncationStrategy(
        int nMessagesToKeep = 10,
        int maxMessages = 100_000,
        int maxInputTokens = TruncationDefaults.MaxInputTokens,
        double truncationThreshold = TruncationDefaults.Threshold,
        IVlmProvider? summarizationProvider = null,
        ILogger? logger = null
    )
    {
        _nMessagesToKeep = nMessagesToKeep;
        _maxMessages = maxMessages;
        // With the defaults, 200,000 × 0.56 gives a limit of 112,000 estimated tokens; the cast
        // truncates any fraction.
        _absoluteTruncationThreshold = (int)(maxInputTokens * truncationThreshold);
        _summarizationProviderOverride = summarizationProvider;
        _logger = logger ?? NullLogger.Instance;
    }


    /// <inheritdoc />
    public IReadOnlyList<Message> FullMessages => _fullHistory;

    /// <inheritdoc />
    public IReadOnlyList<Message> TruncatedMessages => TruncatedHistory;

    /// <inheritdoc />
    public void Attach(TruncationContext context) => _context = context;

    /// <inheritdoc />
    public void Reset(IReadOnlyList<Message> messages)
    {
        _firstUserMessage = null;
        _truncationPending = false;
        _consecutiveEmptySummaries = 0;
        // Both lists are copied so later appends never mutate the caller's list.
        _fullHistory = [.. messages];
        _truncatedHistory = [.. messages];
        // Rescanning restores the pinned first user message for the new history.
        foreach (var message in messages)
        {
            CaptureFirstUserMessage(message);
        }
    }

    /// <inheritdoc />
    public void AppendMessage(Message message)
    {
        CaptureFirstUserMessage(message);
        _fullHistory.Add(message);
        TruncatedHistory.Add(message);
        // The hook runs before counting, so tokens are measured after any media stripping.
        AfterAppend();

        // The static system and tool tokens are counted together with the messages.
        var totalTokens = _tokenCounter.CountTokens(
            system: _context?.Options.System,
            tools: _context?.Tools.ToDefinitions(),
            messages: TruncatedHistory);
        if (TruncatedHistory.Count > _maxMessages ||
            totalTokens.Total > _absoluteTruncationThreshold)
        {
            // Truncation is only flagged here and runs later in TruncateIfNeededAsync, outside the
            // append path.
            _truncationPending = true;
        }
    }

    /// <inheritdoc />
    public async ValueTask TruncateIfNeededAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_truncationPending)
        {
            return;
        }

        var provider = ProviderForTruncation();
        if (provider is null)
        {
            // A null provider either clears the pending flag or defers with it still set,
            // depending on the reason.
            return;
        }

        var response = await RequestSummaryAsync(provider, cancellationToken)
            .ConfigureAwait(false);

        if (UsableSummary(response) is not { } usableSummary)
        {
            // An empty summary below the retry limit leaves the history unchanged.
            return;
        }

        var (summary, summaryMessage) = usableSummary;

        // Any usable result, including the fallback, resets the empty counter.
        _consecutiveEmptySummaries = 0;
        AnnounceSummary(summaryMessage);

        var cutIndex = FindSafeCut();
        // A cut at zero would summarize nothing, so the pending flag is cleared instead of
        // retrying each request.
        if (cutIndex <= 0)
        {
            _logger.LogWarning("Cannot truncate: no safe cut point found");
            _truncationPending = false;
            return;
        }

        var recentMessages = TruncatedHistory.Skip(cutIndex).ToList();
        _truncatedHistory = BuildTruncatedMessages(summary, recentMessages);
        _truncationPending = false;
        // Runs only after the list was replaced, letting subclasses drop indexes into the old
        // list.
        AfterTruncate();
    }

    /// <summary>
    /// Resolves the VLM provider for summarization, or clears the pending flag when none is available.
    /// </summary>
    private IVlmProvider? ProviderForTruncation()
    {
        if (TruncatedHistory.Count <= _nMessagesToKeep)
        {
            _logger.LogWarning("Cannot truncate: too few messages in history");
            _truncationPending = false;
            return null;
        }

        var providerToUse = _summarizationProviderOverride ?? _context?.VlmProvider;
        if (providerToUse is null)
        {
            _logger.LogWarning("Cannot truncate: no VLM provider available");
            _truncationPending = false;
            return null;
        }

        // The pending flag stays set, so truncation is retried once the tool result arrives.
        if (HasPendingToolUse(TruncatedHistory))
        {
            _logger.LogDebug("Deferring truncation: last message has pending tool_use");
            return null;
        }

        return providerToUse;
    }

    /// <summary>
    /// Requests a summary from the VLM. The completed response is redacted against the agent's
    /// secret vault before it is announced, and its usage is reported to the run context.
    /// </summary>
    private async Task<Message> RequestSummaryAsync(
        IVlmProvider provider,
        CancellationToken cancellationToken
    )
    {
        _logger.LogInformation("Summarizing message history");

        var summaryMessage = await SummarizeAsync(provider, cancellationToken).ConfigureAwait(false);

        // Redaction happens before the summary is announced or stored.
        if (_context?.SecretVault is { } vault)
        {
            summaryMessage = vault.RedactMessage(summaryMessage);
        }

        if (summaryMessage.Usage is { } summarizationUsage)
        {
            _context?.OnSummarizationUsage?.Invoke(summarizationUsage);
        }

        return summaryMessage;
    }

    /// <summary>
    /// Returns the summary text and message when usable, or <c>null</c> when truncation should retry.
    /// </summary>
    /// <remarks>
    /// A truncation whose response carries no text raises nothing toward the hooks and
    /// leaves the history uncompressed, so that it never reaches a user as an empty summary message.
    /// After two consecutive empty attempts a neutral fallback summary is substituted so the history is
    /// still compressed instead of being retried on every request.
    /// </remarks>
    private System.ValueTuple<string, Message>? UsableSummary(Message response)
    {
        var summary = ExtractSummaryText(response);
        if (!string.IsNullOrWhiteSpace(summary))
        {
            return (summary, response);
        }

        _consecutiveEmptySummaries++;
        _logger.LogWarning(
            "Truncation summary was empty (attempt {Attempt} of {Max}).",
            _consecutiveEmptySummaries,
            MaxConsecutiveEmptySummaries
        );

        // The first empty attempt clears the pending flag; only a later append that crosses the
        // limit again tries once more.
        if (_consecutiveEmptySummaries < MaxConsecutiveEmptySummaries)
        {
            _truncationPending = false;
            return null;
        }

        // The fallback is built as a new message because the empty response has no text to keep.
        return (FallbackSummaryText, Message.Assistant(FallbackSummaryText));
    }

    /// <summary>
    /// Publishes the redacted summarization response to the truncation hooks.
    /// </summary>
    private void AnnounceSummary(Message response)
    {
        Hooks.Raise(sink => sink.OnTruncationSummary(response));
    }

    /// <summary>
    /// Returns the safe cut index into <see cref="TruncatedHistory"/>, adjusted so no orphaned tool results remain.
    /// </summary>
    private int FindSafeCut()
    {
        // Example: 30 messages with 10 kept gives a cut at 20; it moves earlier while the message
        // at the cut carries tool results.
        var cutIndex = TruncatedHistory.Count - _nMessagesToKeep;
        // Starting the tail at a user tool-result message would separate it from its tool use in
        // the summarized part.
        while (cutIndex > 0 && HasOrphanedToolResults(TruncatedHistory[cutIndex]))
        {
            cutIndex--;
        }

        return cutIndex;
    }

    /// <summary>
    /// Called after a non-truncating message append. Subclasses can override to transform
    /// <see cref="TruncatedHistory"/> in response to the just-appended message.
    /// </summary>
    private protected virtual void AfterAppend() =>
        MoveCacheBreakpoint();

    /// <summary>
    /// Called after a successful summary replaced <see cref="TruncatedHistory"/>.
    /// </summary>
    private protected virtual void AfterTruncate()
    {
    }

    /// <summary>
    /// Requests a conversation summary from the VLM.
    /// </summary>
    private async Task<Message> SummarizeAsync(
        IVlmProvider provider,
        CancellationToken cancellationToken
    )
    {
        // A copy is sent, so the acknowledgment and instruction are never added to the working
        // history.
        var messagesToSend = TruncatedHistory.ToList();

        // Roles must alternate before the summarization instruction is appended as a user message.
        if (messagesToSend.Count > 0 && messagesToSend[^1].Role == MessageRole.User)
        {
            messagesToSend.Add(Message.Assistant(RoleAlternationAck));
        }

        messagesToSend.Add(Message.User(SummarizeInstructionPrompt));

        var request = new CreateMessageRequest
        {
            Messages = messagesToSend,
            MaxTokens = _context?.Options.MaxTokens ?? DefaultSummarizeMaxTokens,
            System = _context?.Options.System,
            Tools = _context?.Tools.ToDefinitions(),
            Thinking = _context?.Options.Thinking,
            ProviderOptions = _context?.Options.ProviderOptions,
        };

        return await ModelCall
            .SendAsync(provider, request, Hooks, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the truncated history: optional pinned first user message, optional placement acknowledgment,
    /// summary, optional alternation acknowledgment, then the recent tail from <see cref="TruncatedHistory"/>.
    /// </summary>
    private List<Message> BuildTruncatedMessages(string summary, List<Message> recent)
    {
        var result = new List<Message>();

        // The pinned instruction and its acknowledgment keep user and assistant turns alternating
        // before the summary.
        if (_firstUserMessage is { } firstUser)
        {
            result.Add(firstUser);
            result.Add(Message.Assistant(OriginalInstructionsAck));
        }

        // The summary is sent as a user turn, so an assistant acknowledgment follows when the tail
        // also starts with a user.
        result.Add(Message.User(summary));

        if (recent.Count > 0 && recent[0].Role == MessageRole.User)
        {
            result.Add(Message.Assistant(SummaryAck));
        }

        result.AddRange(recent);
        return result;
    }

    /// <summary>
    /// Moves the cache breakpoint to the last user message by clearing the cache control of the
    /// user message before it.
    /// </summary>
    private void MoveCacheBreakpoint()
    {
        // Counts user messages seen from the end: zero is the newest, one the one before it.
        var lastUserMessageIndex = -1;
        for (var messageIndex = TruncatedHistory.Count - 1; messageIndex >= 0; messageIndex--)
        {
            if (TruncatedHistory[messageIndex].Role != MessageRole.User)
            {
                continue;
            }

            lastUserMessageIndex++;
            if (lastUserMessageIndex == 0)
            {
                // The newest user message gets the breakpoint and the loop continues to the
                // previous user message.
                TruncatedHistory[messageIndex] = MessageCacheControl.SetCacheBreakpoint(TruncatedHistory[messageIndex]);
                continue;
            }

            // Only the previous user message is cleared, since earlier markers were already
            // cleared by previous appends.
            TruncatedHistory[messageIndex] = MessageCacheControl.ClearCacheControl(TruncatedHistory[messageIndex]);
            break;
        }
    }

    /// <summary>
    /// Records the first user message once so it can be preserved across truncations.
    /// </summary>
    private void CaptureFirstUserMessage(Message message)
    {
        // Only the first user message is kept; later ones never replace it.
        if (_firstUserMessage is null && message.Role == MessageRole.User)
        {
            _firstUserMessage = message;
        }
    }

    /// <summary>
    /// Returns whether the message contains orphaned tool results.
    /// </summary>
    private static bool HasOrphanedToolResults(Message message) =>
        message.Role == MessageRole.User && message.Content.Any(b => b is ToolResultBlock);

    /// <summary>
    /// Returns whether the last message carries an unanswered tool use.
    /// </summary>
    private static bool HasPendingToolUse(List<Message> messages) =>
        messages.Count > 0 &&
        messages[^1].Role == MessageRole.Assistant &&
        messages[^1].Content.Any(b => b is ToolUseBlock);

    /// <summary>
    /// Extracts plain text from a summarization response.
    /// </summary>
    private static string ExtractSummaryText(Message response) =>
        string.Join("\n", response.Content.OfType<TextBlock>().Select(b => b.Text));

}
