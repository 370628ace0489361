using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine.InFlightGuidance;
using BridaVan.Surface;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Turns a run request and its surface into a configured agent; the surface's secrets, hooks and
/// guidance callback all travel in the options.
/// </summary>
internal static class AgentService
{
    public static Agent Build(RunSessionRequest request, ISurface surface, InFlightGuideCallback? guide, IReadOnlyList<IAgentHooks> sinks)
    {
        AgentOptions options = new() { VlmProvider = request.Provider, ActDefaults = ActDefaultsFor(surface, request.Provider) };
        
        // Only a request that names a truncation strategy replaces the one the options already
        // hold.
        if (request.Truncation is { } truncationStrategy) {
            options.TruncationStrategy = truncationStrategy;
        } 
        
        foreach (Secret secret in surface.Secrets) {
            options.Secrets.Add(secret);
        }

        // The run-log mapper goes in ahead of the caller's sinks, so hooks run in that order if
        // the agent calls them in list order.
        options.Hooks.Add(new AgentToRunLogMapper(request.Log));
        foreach (IAgentHooks sink in sinks) {
            options.Hooks.Add(sink);
        }

        // With no guidance callback, the agent gets no in-flight guidance at all.
        if (guide is not null) {
            options.Callbacks.Add(guide);
        }

        return new Agent(surface, options);
    }

    // A surface made only of mobile targets, on a model that can run without reasoning, gets thinking turned off.
    // A null reply lets the agent keep its own defaults.
    private static ActOptions? ActDefaultsFor(ISurface surface, IVlmProvider? provider)
        => surface.Targets.Count > 0
        && surface.Targets.All(target => target.Class is "android" or "ios")
        && provider is not null
            ? new ActOptions { Thinking = ThinkingDefaults.SupportsDisabledThinking(provider.ModelId) ? ThinkingConfig.Disabled : null }
            : null;
}
