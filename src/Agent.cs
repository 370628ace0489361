using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using BridaVan.Caching;
using BridaVan.Conversations;
using BridaVan.Conversations.Truncation;
using BridaVan.Internal;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Prompts;
using BridaVan.Shared;
using BridaVan.Statistics;
using BridaVan.Surface;
using BridaVan.Telemetry;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan;

/// <summary>
/// Runs a goal against a surface: <see cref="ActAsync(string, ActOptions?, System.Threading.CancellationToken)"/>
/// owns the screenshot → model → tool-call → observe loop until a stop reason.
/// </summary>
public sealed class Agent : IAsyncDisposable
{
    private const string TrajectoryUseSection =
        "<TRAJECTORY_USE>\n" +
        "CRITICAL: When a cached trajectory is available for this task, its details are provided directly in the conversation inside a <CACHED_TRAJECTORY_AVAILABLE> block (trajectory_file path and required parameters). Before taking ANY other action, you MUST switch to the CacheExecutor speaker using the switch_speaker tool with exactly that trajectory_file.\n" +
        " Only use the trajectory_file provided in the <CACHED_TRAJECTORY_AVAILABLE> block. NEVER invent or guess other trajectory paths.\n" +
        " If instead you see a <NO_CACHED_TRAJECTORY> block (or no block at all), no trajectory is available - proceed with manual execution.\n" +
        "\n" +
        "WORKFLOW:\n" +
        "1. If a <CACHED_TRAJECTORY_AVAILABLE> block is present, immediately switch to CacheExecutor using the switch_speaker tool with the provided trajectory_file\n" +
        "2. Otherwise, proceed with manual execution\n" +
        "\n" +
        "EXECUTING TRAJECTORIES:\n" +
        "- Use switch_speaker(speaker_name='CacheExecutor', speaker_context={'trajectory_file': '<path>', 'parameter_values': {...}}) to start execution\n" +
        "- Trajectories contain complete sequences of mouse movements, clicks, and typing from successful executions\n" +
        "- You'll see all screenshots and results in message history\n" +
        "- Verify results after execution completes\n" +
        "\n" +
        "DYNAMIC PARAMETERS:\n" +
        "- Trajectories may require parameters like {{current_date}} or {{user_name}}\n" +
        "- The required parameters are listed in the <CACHED_TRAJECTORY_AVAILABLE> block\n" +
        "- Provide values via parameter_values in the speaker_context\n" +
        "- Example: switch_speaker(speaker_name='CacheExecutor', speaker_context={'trajectory_file': 'test.json', 'parameter_values': {'current_date': '2025-12-11'}})\n" +
        "- Missing required parameters will cause execution failure with an error message. In that case try again with providing the correct parameters\n" +
        "\n" +
        "NON-CACHEABLE STEPS:\n" +
        "- Some steps cannot be cached (e.g., print_debug, contextual decisions)\n" +
        "- Trajectory pauses at non-cacheable steps, returning NEEDS_AGENT status with current step index\n" +
        "- Execute the non-cacheable step manually\n" +
        "- The pause message tells you the exact start_from_step_index to resume with, or states that it was the final step (in which case do NOT resume - verify instead)\n" +
        "\n" +
        "CONTINUING TRAJECTORIES:\n" +
        "- Resume after non-cacheable steps only when the pause message provides a start_from_step_index: switch_speaker(speaker_name='CacheExecutor', speaker_context={'trajectory_file': 'test.json', 'start_from_step_index': 5, 'parameter_values': {...}})\n" +
        "\n" +
        "FAILURE HANDLING:\n" +
        "- On failure, you'll see the error and failed step index\n" +
        "- You MUST take one of these actions:\n" +
        "  (1) Execute ALL remaining steps manually to complete the task, OR\n" +
        "  (2) Retry from the failed step using start_from_step_index\n" +
        "- DO NOT report the task as complete until you have verified success\n" +
        "- If the cache is consistently failing, mark it as invalid using\n" +
        "  verify_cache_execution with success=False\n" +
        "\n" +
        "PARTIAL COMPLETION:\n" +
        "- Cache execution completing some steps does NOT mean task completion\n" +
        "- You MUST verify ALL devices are in the expected state (see CACHE\n" +
        "  VERIFICATION PROTOCOL)\n" +
        "- Complete any remaining operations before reporting success\n" +
        "\n" +
        "BEST PRACTICES:\n" +
        "- Always verify results after execution\n" +
        "- Never assume cache success means task success\n" +
        "- Check EVERY device involved in the task\n" +
        "- Mark executions as failed if ANY corrections were needed\n" +
        "- Trajectory filenames are unique test IDs that automatically execute all steps for that test\n" +
        "</TRAJECTORY_USE>\n";

    private const string NoCachedTrajectoryHint =
        "<NO_CACHED_TRAJECTORY>\n" +
        "No cached trajectory exists for this test case yet, so there is nothing to replay. Accomplish the goal normally; your actions are being recorded so they can be replayed on future runs.\n" +
        "</NO_CACHED_TRAJECTORY>";

    private readonly IReadOnlyList<Tool> _agentTools;
    private readonly IReadOnlyList<IConversationCallback> _callbacks;
    private readonly ConversationStatistics _statistics;
    private readonly AgentHookSet _hooks;
    private readonly ITruncationStrategy _truncationStrategy;
    private readonly ActOptions? _actDefaults;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly SecretVault _secretVault;
    private readonly SemaphoreSlim _actGate = new(1, 1);

    /// <summary>
    /// The configured surface. Use it to observe; prefer the named
    /// operations (which <see cref="ActAsync(String, ActOptions?, CancellationToken)"/> drives) over
    /// raw input.
    /// </summary>
    public ISurface Surface { get; }

    /// <summary>The provider and model this agent drives.</summary>
    public IVlmProvider VlmProvider { get; }

    /// <param name="surface">The surface to act on; bound to this agent's vision at <see cref="OpenAsync(CancellationToken)"/>.</param>
    /// <param name="options">Tools, hooks, callbacks, truncation and per-act defaults; all optional.</param>
    public Agent(ISurface surface, AgentOptions? options = null)
        : this(Required(surface), AgentBootstrap.Create(options ?? new AgentOptions(), DefaultActOptions))
    {
    }

    private Agent(ISurface surface, PreparedAgentCore core)
    {
        var options = core.Options;
        Surface = surface;
        VlmProvider = core.VlmProvider;
        // The tool, hook and callback lists are copied at construction, so later changes to the
        // options lists do not affect this agent.
        _agentTools = [.. options.Tools];
        _hooks = new AgentHookSet([.. options.Hooks], options.LoggerFactory?.CreateLogger<Agent>());
        _callbacks = [.. options.Callbacks];
        _statistics = new ConversationStatistics(VlmProvider.Pricing);
        // These defaults apply only when no strategy is configured. This one instance is shared by
        // every act on this agent.
        _truncationStrategy = options.TruncationStrategy ?? new SummarizingTruncationStrategy(
            nMessagesToKeep: 10,
            maxMessages: 100_000,
            maxInputTokens: TruncationDefaults.MaxInputTokens,
            truncationThreshold: TruncationDefaults.Threshold,
            summarizationProvider: null,
            logger: options.LoggerFactory?.CreateLogger<SummarizingTruncationStrategy>());
        _actDefaults = core.ActDefaults;
        _loggerFactory = options.LoggerFactory;
        _secretVault = new SecretVault(options.Secrets, options.LoggerFactory?.CreateLogger<SecretVault>());
    }

    private static ISurface Required(ISurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        return surface;
    }

    /// <summary>
    /// Binds the surface with this agent's vision; must complete before
    /// <see cref="ActAsync(IReadOnlyList{Message}, ActOptions?, CancellationToken)"/>.
    /// </summary>
    public Task OpenAsync(CancellationToken cancellationToken = default)
        => Surface.BindAsync(VlmProvider.Vision, cancellationToken);

    /// <summary>Closes the agent; the surface itself stays owned by the caller.</summary>
    public ValueTask DisposeAsync()
    {
        // There is nothing to release: the surface stays with the caller, and the agent holds no
        // unmanaged state.
        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Runs a single goal to completion: screenshot → model → tool-call → observe loop
    /// until a stop reason.
    /// </summary>
    /// <param name="goal">The natural-language task for this run.</param>
    /// <param name="options">
    /// Per-invocation settings; its system prompt, thinking, caching and secrets fall
    /// back to the agent's defaults when unset.
    /// </param>
    /// <param name="cancellationToken">Aborts the loop.</param>
    public async Task<ActResult> ActAsync(string goal, ActOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(goal);
        using var activity = OtelSetup.ActivitySource.StartActivity("Agent.ActAsync", ActivityKind.Internal);
        try
        {
            var effective = MergeActOptions(options);
            var vault = BuildActiveVault(effective);
            var redactedGoal = vault.Redact(goal);
            // The recorded goal is the redacted text, so secrets never reach the trajectory file.
            var actGoal = new ActGoal(redactedGoal, () => redactedGoal);
            // The raw goal is passed here on purpose. It is redacted together with the rest of the
            // history in ExecuteActCoreAsync.
            return await ExecuteActAsync([Message.User(goal)], effective, vault, actGoal, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The span is marked failed and the exception is rethrown unchanged, keeping its
            // stack.
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Runs the loop over a pre-built conversation history instead of a single goal.
    /// </summary>
    /// <param name="messages">The conversation to continue, oldest first.</param>
    /// <param name="options">Per-invocation settings, as for the single-goal overload.</param>
    /// <param name="cancellationToken">Aborts the loop.</param>
    public async Task<ActResult> ActAsync(IReadOnlyList<Message> messages, ActOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(messages);
        // An empty history throws, because there would be no first user message to continue from
        // or append hints to.
        ArgumentOutOfRangeException.ThrowIfZero(messages.Count);
        using var activity = OtelSetup.ActivitySource.StartActivity("Agent.ActAsync", ActivityKind.Internal);
        try
        {
            var effective = MergeActOptions(options);
            var vault = BuildActiveVault(effective);
            // The recorded form is built lazily. It serialises every redacted message, one JSON
            // per line, only when a recording actually starts. Hooks get just a count line
            // instead.
            var goal = new ActGoal(
                MessageCountLine(messages.Count),
                () => string.Join("\n", messages.Select(
                    message => JsonSerializer.Serialize(vault.RedactMessage(message), BridaVanJsonContext.Default.Message))));
            return await ExecuteActAsync(messages, effective, vault, goal, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// The SDK's per-provider act defaults: that provider's own
    /// <see cref="ThinkingDefaults"/> recommendation and the default system prompt.
    /// </summary>
    private static ActOptions DefaultActOptions(IVlmProvider provider)
    {
        var thinking = ThinkingDefaults.ForModel(provider.ModelId, null);
        return new ActOptions
        {
            System = CreateDefaultSystemPrompt(),
            Thinking = thinking.Thinking,
            ProviderOptions = thinking.ProviderOptions,
        };
    }

    private static ActSystemPrompt CreateDefaultSystemPrompt() => DefaultPrompts.CreateDefaultPrompt();

    /// <summary>The agent's secrets plus <paramref name="effective"/>'s, for this act only.</summary>
    private SecretVault BuildActiveVault(ActOptions effective)
        => _secretVault.Merge(new SecretVault(effective.Secrets));

    private async Task<ActResult> ExecuteActAsync(
        IReadOnlyList<Message> messages,
        ActOptions effective,
        SecretVault secretVault,
        ActGoal goal,
        CancellationToken cancellationToken)
    {
        // Acts on one agent run one at a time because they share the surface, statistics and
        // hooks. Waiting honours cancellation, and the gate is released in `finally` even when the
        // loop throws.
        await _actGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ExecuteActCoreAsync(messages, effective, secretVault, goal, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _actGate.Release();
        }
    }

    private async Task<ActResult> ExecuteActCoreAsync(
        IReadOnlyList<Message> messages,
        ActOptions effective,
        SecretVault secretVault,
        ActGoal goal,
        CancellationToken cancellationToken)
    {
        // ActStart fires before the gate-protected work, with the already-redacted announced goal.
        RaiseActStart(goal, effective);
        var redactedMessages = new List<Message>();
        // Redaction happens before hooks, cache hints or the conversation see any message. The
        // public overloads pass the raw goal and history through.
        redactedMessages.AddRange(messages.Select(secretVault.RedactMessage));
        messages = redactedMessages;

        var tools = CollectTools(effective);
        // Snapshot of the tool names before any cache wiring. WireReplay may add cache tools to
        // the same collection later, and line 299 uses this set to pick out exactly those
        // additions.
        var collected = tools.ToDefinitions().Select(definition => definition.Name).ToHashSet(StringComparer.Ordinal);
        var cacheConfiguration = effective.Caching;
        var extraHandlers = new List<IStepHandler>();
        var cacheLogger = CreateCacheLogger();
        var cachePlan = await PlanCacheAsync(cacheConfiguration, cacheLogger, cancellationToken)
            .ConfigureAwait(false);
        // If a replay exists, WireReplay always returns a tuple, so this branch runs whenever
        // Replay is set. The else branch is reached only when no trajectory will be replayed.
        if (cachePlan.Replay is { } replay
            && WireReplay(replay, cacheConfiguration!, cachePlan.Manager!, tools, extraHandlers, effective,
                cacheLogger) is var (wired, hint))
        {
            effective = wired;
            // The hint is appended to the first user message. This way the model sees the
            // CACHED_TRAJECTORY_AVAILABLE block that the TrajectoryUseSection prompt tells it to
            // look for.
            messages = CacheHints.AppendToFirstUserMessage(messages, hint);
        }
        else if (cacheConfiguration is not null)
        {
            // This runs for every caching strategy without a replay, including Record. Record
            // falls to the default case and adds nothing.
            var verdict = ReportCacheMiss(cacheConfiguration.Strategy, cachePlan.Filename, cacheLogger);
            if (verdict is not null)
            {
                // Only Auto produces a verdict. It tells the model that nothing can be replayed
                // and that its actions are being recorded.
                messages = CacheHints.AppendToFirstUserMessage(messages, verdict);
            }
        }

        if (cachePlan.Recording)
        {
            // Recording starts before the conversation runs, using the final tool set, which
            // includes any cache tools.
            cachePlan.Manager!.StartRecording(
                cacheConfiguration!.CacheDir, cachePlan.Filename, goal.Recorded(), tools,
                cacheConfiguration.Writing, VlmProvider);
        }

        // The lambda captures this local so that the tool source uses the options as they stood
        // after replay wiring.
        var actOptions = effective;
        // These are the tools WireReplay added: VerifyCacheExecution, InspectCacheMetadata and
        // SwitchSpeakerTool. Without this list, the tool source below would rebuild the surface,
        // agent and per-act tools but drop the cache tools.
        var cacheTools = tools.ToDefinitions()
            .Where(definition => !collected.Contains(definition.Name))
            .Select(definition => tools.Find(definition.Name))
            .OfType<Tool>()
            .ToList();

        var result = await CreateConversation(
                tools,
                effective,
                extraHandlers,
                secretVault,
                toolSource: () =>
                {
                    var fresh = CollectTools(actOptions);
                    fresh.AddRange(cacheTools);
                    return fresh;
                })
            .ExecuteAsync(messages, cancellationToken)
            .ConfigureAwait(false);

        if (cachePlan.Recording)
        {
            await FinishRecordingAsync(cachePlan.Manager!, result, cancellationToken)
                .ConfigureAwait(false);
        }

        _hooks.Raise(sink => sink.OnActEnd(result));
        return result;
    }

    /// <summary>
    /// The goal announced to hooks up front and stamped on the recording: the goal
    /// text redacted (for single-goal runs) or a short summary (for history runs).
    /// </summary>
    private sealed record ActGoal(string Announced, Func<string> Recorded);

    /// <summary>A cached trajectory file and the path it was read from.</summary>
    private sealed record CachedTrajectory(CacheFile File, string Path);

    /// <summary>How the cache participates in this run.</summary>
    private sealed record CachePlan(
        string Filename, CachedTrajectory? Replay, bool Recording, CacheManager? Manager);

    /// <summary>
    /// For example, 1 gives "1 message" and 3 gives "3 messages".
    /// </summary>
    private static string MessageCountLine(int count) => $"{count} message{(count == 1 ? "" : "s")}";

    private void RaiseActStart(ActGoal goal, ActOptions effective)
    {
        _hooks.Raise(sink => sink.OnActStart(
            goal.Announced,
            effective.System?.ToString() ?? ""));
    }

    private ToolCollection CollectTools(ActOptions effective)
    {
        var tools = new ToolCollection(logger: _loggerFactory?.CreateLogger<ToolCollection>());
        tools.AddRange(Surface.Tools);
        tools.AddRange(_agentTools);
        if (effective.Tools is { } perActTools)
        {
            tools.AddRange(perActTools);
        }

        return tools;
    }

    private ILogger CreateCacheLogger()
        => (ILogger?)_loggerFactory?.CreateLogger<CacheManager>() ?? NullLogger.Instance;

    /// <summary>Resolves the filename and discovers any replayable trajectory (or none).</summary>
    private static async Task<CachePlan> PlanCacheAsync(
        CachingOptions? caching, ILogger cacheLogger, CancellationToken cancellationToken)
    {
        var filename = CacheFilenames.Resolve(caching);
        var found = await FindTrajectoryAsync(caching, filename, cacheLogger, cancellationToken)
            .ConfigureAwait(false);
        var replaying = ShouldReplay(caching, found);
        var recording = ShouldRecord(caching, replaying);
        // A manager is created only when it will be used. So `Manager!` is non-null wherever
        // Replay is set or Recording is true.
        var manager = replaying || recording ? new CacheManager(logger: cacheLogger) : null;
        return new CachePlan(filename, replaying ? found : null, recording, manager);
    }

    /// <summary>Reads the cached trajectory when the strategy may replay one and a filename is set.</summary>
    private static async Task<CachedTrajectory?> FindTrajectoryAsync(
        CachingOptions? caching, string filename, ILogger cacheLogger, CancellationToken cancellationToken)
    {
        // An empty filename skips the lookup entirely. Record never looks for a file.
        if (caching?.Strategy is (CachingStrategy.Execute or CachingStrategy.Auto) && filename.Length > 0)
        {
            return await TryReadTrajectoryAsync(caching.CacheDir, filename, cacheLogger, cancellationToken)
                .ConfigureAwait(false);
        }

        return null;
    }

    private static bool ShouldReplay(CachingOptions? caching, CachedTrajectory? found)
    {
        // Execute replays a found file even when its metadata is marked invalid. Auto replays only
        // valid files and otherwise falls through to recording.
        return found is not null
               && (found.File.Metadata.IsValid || caching!.Strategy == CachingStrategy.Execute);
    }

    private static bool ShouldRecord(CachingOptions? caching, bool replaying)
    {
        // `&&` binds tighter than `||`. Record always records, even when a file exists. Auto
        // records only when it is not replaying. Execute never records.
        return caching?.Strategy == CachingStrategy.Record
               || caching?.Strategy == CachingStrategy.Auto && !replaying;
    }

    /// <summary>
    /// Adds the step handler, the cache tools, and the replay prompt text.
    /// </summary>
    private (ActOptions Effective, string Hint) WireReplay(
        CachedTrajectory replay,
        CachingOptions caching,
        CacheManager cacheManager,
        ToolCollection tools,
        List<IStepHandler> extraHandlers,
        ActOptions effective,
        ILogger cacheLogger)
    {
        var console = new CacheExecutor(caching.Execution, cacheManager,
            _loggerFactory?.CreateLogger<CacheExecutor>());
        // The executor is registered as an extra step handler, so the conversation can hand
        // control to it when the model calls switch_speaker.
        extraHandlers.Add(console);
        tools.AddRange([
            new VerifyCacheExecution(console),
            new InspectCacheMetadata(),
            // The switch tool is what hands the run to the CacheExecutor speaker.
            new SwitchSpeakerTool(["CacheExecutor"])]);
        // The `with` expression replaces only the CacheUse section and keeps every other part of
        // the system prompt.
        effective = effective with
        {
            System = (effective.System ?? CreateDefaultSystemPrompt()) with
            {
                CacheUse = TrajectoryUseSection,
            },
        };
        var file = replay.File;
        var hint = CacheHints.ForTrajectory(replay.Path, file);
        // The message says whether the replay uses invalid metadata. That can only happen under
        // Execute, per ShouldReplay.
        CacheReporting.Report(cacheLogger,
            $"Cache hit: replaying '{Path.GetFileName(replay.Path)}' " +
            $"({file.Trajectory.Count} step(s), {file.CacheParameters.Count} parameter(s), {(file.Metadata.IsValid ? "valid" : "INVALID — trying anyway")}).",
            Microsoft.Extensions.Logging.LogLevel.Information);
        return (effective, hint);
    }

    private Conversation CreateConversation(
        ToolCollection tools,
        ActOptions effective,
        List<IStepHandler> extraHandlers,
        SecretVault secretVault,
        Func<ToolCollection> toolSource)
        => new(VlmProvider, tools, effective,
            new VlmStepHandler(_loggerFactory?.CreateLogger<VlmStepHandler>()),
            _truncationStrategy,
            new ConversationWiring
            {
                Callbacks = _callbacks,
                SecretVault = secretVault,
                ExtraHandlers = extraHandlers,
                Hooks = _hooks.Sinks,
                Logger = _loggerFactory?.CreateLogger<Conversation>(),
                Statistics = _statistics,
                ToolSource = toolSource,
            });

    private async Task FinishRecordingAsync(CacheManager cacheManager, ActResult result, CancellationToken cancellationToken)
    {
        // Only Completed runs are recorded. A trajectory from a stopped or failed run would replay
        // a path that never reached the goal.
        if (result.StopReason is not ActStopReason.Done)
        {
            _loggerFactory?.CreateLogger<CacheManager>().LogInformation(
                "The act stopped as {StopReason}; its trajectory is not recorded", result.StopReason);
            return;
        }

        try
        {
            await cacheManager.FinishRecordingAsync(result.Messages, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The act already succeeded; a failed cache write must not turn that into a failure.
            _loggerFactory?.CreateLogger<CacheManager>()
                .LogError(ex, "Failed to write the cache recording; the act result is unaffected");
        }
    }

    /// <summary>
    /// Reads the cached file the loop will consider for a replayed act: <c>null</c> when
    /// there is none. A failure here must not take the act down, so it is warned about
    /// and the caller runs without a cache.
    /// </summary>
    private static async Task<CachedTrajectory?> TryReadTrajectoryAsync(
        string cacheDir, string filename, ILogger logger, CancellationToken cancellationToken)
    {
        string path;
        try
        {
            path = CacheManager.ResolveCachePath(cacheDir, CacheFilenames.WithJsonExtension(filename));
        }
        catch (ArgumentException ex)
        {
            logger.LogWarning(ex, "Cache filename is not usable; running without a cache");
            return null;
        }

        // A missing file is an ordinary cache miss, so it returns null without a warning.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var cacheFile = await CacheManager.ReadCacheFileAsync(path, cancellationToken)
                .ConfigureAwait(false);
            return new CachedTrajectory(cacheFile, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning(ex, "Could not read the cached trajectory at {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Reports a run with no usable cached trajectory and returns the verdict to inject
    /// into the conversation, if any: Execute only warns; Auto tells the model its
    /// actions are being recorded.
    /// </summary>
    private static string? ReportCacheMiss(CachingStrategy strategy, string filename, ILogger logger)
    {
        // Without a filename, messages say "this run" instead of an empty quoted name.
        var label = filename.Length > 0 ? $"'{filename}'" : "this run";
        switch (strategy)
        {
            case CachingStrategy.Execute:
                CacheReporting.Report(logger, $"Cache miss for {label}: running normally without recording.",
                    Microsoft.Extensions.Logging.LogLevel.Warning);
                return null;
            case CachingStrategy.Auto:
                CacheReporting.Report(logger, $"Cache miss for {label}: running normally and recording.",
                    Microsoft.Extensions.Logging.LogLevel.Information);
                return NoCachedTrajectoryHint;
            default:
                return null;
        }
    }

    private ActOptions MergeActOptions(ActOptions? options)
    {
        // Only System, Thinking, Caching and Secrets fall back to the defaults. Every other field,
        // such as Tools or ProviderOptions, is taken from `options` as given, even when null. For
        // example, options with Thinking unset and Tools set keep those Tools and inherit the
        // default Thinking.
        var defaults = _actDefaults ?? new ActOptions();
        if (defaults.System is null)
        {
            // A System prompt is guaranteed here, so RaiseActStart and WireReplay always have a
            // prompt to describe or extend.
            defaults = defaults with { System = CreateDefaultSystemPrompt() };
        }

        if (options is null)
        {
            return defaults;
        }

        return options with
        {
            System = options.System ?? defaults.System,
            Thinking = options.Thinking ?? defaults.Thinking,
            Caching = options.Caching ?? defaults.Caching,
            Secrets = options.Secrets ?? defaults.Secrets,
        };
    }
}
