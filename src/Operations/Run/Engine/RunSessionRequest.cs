using System.Collections.Generic;
using BridaVan.Conversations.Truncation;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Input for one execution of the runner loop — a read-only data carrier. Consumption is in
/// <see cref="RunSessionExecutor"/>.
/// </summary>
public sealed record RunSessionRequest
{
	/// <summary>Resolved runner context (including <see cref="RunnerContext.TestControlClient"/>).</summary>
	public required RunnerContext Context
	{
		get;
		init;
	}

	/// <summary>The session platform.</summary>
	public required string Target
	{
		get;
		init;
	}

	/// <summary>App/flow key injected into the system prompt; <see langword="null"/> on a plan run.</summary>
	public string? Plan
	{
		// Stays null on a plan run, and nothing is injected into the system prompt then.
		get;
		init;
	}

	/// <summary>Paths of the tests to run; ordered and already resolved from selectors.</summary>
	public IReadOnlyList<string> SelectedTestFiles
	{
		get;
		init;
	}

	/// <summary>The main model provider (e.g. Claude); <see langword="null"/> keeps the default.</summary>
	public IVlmProvider? Provider
	{
		get;
		init;
	}

	/// <summary>Only truncation; <see langword="null"/> keeps the SDK default.</summary>
	public ITruncationStrategy? Truncation
	{
		get;
		init;
	}

	/// <summary>Secrets the agent can substitute via <c>${SECRETS:NAME}</c>.</summary>
	public IReadOnlyList<Secret> AgentSecrets
	{
		get;
		init;
	} = [];

	/// <summary>Effective prompt-caching overrides (run config + per-session <c>--cache</c>).</summary>
	public CachingOverrides Caching
	{
		// Defaults to CachingOverrides.None, so a request with no caching settings still holds a
		// usable value.
		get;
		init;
	} = CachingOverrides.None;

	/// <summary>Prompt-time gating form of action verification (run config + per-session <c>--guide</c>).</summary>
	public InFlightGuidanceConfig Guidance
	{
		get;
		init;
	} = new();

	/// <summary>
	/// Resolves the model for the in-flight guidance call of one session. <see langword="null"/>
	/// reuses the action model — the only option for direct API keys; in proxy mode the executor
	/// hands in a resolver that asks the test-control API, so the coordinate model is configured
	/// without an extra credential.
	/// </summary>
	public InFlightGuidanceModelSource? InFlightGuidanceModel
	{
		// Left null, the guidance call reuses the action model, which is the only path when direct
		// API keys are used.
		get;
		init;
	}

	/// <summary>The run's server-side buffer.</summary>
	public RunLogger Log
	{
		// Buffer reads through this property, so replacing the logger at init also swaps the
		// handle that Buffer returns; the two cannot point at different buffers.
		get;
		init;
	} = new();

	/// <summary>The run's server-side buffer as a query/count handle (e.g. for the E2E helper).</summary>
	public RunLogBuffer Buffer => Log.Buffer;

	/// <summary>Whether the executor writes and drains the visual summary (off when rendered inline).</summary>
	public bool WriteSummary
	{
		// Defaults to true; set it to false when the summary is rendered inline, so the executor
		// neither writes nor drains it.
		get;
		init;
	} = true;

	/// <summary>Desktop usage-analytics sink (<see cref="BridaVan.Operations.Run.Engine.Analytics"/>).</summary>
	public IDesktopAnalytics Analytics
	{
		get;
		// Defaults to the shared NoAnalytics instance, so a request built without analytics still
		// carries a non-null sink.
		init;
	} = NoAnalytics.Instance;

	/// <summary>Per-run context the analytics fact families enrich their events with.</summary>
	public RunAnalyticsFacts? AnalyticsFacts
	{
		get;
		init;
	}
}
