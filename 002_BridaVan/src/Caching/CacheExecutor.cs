using System.Text.Json.Nodes;
using BridaVan.Conversations;
using BridaVan.Imaging;
using BridaVan.Messages;
using BridaVan.Reporting;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Caching;

/// <summary>
/// Replays a pre-recorded trajectory instead of having the agent perform each step.
/// Participates in the conversation as a step handler: the runner asks it how to handle
/// each turn, and it returns appended tool-use messages (replaying the cached trajectory)
/// or hands control back to other speakers when the agent must act.
/// </summary>
public sealed class CacheExecutor : IStepHandler
{
    /// <summary>Handler name used in routing and the handoff tool.</summary>
    public const string HandlerName = "CacheExecutor";

    /// <summary>Backend-level steps that are excluded from replay.</summary>
    private static readonly string[] ToolsToSkip =
    [
        "retrieve_available_trajectories_tool",
        "switch_speaker",
        "execute_cached_executions_tool",
        "print_to_console",
    ];

    private readonly bool _skipVisualValidation;
    private readonly int _visualValidationThreshold;
    private readonly TimeSpan _delayTimeBetweenActions;
    private readonly CacheManager _cacheManager;
    private readonly IReporter? _reporter;
    private readonly ILogger _logger;

    /// <summary>Handoff context (trajectory file and parameters) awaiting activation on first use.</summary>
    private JsonObject? _activationContext;

    // Replay state.
    private bool _executingFromCache;
    private IReadOnlyList<ToolUseBlock> _trajectory = [];
    private Dictionary<string, string> _parameterValues = [];
    private int _currentStepIndex;
    private int _appendedStepCount;
    /// <summary>
    /// These defaults apply only until the cache metadata enables validation.
    /// </summary>
    private int _visualValidationRegionSize = 100;
    private bool _visualValidationEnabled;
    private VisualValidationMethod _visualValidationMethod = VisualValidationMethod.Phash;

    /// <summary>
    /// Cache file currently loaded for replay and the path it was read from.
    /// </summary>
    private CacheFile? _cacheFile;
    private string? _cacheFilePath;

    /// <summary>
    /// Initializes a new instance of the <see cref="CacheExecutor"/> class.
    /// </summary>
    /// <param name="options">Cache execution settings. Default settings if null.</param>
    /// <param name="cacheManager">The cache file reader/validator.</param>
    /// <param name="logger">Logger. Null logger if null.</param>
    /// <param name="reporter">Receives execution progress and outcome events; null to disable.</param>
    public CacheExecutor(
        CacheExecutionOptions? options,
        CacheManager cacheManager,
        ILogger? logger = null,
        IReporter? reporter = null
    )
    {
        // A null options argument means default settings.
        var resolvedOptions = options ?? new CacheExecutionOptions();
        _skipVisualValidation = resolvedOptions.SkipVisualValidation;
        _visualValidationThreshold = resolvedOptions.VisualValidationThreshold;
        _delayTimeBetweenActions = resolvedOptions.DelayTimeBetweenActions;
        _cacheManager = cacheManager;
        _reporter = reporter;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    public string Name => HandlerName;

    /// <summary>
    /// True once this handler successfully activated cached execution for the current conversation.
    /// </summary>
    public bool ExecutedFromCache { get; private set; }

    /// <inheritdoc />
    public bool CanHandle(Conversation conversation)
    {
        // While replaying, this handler claims every turn.
        if (_executingFromCache)
        {
            return true;
        }

        // Otherwise it claims a turn only when an activation is pending.
        return _activationContext != null;
    }

    /// <summary>
    /// Records the agent's post-cache verification verdict in the cache file — the single
    /// place where the agent's doubt converges into auditable state: a pass refreshes
    /// metadata and confirms the trajectory, a fail invalidates it with the agent's own
    /// notes. No loaded trajectory (nothing replayed from cache this conversation) makes
    /// this a no-op.
    /// </summary>
    public async Task RecordVerificationAsync(
        bool success,
        string notes,
        CancellationToken cancellationToken = default
    )
    {
        // Nothing is written unless a trajectory was loaded in this conversation.
        if (_cacheFile == null || _cacheFilePath == null)
        {
            _logger.LogDebug("Cache verification reported with no trajectory loaded; nothing to record");
            return;
        }

        if (success)
        {
            CacheReporting.Report(
                _reporter,
                _logger,
                $"Cache verification passed for '{Path.GetFileName(_cacheFilePath)}'.",
                LogLevel.Information,
                notes);
            // On success, persistence is left to the manager's completion update.
            await _cacheManager
                .UpdateMetadataOnCompletionAsync(_cacheFile, _cacheFilePath, success: true, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // An empty note still produces a reason, so an invalidated file always states why.
        var reason = notes.Length > 0
            ? "Agent verification failed: " + notes
            : "Agent verification failed";
        CacheReporting.Report(
            _reporter,
            _logger,
            $"Cache verification FAILED for '{Path.GetFileName(_cacheFilePath)}'; invalidating.",
            LogLevel.Warning,
            notes);
        // The attempt is counted before invalidation, and both changes are persisted by the single
        // write below.
        CacheManager.RecordExecutionAttempt(_cacheFile, success: false, error: null);
        _cacheManager.InvalidateCache(_cacheFile, reason);
        // A failed write is logged rather than thrown, so reporting the verdict never fails the
        // caller. Cancellation still propagates.
        try
        {
            await CacheManager.WriteCacheFileAsync(_cacheFile, _cacheFilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Failed to persist the failed cache verdict");
        }
    }

    /// <inheritdoc />
    public ValueTask OnActivateAsync(JsonObject? context, CancellationToken cancellationToken = default)
    {
        // Stored context drives the first execution turn; subsequent handoffs reuse the
        // already-loaded trajectory.
        _activationContext = context ?? new JsonObject();
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<StepResult> ExecuteStepAsync(Conversation conversation, CancellationToken cancellationToken = default)
    {
        // First turn after activation: load the trajectory file the agent referenced.
        if (!_executingFromCache && _activationContext is { } pendingContext)
        {
            // The pending context is cleared before activation is attempted. A failed activation
            // therefore hands back once, and CanHandle turns false instead of retrying on every
            // turn.
            _activationContext = null;
            try
            {
                // The flag is set only after activation succeeds. Nothing in this class resets it
                // afterwards.
                await ActivateFromContextAsync(pendingContext, cancellationToken).ConfigureAwait(false);
                // A successful activation marks this conversation as executed from cache.
                ExecutedFromCache = true;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(exception, "Failed to activate cache execution");
                // The exception text is passed to the agent so it can correct the context and hand
                // back.
                return HandBackToAgent(Message.User($"Cache execution failed: {exception.Message}"));
            }
        }

        // Pace consecutive replayed steps with the configured delay; no-op by default.
        var messages = conversation.Messages;
        // Any user message after at least one appended step is taken as the result of the step
        // replayed last turn, so the index moves on. The zero check stops the first turn after
        // activation from skipping past the requested start index.
        if (messages.Count > 0 && messages[^1].Role == MessageRole.User && _appendedStepCount > 0)
        {
            _currentStepIndex++;
            // The delay is applied only when another step remains, so a finished trajectory
            // reports completion without waiting.
            if (_currentStepIndex < _trajectory.Count && _delayTimeBetweenActions > TimeSpan.Zero)
            {
                await Task.Delay(_delayTimeBetweenActions, cancellationToken).ConfigureAwait(false);
            }
        }

        // An empty trajectory, or replay state that was never activated, returns control instead
        // of looping.
        if (_trajectory.Count == 0)
        {
            _logger.LogError("Cache executor called but no trajectory available");
            return HandBackToAgent();
        }

        return await GetAndHandleNextStepAsync(conversation, messages, cancellationToken).ConfigureAwait(false);
    }

    private async Task<StepResult> GetAndHandleNextStepAsync(
        Conversation conversation,
        IReadOnlyList<Message> messages,
        CancellationToken cancellationToken
    )
    {
        // Skip backend-level steps.
        while (_currentStepIndex < _trajectory.Count && ShouldSkipStep(_trajectory[_currentStepIndex]))
        {
            _logger.LogDebug(
                "Skipping step {StepIndex}: {ToolName}",
                _currentStepIndex,
                _trajectory[_currentStepIndex].Name
            );
            _currentStepIndex++;
        }

        // Trajectory complete.
        if (_currentStepIndex >= _trajectory.Count)
        {
            // Reaching the end after skipped steps also counts as completion.
            return HandleCompleted();
        }

        var currentStep = _trajectory[_currentStepIndex];
        // The index is captured so the messages report the step that was evaluated.
        var stepIndex = _currentStepIndex;

        // Steps without a cacheable agent tool cannot be replayed; hand control to the agent.
        if (ShouldPauseForAgent(currentStep, conversation.Tools))
        {
            return HandleNeedsAgent(currentStep, stepIndex);
        }

        // Visual validation of the current screen state.
        if (_visualValidationEnabled)
        {
            var (isValid, errorMessage) = ValidateStepVisually(currentStep, messages);
            if (!isValid)
            {
                return await HandleFailedAsync(stepIndex, errorMessage, cancellationToken).ConfigureAwait(false);
            }
        }

        // Substitute runtime parameters into the step input, then replay it.
        var adjustedStep = CacheParameterHandler.SubstituteParameters(currentStep, _parameterValues);
        _logger.LogDebug("Preparing step {StepIndex}: {ToolName}", stepIndex, currentStep.Name);
        // This counter lets the next turn recognise the incoming tool result and advance the
        // index.
        _appendedStepCount++;
        return new StepResult
        {
            Status = StepStatus.Continue,
            MessagesToAdd =
            [
                new Message
                {
                    Role = MessageRole.Assistant,
                    Content = [adjustedStep],
                },
            ],
        };
    }

    private StepResult HandleNeedsAgent(ToolUseBlock step, int stepIndex)
    {
        CacheReporting.Report(
            _reporter,
            _logger,
            $"Cache replay paused at step {stepIndex}: '{step.Name}' cannot be replayed, " +
            "so the agent takes this step.");
        // Clearing the flag makes CanHandle false until the agent hands back with a new context.
        _executingFromCache = false;

        // Only offer a resume index when a replayable step remains; otherwise the agent
        // finishes the trajectory on its own and must NOT hand back.
        var resumeInstruction = HasExecutableStepsFrom(stepIndex + 1)
            ? $"When you are done, hand back to the CacheExecutor with " +
              $"start_from_step_index={stepIndex + 1} to replay the remaining steps."
            : "This was the FINAL step of the trajectory: once you have executed it, the trajectory is complete — " +
              "do NOT hand back to the CacheExecutor. Verify the outcome with the " +
              "verify_cache_execution tool instead.";

        return HandBackToAgent(
            Message.User(
                $"Cache execution paused at step {stepIndex}. " +
                $"The previous steps were executed successfully from cache. The next step " +
                $"requires the '{step.Name}' tool, which cannot be executed from cache. " +
                "Please execute this tool with the necessary parameters. " +
                resumeInstruction));
    }

    private StepResult HandleCompleted()
    {
        CacheReporting.Report(_reporter, _logger, "Cache replay completed; asking the agent to verify the result.");
        // Clearing the flag stops CanHandle from routing further turns here.
        _executingFromCache = false;
        return HandBackToAgent(
            Message.User(
                "[CACHE EXECUTION COMPLETED]\n\n" +
                $"The CacheExecutor has automatically executed {_trajectory.Count} steps from the cached trajectory " +
                $"'{_cacheFilePath}'. All previous tool calls in this conversation were replayed from cache, " +
                "not performed by the agent.\n\n " +
                "Please verify if the cached execution correctly achieved the target system state using the verify_cache_execution tool."));
    }

    private async Task<StepResult> HandleFailedAsync(
        int stepIndex,
        string? errorMessage,
        CancellationToken cancellationToken
    )
    {
        _logger.LogError("Cache execution failed at step {StepIndex}: {Error}", stepIndex, errorMessage);
        _executingFromCache = false;

        // Failure metadata is persisted only when a file is loaded; the handoff message is sent
        // either way.
        if (_cacheFile != null && _cacheFilePath != null)
        {
            await _cacheManager
                .UpdateMetadataOnFailureAsync(
                    _cacheFile,
                    _cacheFilePath,
                    stepIndex,
                    errorMessage ?? "Unknown error",
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return HandBackToAgent(
            Message.User(
                "[CACHE EXECUTION FAILED]\n\n" +
                $"The CacheExecutor failed to execute the cached trajectory " +
                $"'{_cacheFilePath}' at step {stepIndex}.\n\n" +
                $"Error: {errorMessage}\n\n" +
                "The cache file is potentially invalid. Please complete the remaining steps manually. " +
                "After that, use the verify_cache_execution tool with success=False to potentially invalidate the cache file."));
    }

    private static StepResult HandBackToAgent(Message? message = null)
    {
        // Every handback targets the agent speaker by name, with an optional message.
        return new StepResult
        {
            Status = StepStatus.Handoff,
            NextHandler = "AgentSpeaker",
            MessagesToAdd = message != null ? [message] : [],
        };
    }

    private async Task ActivateFromContextAsync(JsonObject context, CancellationToken cancellationToken)
    {
        // Handoff context describes which trajectory to replay and which runtime
        // parameter values to use.
        var trajectoryFile = context["trajectory_file"]?.GetValue<string>()
            ?? throw new InvalidOperationException("Missing required context key 'trajectory_file'.");
        var startFromStepIndex = context["start_from_step_index"]?.GetValue<int>() ?? 0;
        var parameterValues = new Dictionary<string, string>();
        if (context["parameter_values"] is JsonObject rawParameterValues)
        {
            foreach (var (key, node) in rawParameterValues)
            {
                // String values keep their exact text; other JSON types are serialized
                // back to their JSON literal form.
                parameterValues[key] = node is JsonValue value && value.TryGetValue<string>(out var text)
                    ? text
                    : node?.ToJsonString() ?? string.Empty;
            }
        }

        _logger.LogDebug("Activating cache execution from: {File}", trajectoryFile);

        // Reuse the loaded file when the path is unchanged, otherwise read the cache
        // file from disk.
        if (_cacheFilePath != trajectoryFile || _cacheFile == null)
        {
            _cacheFile = await CacheManager.ReadCacheFileAsync(trajectoryFile, cancellationToken).ConfigureAwait(false);
            _cacheFilePath = trajectoryFile;
        }

        // The upper bound is inclusive. For a 5-step trajectory, indices 0 to 5 are accepted, and
        // 5 replays nothing and goes straight to completion.
        if (startFromStepIndex < 0 || startFromStepIndex > _cacheFile.Trajectory.Count)
        {
            throw new InvalidOperationException(
                $"Invalid start_from_step_index: {startFromStepIndex}. " +
                $"Trajectory has {_cacheFile.Trajectory.Count} steps " +
                $"(valid indices: 0-{_cacheFile.Trajectory.Count}, where {_cacheFile.Trajectory.Count} " +
                "means the trajectory is already complete)."
            );
        }

        // Every parameter the trajectory declares must be provided.
        var (parametersValid, missingParameters) =
            CacheParameterHandler.ValidateParameters(_cacheFile.Trajectory, parameterValues);
        if (!parametersValid)
        {
            throw new InvalidOperationException(
                $"Missing required parameter values: {string.Join(", ", missingParameters)}. " +
                $"The trajectory contains the following parameters: " +
                $"{string.Join(", ", _cacheFile.CacheParameters.Keys)}. " +
                "Please provide values for all parameters."
            );
        }

        // Invalid caches can still be executed, but the issue must be visible.
        if (!_cacheFile.Metadata.IsValid)
        {
            _logger.LogWarning(
                "Using invalid cache from {File}. Reason: {Reason}. This cache may not work correctly.",
                Path.GetFileName(trajectoryFile),
                _cacheFile.Metadata.InvalidationReason
            );
        }

        // Replay state is reset on every activation. The step count starts at zero so the next
        // turn does not advance past the start index.
        _trajectory = _cacheFile.Trajectory;
        _parameterValues = parameterValues;
        _currentStepIndex = startFromStepIndex;
        _appendedStepCount = 0;
        _executingFromCache = true;

        // Execution settings take precedence over the cache metadata.
        var visualValidation = _cacheFile.Metadata.VisualValidation;
        // Skipping from the execution settings wins over the metadata. The threshold always comes
        // from the settings, while method and region size come from the metadata only when it
        // enables validation.
        if (_skipVisualValidation)
        {
            _visualValidationEnabled = false;
            _logger.LogInformation("Visual validation disabled by execution settings");
        }
        else if (visualValidation is { Enabled: true })
        {
            _visualValidationEnabled = true;
            _visualValidationMethod = visualValidation.Method;
            _visualValidationRegionSize = visualValidation.RegionSize;
            _logger.LogInformation(
                "Visual validation enabled (method={Method}, threshold={Threshold})",
                _visualValidationMethod,
                _visualValidationThreshold
            );
        }
        else
        {
            _visualValidationEnabled = false;
        }

        _logger.LogInformation(
            "Cache execution activated: {File} ({Steps} steps, starting from step {Start})",
            Path.GetFileName(trajectoryFile),
            _cacheFile.Trajectory.Count,
            startFromStepIndex
        );
    }

    /// <summary>True when the trajectory holds at least one replayable step at or after <paramref name="index"/>.</summary>
    private bool HasExecutableStepsFrom(int index)
    {
        // Negative indices are clamped to the first step.
        for (var stepIndex = Math.Max(index, 0); stepIndex < _trajectory.Count; stepIndex++)
        {
            if (!ShouldSkipStep(_trajectory[stepIndex]))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ShouldSkipStep(ToolUseBlock step)
    {
        // Matching is by ordinal prefix, so any tool name beginning with a listed name is skipped
        // as well.
        return ToolsToSkip.Any(prefix => step.Name.StartsWith(prefix, StringComparison.Ordinal));
    }

    private static bool ShouldPauseForAgent(ToolUseBlock step, ToolCollection tools)
    {
        var tool = tools.Find(step.Name);
        // A tool that is absent from the conversation's collection, or not marked cacheable,
        // pauses replay.
        return tool is not { IsCacheable: true };
    }

    private (bool IsValid, string? ErrorMessage) ValidateStepVisually(
        ToolUseBlock step,
        IReadOnlyList<Message> messages
    )
    {
        // A step without a visual representation has nothing to compare against.
        if (string.IsNullOrEmpty(step.VisualRepresentation))
        {
            return (true, null);
        }

        var screenshot = VisualValidation.FindRecentScreenshot(messages);
        // Without a screenshot the step passes, with only a warning logged.
        if (screenshot == null)
        {
            _logger.LogWarning("No screenshot found for visual validation, skipping");
            return (true, null);
        }

        try
        {
            // Validate at the step's interaction point, where the UI change must manifest.
            if (VisualValidation.GetValidationCoordinate(step.Input) is not (int x, int y))
            {
                _logger.LogInformation("No coordinate found in step input, skipping visual validation");
                return (true, null);
            }

            // The square crop has a side of the region size, which is 100 pixels unless the
            // metadata overrides it.
            var region = VisualValidation.ExtractRegion(screenshot, x, y, _visualValidationRegionSize);
            // Any method other than Phash falls back to the average hash.
            var currentHash = _visualValidationMethod == VisualValidationMethod.Phash
                ? PerceptualHash.ComputePhash(region)
                : PerceptualHash.ComputeAhash(region);

            var distance = PerceptualHash.HammingDistance(step.VisualRepresentation, currentHash);
            // Equality passes. With a threshold of 10, a distance of 10 replays the step and 11
            // fails it.
            if (distance > _visualValidationThreshold)
            {
                return (
                    false,
                    $"Visual validation failed: UI has changed significantly. " +
                    $"Hamming distance: {distance} > threshold: {_visualValidationThreshold}."
                );
            }

            _logger.LogDebug(
                "Visual validation passed (distance={Distance}, threshold={Threshold})",
                distance,
                _visualValidationThreshold
            );
            return (true, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Failed to perform visual validation");
            // An error inside validation lets the step proceed rather than failing the replay.
            return (true, $"Visual validation skipped due to error: {exception.Message}");
        }
    }

}
