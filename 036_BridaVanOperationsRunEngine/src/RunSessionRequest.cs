using System.Collections.Generic;
using BridaVan.Conversations.Truncation;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Reporting;

namespace BridaVan.Operations.Run.Engine;

/// <summary>Everything a run session needs, bundled into a single argument.</summary>
/// <param name="Context">The run's loaded configuration context.</param>
/// <param name="Target">The Blueprint/Script/Test/Sir file the run points at.</param>
/// <param name="Plan">Optional named plan, when the user passed one.</param>
/// <param name="SelectedTestFiles">The selected test files (for the test selection notice).</param>
/// <param name="Provider">The VLM provider resolved for the run.</param>
/// <param name="Truncation">The truncation strategy resolved for the run.</param>
/// <param name="AgentSecrets">Project secrets surfaced to the agent.</param>
/// <param name="Caching">ActionCache and elementRetrievalCache overrides.</param>
/// <param name="Guidance">In-flight guidance resolved config (auto-accept, max confirmations).</param>
/// <param name="InFlightGuidanceModel">Which model delivers in-flight guidance (auto, or --inflight-model pin).</param>
/// <param name="Reporters">Resolved reporters — shells declare these; the runtime ships none concrete.</param>
/// <param name="Buffer">The conversation buffer used as replay source.</param>
/// <param name="StopOnUnreachableMcp">True to stop the run when a remote MCP server can't be reached.</param>
/// <param name="WriteSummary">True to write a per-run summary.md beside the conversation buffer at end-of-run.</param>
public sealed record RunSessionRequest
{
    /// <summary>
    /// Required, so an object initializer that omits it fails to compile; the record has no
    /// positional constructor to fall back on.
    /// </summary>
    public required RunnerContext Context { get; init; }

    public required string Target { get; init; }

    /// <summary>
    /// Null means no plan was named.
    /// </summary>
    public string? Plan { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a run with no selection reads as zero files rather than null.
    /// </summary>
    public IReadOnlyList<string> SelectedTestFiles { get; init; } = [];

    /// <summary>
    /// No default is set, so when an initializer omits this it stays null despite the non-nullable
    /// type; callers are expected to supply it for every run.
    /// </summary>
    public IVlmProvider Provider { get; init; }

    /// <summary>
    /// Same as Provider: left null unless the initializer sets it, since only Context and Target
    /// are marked required.
    /// </summary>
    public ITruncationStrategy Truncation { get; init; }

    /// <summary>
    /// Empty by default: with no secrets configured the agent receives none, never a null list.
    /// </summary>
    public IReadOnlyList<Secret> AgentSecrets { get; init; } = [];

    /// <summary>
    /// CachingOverrides.None is the starting value, so a request without explicit overrides keeps
    /// the configured caching behaviour.
    /// </summary>
    public CachingOverrides Caching { get; init; } = CachingOverrides.None;

    /// <summary>Resolved in-flight guidance configuration for the run.</summary>
    public InFlightGuidanceConfig Guidance { get; init; } = new();

    /// <summary>
    /// Which model delivers mid-turn in-flight guidance. Defaults to
    /// <see cref="InFlightGuidanceModelSource.None"/>, which leaves the model role disabled.
    /// </summary>
    public InFlightGuidanceModelSource InFlightGuidanceModel { get; init; } = InFlightGuidanceModelSource.None;

    /// <summary>Reporters resolved from configuration plus any preconfigured instances (for example a desktop analytics sink).</summary>
    public IReadOnlyList<IReporter> Reporters { get; init; } = [];

    /// <summary>Buffer that backs replay for this session.</summary>
    public ConversationBuffer Buffer { get; init; } = new();

    /// <summary>True for the <c>test</c> command: stop the run when an MCP server is unreachable.</summary>
    public bool StopOnUnreachableMcp { get; init; }

    /// <summary>True (default) to render <c>summary.md</c> at the end of the run.</summary>
    public bool WriteSummary { get; init; } = true;

    /// <summary>Sink for the framework's desktop analytics. Off unless a shell wires the analytics plugin.</summary>
    public IDesktopAnalytics Analytics { get; init; } = NoAnalytics.Instance;

    /// <summary>Run-level fact bag merged into the run's completion analytics.</summary>
    public RunAnalyticsFacts AnalyticsFacts { get; init; } = new();
}
