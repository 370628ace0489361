using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Models.Exceptions;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Conversations.Streaming;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Operations.Run.Engine.InFlightGuidance;
using BridaVan.Operations.Run.Engine.Integrations;
using BridaVan.Operations.Run.Engine.Mcp;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Tools;
using BridaVan.Tools.BridaVanController;
using BridaVan.Tools.Computer;

namespace BridaVan.Operations.Run.Engine;

/// <summary>Drives one run: wires the transcript buffer, summary collector and agent together, opens
/// the device and runs the planned tests with water-tight cleanup.</summary>
/// <remarks>
/// Every boundary hook is <c>null</c>-safe: a consumer that supplies none still gets a working run.
/// </remarks>
public static class RunSession
{
    /// <summary>Runs <paramref name="request"/> on <paramref name="device"/>. The run opens and closes the
    /// device only when the device owns its connection; otherwise it only uses it.</summary>
    public static async Task<RunResult> RunAsync(
        RunSessionRequest request,
        RunDevice device,
        Hooks? hooks = null,
        CancellationToken cancellationToken = default)
    {
        var safe = hooks ?? new Hooks();
        var buffer = request.Buffer;
        // The integrations are read from the project config once, here, and the copy carrying them
        // is what the engine and agent see for the whole run.
        var context = request.Context with
        {
            Integrations = ConnectedIntegrations(request.Context.ProjectRoot),
        };
        AddDeviceNotices(context, buffer);

        var guide = await BuildGuideAsync(request, buffer).ConfigureAwait(false);
        var engine = new RunEngine(context, buffer, request.Caching.Resolve(context.ProjectRoot), guide);
        var collector = new SummaryCollector(context.AgentWorkspace);
        var planned = PlannedTests.Resolve(
            context.ProjectRoot, request.Target, request.Plan, request.SelectedTestFiles);
        // Scheduling comes before any row can arrive, so the summary lists planned tests even if
        // they never start.
        collector.Schedule(planned);
        safe.OnTestsPlanned?.Invoke(planned);

        // The follower is disposed only when RunAsync returns, after analytics are recorded, so
        // rows written during the summary and the cleanup still reach Count and the hooks.
        using var follower = new ConversationFollower(buffer, row =>
        {
            // Count runs before OnRow so the collector has taken a phase row before the consumer
            // sees it. OnPhaseEnded fires only for a phase_end that produced a status.
            var verdict = Count(collector, row);
            safe.OnRow?.Invoke(row);
            if (verdict is not null)
            {
                safe.OnPhaseEnded?.Invoke(verdict);
            }
        });

        var stopwatch = Stopwatch.StartNew();
        // Started is captured only when facts are supplied. Completed below uses the same
        // condition, so the two events come in pairs.
        if (request.AnalyticsFacts is { } facts)
        {
            request.Analytics.Capture(RunAnalytics.Started(facts, planned.Count));
        }

        RunEnd? end = null;
        try
        {
            await using var mcp = await engine.ConnectMcpToolsAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var result = await DriveAsync(
                        request,
                        device,
                        safe,
                        new Wiring(engine, guide, mcp, collector),
                        cancellationToken)
                    .ConfigureAwait(false);
                // end is assigned only on a normal return. The outer finally relies on that to
                // tell a completed drive apart from one that threw.
                end = result.End;
                return result;
            }
            finally
            {
                // The summary is written here, inside the scope of the MCP connections and before
                // they are disposed, whether the drive returned or threw, so a failed run still
                // leaves its partial report.
                if (request.WriteSummary)
                {
                    WriteSummary(collector, buffer);
                }
            }
        }
        finally
        {
            // This runs after the MCP connections are disposed and after the summary is written. A
            // run that escapes DriveAsync with an exception leaves end unset and is recorded as
            // Canceled; that includes a failure while connecting the MCP tools.
            if (request.AnalyticsFacts is { } completedFacts)
            {
                request.Analytics.Capture(RunAnalytics.Completed(
                    completedFacts, end ?? RunEnd.Canceled, collector.Rows(), stopwatch.Elapsed));
            }
        }
    }

    private static void AddDeviceNotices(RunnerContext context, ConversationBuffer buffer)
    {
        foreach (var notice in context.DeviceNotices)
        {
            buffer.AddNotice(notice);
        }
    }

    private static async Task<RunResult> DriveAsync(
        RunSessionRequest request,
        RunDevice device,
        Hooks hooks,
        Wiring wiring,
        CancellationToken cancellationToken)
    {
        var (engine, guide, mcp, collector) = wiring;
        // A stopped server is a setup failure, not a thing for the model to discover: the first call into
        // a tool that is not there is a round the assistant spends finding out what this already knows.
        if (request.StopOnUnreachableMcp && mcp.Unreachable.Count > 0)
        {
            return Ok(RunEnd.McpUnreachable);
        }

        AgentBase agent;
        try
        {
            agent = await BuildAgentAsync(
                    request, device, engine, guide, mcp.Tools, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Ok(RunEnd.Canceled);
        }
        catch (Exception ex) when (StopsTheRunAtStartup(ex))
        {
            return Ok(RunEnd.AgentFailed, ex);
        }

        RunResult result;
        try
        {
            // A device that does not own its connection is neither opened here nor closed in the
            // finally; it goes straight to BeforeTests and the tests.
            if (device.OwnsConnection && await OpenAsync(agent, device, cancellationToken)
                    is var (failedAt, openFailure))
            {
                result = Ok(failedAt, openFailure);
            }
            else
            {
                if (hooks.BeforeTests is { } beforeTests)
                {
                    await beforeTests(cancellationToken).ConfigureAwait(false);
                }

                await engine.RunTargetAsync(
                        agent, request.Target, request.Plan, cancellationToken,
                        request.SelectedTestFiles)
                    .ConfigureAwait(false);
                // The test loop may finish normally even though the credentials were rejected.
                // That case is reported as its own end, with the rejection as the failure.
                result = engine.CredentialsRejected is { } rejected
                    ? Ok(RunEnd.CredentialsRejected, rejected)
                    : Ok(RunEnd.Completed);
            }
        }
        catch (OperationCanceledException)
        {
            result = Ok(RunEnd.Canceled);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            result = Ok(RunEnd.RunFailed, ex);
        }
        finally
        {
            // Closing runs after a failed open too, because the agent exists by then.
            // CloseQuietlyAsync never lets a close failure replace the result already chosen.
            if (device.OwnsConnection)
            {
                await CloseQuietlyAsync(agent, request.Buffer).ConfigureAwait(false);
            }
        }

        return result;

        RunResult Ok(RunEnd end, Exception? failure = null) =>
            new(end, collector, failure, mcp.Unreachable);
    }

    /// <summary>Opens the device and the device's own post-open step, each under the run boundary,
    /// returning where the pass stopped and why - or <see langword="null"/> when both held.</summary>
    private static async Task<(RunEnd At, Exception Failure)?> OpenAsync(
        AgentBase agent, RunDevice device, CancellationToken cancellationToken)
    {
        try
        {
            await agent.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation no exception is carried. The null! only fills the tuple slot, and
            // the result built from it has no failure.
            return (RunEnd.Canceled, null!);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return (RunEnd.DeviceFailed, ex);
        }

        if (device.AfterOpen is not { } afterOpen)
        {
            return null; // Nothing extra to do once the device is open.
        }

        try
        {
            await afterOpen(cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException)
        {
            return (RunEnd.Canceled, null!);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return (RunEnd.AfterOpenFailed, ex);
        }
    }

    private static async Task CloseQuietlyAsync(AgentBase agent, ConversationBuffer buffer)
    {
        try
        {
            // CancellationToken.None is used on purpose: a cancelled run must still release a
            // device it owns, so the close must not observe the run's token.
            await agent.CloseAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            buffer.AddNotice($"Closing the device connection failed: {ex.Message}");
        }
    }

    private static bool StopsTheRunAtStartup(Exception ex) =>
        ex is ToolLoadException or ConfigurationException or ArgumentException or InvalidOperationException;

    private sealed record Wiring(
        RunEngine Engine, BridaVan.Conversations.IConversationCallback? Guide,
        McpToolConnector.Connections Mcp, SummaryCollector Collector);

    private sealed record AgentSetup(
        RunSessionRequest Request,
        RunDevice Device,
        BridaVan.Conversations.IConversationCallback? Guide,
        IReadOnlyList<BridaVan.Tools.Tool> McpTools)
    {
        public TOptions Wire<TOptions>(
            TOptions options,
            IReadOnlyList<BridaVan.Tools.Tool> actTools) where TOptions : AgentOptions
        {
            // Act tools are added before MCP tools, and request secrets before device secrets. Any
            // order-dependent handling in the options sees them in that sequence.
            options.VlmProvider = Request.Provider;
            foreach (var tool in actTools)
            {
                options.Tools.Add(tool);
            }

            foreach (var tool in McpTools)
            {
                options.Tools.Add(tool);
            }

            // Without a truncation strategy in the request, the options keep whatever default they
            // already had.
            if (Request.Truncation is { } truncation)
            {
                options.TruncationStrategy = truncation;
            }

            foreach (var secret in Request.AgentSecrets)
            {
                options.Secrets.Add(secret);
            }

            foreach (var secret in Device.Secrets)
            {
                options.Secrets.Add(secret);
            }

            if (Guide is { } guide)
            {
                options.Callbacks.Add(guide);
            }

            foreach (var reporter in Request.Reporters)
            {
                options.Reporters.Add(reporter);
            }

            return options;
        }
    }

    /// <summary>Builds the agent for the device's kind with its own act tools, the shared wiring living
    /// in the setup helper, not per case.</summary>
    private static async Task<AgentBase> BuildAgentAsync(
        RunSessionRequest request,
        RunDevice device,
        RunEngine engine,
        BridaVan.Conversations.IConversationCallback? guide,
        IReadOnlyList<BridaVan.Tools.Tool> mcpTools,
        CancellationToken cancellationToken)
    {
        var setup = new AgentSetup(request, device, guide, mcpTools);

        switch (device)
        {
            case ComputerRunDevice computer:
            {
                var options = WithDisplay(new ComputerAgentOptions { AgentOs = computer.Layer }, computer.Display);
                return new ComputerAgent(setup.Wire(
                    options,
                    await engine.BuildComputerActToolsAsync(computer.Layer, cancellationToken).ConfigureAwait(false)));
            }

            case MultiComputerRunDevice multi:
                return await MultiComputerAgentAsync(multi, engine, setup, cancellationToken).ConfigureAwait(false);

            case WebRunDevice web:
            {
                var options = new WebAgentOptions { AgentOs = web.Layer };
                return new WebAgent(setup.Wire(
                    options,
                    await engine.BuildWebActToolsAsync(web.Layer, cancellationToken).ConfigureAwait(false)));
            }

            case AndroidRunDevice android:
            {
                var options = new AndroidAgentOptions
                {
                    AgentOs = android.Layer,
                    DeviceSerialNumber = android.Serial
                };
                return new AndroidAgent(setup.Wire(
                    options,
                    await engine.BuildAndroidActToolsAsync(android.Layer, cancellationToken).ConfigureAwait(false)));
            }

            case IosRunDevice ios:
            {
                var options = new IosAgentOptions { AgentOs = ios.Layer };
                return new IosAgent(setup.Wire(
                    options,
                    await engine.BuildIosActToolsAsync(ios.Layer, cancellationToken).ConfigureAwait(false)));
            }

            default:
                throw new InvalidOperationException($"Unsupported device: {device.GetType().Name}");
        }
    }

    private static ComputerAgentOptions WithDisplay(ComputerAgentOptions options, int? display)
    {
        // A null display leaves the options' own Display value unchanged.
        if (display is { } monitor)
        {
            options.Display = monitor;
        }

        return options;
    }

    private static async Task<AgentBase> MultiComputerAgentAsync(
        MultiComputerRunDevice multi, RunEngine engine, AgentSetup setup, CancellationToken cancellationToken)
    {
        // The targets are copied into a new array, so later changes to multi.Targets do not reach
        // the layer.
        var layer = new MultiComputerTargetAgentOs(targets: [.. multi.Targets]);
        var options = new ComputerAgentOptions { AgentOs = layer };
        var actTools = await engine.BuildComputerActToolsAsync(layer, cancellationToken).ConfigureAwait(false);
        return new ComputerAgent(setup.Wire(options, actTools));
    }

    /// <summary>Builds the in-flight-guidance reviewer over the run's own buffer and whichever model (tier)
    /// the caller chose, or <c>null</c> when guidance is off or, critically, when setup cannot finish at
    /// all: a reviewer that never appears must never fail the run, so every fault lands here, as a
    /// notice.</summary>
    private static async Task<InFlightGuideCallback?> BuildGuideAsync(
        RunSessionRequest request, ConversationBuffer buffer)
    {
        var config = request.Guidance;
        // When guidance is disabled, no model lookup or pick callback runs at all.
        if (!config.Enabled)
        {
            return null;
        }

        try
        {
            // A tier naming no model the caller registered falls back to the run's own assistant rather
            // than cancelling the review and the run with it.
            var modelProvider = request.InFlightGuidanceModel is { } pick
                ? await pick(buffer).ConfigureAwait(false)
                : null;
            // A reviewer model is always needed. If neither the pick nor the run provider supplies
            // one, the throw lands in the catch below and becomes a notice, not a run failure.
            modelProvider ??= request.Provider
                ?? throw new InvalidOperationException(
                    "the run has no model for the reviewer to share.");
            return new InFlightGuideCallback(new InFlightGuide(), modelProvider, config, buffer);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            buffer.AddNotice($"In-Flight Guidance disabled — could not set up the reviewer: {ex.Message}");
            return null;
        }
    }

    /// <summary>Every integration the project has switched on, captured once at run start.</summary>
    private static IntegrationsContext ConnectedIntegrations(string projectRoot) =>
        new([.. IntegrationsConfig.Load(projectRoot).Integrations.Where(i => i.Enabled)]);

    // Feeds the summary from the phase rows; a finished phase that yields a status comes back as its verdict.
    private static PhaseVerdict? Count(SummaryCollector collector, ChatMessage row)
    {
        switch (row.Role)
        {
            case "phase":
                collector.OnPhase(Field(row, "kind"), Field(row, "file"));
                return null;
            case "phase_end":
                var kind = Field(row, "kind");
                var file = Field(row, "file");
                // A phase_end whose status the collector does not turn into a status yields no
                // verdict, so OnPhaseEnded is not raised for it.
                return collector.OnPhaseEnd(kind, file, Field(row, "status"), OptionalField(row, "reason")) is { } status
                    ? new PhaseVerdict(kind, file, status)
                    : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// This assumes the field is present and holds a string. A missing property throws from
    /// GetProperty inside the row callback.
    /// </summary>
    private static string Field(ChatMessage row, string name) => row.Content.GetProperty(name).GetString()!;

    /// <summary>
    /// An absent property gives null. A present property that is not a string still follows
    /// GetString's own rules.
    /// </summary>
    private static string? OptionalField(ChatMessage row, string name) =>
        row.Content.TryGetProperty(name, out var value) ? value.GetString() : null;

    private static void WriteSummary(SummaryCollector collector, ConversationBuffer buffer)
    {
        try
        {
            collector.Write();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            buffer.AddNotice($"Could not write the summary report: {ex.Message}");
        }
    }

    /// <summary>Observers the consumer attaches to the run's stages. Every one is optional and
    /// <c>null</c>-safe; the boundary calls each only when it is present.</summary>
    public sealed record Hooks
    {
        /// <summary>Every row, as the run's buffer takes it.</summary>
        public Action<ChatMessage>? OnRow { get; init; }

        /// <summary>Every finished phase that yields a verdict, as it ends.</summary>
        public Action<PhaseVerdict>? OnPhaseEnded { get; init; }

        /// <summary>The planned tests, resolved once before any test runs.</summary>
        public Action<IReadOnlyList<string>>? OnTestsPlanned { get; init; }

        /// <summary>Runs once the device is open and the tests are about to start.</summary>
        public Func<CancellationToken, Task>? BeforeTests { get; init; }
    }
}
