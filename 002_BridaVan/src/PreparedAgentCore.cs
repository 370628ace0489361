using BridaVan.Models;
using BridaVan.Models.BridaVan;
using BridaVan.Reporting;

namespace BridaVan;

/// <summary>
/// The construction-time state shared by every concrete <see cref="AgentBase"/>: the
/// normalized options plus the reporter and VLM provider resolved ONCE from them, so derived
/// agents pass a single value to the generic base constructor instead of three separately
/// resolved locals (and so the bootstrap logic cannot drift between concrete agents).
/// </summary>
internal sealed record PreparedAgentCore(
    AgentOptions Options,
    IReporter Reporter,
    IVlmProvider VlmProvider,
    ActOptions ActDefaults);

/// <summary>
/// Shared construction-time logic for agents: resolves the effective reporter (none / single -
/// used directly, never wrapped / many - composite) and the VLM provider (configured, or the
/// default <see cref="BridaVanVlmProvider"/>), then composes the act defaults. Concrete agents
/// funnel their options through here so the reporting and provider semantics
/// live in exactly one place.
/// </summary>
internal static class AgentBootstrap
{
    /// <param name="createActDefaults">
    /// Concrete agents' act defaults get the resolved provider to build against;
    /// absent = use the options' own act defaults.
    /// </param>
    public static PreparedAgentCore Create(AgentOptions options, Func<IVlmProvider, ActOptions?>? createActDefaults = null)
    {
        // Zero reporters give the shared NullReporter, one is used as is, and only two or more are
        // wrapped.
        IReporter reporter = options.Reporters.Count switch
        {
            0 => NullReporter.Instance,
            1 => options.Reporters[0],
            _ => new CompositeReporter(options.Reporters)
        };
        // A new default provider is created for each agent that configures none.
        IVlmProvider vlmProvider = options.VlmProvider ?? new BridaVanVlmProvider();
        // The options' own ActDefaults win, and the callback runs only when they are absent. The
        // result can be null, in which case AgentBase.MergeActOptions starts from a new
        // ActOptions.
        ActOptions? actDefaults = options.ActDefaults ?? createActDefaults?.Invoke(vlmProvider);
        return new PreparedAgentCore(options, reporter, vlmProvider, actDefaults!);
    }
}
