using System.Diagnostics;
using System.Text.Json;
using BridaVan.Caching;
using BridaVan.Conversations;
using BridaVan.Conversations.Truncation;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Reporting;
using BridaVan.Statistics;
using BridaVan.Telemetry;
using BridaVan.Tools;
using BridaVan.Tools.Computer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan;

/// <summary>
/// The core entry point. An agent drives a single device end to end: it connects to an
/// <see cref="IAgentOs"/> implementation (the computer layer) and runs an agentic loop against
/// the configured VLM provider until the goal is reached.
/// <para>
/// Concrete agents derive from this and supply the
/// <see cref="IAgentOs"/> implementation, the default tool set, and the system prompt.
/// </para>
/// </summary>
public abstract class AgentBase : IAsyncDisposable
{
    // Serializes Act runs: the loop drives one VLM conversation against one device, so
    // overlapping runs would interleave tool use and screenshots on the same machine.
    private readonly SemaphoreSlim _actGate = new(1, 1);

    /// <summary>
    /// Set as the system prompt's CacheUse only on a cache hit. The speaker name it cites must
    /// match the "CacheExecutor" entry given to SwitchSpeakerTool, and the block tags must match
    /// what CacheHints and ReportCacheMiss emit.
    /// </summary>
    private const string TrajectoryUse =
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

    private readonly IReadOnlyList<Tool> _agentTools;
    private readonly IReadOnlyList<IConversationCallback> _callbacks;
    private readonly ITruncationStrategy _truncationStrategy;
    private readonly ActOptions _actDefaults;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly SecretVault _secretVault;
    /// <summary>
    /// Makes CloseAsync run once per open: a second close, including DisposeAsync after CloseAsync,
    /// does nothing. OpenAsync clears it.
    /// </summary>
    private bool _closed;

    /// <summary>The reporter collecting this run's conversation and statistics.</summary>
    public IReporter Reporter { get; }

    /// <summary>The resolved VLM provider (configured or defaulted to <see cref="Models.BridaVan.BridaVanVlmProvider"/>).</summary>
    public IVlmProvider VlmProvider { get; }

    /// <summary>The device the agent drives.</summary>
    protected IAgentOs AgentOs { get; }

    /// <summary>The default tool set the concrete agent contributes (e.g. screenshot + input control).</summary>
    protected abstract IReadOnlyList<Tool> CreateDefaultTools();

    /// <summary>The default system prompt the concrete agent contributes.</summary>
    protected abstract ActSystemPrompt CreateDefaultSystemPrompt();

    // Public agents funnel their configuration through the shared AgentBootstrap so the
    // reporter resolution, VLM default and act-defaults composition live in exactly one place.
    protected AgentBase(IAgentOs agentOs, AgentOptions options) : this(agentOs, AgentBootstrap.Create(options))
    {
    }

    private protected AgentBase(IAgentOs agentOs, PreparedAgentCore core)
    {
        var options = core.Options;
        AgentOs = agentOs;
        VlmProvider = core.VlmProvider;
        Reporter = core.Reporter;
        // The collection expression copies the tools, so later changes to options.Tools do not
        // reach this agent.
        _agentTools = [.. options.Tools];
        // The statistics callback goes after the caller's callbacks and is priced with the
        // resolved provider's Pricing.
        _callbacks = [.. options.Callbacks, new ConversationStatisticsCallback(Reporter, VlmProvider.Pricing)];
        _truncationStrategy = options.TruncationStrategy
            ?? new SummarizingTruncationStrategy(logger: options.LoggerFactory?.CreateLogger<SummarizingTruncationStrategy>());
        _actDefaults = core.ActDefaults;
        _loggerFactory = options.LoggerFactory;
        // The agent-wide options.Secrets; per-Act secrets passed as ActOptions.Secrets are not
        // known yet at construction and are merged per call (see BuildActiveVault).
        _secretVault = new SecretVault(options.Secrets, options.LoggerFactory?.CreateLogger<SecretVault>());
    }

    /// <summary>Connects the device and puts the agent into the open state.</summary>
    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        // This is cleared before connecting, so the agent counts as open even if ConnectAsync
        // throws.
        _closed = false;
        await AgentOs.ConnectAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Disconnects the device, flushes the reporter, and puts the agent into the closed state.</summary>
    public async Task CloseAsync(CancellationToken cancellationToken = default)
    {
        if (_closed)
        {
            return;
        }

        // This is set before the awaits. If disconnect or report generation throws, a later close
        // will not retry either. A disconnect failure also skips GenerateAsync.
        _closed = true;
        await AgentOs.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        await Reporter.GenerateAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // No token is passed, so disposal cannot be cancelled.
        await CloseAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Executes a single goal as a standalone task from a clean conversation. Each call starts
    /// fresh (a user message built from <paramref name="goal"/>), runs the
    /// agentic loop until the goal is reached or a terminal stop reason occurs, and disconnects
    /// nothing - the device stays connected for subsequent calls until <see cref="CloseAsync"/>.
    /// </summary>
    /// <remarks>
    /// The string overload builds the standard one-message conversation and is right for
    /// self-contained tasks. Use the message overload to supply your own initial conversation.
    /// </remarks>
    public async Task<ActResult> ActAsync(string goal, ActOptions? options = null, CancellationToken cancellationToken = default)
    {
        // A null or empty goal throws before any span is started or report entry is written.
        ArgumentException.ThrowIfNullOrEmpty(goal);

        // Span name is the runtime-type-qualified operation, e.g. "SimpleWindowsAgent.ActAsync".
        using var activity = OtelSetup.ActivitySource.StartActivity($"{GetType().Name}.{nameof(ActAsync)}");
        try
        {
            // Merging and vault building sit inside the try, so their exceptions also mark the
            // span as failed.
            var effective = MergeActOptions(options);
            var secretVault = BuildActiveVault(effective);
            // Redact the recorded copy so the report never carries literal secret values.
            Reporter.AddMessage(Role.User, $"act: \"{secretVault.Redact(goal)}\"");
            // Only the report copy is redacted here. The seed message is redacted later with the
            // others. The raw goal is passed on only for recording.
            return await ExecuteActAsync([Message.User(goal)], effective, secretVault, goal, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Cancellation is marked as an error too. The bare throw rethrows the original
            // exception with its stack.
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Executes a single standalone task from a pre-built initial conversation. The conversation
    /// is seeded with the given messages (possibly including images), then the agentic loop
    /// runs until the goal is reached.
    /// </summary>
    /// <remarks>
    /// Each Act is an independent task with its own message history, so calling
    /// Act twice yields two separate end-to-end executions rather than one continuous session.
    /// </remarks>
    public async Task<ActResult> ActAsync(IReadOnlyList<Message> messages, ActOptions? options = null, CancellationToken cancellationToken = default)
    {
        // An empty conversation is rejected before any span or report entry.
        ArgumentOutOfRangeException.ThrowIfZero(messages.Count);

        using var activity = OtelSetup.ActivitySource.StartActivity($"{GetType().Name}.{nameof(ActAsync)}");
        try
        {
            var effective = MergeActOptions(options);
            var secretVault = BuildActiveVault(effective);
            // Only the count is reported, so message contents stay out of this report line.
            Reporter.AddMessage(Role.User, $"act: {messages.Count} message(s)");
            // The recording goal is each message as JSON, one per line. For example, two messages
            // give two JSON lines joined by a newline. It is built from the messages before
            // redaction.
            var goal = string.Join("\n", messages.Select(message => JsonSerializer.Serialize(message, BridaVanJsonContext.Default.Message)));
            return await ExecuteActAsync(messages, effective, secretVault, goal, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Resolves <c>{{secret}}</c> placeholders against THIS (agent-level) vault, before the
    /// per-Act <c>ActOptions.Secrets</c> merge - so a wrapper that owns its own secrets can
    /// resolve them up front while the agent's redaction covers both.
    /// </summary>
    protected string ResolveSecrets(string text) => _secretVault.Substitute(text);

    /// <summary>
    /// Replaces every known secret value in <paramref name="text"/>. Used by wrappers to redact
    /// tool-execution output before it reaches the model or the reporter.
    /// </summary>
    protected string RedactSecrets(string text) => _secretVault.Redact(text);

    // Agent-level secrets merged with the per-Act secrets ONCE for the whole run.
    private SecretVault BuildActiveVault(ActOptions effective)
        => _secretVault.Merge(new SecretVault(effective.Secrets));

    private async Task<ActResult> ExecuteActAsync(
        IReadOnlyList<Message> messages, ActOptions effective, SecretVault secretVault, string goal, CancellationToken cancellationToken)
    {
        // Serialize runs: the loop drives one device and one conversation, so an Act starting
        // while another is in flight waits here - otherwise their tool use and screenshots
        // would interleave on the same machine.
        await _actGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ExecuteActCoreAsync(messages, effective, secretVault, goal, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a failed or cancelled run does not block later Acts. If
            // WaitAsync is cancelled, the gate was never taken and the try is never entered.
            _actGate.Release();
        }
    }

    private async Task<ActResult> ExecuteActCoreAsync(
        IReadOnlyList<Message> messages, ActOptions effective, SecretVault secretVault, string goal, CancellationToken cancellationToken)
    {
        // Redact seed messages before they enter the conversation and reach the provider /
        // reporter.
        messages = [.. messages.Select(secretVault.RedactMessage)];

        // Tool order is defaults, then agent-wide tools, then per-Act tools. Cache tools are added
        // last, and only on a hit.
        var tools = new ToolCollection(logger: _loggerFactory?.CreateLogger<ToolCollection>());
        tools.AddRange(CreateDefaultTools());
        tools.AddRange(_agentTools);
        if (effective.Tools is { } perActTools)
        {
            tools.AddRange(perActTools);
        }

        // Caching: Execute/Auto look for a committed trajectory for this call's filename and
        // may hand its execution to the CacheExecutor; Record (or an Auto miss) additionally
        // captures this Act's own tool use.
        CachingOptions? caching = effective.Caching;
        CacheManager? cacheManager = null;
        var extraHandlers = new List<IStepHandler>();
        // Falls back to NullLogger so the cache code always has a logger, even with no factory.
        ILogger cacheLogger = (ILogger?)_loggerFactory?.CreateLogger<CacheManager>() ?? NullLogger.Instance;

        // A zero-length name skips the trajectory lookup below.
        var filename = CacheFilenames.Resolve(caching);

        CacheFile? found = null;
        string? path = null;
        // Only Execute and Auto read a trajectory. Record never looks one up. A null caching fails
        // the pattern, so caching is non-null inside.
        if (caching?.Strategy is CachingStrategy.Execute or CachingStrategy.Auto && filename.Length > 0)
        {
            (found, path) = await TryReadTrajectoryAsync(
                caching.CacheDir, filename, cacheLogger, cancellationToken).ConfigureAwait(false);
        }

        // Execute replays a trajectory even when it is marked invalid. Auto treats an invalid one
        // as a miss and records a new one. found is set only when caching is non-null, which is
        // what the ! relies on.
        var caches = found is not null && (found.Metadata.IsValid || caching!.Strategy == CachingStrategy.Execute);
        // Record always records, and Auto records only when it will not replay. So one run never
        // both replays and records.
        bool recording = caching?.Strategy == CachingStrategy.Record || (caching?.Strategy == CachingStrategy.Auto && !caches);
        if (caches || recording)
        {
            // One manager serves both replay and recording. It is created only when one of them
            // happens.
            cacheManager = new CacheManager(logger: cacheLogger, reporter: Reporter);
        }

        string? cacheHint = null;
        if (caches && found is not null && path is not null)
        {
            var cacheExecutor = new CacheExecutor(caching!.Execution, cacheManager!, _loggerFactory?.CreateLogger<CacheExecutor>(), Reporter);
            extraHandlers.Add(cacheExecutor);
            // VerifyCacheExecution gets the same CacheExecutor instance that is registered as a
            // step handler.
            tools.AddRange(
            [
                new VerifyCacheExecution(cacheExecutor),
                new InspectCacheMetadata(),
                new SwitchSpeakerTool(new[] { "CacheExecutor" })
            ]);
            // Only CacheUse is replaced, so any System prompt chosen by the Act or the defaults is
            // kept.
            effective = effective with
            {
                System = (effective.System ?? CreateDefaultSystemPrompt()) with
                {
                    CacheUse = TrajectoryUse
                }
            };
            // Built from the resolved path and the file that was read. It is appended to the first
            // user message below.
            cacheHint = CacheHints.ForTrajectory(path, found);
            CacheReporting.Report(
                Reporter,
                cacheLogger,
                $"Cache hit: replaying '{Path.GetFileName(path)}' " +
                $"({found.Trajectory.Count} step(s), {found.CacheParameters.Count} parameter(s), " +
                $"{(found.Metadata.IsValid ? "valid" : "INVALID — trying anyway")}).");
        }
        else if (caching is not null)
        {
            // Every non-hit comes here, including Record, which never reads. Only Auto returns a
            // hint.
            cacheHint = ReportCacheMiss(caching.Strategy, filename, cacheLogger);
        }

        if (cacheHint is not null)
        {
            // The seed messages were already redacted, so the appended hint does not pass through
            // redaction.
            messages = CacheHints.AppendToFirstUserMessage(messages, cacheHint);
        }

        if (recording)
        {
            // Starts after the tool set is final and before the loop, so recording sees every tool
            // this run can use. recording implies caching is non-null.
            cacheManager!.StartRecording(caching!.CacheDir, filename, goal, tools, caching.Writing, VlmProvider);
        }

        // Passing the merged vault lets redaction in the loop cover both agent and per-Act
        // secrets.
        var conversation = new Conversation(VlmProvider, tools, effective, new VlmStepHandler(_loggerFactory?.CreateLogger<VlmStepHandler>()), _truncationStrategy, Reporter, _callbacks, extraHandlers, _loggerFactory?.CreateLogger<Conversation>(), secretVault);
        // If the loop throws, recording is never finished and the exception propagates.
        ActResult result = await conversation.ExecuteAsync(messages, cancellationToken).ConfigureAwait(false);

        if (recording)
        {
            try
            {
                // result.Messages is the conversation after the loop. A write failure is only
                // logged and the result is still returned, but cancellation propagates.
                await cacheManager!.FinishRecordingAsync(result.Messages, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // With no logger factory, this failure is not logged anywhere.
                _loggerFactory?.CreateLogger<CacheManager>().LogError(ex, "Failed to write the cache recording; the act result is unaffected");
            }
        }

        return result;
    }

    // Reads the committed trajectory for this call's filename; an unusable name or an
    // unreadable file falls through to running without a cache rather than throwing.
    private static async Task<(CacheFile? File, string? Path)> TryReadTrajectoryAsync(
        string cacheDir, string filename, ILogger logger, CancellationToken cancellationToken)
    {
        string resolved;
        try
        {
            // Names that ResolveCachePath rejects with ArgumentException become a miss with a
            // warning.
            resolved = CacheManager.ResolveCachePath(cacheDir, CacheFilenames.WithJsonExtension(filename));
        }
        catch (ArgumentException ex)
        {
            logger.LogWarning(ex, "Cache filename is not usable; running without a cache");
            return (null, null);
        }

        // A missing file is a plain miss, with no warning.
        if (!File.Exists(resolved))
        {
            return (null, null);
        }

        try
        {
            // Only I/O, access and JSON errors become a miss. Anything else, including
            // cancellation, propagates.
            return (await CacheManager.ReadCacheFileAsync(resolved, cancellationToken).ConfigureAwait(false), resolved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            logger.LogWarning(ex, "Could not read the cached trajectory at {Path}", resolved);
            return (null, null);
        }
    }

    // Reports a cache miss; in Auto mode it also returns the hint prepended to the first user
    // text, telling the model there is nothing to replay and that this run is being recorded.
    private string? ReportCacheMiss(CachingStrategy strategy, string filename, ILogger logger)
    {
        // For example, filename "login" gives the label 'login'.
        var label = filename.Length > 0
            ? $"'{filename}'"
            : "this run";
        switch (strategy)
        {
            // Execute never records, so a miss runs without a cache and is reported as a warning.
            case CachingStrategy.Execute:
            {
                CacheReporting.Report(Reporter, logger,
                    $"Cache miss for {label}: running normally without recording.", LogLevel.Warning);
                return null;
            }
            case CachingStrategy.Auto:
            {
                CacheReporting.Report(Reporter, logger, $"Cache miss for {label}: running normally and recording.");
                return """
                    <NO_CACHED_TRAJECTORY>
                    No cached trajectory exists for this test case yet, so there is nothing to replay. Accomplish the goal normally; your actions are being recorded so they can be replayed on future runs.
                    </NO_CACHED_TRAJECTORY>
                    """;
            }
            // Record and any other strategy report nothing here and add no hint.
            default:
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Composition precedence (Act options over agent defaults) lives in one place for both the
    /// message built in <see cref="ActAsync(string,ActOptions?,CancellationToken)"/>
    /// and messages supplied by the caller; per-field agent defaults apply even when only
    /// some Act options are set.
    /// </summary>
    private ActOptions MergeActOptions(ActOptions? options)
    {
        // Start from the create()-time defaults, then overlay the act's own options field-by-field.
        ActOptions effective = _actDefaults ?? new ActOptions();
        // No create()-time System means "the agent's own default".
        effective = effective with { System = effective.System ?? CreateDefaultSystemPrompt() };
        // With no Act options, the result is the defaults with System filled in.
        if (options is null)
        {
            return effective;
        }

        // Every other field, such as Tools, comes from options alone, so agent defaults for those
        // fields are dropped whenever options are passed. For example, defaults with Thinking set
        // plus options with only Caching set keep that Thinking.
        return options with
        {
            System = options.System ?? effective.System,
            Thinking = options.Thinking ?? effective.Thinking,
            Caching = options.Caching ?? effective.Caching,
            Secrets = options.Secrets ?? effective.Secrets
        };
    }
}
