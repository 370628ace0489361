using BridaVan.Models;

namespace BridaVan;

/// <summary>
/// The immutable result of wiring an agent's core: everything the acting loop and its facade
/// need, validated and defaulted once at startup. Building this twice from the same options
/// yields equal cores.
/// </summary>
internal sealed record PreparedAgentCore(AgentOptions Options, IVlmProvider VlmProvider, ActOptions ActDefaults);

/// <summary>
/// Prepares an agent's core from its options: the fail-fast checks and defaults both agent
/// classes share.
/// </summary>
internal static class AgentBootstrap
{
    /// <summary>
    /// Validates the wiring and resolves the per-act defaults.
    /// </summary>
    /// <param name="options">The agent options.</param>
    /// <param name="createActDefaults">
    /// The defaults the act-only agent builds from the model provider when none are wired. The
    /// test agent leaves this <see langword="null"/>: it defaults its per-act maximum tokens to
    /// the model provider's maximum.
    /// </param>
    /// <exception cref="ConfigurationException">
    /// <see cref="AgentOptions.VlmProvider"/> is missing.
    /// </exception>
    public static PreparedAgentCore Create(AgentOptions options, Func<IVlmProvider, ActOptions>? createActDefaults = null)
    {
        // A missing model wiring must fail here with a clear configuration error instead of when
        // an act actually reaches the model.
        var vlmProvider = options.VlmProvider
            ?? throw new ConfigurationException(
                $"{nameof(AgentOptions)}.{nameof(AgentOptions.VlmProvider)} is missing. Set it to the model provider the agent acts with.");

        // Explicit ActDefaults win. Otherwise the act-only agent's factory builds them from the
        // provider. With neither, as for the test agent, the result is null.
        var root = options.ActDefaults ?? createActDefaults?.Invoke(vlmProvider);
        // The null-forgiving operator only quiets the compiler: the prepared core's ActDefaults
        // can still be null, so whatever reads it has to handle that case.
        return new PreparedAgentCore(options, vlmProvider, root!);
    }
}
