using BridaVan.Conversations;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;

namespace BridaVan.Operations.Run.Engine.InFlightGuidance;

/// <summary>
/// Reviews the conversation after every cadence-th step and queues a prefixed guidance or stop
/// message for the agent.
/// </summary>
public sealed class InFlightGuideCallback : IConversationCallback
{
    /// <summary>Timeout for the In-Flight Guidance call. When it expires, the check is
    /// recorded as skipped for that step and nothing is injected.</summary>
    public static readonly TimeSpan GuideTimeout = TimeSpan.FromSeconds(90);

    /// <summary>Prefix on the message it injects, so a guide nudge can be told apart
    /// from other messages.</summary>
    public const string MessagePrefix = "[In-Flight Guidance] ";

    private readonly InFlightGuide _guide;
    private readonly IVlmProvider _reviewerProvider;
    private readonly int _cadence;
    private readonly ConversationBuffer _buffer;
    private readonly TimeSpan _guideTimeout;

    /// <summary>The current test definition, passed to the guide so it knows the objective
    /// when the reviewer reads the conversation.</summary>
    public string CurrentTestDefinition { get; set; } = "";

    public InFlightGuideCallback(
        InFlightGuide guide,
        IVlmProvider reviewerProvider,
        Configuration.InFlightGuidanceConfig config,
        ConversationBuffer buffer,
        TimeSpan? guideTimeout = null)
    {
        _guide = guide;
        _reviewerProvider = reviewerProvider;
        // A configured cadence of zero or less is raised to 1, so the guide then reviews after
        // every step and the modulo never divides by zero.
        _cadence = Math.Max(1, config.Cadence);
        _buffer = buffer;
        _guideTimeout = guideTimeout ?? GuideTimeout;
    }

    public async ValueTask OnStepEndAsync(
        Conversation conversation,
        int stepIndex,
        StepResult result,
        CancellationToken cancellationToken = default)
    {
        // Only every _cadence-th step is checked, counted from one: with a cadence of 3, steps 2,
        // 5, 8… (zero-based) trigger a review.
        if (_cadence < 1 || (stepIndex + 1) % _cadence != 0) return;

        try
        {
            // The linked source ends the guide call on either the caller's cancellation or the
            // guide timeout; the catch below uses the caller's token to tell the two apart.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(_guideTimeout);

            var assessment = await _guide.GuideAsync(
                CurrentTestDefinition, conversation.TruncationStrategy.TruncatedMessages,
                _reviewerProvider, timeoutCts.Token).ConfigureAwait(false);
            var verdict = assessment.Verdict;

            // An unreadable reply is still recorded, with its token usage, so the check counts for
            // that step without injecting anything.
            if (verdict is null)
            {
                _buffer.AddGuidanceCheck(new GuidanceCheck(
                    stepIndex, null, UnusableReplyError(assessment.RawReply), assessment.Usage));
                return;
            }

            // The recorded verdict carries the message actually injected, so a stop directive
            // replaces the guide's own wording in the record.
            var message = ResolveInjectedMessage(verdict);
            _buffer.AddGuidanceCheck(new GuidanceCheck(
                stepIndex, message is null ? verdict : verdict with { Message = message }, null, assessment.Usage));
            if (message is not null)
                conversation.EnqueueGuidanceMessage($"{MessagePrefix}{message}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _buffer.AddGuidanceCheck(new GuidanceCheck(stepIndex, null,
                $"In-Flight Guidance timed out after {_guideTimeout.TotalSeconds:0}s and was skipped for this step."));
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _buffer.AddGuidanceCheck(new GuidanceCheck(stepIndex, null,
                $"In-Flight Guidance error: {ex.Message}"));
        }
    }

    /// <summary>The message the guide injects this step, or null when injecting nothing. A verdict that
    /// the run cannot succeed yields the stop directive; the ordinary guidance string counts only
    /// when the guide judged the run off track, not merely because it wrote one.</summary>
    private static string? ResolveInjectedMessage(GuidanceVerdict verdict)
    {
        if (verdict.CannotSucceed)
            return BuildStopDirective(verdict.Rationale);

        // Guidance that the guide writes while judging the run on track is dropped.
        return !verdict.OnTrack && !string.IsNullOrWhiteSpace(verdict.Message)
            ? verdict.Message.Trim()
            : null;
    }

    /// <summary>The stop directive, carrying the rationale so the agent knows why it should stop.</summary>
    private static string BuildStopDirective(string? rationale)
    {
        var why = string.IsNullOrWhiteSpace(rationale)
            ? "the run can no longer reach its objective"
            : rationale.Trim();
        return $"This test cannot succeed: {why}. "
             + "Stop now — do not repeat the same action. "
             + "Write the report for this test, mark it as FAILED with this reason, then end.";
    }

    /// <summary>Error recorded when a reply can't be read as a verdict; an empty reply says so instead of showing an empty string.</summary>
    private static string UnusableReplyError(string rawReply)
    {
        var reply = rawReply.Trim();
        if (reply.Length == 0) return "In-Flight Guidance got an empty response from the model.";
        // Only the first 200 characters of a long reply go into the error, followed by an
        // ellipsis.
        if (reply.Length > 200) reply = reply[..200] + "…";
        return $"In-Flight Guidance couldn't read a verdict from the model's response: {reply}";
    }
}
