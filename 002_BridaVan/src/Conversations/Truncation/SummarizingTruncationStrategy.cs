using System.Text.Json;
using BridaVan.Conversations.Tokens;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Conversations.Truncation;

/// <summary>
/// Watches projected token usage as the conversation grows. When it crosses the configured
/// threshold, or the message count exceeds the limit, the strategy asks the model to summarize
/// the older part of the conversation. It then swaps the truncated history to that summary
/// plus the most recent N messages. The full history is preserved separately and never compacted.
///
/// Cache breakpoints: after each append, the cache breakpoint is set on the most recent user
/// message and cleared from the user message before it.
/// </summary>
public class SummarizingTruncationStrategy : ITruncationStrategy
{
    /// <summary>
    /// Sent as the final user turn of the summarization request; the reply's text blocks become the
    /// summary that replaces the older turns.
    /// </summary>
    internal const string SummarizeInstructionPrompt = "Please provide a concise summary of the conversation history above. " +
                                                       "Focus on: key actions taken, results observed, current state, and any pending tasks or errors. " +
                                                       "This summary will replace the earlier conversation history to save context space.";

    /// <summary>
    /// Used only when no context is attached to supply the conversation's own MaxTokens.
    /// </summary>
    internal const int DefaultSummarizeMaxTokens = 8192;

    /// <summary>
    /// Number of consecutive empty summarization attempts tolerated before truncation gives
    /// up and compacts with a placeholder. On failure the full history is kept (the round
    /// ends normally) so a transient summarization failure doesn't lose state.
    /// </summary>
    internal const int MaxConsecutiveEmptySummaries = 2;

    /// <summary>
    /// Summary used for the compaction step when summarization keeps failing on a heavily
    /// overflowing conversation — better to shrink with a placeholder than to keep
    /// overflowing forever.
    /// </summary>
    internal const string FallbackSummaryText =
        "[Earlier conversation history was omitted to conserve context; an automatic summary could not be generated.]";

    /// <summary>
    /// Assistant acknowledgement inserted after the first user message in the compacted
    /// history, so the role alternation (user → assistant → [user: summary]) stays valid.
    /// </summary>
    internal const string OriginalInstructionsAck = "Understood. I'll keep your original instructions in mind.";

    /// <summary>
    /// Assistant acknowledgement inserted after the summary message when the recent window
    /// starts with a user message, again preserving role alternation.
    /// </summary>
    internal const string SummaryAck = "Understood. I'll continue based on the conversation summary above.";

    /// <summary>
    /// Acknowledgement inserted into the summarization request when the stored history ends on
    /// a user message, because the summarization instruction is appended as a user message on
    /// top and two consecutive user messages are rejected.
    /// </summary>
    internal const string RoleAlternationAck = "I understand. Please go ahead.";

    private readonly int _nMessagesToKeep;
    private readonly int _maxMessages;
    private readonly int _absoluteTruncationThreshold;
    private readonly IVlmProvider? _summarizationProviderOverride;
    private readonly ILogger _logger;

    private readonly SimpleTokenCounter _tokenCounter = new();

    /// <summary>Full history — never compacted.</summary>
    private List<Message> _fullHistory = [];

    /// <summary>Replay history — rebuilt after each truncation.</summary>
    private List<Message> _truncatedHistory = [];

    /// <summary>
    /// The first user message of the conversation, captured on append/reset. Preserved
    /// verbatim (as a real user message) at the start of every compacted history so the
    /// model always sees the original instructions.
    /// </summary>
    private Message? _firstUserMessage;

    private protected List<Message> TruncatedHistory
    {
        get => _truncatedHistory;
        set => _truncatedHistory = value;
    }

    private TruncationContext? _context;
    private bool _truncationPending;
    private int _consecutiveEmptySummaries;

    /// <param name="nMessagesToKeep">Recent messages preserved verbatim when compacting (tool-pair-safe boundary).</param>
    /// <param name="maxMessages">Message count that forces a truncation regardless of tokens.</param>
    /// <param name="maxInputTokens">Estimated input-token budget from the model registry.</param>
    /// <param name="truncationThreshold">Fraction of <paramref name="maxInputTokens"/> that triggers summarization.</param>
    /// <param name="summarizationProvider">Optional override provider for the summarization call (cheaper model). Falls back to the conversation provider.</param>
    /// <param name="logger">Logger for truncation events. Null = no logging.</param>
    public SummarizingTruncationStrategy(
        int nMessagesToKeep = 10,
        int maxMessages = 100000,
        int maxInputTokens = 200000,
        double truncationThreshold = 0.56,
        IVlmProvider? summarizationProvider = null,
        ILogger? logger = null
    )
    {
        _nMessagesToKeep = nMessagesToKeep;
        _maxMessages = maxMessages;
        // Cast truncates toward zero: 200000 × 0.56 gives 112000 tokens, and a projected total
        // above that sets the pending flag.
        _absoluteTruncationThreshold = (int)(maxInputTokens * truncationThreshold);
        _summarizationProviderOverride = summarizationProvider;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc/>
    public IReadOnlyList<Message> FullMessages => _fullHistory;

    /// <inheritdoc/>
    public IReadOnlyList<Message> TruncatedMessages => _truncatedHistory;

    /// <inheritdoc/>
    public void Attach(TruncationContext context) => _context = context;

    /// <inheritdoc/>
    public void Reset(IReadOnlyList<Message> messages)
    {
        _firstUserMessage = null;
        _truncationPending = false;
        _consecutiveEmptySummaries = 0;
        // Both lists start as separate copies of the input, so later compaction of the truncated
        // list never alters the full history or the caller's list.
        _fullHistory = [..messages];
        _truncatedHistory = [..messages];
        // The first message may not be a user turn — capture the first actual user message
        // either way.
        foreach (var message in messages)
        {
            CaptureFirstUserMessage(message);
        }
    }

    /// <inheritdoc/>
    public void AppendMessage(Message message)
    {
        // Captured before the append so the very first user message is also kept when the history
        // was reset empty.
        CaptureFirstUserMessage(message);
        _fullHistory.Add(message);
        _truncatedHistory.Add(message);
        // Runs before the token check, so the cache breakpoint moves on every append whether or
        // not truncation follows.
        AfterAppend();

        // Keep it simple: base the check on the projected total of the current truncated
        // history.
        var counts = _tokenCounter.CountTokens(messages: _truncatedHistory);
        // Only flags the need; the summarization call happens later in TruncateIfNeededAsync,
        // keeping appends synchronous.
        if (_truncatedHistory.Count > _maxMessages || counts.Total > _absoluteTruncationThreshold)
        {
            _truncationPending = true;
        }
    }

    /// <inheritdoc/>
    public async ValueTask TruncateIfNeededAsync(CancellationToken cancellationToken = default)
    {
        if (!_truncationPending)
            return;

        // Nothing to compact when the history holds no more than _nMessagesToKeep messages.
        if (_truncatedHistory.Count <= _nMessagesToKeep)
        {
            _logger.LogWarning("Cannot truncate: too few messages in history");
            // The flag is cleared rather than kept, so a new append has to re-flag truncation
            // before it is tried again.
            _truncationPending = false;
            return;
        }

        var provider = _summarizationProviderOverride ?? _context?.VlmProvider;
        if (provider is null)
        {
            _logger.LogWarning("Cannot truncate: no VLM provider available");
            _truncationPending = false;
            return;
        }

        // Checked before the provider call so no summarization tokens are spent while the round is
        // still open; the pending flag stays set for the retry.
        if (HasPendingToolUse(_truncatedHistory))
        {
            // A tool_use is open (agentic round in progress). Truncating would orphan
            // the tool_use/tool_result pair. Try again on the next round.
            _logger.LogDebug("Deferring truncation: last message has pending tool_use");
            return;
        }

        // Everything is in place — actually compact.

        _logger.LogInformation("Summarizing message history");
        // Exceptions other than cancellation are logged and rethrown here, leaving both histories
        // and the pending flag unchanged.
        var summaryResponse = await SummarizeAsync(provider, cancellationToken)
            .ConfigureAwait(false);

        var vault = _context?.SecretVault;
        if (vault is not null)
        {
            // Redaction happens before usage reporting, logging and the summary callback, so none
            // of them see the raw summary text.
            summaryResponse = vault.RedactMessage(summaryResponse);
        }

        if (summaryResponse.Usage is { } usage)
        {
            foreach (var cb in _context?.Callbacks ?? [])
            {
                await cb.OnTruncationSummarizeAsync(usage, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        var summary = ExtractSummaryText(summaryResponse);

        // Whitespace-only output counts as empty, just like a reply with no text blocks at all.
        if (string.IsNullOrWhiteSpace(summary))
        {
            _consecutiveEmptySummaries++;

            _logger.LogWarning(
                "Truncation summary was empty (attempt {Attempt} of {Max}).",
                _consecutiveEmptySummaries,
                MaxConsecutiveEmptySummaries
            );

            // Keep the full history and let the round end normally; the next round retries
            // summarization from the intact history.
            if (_consecutiveEmptySummaries < MaxConsecutiveEmptySummaries)
            {
                _context?.Reporter.AddMessage(
                    "TruncationStrategy",
                    "Summarization returned no text; keeping history intact and retrying next round.",
                    null
                );
                // The counter is not reset, so the next empty result reaches the limit of two and
                // falls through to the placeholder.
                _truncationPending = false;
                return;
            }

            // Summarization kept failing on a genuinely overflowing conversation — giving
            // up on shrinking would leave the next request over the limit too. Compact with
            // a placeholder (original instructions and the recent window are still kept).
            _context?.Reporter.AddMessage(
                "TruncationStrategy",
                "Summarization returned no text repeatedly; compacting with a placeholder summary.",
                null
            );
            summary = FallbackSummaryText;
            summaryResponse = Message.Assistant(FallbackSummaryText);
        }

        // Any usable summary, or the fallback, restarts the count of empty attempts.
        _consecutiveEmptySummaries = 0;

        _context?.Reporter.AddMessage(
            "TruncationStrategy",
            JsonSerializer.Serialize(summaryResponse, BridaVanJsonContext.Default.Message),
            null
        );
        var onSummary = _context?.Options.OnTruncationSummary;
        if (onSummary is not null)
        {
            await onSummary(summaryResponse, cancellationToken).ConfigureAwait(false);
        }

        // Find a safe cut point: move toward the start until we hit a message that carries
        // no tool_result. This guarantees we never cut between a tool_use and its matching
        // tool_result.
        var cut = _truncatedHistory.Count - _nMessagesToKeep;
        // Stops at index 0, so the first message is never treated as a cut point. With 30 messages
        // and 10 to keep, the search starts at index 20.
        while (cut > 0 && HasOrphanedToolResults(_truncatedHistory[cut]))
        {
            cut--;
        }

        // A summary was already produced and reported at this point; it is discarded, and the
        // history stays uncompacted until the next flagged append.
        if (cut <= 0)
        {
            _logger.LogWarning("Cannot truncate: no safe cut point found");
            _truncationPending = false;
            return; // Can't safely truncate — mid-tool loop
        }

        // The recent window may hold more than _nMessagesToKeep messages when the cut had to move
        // back past tool results.
        var recentMessages = _truncatedHistory.Slice(cut, _truncatedHistory.Count - cut);

        _truncatedHistory = BuildTruncatedMessages(summary, recentMessages);
        _truncationPending = false;
        AfterTruncate();
    }

    // Hooks for subclasses. AfterAppend runs after a new message has been added to
    // _truncatedHistory and moves the cache breakpoint by default; AfterTruncate runs after
    // _truncatedHistory has been replaced by the rebuilt history and does nothing by default.
    private protected virtual void AfterAppend() => MoveCacheBreakpoint();

    private protected virtual void AfterTruncate()
    {
    }

    private async Task<Message> SummarizeAsync(IVlmProvider provider, CancellationToken cancellationToken)
    {
        // Works on a copy so that the bridging acknowledgement and the instruction prompt never
        // end up in the stored history.
        var summarizationHistory = _truncatedHistory.ToList();
        // The summarize call appends a user instruction on top of the stored history — two
        // consecutive user messages would be an invalid request (the API rejects that shape).
        if (summarizationHistory.Count > 0 &&
            summarizationHistory[^1].Role == MessageRole.User)
        {
            summarizationHistory.Add(Message.Assistant(RoleAlternationAck));
        }

        summarizationHistory.Add(Message.User(SummarizeInstructionPrompt));

        // Mirror the conversation's request options so the request shape matches the
        // conversation round.
        var request = new CreateMessageRequest
        {
            Messages = summarizationHistory,
            MaxTokens = _context?.Options.MaxTokens ?? DefaultSummarizeMaxTokens,
            System = _context?.Options.System,
            Tools = _context?.Tools.ToDefinitions(),
            Thinking = _context?.Options.Thinking,
            ProviderOptions = _context?.Options.ProviderOptions,
        };

        try
        {
            return await provider.CreateMessageAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var message = $"Truncation failed with error: {ex.Message}";

            _logger.LogError(ex, "Truncation failed");
            _context?.Reporter.AddMessage("TruncationStrategy", message, null);
            throw;
        }
    }

    private List<Message> BuildTruncatedMessages(string summary, List<Message> recent)
    {
        var result = new List<Message>();

        // Preserve the original user instructions verbatim (as a real user message, not
        // merely paraphrased in the summary), followed by an assistant acknowledgement so
        // the alternation (user → assistant → [user: summary]) stays valid.
        if (_firstUserMessage is not null)
        {
            // If the first user message also lies in the recent window, it appears twice; if it is
            // null, the result starts with the summary as a user message.
            result.Add(_firstUserMessage);
            result.Add(Message.Assistant(OriginalInstructionsAck));
        }

        result.Add(Message.User(summary));

        // If recent starts with a user message, add a bridging acknowledgement so
        // the role alternation stays valid.
        if (recent.Count > 0 && recent[0].Role == MessageRole.User)
        {
            result.Add(Message.Assistant(SummaryAck));
        }

        result.AddRange(recent);
        return result;
    }

    /// <summary>
    /// Set the cache breakpoint on the most recent user message in the current truncated
    /// history and clear the cache control on the user message before it.
    /// </summary>
    private void MoveCacheBreakpoint()
    {
        var userMessages = 0;
        for (var i = _truncatedHistory.Count - 1; i >= 0 ; i--)
        {
            if (_truncatedHistory[i].Role is MessageRole.User)
            {
                userMessages++;
                switch (userMessages)
                {
                    case 1:
                    {
                        // The breakpoint is placed on a new Message instance stored back in the
                        // list; only the truncated history gets the change, and the full history
                        // keeps the original.
                        _truncatedHistory[i] = MessageCacheControl.SetCacheBreakpoint(_truncatedHistory[i]);
                        break;
                    }
                    default:
                    {
                        _truncatedHistory[i] = MessageCacheControl.ClearCacheControl(_truncatedHistory[i]);
                        // Returns after the second user message from the end; any older
                        // breakpoints left from earlier compactions are left untouched.
                        return;
                    }
                }
            }
        }
    }

    private void CaptureFirstUserMessage(Message message)
    {
        if (_firstUserMessage is null && message.Role is MessageRole.User)
        {
            _firstUserMessage = message;
        }
    }

    /// <summary>
    /// A user message containing a <see cref="ToolResultBlock"/> is "orphaned" from
    /// its matching tool_use (in the previous assistant message) if cut there. Cutting there
    /// would produce an invalid conversation and the API would reject the request.
    /// </summary>
    private static bool HasOrphanedToolResults(Message message)
    {
        // Only user messages can carry tool results here; a cut index that lands on an assistant
        // message always counts as safe.
        return message.Role is MessageRole.User &&
               message.Content.Any(block => block is ToolResultBlock);
    }

    /// <summary>
    /// True if the last message is an assistant message with open tool_use blocks. Truncating
    /// here would leave a tool_use without a matching tool_result, which the API rejects.
    /// </summary>
    private static bool HasPendingToolUse(List<Message> messages)
    {
        if (messages.Count > 0 && messages[^1].Role == MessageRole.Assistant)
        {
            return messages[^1].Content.Any(block => block is ToolUseBlock);
        }

        return false;
    }

    private static string ExtractSummaryText(Message response)
    {
        var texts = response.Content
            .OfType<TextBlock>()
            .Select(block => block.Text);
        return string.Join("\n", texts);
    }
}
