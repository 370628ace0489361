using System.Runtime.CompilerServices;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Reporting;
using BridaVan.Tools;
using BridaVan.Conversations.Truncation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Conversations;

/// <summary>
/// Internal per-run engine: owns the conversation messages, drives the step loop,
/// dispatches tools, applies the truncation strategy. Step handlers compose around the
/// shared messages and switch between them by name.
/// </summary>
public sealed class Conversation
{
    /// <summary>
    /// Assistant acknowledgement inserted before a queued guidance message if the transcript's
    /// last message is a user turn, so that the transcript strictly alternates.
    /// </summary>
    private const string GuidanceAlternationAck = "Understood.";

    /// <summary>
    /// Handlers are keyed by Name, so a later registration with the same name replaces the earlier
    /// one. This includes an extra handler named like the default, which ExecuteAsync then picks up
    /// by name.
    /// </summary>
    private readonly Dictionary<string, IStepHandler> _handlers = new();
    private readonly string _defaultHandlerName;
    private readonly IReadOnlyList<IConversationCallback> _callbacks;
    private readonly ILogger _logger;

    private IStepHandler _currentHandler;
    private Usage _totalUsage = Usage.Zero;
    private readonly Queue<string> _pendingGuidance = new();

    public Conversation(
        IVlmProvider vlmProvider,
        ToolCollection tools,
        ActOptions options,
        IStepHandler defaultHandler,
        ITruncationStrategy truncationStrategy,
        IReporter? reporter = null,
        IReadOnlyList<IConversationCallback>? callbacks = null,
        IEnumerable<IStepHandler>? extraHandlers = null,
        ILogger? logger = null,
        SecretVault? secretVault = null)
    {
        ConversationId = Guid.NewGuid().ToString();
        VlmProvider = vlmProvider;
        Tools = tools;
        // Resolve the vault (assumed fully populated by the SDK layer). Null = no secrets.
        SecretVault = secretVault ?? new SecretVault(null, null);
        tools.SecretVault = SecretVault;
        // Must run after SecretVault is assigned, because AppendSecretsPromptSection reads the
        // property rather than the constructor parameter.
        Options = AppendSecretsPromptSection(options);
        TruncationStrategy = truncationStrategy;
        Reporter = reporter ?? NullReporter.Instance;
        _callbacks = callbacks ?? [];
        _logger = logger ?? NullLogger.Instance;

        _defaultHandlerName = defaultHandler.Name;
        _handlers[defaultHandler.Name] = defaultHandler;
        foreach (var handler in extraHandlers ?? [])
        {
            _handlers[handler.Name] = handler;
        }
        _currentHandler = defaultHandler;

        // Gets Options after the secrets section is appended, so truncation works with the same
        // system prompt as the steps.
        truncationStrategy.Attach(new TruncationContext(vlmProvider, Reporter, _callbacks, Options, tools, this.SecretVault));
    }

    public string ConversationId { get; }
    public IVlmProvider VlmProvider { get; }
    public ToolCollection Tools { get; }
    public ActOptions Options { get; }
    public ITruncationStrategy TruncationStrategy { get; }
    public IReporter Reporter { get; }
    public SecretVault SecretVault { get; }
    public int StepIndex { get; private set; }

    /// <summary>The full (untruncated) conversation messages.</summary>
    public IReadOnlyList<Message> Messages => TruncationStrategy.FullMessages;

    /// <summary>Main loop: runs the (possibly multi-stage) conversation and returns the result.</summary>
    /// <param name="initialMessages">
    /// Messages to append before the first step (typically the user prompt plus any BridaVan additional context).
    /// </param>
    /// <param name="cancellationToken">Cancellation token, which is checked cooperatively between steps.</param>
    /// <returns>
    /// An <see cref="ActResult"/> containing the full transcript, total token usage, the number of executed
    /// steps, the reason execution stopped, and the final assistant text (if any).
    /// </returns>
    public async Task<ActResult> ExecuteAsync(
        IReadOnlyList<Message> initialMessages,
        CancellationToken cancellationToken = default)
    {
        // Initial messages go straight into the strategy and bypass AddMessageAsync. They are not
        // redacted, not passed to OnMessage, not reported, and their usage is not counted.
        // Guidance queued before the run is still pending and is drained on the first step.
        TruncationStrategy.Reset(initialMessages);
        _totalUsage = Usage.Zero;
        _currentHandler = _handlers[_defaultHandlerName];
        await FireAsync((c) => c.OnConversationStartAsync(this, cancellationToken)).ConfigureAwait(false);

        try
        {
            var stopReason = await ExecuteControlLoopAsync(cancellationToken).ConfigureAwait(false);
            return new()
            {
                StopReason = stopReason,
                Messages = TruncationStrategy.FullMessages,
                TotalUsage = _totalUsage,
                Steps = StepIndex,
                FinalText = FindFinalText()
            };
        }
        finally
        {
            // Fires only if OnConversationStartAsync completed, since that call sits outside the
            // try.
            await FireAsync((c) => c.OnConversationEndAsync(this, cancellationToken)).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Add a user guidance message that will be inserted before the next step.
    /// If the transcript's last message is a user turn, an assistant
    /// acknowledgement is seeded first.
    /// </summary>
    public void EnqueueGuidanceMessage(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        _pendingGuidance.Enqueue(text);
    }

    /// <summary>
    /// Switch the current step handler by name. <paramref name="context"/> (carried by a handoff
    /// result) is passed to the new handler's <see cref="IStepHandler.OnActivateAsync"/> so it can
    /// add an initial message.
    /// </summary>
    public async Task SwitchHandlerAsync(string handlerName, System.Text.Json.Nodes.JsonObject? context = null, CancellationToken cancellationToken = default)
    {
        if (!_handlers.TryGetValue(handlerName, out var next))
        {
            throw new ArgumentException($"Unknown step handler '{handlerName}'.", nameof(handlerName));
        }

        var previous = _currentHandler;
        _currentHandler = next;
        _logger.LogInformation("Switched step handler: {From} => {To}", previous.Name, next.Name);
        // Callbacks see the new handler as current before it is activated. Activation only happens
        // when context is given, so the fallback switch in ExecuteStepAsync never calls
        // OnActivateAsync.
        await FireAsync((c) => c.OnHandlerSwitchAsync(this, previous.Name, next.Name, cancellationToken)).ConfigureAwait(false);
        if (context != null)
        {
            await next.OnActivateAsync(context, cancellationToken).ConfigureAwait(false);
        }
    }

    // -------------------------------------------------------------------------
    // Inner loops
    // -------------------------------------------------------------------------

    private async Task<ActStopReason> ExecuteControlLoopAsync(
        CancellationToken cancellationToken)
    {
        await FireAsync((c) => c.OnControlLoopStartAsync(this, cancellationToken)).ConfigureAwait(false);

        try
        {
            StepIndex = 0;
            var stopReason = ActStopReason.Done;
            var shouldContinue = true;
            while (shouldContinue)
            {
                // A step that reports no stop reason keeps the previous one, and Done is the
                // initial value.
                var (keepGoing, stepStop) = await ExecuteStepAsync(cancellationToken).ConfigureAwait(false);
                shouldContinue = keepGoing;
                if (stepStop is { } s)
                {
                    stopReason = s;
                }

                // Checked after StepIndex was incremented, so MaxSteps = 3 runs steps 0, 1 and 2
                // and then stops. This overrides a Done from the last step. A MaxSteps of 0 still
                // runs one step.
                if (IsMaxStepsReached())
                {
                    _logger.LogWarning("Reached max_steps limit {MaxSteps}, stopping execution", Options.MaxSteps);
                    stopReason = ActStopReason.MaxStepsReached;
                    shouldContinue = false;
                }
            }

            return stopReason;
        }
        finally
        {
            await FireAsync((c) => c.OnControlLoopEndAsync(this, cancellationToken)).ConfigureAwait(false);
        }
    }

    private async Task<(bool continueLoop, ActStopReason? stopReason)> ExecuteStepAsync(
        CancellationToken cancellationToken)
    {
        // Runs before OnStepStartAsync, so step callbacks already see the guidance.
        await DrainPendingGuidanceAsync().ConfigureAwait(false);

        await FireAsync((c) => c.OnStepStartAsync(this, StepIndex, cancellationToken)).ConfigureAwait(false);

        // Safety net: if the current handler can no longer handle this conversation, fall back to the default.
        if (!_currentHandler.CanHandle(this) && _currentHandler.Name != _defaultHandlerName)
        {
            await SwitchHandlerAsync(_defaultHandlerName, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        var result = await _currentHandler.ExecuteStepAsync(this, cancellationToken).ConfigureAwait(false);

        // Add every message it produced (e.g. an assistant turn plus a tool result).
        foreach (var message in result.MessagesToAdd)
        {
            await AddMessageAsync(message).ConfigureAwait(false);
        }

        // Run tools if the last produced message is an assistant turn asking for them;
        // tool_use/tool_result pairing requires the tool_result to follow the assistant tool_use message.
        var continueLoop = false;
        // Only the last produced message is searched for tool uses. It is the handler's message as
        // produced, so OnMessage edits or drops do not change which tools run.
        if (result.MessagesToAdd.Count > 0 &&
            await ExecuteToolsIfPresentAsync(result.MessagesToAdd[^1], cancellationToken).ConfigureAwait(false) is { } toolResultMessage)
        {
            await AddMessageAsync(toolResultMessage).ConfigureAwait(false);
            // Tool results force another step even when the status is Done or Failed, so the model
            // sees them. The reason recorded below stands unless a later step sets another.
            continueLoop = true;
        }

        ActStopReason? stopReason = null;
        switch (result.Status)
        {
            case StepStatus.Done:
                stopReason = ActStopReason.Done;
                break;
            case StepStatus.Failed:
                _logger.LogError("Conversation failed");
                stopReason = ActStopReason.Failed;
                break;
            case StepStatus.Handoff:
                // A handoff without NextHandler keeps the current handler and just continues.
                if (result.NextHandler is { } next)
                {
                    await SwitchHandlerAsync(next, result.HandoffContext, cancellationToken).ConfigureAwait(false);
                }
                continueLoop = true;
                break;
            case StepStatus.Continue:
                continueLoop = true;
                break;
        }

        await FireAsync((c) => c.OnStepEndAsync(this, StepIndex, result, cancellationToken)).ConfigureAwait(false);

        // Incremented after OnStepEndAsync, so step callbacks receive the zero-based index of the
        // step just run.
        StepIndex++;
        return (continueLoop, stopReason);
    }

    /// <summary>
    /// If <paramref name="message"/> is an assistant turn containing tool uses, executes them and returns a user
    /// message containing the tool result blocks; otherwise returns <c>null</c>. Does not add anything to the
    /// transcript itself — the caller adds the returned message.
    /// </summary>
    private async Task<Message?> ExecuteToolsIfPresentAsync(Message message, CancellationToken cancellationToken)
    {
        if (message.Role != MessageRole.Assistant)
        {
            return null;
        }

        var toolUses = message.Content.OfType<ToolUseBlock>().ToList();
        if (toolUses.Count == 0)
        {
            return null;
        }

        List<string> toolNames = toolUses.Select(t => t.Name).ToList();
        await FireAsync((c) => c.OnToolExecutionStartAsync(this, toolNames, cancellationToken)).ConfigureAwait(false);

        // Execute tools
        IReadOnlyList<ToolResultBlock> results = await Tools.RunAsync(toolUses, cancellationToken).ConfigureAwait(false);
        await FireAsync((c) => c.OnToolExecutionEndAsync(this, toolNames, cancellationToken)).ConfigureAwait(false);

        // No results means no message, and the step then continues only if its status says so.
        return results.Count > 0 ? new Message { Role = MessageRole.User, Content = [.. results] } : null;
    }

    /// <summary>
    /// Add user guidance messages to the transcript, each as its own user message.
    /// </summary>
    private async ValueTask DrainPendingGuidanceAsync()
    {
        while (_pendingGuidance.Count > 0)
        {
            var text = _pendingGuidance.Dequeue();

            // Safety: if the transcript ends with a user turn, seed an assistant
            // acknowledgement first so the guidance never follows another user message.
            var last = TruncationStrategy.FullMessages;
            if (last.Count > 0 && last[^1].Role == MessageRole.User)
            {
                await AddMessageAsync(Message.Assistant(GuidanceAlternationAck)).ConfigureAwait(false);
            }

            await AddMessageAsync(Message.User(text)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Observe a message being added to the conversation: reports it to the <see cref="Reporter"/> and appends it to the truncation strategy's full messages.
    /// Accounts the message's usage into <see cref="_totalUsage"/>.
    /// </summary>
    /// <param name="message"> The message to add to the conversation.</param>
    private async ValueTask AddMessageAsync(Message message)
    {
        // Redaction comes first, so OnMessage never receives the unredacted message.
        var redacted = SecretVault.RedactMessage(message);

        // See which message should be added (could also be null to not add any)
        if (Options.OnMessage is { } onMessage)
        {
            var modified = await onMessage(redacted, this).ConfigureAwait(false);
            if (modified is null)
            {
                // A dropped message is not counted, reported or appended.
                return;
            }
            redacted = modified;
        }

        // Account usage
        if (redacted.Usage is { } usage)
        {
            _totalUsage += usage;
        }

        // Add to report
        ReportMessage(redacted);

        // Add to conversation
        TruncationStrategy.AppendMessage(redacted);
    }

    private void ReportMessage(Message message)
    {
        var content = string.Join("\n", message.Content.Select(block => block switch
        {
            TextBlock t => t.Text,
            ToolUseBlock t => $"[tool_use] {t.Name}({t.Input.ToJsonString()})",
            ToolResultBlock t => $"[tool_result{(t.IsError ? " error" : "")}] {t.ToolUseId}",
            ImageBlock _ => "[image]",
            ThinkingBlock _ => "[thinking]",
            _ => $"[{block.GetType().Name}]",
        }));
        // Labelled with the handler active at the time of adding. Tool results are added before a
        // handoff switch, so they carry the handler that produced the step.
        Reporter.AddMessage(_currentHandler.Name, $"{message.Role}: {content}");
    }

    // -------------------------------------------------------------------------

    private bool IsMaxStepsReached()
    {
        // A null MaxSteps means no step limit.
        return Options.MaxSteps is { } maxSteps && StepIndex >= maxSteps;
    }

    /// <summary>
    /// When secrets are present, appends the vault's prompt section to the system prompt's
    /// system capabilities. Returns the options unchanged otherwise.
    /// </summary>
    private ActOptions AppendSecretsPromptSection(ActOptions options)
    {
        if (SecretVault.IsEmpty || options.System is not { } system)
        {
            return options;
        }

        var section = SecretVault.SystemPromptSection();
        // For example, "Tools" becomes "Tools\n\n" followed by the section, while an empty value
        // becomes the section alone.
        var sep = string.IsNullOrEmpty(system.SystemCapabilities) ? "" : "\n\n";
        return options with { System = system with { SystemCapabilities = system.SystemCapabilities + sep + section } };
    }

    /// <summary>
    /// Returns the last text block of the latest assistant message that has one, if any.
    /// </summary>
    private string? FindFinalText()
    {
        // Searches the full untruncated history. Assistant turns with only tool uses or thinking
        // are skipped.
        for (var i = TruncationStrategy.FullMessages.Count - 1; i >= 0; i--)
        {
            var msg = TruncationStrategy.FullMessages[i];
            if (msg.Role == MessageRole.Assistant)
            {
                var lastText = msg.Content.OfType<TextBlock>().LastOrDefault();
                if (lastText is not null)
                {
                    return lastText.Text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Callbacks run one after another in registration order. An exception stops the remaining
    /// callbacks and propagates to the caller.
    /// </summary>
    private async ValueTask FireAsync(Func<IConversationCallback, ValueTask> hook)
    {
        foreach (var callback in _callbacks)
        {
            await hook(callback).ConfigureAwait(false);
        }
    }
}
