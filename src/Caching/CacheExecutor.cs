using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Conversations;
using BridaVan.Imaging;
using BridaVan.Internal;
using BridaVan.Messages;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Caching;

/// <summary>
/// A <see cref="IStepHandler"/> that replays a cached trajectory.
/// On activation it loads the <see cref="CacheFile"/> referenced by the hand-over context and
/// appends the recorded steps one at a time as assistant <c>tool_use</c> messages, skipping
/// bookkeeping tools. When a step's tool cannot be replayed from cache, visual validation fails,
/// or the trajectory is complete, control is handed back to the agent.
/// </summary>
public sealed class CacheExecutor : IStepHandler
{
    public CacheExecutor(
        CacheExecutionOptions options,
        CacheManager cacheManager,
        ILogger? logger = null)
    {
        // Null options fall back to defaults. The settings are copied once, so later changes to
        // the options object have no effect.
        var executionOptions = options ?? new CacheExecutionOptions();
        _skipVisualValidation = executionOptions.SkipVisualValidation;
        _visualValidationThreshold = executionOptions.VisualValidationThreshold;
        _delayTimeBetweenActions = executionOptions.DelayTimeBetweenActions;
        _cacheManager = cacheManager;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The name the conversation uses to address this executor.</summary>
    public const string HandlerName = "CacheExecutor";

    /// <inheritdoc />
    public string Name => HandlerName;

    /// <summary>
    /// Whether the last activation actually produced a cache execution. False when the
    /// trajectory could not be loaded.
    /// </summary>
    public bool ExecutedFromCache { get; private set; }

    private readonly CacheManager _cacheManager;
    private readonly ILogger _logger;
    private readonly bool _skipVisualValidation;
    private readonly int _visualValidationThreshold;
    private readonly TimeSpan _delayTimeBetweenActions;

    // The context the agent handed over on handoff; consumed on the first step call.
    private JsonObject? _activationContext;

    // Execution state for the currently loaded trajectory.
    private bool _executingFromCache;
    private CacheFile? _cacheFile;
    private string? _cacheFilePath;
    private IReadOnlyList<ToolUseBlock> _trajectory = [];
    private Dictionary<string, string> _parameterValues = new();
    private int _currentStepIndex;
    private int _appendedStepCount;
    private bool _visualValidationEnabled;
    private VisualValidationMethod _visualValidationMethod;
    /// <summary>
    /// The default is used until a file enables visual validation with its own region size.
    /// </summary>
    private int _visualValidationRegionSize = 100;

    // Tool names whose steps are skipped when replaying from cache: these
    // are not part of the recorded UI sequence.
    private static readonly string[] ToolsToSkip =
    [
        "retrieve_available_trajectories_tool",
        "switch_speaker",
        "execute_cached_executions_tool",
        "print_to_console"
    ];

    /// <inheritdoc />
    public bool CanHandle(Conversation conversation) => _executingFromCache || _activationContext != null;

    /// <summary>
    /// Records the agent's verdict on the cache result (the
    /// <c>verify_cache_execution</c> tool): a passed verification refreshes the
    /// cache's metadata, a failed one invalidates it and records the execution attempt. No-op
    /// when no trajectory is loaded.
    /// </summary>
    public async Task RecordVerificationAsync(bool success, string notes, CancellationToken cancellationToken = default)
    {
        // Verdicts that arrive before any trajectory was loaded are ignored.
        if (_cacheFile == null || _cacheFilePath == null)
        {
            _logger.LogDebug("Cache verification reported with no trajectory loaded; nothing to record");
            return;
        }

        if (success)
        {
            CacheReporting.Report(
                _logger,
                $"Cache verification passed for '{System.IO.Path.GetFileName(_cacheFilePath)}'.",
                LogLevel.Information,
                notes);
            await _cacheManager.UpdateMetadataOnCompletionAsync(_cacheFile, _cacheFilePath, true, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Empty notes leave out the trailing colon.
            string failureMsg = notes.Length > 0 ? "Agent verification failed: " + notes : "Agent verification failed";
            CacheReporting.Report(
                _logger,
                $"Cache verification FAILED for '{System.IO.Path.GetFileName(_cacheFilePath)}'; invalidating.",
                LogLevel.Warning,
                notes);
            // The attempt is recorded before invalidating, so both changes go into the single
            // write below.
            CacheManager.RecordExecutionAttempt(_cacheFile, false);
            _cacheManager.InvalidateCache(_cacheFile, failureMsg);

            // A failure to persist the verdict is logged and not thrown, so reporting the verdict
            // does not fail the caller.
            try
            {
                await CacheManager.WriteCacheFileAsync(_cacheFile, _cacheFilePath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                _logger.LogError(ex, "Failed to persist the failed cache verdict");
            }
        }
    }

    /// <inheritdoc />
    public ValueTask OnActivateAsync(JsonObject? context, CancellationToken cancellationToken = default)
    {
        // A null context becomes an empty object, so CanHandle still returns true. Activation then
        // throws for the missing trajectory_file, and that failure is handed back to the agent as
        // a message.
        _activationContext = context ?? new JsonObject();
        return default;
    }

    /// <inheritdoc />
    public async Task<StepResult> ExecuteStepAsync(Conversation conversation, CancellationToken cancellationToken = default)
    {
        // A newly activated context starts a fresh hand-over.
        if (!_executingFromCache && _activationContext is { } context)
        {
            // The context is cleared before activation is attempted, so a failed activation is not
            // retried on the next call. Because _executingFromCache is set only at the end of
            // activation, a failure also leaves CanHandle false.
            _activationContext = null;
            try
            {
                await ActivateFromContextAsync(context, cancellationToken).ConfigureAwait(false);
                // This is set only after activation finishes without throwing.
                ExecutedFromCache = true;
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                _logger.LogError(ex, "Failed to activate cache execution");
                return HandBackToAgent(Message.User($"Cache execution failed: {ex.Message}"));
            }
        }

        IReadOnlyList<Message> conversationHistory = conversation.Messages;
        if (conversationHistory.Count > 0)
        {
            // A user message as the last message means the previously appended step has run, so
            // the executor advances to the next step. This only happens once a step was appended,
            // not for the handler's first activation, which already started at the right step.
            Message lastMessage = conversationHistory[conversationHistory.Count - 1];

            // The index advances only when a step was appended earlier. On the first call after
            // activation the count is still 0, so the start index from the context is used as
            // given and not skipped past.
            if (lastMessage.Role == MessageRole.User && _appendedStepCount > 0)
            {
                _currentStepIndex++;

                // There is no delay after the last step, since nothing follows it.
                if (_currentStepIndex < _trajectory.Count && _delayTimeBetweenActions > TimeSpan.Zero)
                {
                    await Task.Delay(_delayTimeBetweenActions, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // This is checked after advancing. With an empty trajectory, control goes back to the
        // agent with no message added.
        if (_trajectory.Count == 0)
        {
            _logger.LogError("Cache executor called but no trajectory available");
            return HandBackToAgent();
        }

        return await GetAndHandleNextStepAsync(conversation, conversationHistory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Skips the trajectory steps that <see cref="ShouldSkipStep"/> filters out, then handles
    /// the first executable one (if any): pausing for the agent, validating visually and/or
    /// substituting parameters, and appending it as a fake tool use. Returns the resulting
    /// <see cref="BridaVan.Conversations.StepResult"/> for the step's status and messages.
    /// </summary>
    private async Task<StepResult> GetAndHandleNextStepAsync(
        Conversation conversation,
        IReadOnlyList<Message> conversationHistory,
        CancellationToken cancellationToken)
    {
        ToolUseBlock step;
        int stepIndex;

        // Skipped steps are passed over in place. Reaching the end here completes the trajectory,
        // even when every remaining step was a bookkeeping step. The loop only leaves through the
        // break, so step and stepIndex are always assigned below it.
        for (;;)
        {
            if (_currentStepIndex >= _trajectory.Count)
            {
                return HandleCompleted();
            }

            step = _trajectory[_currentStepIndex];
            stepIndex = _currentStepIndex;

            if (!ShouldSkipStep(step))
            {
                break;
            }

            _logger.LogDebug("Skipping step {StepIndex}: {ToolName}", stepIndex, step.Name);
            _currentStepIndex++;
        }

        // A tool that is missing from the conversation's tools, or not cacheable, hands control
        // back before visual validation or substitution runs.
        if (ShouldPauseForAgent(step, conversation.Tools))
        {
            return HandleNeedsAgent(step, stepIndex);
        }

        if (_visualValidationEnabled)
        {
            (bool isValid, string? validationError) = ValidateStepVisually(step, conversationHistory);
            if (!isValid)
            {
                return await HandleFailedAsync(stepIndex, validationError, cancellationToken).ConfigureAwait(false);
            }
        }

        // Substituting returns the step to append. The recorded step in _trajectory is still
        // passed to the hook and to logging by index.
        ToolUseBlock actualStep = CacheParameterHandler.SubstituteParameters(step, _parameterValues);

        _logger.LogDebug("Preparing step {StepIndex}: {ToolName}", stepIndex, step.Name);
        // The appended count is what lets the next user message, carrying the step's result,
        // advance _currentStepIndex.
        _appendedStepCount++;
        // Hook sinks receive the trajectory index of the step, not the count of appended steps.
        conversation.Hooks.Raise(sink => sink.OnCacheReplay(stepIndex));

        return new StepResult
        {
            Status = StepStatus.Continue,
            MessagesToAdd = [new Message
            {
                Role = MessageRole.Assistant,
                Content = [actualStep]
            }]
        };
    }

    // Hands control back to the agent, because the next step cannot be executed from cache.

    private StepResult HandleNeedsAgent(ToolUseBlock step, int stepIndex)
    {
        CacheReporting.Report(
            _logger,
            $"Cache replay paused at step {stepIndex}: '{step.Name}' cannot be replayed, " +
            "so the agent takes this step.",
            LogLevel.Information);

        // Clearing this makes CanHandle false until the agent activates the executor again.
        _executingFromCache = false;
        // The resume index points past the paused step. When only skipped steps follow, the agent
        // is told to verify instead, because handing back would just complete immediately.
        string resumeInstruction = HasExecutableStepsFrom(stepIndex + 1)
            ? $"When you are done, hand back to the CacheExecutor with " +
              $"start_from_step_index={stepIndex + 1} to replay the remaining steps."
            : "This was the FINAL step of the trajectory: once you have executed it, the trajectory " +
              "is complete — do NOT hand back to the CacheExecutor. Verify the outcome with the " +
              "verify_cache_execution tool instead.";
        return HandBackToAgent(Message.User(
            $"Cache execution paused at step {stepIndex}. " +
            $"The previous steps were executed successfully from cache. The next step requires the '" + step.Name + "' tool, which cannot be executed from cache. Please execute this tool with the necessary parameters. " +
            resumeInstruction));
    }

    private StepResult HandleCompleted()
    {
        CacheReporting.Report(
            _logger,
            "Cache replay completed; asking the agent to verify the result.",
            LogLevel.Information);

        _executingFromCache = false;
        return HandBackToAgent(Message.User(
            "[CACHE EXECUTION COMPLETED]\n\n" +
            $"The CacheExecutor has automatically executed {_trajectory.Count} steps from the cached trajectory" +
            $" '{_cacheFilePath}'. All previous tool calls in this conversation were replayed from cache, not performed by the agent.\n\n" +
            " Please verify if the cached execution correctly achieved the target system state using the verify_cache_execution tool."));
    }

    private async Task<StepResult> HandleFailedAsync(int stepIndex, string? errorMessage, CancellationToken cancellationToken)
    {
        _logger.LogError("Cache execution failed at step {StepIndex}: {Error}", stepIndex, errorMessage);

        _executingFromCache = false;
        // Failure metadata is written only when a file is loaded. The hand-back message below is
        // sent either way.
        if (_cacheFile != null && _cacheFilePath != null)
        {
            await _cacheManager.UpdateMetadataOnFailureAsync(
                    _cacheFile,
                    _cacheFilePath,
                    stepIndex,
                    errorMessage ?? "Unknown error",
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return HandBackToAgent(Message.User(
            "[CACHE EXECUTION FAILED]\n\n" +
            $"The CacheExecutor failed to execute the cached trajectory '{_cacheFilePath}' at step {stepIndex}.\n\n" +
            $"Error: {errorMessage}\n\nThe cache file is potentially invalid. Please complete the remaining steps manually. " +
            "After that, use the verify_cache_execution tool with success=False to potentially invalidate the cache file."));
    }

    /// <summary>
    /// Every hand-back targets the AgentSpeaker handler. No message gives an empty list rather than
    /// a null one.
    /// </summary>
    private static StepResult HandBackToAgent(Message? message = null) => new()
    {
        Status = StepStatus.Handoff,
        NextHandler = "AgentSpeaker",
        MessagesToAdd = message is { } m ? [m] : []
    };

    // Activation.

    /// <summary>
    /// Activates cache execution from the hand-over context: loads the cache file, checks the
    /// starting conditions (start step index and required parameters) and configures visual validation.
    /// </summary>
    private async Task ActivateFromContextAsync(JsonObject context, CancellationToken cancellationToken)
    {
        string trajectoryFile = context["trajectory_file"]?.GetValue<string>()
            ?? throw new ArgumentException("Missing required context key 'trajectory_file'.");
        // When start_from_step_index is missing, replay begins at the first step.
        int startFromStepIndex = context["start_from_step_index"]?.GetValue<int>() ?? 0;
        var parameterValues = ReadParameterValues(context);

        _logger.LogDebug("Activating cache execution from: {File}", trajectoryFile);

        CacheFile cacheFile = await LoadCacheFileAsync(trajectoryFile, cancellationToken).ConfigureAwait(false);
        EnsureCanStart(cacheFile, startFromStepIndex, parameterValues);

        // Apply activation.
        if (!cacheFile.Metadata.IsValid)
        {
            // An invalidated cache is still replayed. It only produces a warning.
            _logger.LogWarning(
                "Using invalid cache from {File}. Reason: {Reason}. This cache may not work correctly.",
                System.IO.Path.GetFileName(trajectoryFile),
                cacheFile.Metadata.InvalidationReason);
        }

        _trajectory = cacheFile.Trajectory;
        _parameterValues = parameterValues;
        // The start index and appended count are set together. The zero count keeps the first step
        // call from advancing past the start index.
        _currentStepIndex = startFromStepIndex;
        _appendedStepCount = 0;
        _executingFromCache = true;

        // Visual validation settings are taken from the loaded file on each activation, so a
        // previous trajectory's settings do not carry over.
        ConfigureVisualValidation(cacheFile.Metadata.VisualValidation);
        _logger.LogInformation(
            "Cache execution activated: {File} ({Steps} steps, starting from step {Start})",
            System.IO.Path.GetFileName(trajectoryFile),
            cacheFile.Trajectory.Count,
            startFromStepIndex);
    }


    /// <summary>
    /// Reads the hand-over context's <c>parameter_values</c> object into a parameter name →
    /// string value map. JSON string values are taken as they are (the replacement
    /// map works on strings, so e.g. a string would otherwise keep its quotes);
    /// any other value's JSON serialization is the fallback, and a null value becomes empty.
    /// </summary>
    private static Dictionary<string, string> ReadParameterValues(JsonObject context)
    {
        var parameterValues = new Dictionary<string, string>();

        if (context["parameter_values"] is JsonObject parameterValuesObject)
        {
            foreach (KeyValuePair<string, JsonNode?> pair in parameterValuesObject)
            {
                // A JSON string gives its text without quotes, so a value of 3 gives "3" and a
                // string ok gives ok. An object gives its JSON text, and null gives an empty
                // string.
                parameterValues[pair.Key] = pair.Value is JsonValue jv && jv.TryGetValue<string>(out string? stringValue)
                    ? stringValue
                    : pair.Value?.ToJsonString() ?? "";
            }
        }

        return parameterValues;
    }

    private async Task<CacheFile> LoadCacheFileAsync(string trajectoryFile, CancellationToken cancellationToken)
    {
        // Re-reading is skipped when the trajectory did not change, so cross-step
        // retries do not re-read the file.
        if (_cacheFilePath != trajectoryFile || _cacheFile == null)
        {
            // The path is recorded together with the read result, which replaces the cached file.
            CacheFile loadedFile = await CacheManager.ReadCacheFileAsync(trajectoryFile, cancellationToken).ConfigureAwait(false);
            _cacheFile = loadedFile;
            _cacheFilePath = trajectoryFile;
        }

        return _cacheFile;
    }

    private static void EnsureCanStart(CacheFile cacheFile, int startFromStepIndex, Dictionary<string, string> parameterValues)
    {
        // A start index equal to the step count is allowed. For example, with 5 steps, start 5
        // skips straight to the completion hand-back.
        if (startFromStepIndex < 0 || startFromStepIndex > cacheFile.Trajectory.Count)
        {
            throw new ArgumentException(
                $"Invalid start_from_step_index: {startFromStepIndex}. " +
                $"Trajectory has {cacheFile.Trajectory.Count} steps " +
                $"(valid indices: 0-{cacheFile.Trajectory.Count}, where {cacheFile.Trajectory.Count} means the trajectory is already complete).");
        }

        (bool hasAllParameters, IReadOnlyList<string> missingParams) =
            CacheParameterHandler.ValidateParameters(cacheFile.Trajectory, parameterValues);

        if (!hasAllParameters)
        {
            throw new ArgumentException(
               $"Missing required parameter values: {string.Join(", ", missingParams)}. " +
               $"The trajectory contains the following parameters: {string.Join(", ", cacheFile.CacheParameters.Keys)}. " +
               "Please provide values for all parameters.");
        }
    }

    private void ConfigureVisualValidation(VisualValidationMetadata? visualValidationConfig)
    {
        // The execution option overrides whatever the cache file's metadata asks for.
        if (_skipVisualValidation)
        {
            _visualValidationEnabled = false;
            _logger.LogInformation("Visual validation disabled by execution settings");
        }
        else if (visualValidationConfig != null && visualValidationConfig.Enabled)
        {
            _visualValidationEnabled = true;
            _visualValidationMethod = visualValidationConfig.Method;
            _visualValidationRegionSize = visualValidationConfig.RegionSize;
            _logger.LogInformation(
                "Visual validation enabled (method={Method}, threshold={Threshold})",
                _visualValidationMethod,
                _visualValidationThreshold);
        }
        else
        {
            // A missing or disabled configuration also turns validation off. The region size then
            // keeps its previous value, which is 100 by default.
            _visualValidationEnabled = false;
        }
    }

    /// <summary>
    /// Whether any step at/after the given index would actually be executed (i.e. is not skipped).
    /// Used to phrase the hand-back instruction when the next step needs the agent: when no
    /// executable step follows, the agent is told to verify the result instead of handing back.
    /// </summary>
    private bool HasExecutableStepsFrom(int index)
    {
        // A negative index is clamped to 0.
        for (int i = Math.Max(index, 0); i < _trajectory.Count; i++)
        {
            if (!ShouldSkipStep(_trajectory[i])) { return true; }
        }
        return false;
    }

    /// <summary>
    /// This is a prefix match, ordinal and case-sensitive. Any tool name beginning with one of
    /// these entries is also skipped.
    /// </summary>
    private static bool ShouldSkipStep(ToolUseBlock step) =>
        ToolsToSkip.Any(prefix => step.Name.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Decides whether the step needs the agent's involvement before it can run from cache:
    /// a step whose tool is unknown or not cacheable (<see cref="Tool.IsCacheable"/>) pauses
    /// the replay. Steps the cache executor itself drops (<see cref="ShouldSkipStep"/>) never
    /// reach this check.
    /// </summary>
    private static bool ShouldPauseForAgent(ToolUseBlock step, ToolCollection tools)
    {
        Tool? tool = tools.Find(step.Name);
        // An unknown tool counts as not replayable.
        return tool is null || !tool.IsCacheable;
    }

    /// <summary>
    /// Validates the screen has not changed significantly since the step was recorded, by comparing the step's
    /// recorded perceptual hash against a fresh hash of the region around the step's coordinate.
    /// On error (no screenshot, no coordinate, computation error) the step is allowed to proceed.
    /// </summary>
    private (bool IsValid, string? Error) ValidateStepVisually(
        ToolUseBlock step,
        IReadOnlyList<Message> conversationHistory)
    {
        // A step recorded without a hash always passes validation.
        if (string.IsNullOrEmpty(step.VisualRepresentation))
        {
            return (true, null);
        }

        ImageData? screenshot = VisualValidation.FindRecentScreenshot(conversationHistory);

        // Without a screenshot the step is allowed through instead of failing.
        if (screenshot == null)
        {
            _logger.LogWarning("No screenshot found for visual validation, skipping");
            return (true, null);
        }

        try
        {
            (int x, int y)? coordinate = VisualValidation.GetValidationCoordinate(step.Input);

            if (coordinate is not { } coords)
            {
                _logger.LogInformation("No coordinate found in step input, skipping visual validation");
                return (true, null);
            }

            ImageData region = VisualValidation.ExtractRegion(screenshot, coords.x, coords.y, _visualValidationRegionSize);

            // Every method other than Phash falls back to the average hash.
            string currentHash = _visualValidationMethod switch
            {
                VisualValidationMethod.Phash => PerceptualHash.ComputePhash(region),
                _ => PerceptualHash.ComputeAhash(region)
            };

            int hammingDist = PerceptualHash.HammingDistance(step.VisualRepresentation, currentHash);

            // The threshold is inclusive. With threshold 10, a distance of 10 passes and 11 fails.
            if (hammingDist > _visualValidationThreshold)
            {
                return (
                    false,
                    $"Visual validation failed: UI has changed significantly. " +
                    $"Hamming distance: {hammingDist} > threshold: {_visualValidationThreshold}.");
            }

            _logger.LogDebug(
                "Visual validation passed (distance={Distance}, threshold={Threshold})",
                hammingDist,
                _visualValidationThreshold);
            return (true, null);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _logger.LogError(ex, "Failed to perform visual validation");
            // The result is still valid, so the step proceeds. The caller reads the error text
            // only when validation fails, so this message is not surfaced.
            return (true, "Visual validation skipped due to error: " + ex.Message);
        }
    }
}
