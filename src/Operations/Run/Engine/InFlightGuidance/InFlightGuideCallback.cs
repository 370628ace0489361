using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Conversations;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine.InFlightGuidance;

/// <summary>
/// Conversation callback that drives In-Flight Guidance: every <see cref="InFlightGuidanceConfig.Cadence"/> steps it runs
/// <see cref="InFlightGuide"/> on the conversation's truncation-bounded context. A negative verdict becomes a one-shot steering
/// message via the conversation's injection queue; a verdict that marks a definitive dead-end becomes a directive to stop and
/// record a test result. An unusable reviewer verdict, a reviewer turn that times out, or a tolerated error skips the step, so
/// the run goes on. Every step's outcome (verdict, skip, or error) is reported to the run's hooks.
/// </summary>
public sealed class InFlightGuideCallback : IConversationCallback
{
    /// <summary>
    /// How long one Reviewer turn (the per-cycle guidance check) may take. Guidance runs inline on the step boundary, so a Reviewer
    /// that stalls would stall the test itself — when this cap fires, the check is skipped for that step.
    /// </summary>
    public static readonly TimeSpan GuideTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Marker on the injected steering-hint message, so the TUI can recognise an injected guidance note and print a [Guide]
    /// header. The model-facing text after the prefix is unchanged.
    /// </summary>
    public const string MessagePrefix = "[In-Flight Guidance] ";

    /// <summary>
    /// The current test definition, which the guide folds into its check. Never <c>null</c>.
    /// </summary>
    public string CurrentTestDefinition { get; set; } = "";

    private readonly InFlightGuide _guide;
    private readonly IVlmProvider _reviewerProvider;
    private readonly int _cadence;
    private readonly IRunHooks _hooks;
    private readonly TimeSpan _guideTimeout;

    /// <param name="guideTimeout">The per-turn timeout; <see langword="null"/> uses <see cref="GuideTimeout"/>.</param>
    public InFlightGuideCallback(
        InFlightGuide guide,
        IVlmProvider reviewerProvider,
        InFlightGuidanceConfig config,
        IRunHooks hooks,
        TimeSpan? guideTimeout = null)
    {
        _guide = guide;
        _reviewerProvider = reviewerProvider;
        // A zero or negative configured cadence becomes 1, meaning a check after every step.
        _cadence = Math.Max(1, config.Cadence);
        _hooks = hooks;
        _guideTimeout = guideTimeout ?? GuideTimeout;
    }

    /// <summary>
    /// Builds the check's result message from a verdict: a cannot-succeed call becomes a stop-and-record directive; otherwise
    /// an off-track call's message when it is present and non-blank. Returns <see langword="null"/> for an on-track call or when
    /// there is nothing to say about it. Pure.
    /// </summary>
    private static string? ResolveInjectedMessage(GuidanceVerdict verdict)
    {
        // A dead-end takes precedence over OnTrack and Message, so a verdict that is both
        // off-track and cannot-succeed yields only the stop directive.
        if (verdict.CannotSucceed)
        {
            return BuildStopDirective(verdict.Rationale);
        }

        // An off-track verdict with a blank message injects nothing, and the report keeps the
        // verdict unchanged.
        return verdict.OnTrack == false && !string.IsNullOrWhiteSpace(verdict.Message)
            ? verdict.Message!.Trim()
            : null;
    }

    /// <summary>
    /// The stop directive for a definitive dead-end — names what blocked the run and pins the <c>record_test_result</c> call the
    /// model must make before answering. Pure.
    /// </summary>
    private static string BuildStopDirective(string rationale)
    {
        // A blank rationale still yields a complete sentence in the directive.
        var reason = string.IsNullOrWhiteSpace(rationale) ? "the run can no longer reach its objective" : rationale.Trim();

        return $"This test cannot succeed: {reason}. Stop now — do not repeat the same action. "
            + "Call record_test_result with this reason: FAILED only if your "
            + "screenshots prove the system behaved wrongly, otherwise UNCLEAR. Then end.";
    }

    /// <summary>
    /// Truncates the reply of an unusable verdict for the report, so a long reply does not flood the run event stream. Pure.
    /// </summary>
    private static string UnusableReplyError(string rawReply)
    {
        const int MaxCharacters = 200;

        var reply = rawReply.Trim();

        if (reply.Length == 0)
        {
            return "In-Flight Guidance got an empty response from the model.";
        }

        // A 500-character reply is cut to its first 200 characters plus an ellipsis; trimming
        // happens first, so surrounding whitespace never counts toward the cap.
        if (reply.Length > MaxCharacters)
        {
            reply = reply[..MaxCharacters] + "…";
        }

        return $"In-Flight Guidance couldn't read a verdict from the model's response: {reply}";
    }

    public async ValueTask OnStepEndAsync(
        Conversation conversation,
        int stepIndex,
        StepResult result,
        CancellationToken cancellationToken = default)
    {
        // Checks after every Cadence-th step, counting steps from one: with cadence 3, stepIndex
        // 2, 5 and 8 run the guide. The constructor already clamps cadence to at least 1, so the
        // first test only guards the modulo.
        if (_cadence < 1 || (stepIndex + 1) % _cadence != 0)
        {
            return;
        }

        // Linked to the caller's token, so either the per-turn cap or an outer cancellation stops
        // the reviewer turn; disposing it releases the timer once the check ends.
        using var turnTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        turnTimeout.CancelAfter(_guideTimeout);

        try
        {
            var guidance = await _guide
                .GuideAsync(CurrentTestDefinition, conversation.TruncationStrategy.TruncatedMessages, _reviewerProvider, turnTimeout.Token)
                .ConfigureAwait(false);

            var verdict = guidance.Verdict;

            if (verdict is null)
            {
                // The reviewer answered but with nothing usable: report it and skip this step.
                _hooks.OnGuidance(new GuidanceCheck(
                    stepIndex,
                    null,
                    UnusableReplyError(guidance.RawReply),
                    guidance.Usage));

                return;
            }

            var injectedMessage = ResolveInjectedMessage(verdict);
            // The hook sees the text actually injected (trimmed, or the stop directive in place of
            // the model's message), not the raw verdict message.
            var reportedVerdict = injectedMessage is not null ? verdict with { Message = injectedMessage } : verdict;

            // Reported before enqueueing, so every usable verdict is reported, including on-track
            // ones that inject nothing.
            _hooks.OnGuidance(new GuidanceCheck(stepIndex, reportedVerdict, null, guidance.Usage));

            if (injectedMessage is not null)
            {
                conversation.EnqueueGuidanceMessage(MessagePrefix + injectedMessage);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _hooks.OnGuidance(new GuidanceCheck(
                stepIndex,
                null,
                $"In-Flight Guidance timed out after {_guideTimeout.TotalSeconds:0}s and was skipped for this step.",
                null));
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            _hooks.OnGuidance(new GuidanceCheck(stepIndex, null, $"In-Flight Guidance error: {exception.Message}", null));
        }
    }
}
