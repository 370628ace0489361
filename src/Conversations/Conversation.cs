using System.Diagnostics;
using System.Text.Json.Nodes;
using BridaVan.Conversations.Truncation;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Statistics;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Conversations;

public sealed class Conversation
{
  private readonly Dictionary<string, IStepHandler> _handlers = new();
  private readonly string _defaultHandlerName;
  private readonly IReadOnlyList<IConversationCallback> _callbacks;
  private Usage _totalUsage = Usage.Zero;
  private readonly Queue<string> _pendingGuidance = new();
  private readonly ConversationStatistics? _statistics;
  private readonly Func<ToolCollection>? _toolSource;
  private readonly ILogger _logger;
  private readonly ToolChanges _toolChanges = new();
  private IStepHandler _currentHandler;

  /// <summary>
  /// The text the guidance alternation splice in <see cref="DrainPendingGuidanceAsync" /> answers with when the
  /// transcript ends on a user turn.
  /// </summary>
  const string GuidanceAlternationAck = "Understood.";

  public Conversation(
    IVlmProvider vlmProvider,
    ToolCollection tools,
    ActOptions options,
    IStepHandler defaultHandler,
    ITruncationStrategy truncationStrategy,
    ConversationWiring? wiring = null
  )
  {
    wiring ??= new ConversationWiring();

    ConversationId = Guid.NewGuid().ToString();
    VlmProvider = vlmProvider;
    Tools = tools;
    SecretVault = wiring.SecretVault ?? new SecretVault();
    // The vault must be set on the tools before any step runs, since each refreshed tool set gets
    // the same vault in RefreshTools.
    tools.SecretVault = SecretVault;
    // SecretVault is assigned above, so the secrets section can be appended; the result is kept in
    // Options and handed to the truncation context, so the model prompt includes it.
    Options = AppendSecretsPromptSection(options);
    TruncationStrategy = truncationStrategy;
    _callbacks = wiring.Callbacks ?? [];
    _statistics = wiring.Statistics;
    _toolSource = wiring.ToolSource;
    _logger = wiring.Logger ?? NullLogger.Instance;
    Hooks = new AgentHookSet(wiring.Hooks, _logger);

    _defaultHandlerName = defaultHandler.Name;
    _handlers[defaultHandler.Name] = defaultHandler;
    foreach (var handler in wiring.ExtraHandlers ?? [])
    {
      _handlers[handler.Name] = handler;
    }

    _currentHandler = defaultHandler;
    TruncationStrategy.Attach(
      new TruncationContext(vlmProvider, Options, tools, SecretVault)
      {
        Hooks = Hooks.Sinks,
        OnSummarizationUsage = CountSummarization,
      }
    );
  }

  /// <summary>
  /// Unique identifier of this conversation.
  /// </summary>
  public string ConversationId { get; }

  /// <summary>
  /// The VLM provider used for model requests.
  /// </summary>
  public IVlmProvider VlmProvider { get; }

  /// <summary>
  /// Actions available for the current step. The host refreshes this collection before each step, so tools can come
  /// and go between steps.
  /// </summary>
  public ToolCollection Tools { get; private set; }

  /// <summary>
  /// The tools offered at the start of the conversation and every change to them since. Together these re-declare
  /// every tool removed mid-conversation and reconstruct the tools the model saw when it made each call.
  /// <see langword="null" /> while the tools match the original set or once the transcript sent to the model is
  /// truncated, so a steady conversation carries no catalog overhead.
  /// </summary>
  internal (IReadOnlyList<ToolDefinition> Catalog, IReadOnlyList<ToolChange> Changes)? ToolHistory
  {
    // Once the transcript sent to the model is truncated, the recorded positions no longer match it, so no history
    // is given.
    get =>
      _toolChanges.Changes.Count != 0
      && TruncationStrategy.TruncatedMessages.Count == TruncationStrategy.FullMessages.Count
        ? (_toolChanges.First, _toolChanges.Changes)
        : null;
  }

  /// <summary>
  /// Options the conversation was started with.
  /// </summary>
  public ActOptions Options { get; }

  /// <summary>
  /// Strategy deciding how the transcript sent to the model is shortened when it grows too long.
  /// </summary>
  public ITruncationStrategy TruncationStrategy { get; }

  /// <summary>
  /// The secrets the agent can inject into tool calls. Taken from the wiring, or a fresh empty vault when the wiring
  /// supplies none. Always non-null after the constructor completes.
  /// </summary>
  public SecretVault SecretVault { get; }

  /// <summary>
  /// The notifiers for every <see cref="IAgentHooks" /> in this conversation.
  /// </summary>
  internal AgentHookSet Hooks { get; }

  /// <summary>
  /// Index of the step currently (or most recently) executed.
  /// </summary>
  public int StepIndex { get; private set; }

  /// <summary>
  /// The full transcript of the conversation, before any truncation.
  /// </summary>
  public IReadOnlyList<Message> Messages => TruncationStrategy.FullMessages;

  /// <summary>
  /// Runs the act control loop: it steps until a step leaves nothing more to do, such as the agent reporting
  /// <see cref="StepStatus.Done" /> or <see cref="StepStatus.Failed" /> without running a tool, or the step limit is
  /// reached.
  /// </summary>
  /// <param name="initialMessages">The messages forming the start of the transcript.</param>
  /// <param name="cancellationToken">Cancels the whole run.</param>
  /// <returns>The terminal result.</returns>
  public async Task<ActResult> ExecuteAsync(
    IReadOnlyList<Message> initialMessages,
    CancellationToken cancellationToken = default
  )
  {
    // Reset happens before the loop so a repeated ExecuteAsync starts from the given messages, the
    // current tools, zero usage and the default handler; StepIndex is reset inside the loop.
    TruncationStrategy.Reset(initialMessages);
    _toolChanges.Reset(Tools.ToDefinitions());
    _totalUsage = Usage.Zero;
    _currentHandler = _handlers[_defaultHandlerName];
    _statistics?.Begin();

    try
    {
      var stopReason = await ExecuteControlLoopAsync(cancellationToken).ConfigureAwait(false);

      return new ActResult
      {
        StopReason = stopReason,
        Messages = TruncationStrategy.FullMessages,
        TotalUsage = _totalUsage,
        Steps = StepIndex,
        FinalText = FindFinalText(),
      };
    }
    finally
    {
      // Runs even when the loop throws or is cancelled, so usage is reported for partial runs.
      if (_statistics?.End(ConversationId) is { } usage)
      {
        Hooks.Raise(sink => sink.OnUsage(usage));
      }
    }
  }

  /// <summary>
  /// Queues a user message to be appended before the next step.
  /// </summary>
  /// <param name="text">The user text to inject as user input for subsequent steps.</param>
  /// <exception cref="ArgumentException"><paramref name="text" /> is null, empty, or whitespace.</exception>
  public void EnqueueGuidanceMessage(string text)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(text);
    _pendingGuidance.Enqueue(text);
  }

  /// <summary>
  /// Switches to the named step handler for subsequent steps, optionally activating it.
  /// </summary>
  /// <param name="handlerName">The name of a registered step handler.</param>
  /// <param name="context">Optional context passed to the new handler's activation.</param>
  /// <param name="cancellationToken">Cancels the operation.</param>
  /// <exception cref="ArgumentException">No handler with the given name is registered.</exception>
  public async Task SwitchHandlerAsync(
    string handlerName,
    JsonObject? context = null,
    CancellationToken cancellationToken = default
  )
  {
    if (!_handlers.TryGetValue(handlerName, out var nextHandler))
    {
      throw new ArgumentException($"Unknown step handler '{handlerName}'.", nameof(handlerName));
    }

    var previousHandler = _currentHandler;
    _currentHandler = nextHandler;
    _logger.LogInformation("Switched step handler: {From} => {To}", previousHandler.Name, nextHandler.Name);
    Hooks.Raise(sink => sink.OnHandlerSwitch(previousHandler.Name, nextHandler.Name));

    // Without a context the new handler is switched to but not activated.
    if (context != null)
    {
      await nextHandler.OnActivateAsync(context, cancellationToken).ConfigureAwait(false);
    }
  }

  private async Task<ActStopReason> ExecuteControlLoopAsync(CancellationToken cancellationToken)
  {
    StepIndex = 0;
    // Stays Done when no step ever returns a terminal verdict, for example when the loop ends
    // after a Handoff-free unknown status without a tool run.
    var stopReason = ActStopReason.Done;

    var continueLoop = true;
    while (continueLoop)
    {
      var (shouldContinue, terminalStopReason) = await ExecuteStepAsync(cancellationToken).ConfigureAwait(false);
      continueLoop = shouldContinue;
      if (terminalStopReason is { } stop)
      {
        stopReason = stop;
      }

      // Checked after the step, so with MaxSteps of 3 exactly steps 0, 1 and 2 run, and the limit
      // overrides a continue request or a Done verdict. A MaxSteps of 0 still runs one step.
      if (IsMaxStepsReached())
      {
        _logger.LogWarning("Reached max_steps limit {MaxSteps}, stopping execution", Options.MaxSteps);
        stopReason = ActStopReason.MaxStepsReached;
        continueLoop = false;
      }
    }

    return stopReason;
  }

  private async Task<(bool, ActStopReason?)> ExecuteStepAsync(CancellationToken cancellationToken)
  {
    // Guidance is appended before the step starts, so the handler sees it in the transcript it
    // sends to the model.
    await DrainPendingGuidanceAsync().ConfigureAwait(false);

    var step = StepIndex;
    Hooks.Raise(sink => sink.OnStepStart(step));
    // A handler that can no longer handle the conversation falls back to the default. The default
    // itself is never switched away from here, even when it reports it cannot handle.
    if (!_currentHandler.CanHandle(this) && _currentHandler.Name != _defaultHandlerName)
    {
      await SwitchHandlerAsync(_defaultHandlerName, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    // Tools are refreshed after any handler switch and just before the handler runs, so the step
    // and its tool calls use the same set and a change is recorded at the position the model first
    // sees it.
    RefreshTools();

    var result = await _currentHandler.ExecuteStepAsync(this, cancellationToken).ConfigureAwait(false);

    // Statistics record the step before its messages are appended, so a message dropped by
    // OnMessage still counts toward the step.
    _statistics?.AddStep(step, result);

    foreach (var message in result.MessagesToAdd)
    {
      await AddMessageAsync(message).ConfigureAwait(false);
    }

    // Only the last message of the step is checked for tool use; tool-use blocks in earlier
    // messages of the same step are not run.
    var toolRan = await RunToolCallsAsync(result, cancellationToken).ConfigureAwait(false);

    // A step that ran a tool keeps the loop going even on Done or Failed, so the model can see the
    // tool result; the stop reason is still recorded and reported if a later step ends without a
    // verdict.
    var (continueLoop, stopReason) = await ApplyStatusAsync(result, toolRan, cancellationToken).ConfigureAwait(false);

    Hooks.Raise(sink => sink.OnStepEnd(step, result));
    foreach (var callback in _callbacks)
    {
      // Callbacks run after hooks and still see the index of this step, since StepIndex is only
      // incremented afterwards.
      await callback.OnStepEndAsync(this, StepIndex, result, cancellationToken).ConfigureAwait(false);
    }

    StepIndex++;
    return (continueLoop, stopReason);
  }

  private void RefreshTools()
  {
    if (_toolSource == null)
    {
      return;
    }

    var refreshed = _toolSource();
    refreshed.SecretVault = SecretVault;
    Tools = refreshed;

    // The offered tools are now part of the prompt sent to the model. An actual change is recorded at the current
    // position in the transcript.
    if (_toolChanges.Record(refreshed.ToDefinitions(), Messages.Count))
    {
      _logger.LogInformation("The tools changed before message {Position}", Messages.Count);
    }
  }

  /// <param name="result">The outcome of the step whose messages may end with a tool-use turn.</param>
  /// <param name="cancellationToken">Cancels the tool run.</param>
  /// <returns>
  /// <see langword="true" /> when a tool ran and appended a result, so the control loop should continue even on
  /// <see cref="StepStatus.Done" />.
  /// </returns>
  private async Task<bool> RunToolCallsAsync(StepResult result, CancellationToken cancellationToken)
  {
    if (result.MessagesToAdd.Count == 0)
    {
      return false;
    }

    var lastMessage = result.MessagesToAdd[^1];
    var toolResultMessage = await ExecuteToolsIfPresentAsync(lastMessage, cancellationToken).ConfigureAwait(false);

    if (toolResultMessage == null)
    {
      return false;
    }

    await AddMessageAsync(toolResultMessage).ConfigureAwait(false);
    return true;
  }

  /// <returns>
  /// Whether the control loop should take another step and, on a terminal verdict, the stop reason the run reports.
  /// </returns>
  private async Task<(bool ContinueLoop, ActStopReason? StopReason)> ApplyStatusAsync(
    StepResult result,
    bool toolRan,
    CancellationToken cancellationToken
  )
  {
    switch (result.Status)
    {
      case StepStatus.Done:
        return (toolRan, ActStopReason.Done);
      case StepStatus.Failed:
        _logger.LogError("Conversation failed");
        return (toolRan, ActStopReason.Failed);
      case StepStatus.Handoff:
        switch (result.NextHandler)
        {
          case null:
            return (true, null);
          // An unknown name keeps the current handler and continues rather than throwing, unlike a
          // direct call to SwitchHandlerAsync.
          case var nextHandler when !_handlers.ContainsKey(nextHandler):
            // The model picks the handler by name from the schema it reads, so it can name one that is not registered.
            _logger.LogWarning(
              "The model asked for the unknown step handler {Handler}; staying on {Current}",
              nextHandler,
              _currentHandler.Name
            );
            return (true, null);
          default:
            await SwitchHandlerAsync(
                result.NextHandler,
                result.HandoffContext,
                cancellationToken
              )
              .ConfigureAwait(false);
            return (true, null);
        }
      case StepStatus.Continue:
        return (true, null);
      default:
        // Any other status ends the run unless a tool ran, and gives no stop reason, so the
        // previous one or Done is reported.
        return (toolRan, null);
    }
  }

  private async Task<Message?> ExecuteToolsIfPresentAsync(Message message, CancellationToken cancellationToken)
  {
    if (message.Role != MessageRole.Assistant)
    {
      return null;
    }

    var toolUseBlocks = message.Content.OfType<ToolUseBlock>().ToList();

    if (toolUseBlocks.Count == 0)
    {
      return null;
    }

    var toolResultBlocks = new List<ToolResultBlock>();

    foreach (var toolUse in toolUseBlocks)
    {
      Hooks.Raise(sink => sink.OnToolCallStart(toolUse));

      var timestamp = Stopwatch.GetTimestamp();
      // Tools run one call at a time, so OnToolCallStart and OnToolCallEnd bracket each call and
      // the duration is per call.
      var results = await Tools.RunAsync([toolUse], cancellationToken).ConfigureAwait(false);
      var duration = Stopwatch.GetElapsedTime(timestamp);
      toolResultBlocks.AddRange(results);

      foreach (var toolResultBlock in results)
      {
        var result = new ToolResult { Content = toolResultBlock.Content, IsError = toolResultBlock.IsError };
        Hooks.Raise(sink => sink.OnToolCallEnd(toolUse, result, duration));
      }
    }

    // When every run returns no blocks, no user message is appended and the step counts as having
    // run no tool.
    if (toolResultBlocks.Count == 0)
    {
      return null;
    }

    return new Message
    {
      Role = MessageRole.User,
      Content = [.. toolResultBlocks],
    };
  }

  private async ValueTask DrainPendingGuidanceAsync()
  {
    while (_pendingGuidance.Count > 0)
    {
      var text = _pendingGuidance.Dequeue();
      // Checks the transcript after each appended guidance text, so two queued texts become user,
      // assistant, user in that order.
      if (Messages is [.., { Role: MessageRole.User }])
      {
        // Consecutive user messages would merge into a single turn, so splice a conversational assistant turn
        // between them.
        await AddMessageAsync(Message.Assistant(GuidanceAlternationAck)).ConfigureAwait(false);
      }

      await AddMessageAsync(Message.User(text)).ConfigureAwait(false);
    }
  }

  private async ValueTask AddMessageAsync(Message message)
  {
    // Secrets are redacted before the message reaches the callback, the hooks or the transcript.
    var toAppend = SecretVault.RedactMessage(message);

    if (Options.OnMessage is { } onMessage)
    {
      var replaced = await onMessage(toAppend, this).ConfigureAwait(false);
      if (replaced is null)
      {
        // Returning null from OnMessage drops the message entirely: no usage counted, no hooks
        // raised, nothing appended.
        return;
      }

      toAppend = replaced;
    }

    if (toAppend.Usage is { } usage)
    {
      // Usage is counted only for messages actually appended, plus summarization usage via
      // CountSummarization.
      _totalUsage += usage;
    }

    Hooks.Raise(sink => sink.OnMessage(toAppend));
    TruncationStrategy.AppendMessage(toAppend);
  }

  private void CountSummarization(Usage usage)
  {
    _totalUsage += usage;
    _statistics?.AddSummarization(usage);
  }

  private bool IsMaxStepsReached()
  {
    if (Options.MaxSteps is { } maxSteps)
    {
      return StepIndex >= maxSteps;
    }

    return false;
  }

  private ActOptions AppendSecretsPromptSection(ActOptions options)
  {
    // Without a system prompt the secrets section is not added anywhere.
    if (SecretVault.IsEmpty || options.System is not { } systemPrompt)
    {
      return options;
    }

    var section = SecretVault.SystemPromptSection();
    // The separator is only needed when there is existing text, so an empty capabilities string
    // becomes just the section.
    var separator = string.IsNullOrEmpty(systemPrompt.SystemCapabilities) ? "" : "\n\n";
    return options with
    {
      System = systemPrompt with { SystemCapabilities = systemPrompt.SystemCapabilities + separator + section },
    };
  }

  private string? FindFinalText()
  {
    // Searches from the end for the last assistant message that has text, taking its last text
    // block; assistant messages with only tool use are skipped.
    for (var i = TruncationStrategy.FullMessages.Count - 1; i >= 0; i--)
    {
      var message = TruncationStrategy.FullMessages[i];
      if (message.Role != MessageRole.Assistant)
      {
        continue;
      }

      if (message.Content.OfType<TextBlock>().LastOrDefault() is { } textBlock)
      {
        return textBlock.Text;
      }
    }

    return null;
  }
}
