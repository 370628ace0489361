using BridaVan.Conversations;
using BridaVan.Conversations.Truncation;
using BridaVan.Models;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;

namespace BridaVan;

/// <summary>
/// The options for creating an agent — any agent, whether acting with the computer, testing a
/// system, or a compose of both. Covers the model provider, the conversation shape, the tools and
/// callbacks, and telemetry. Tools, callbacks and hooks are collections — wire the ones you need,
/// or none of them.
/// </summary>
public sealed class AgentOptions
{
    /// <summary>
    /// The model provider the agent runs on — required. The agent uses its
    /// <see cref="IVlmProvider.ModelId"/> as the model and its
    /// <see cref="IVlmProvider.ModelRegistry"/> for the model's defaults.
    /// </summary>
    /// <example><c>new AnthropicVlmProvider()</c>, <c>new OpenAiVlmProvider()</c>,
    /// or <c>new LangfuseVlmProvider(inner, keys)</c> (a tracing decorator). The key comes from
    /// <c>ANTHROPIC_API_KEY</c>, <c>OPENAI_API_KEY</c> or the <c>ApiKeyResolver</c> you pass.</example>
    public IVlmProvider? VlmProvider { get; set; }

    /// <summary>
    /// The truncation strategy that holds the conversation within the model's maximum context
    /// length. Defaults to <see cref="SimpleTruncationStrategy"/>; see also
    /// <see cref="LLMTruncationStrategy"/>.
    /// </summary>
    public ITruncationStrategy? TruncationStrategy { get; set; }

    /// <summary>
    /// The tools the agent uses. Defaults to the built-in tools <see cref="ActTool"/> and
    /// <see cref="RetrieveTool"/>. Note that a custom tool with the same name as a built-in tool
    /// replaces it — including the custom tools of a test agent.
    /// </summary>
    public IList<Tool> Tools { get; } = new List<Tool>();

    /// <summary>
    /// The callbacks for conversation addition, message (intermediate result), error, and
    /// iteration events. Register a file callback to write intermediate results to disk.
    /// </summary>
    public IList<IConversationCallback> Callbacks { get; } = new List<IConversationCallback>();

    /// <summary>
    /// The hooks through which the agent's events are raised as they happen — one per agent,
    /// questions and acts alike. See <see cref="IAgentHooks"/> for which events fire how.
    /// </summary>
    public IList<IAgentHooks> Hooks { get; } = new List<IAgentHooks>();

    /// <summary>
    /// The factory for the run's logger. Defaults to none; a run with no logger factory logs
    /// nothing and never branches on logging.
    /// </summary>
    public ILoggerFactory? LoggerFactory { get; set; }

    /// <summary>
    /// The defaults a <c>Retrieve</c> or <c>Act</c> call builds its options from when it is not
    /// given its own. An agent's whole configuration is here and in the rest of its options; a
    /// per-call override is only a rare single deviation. Defaults to a default
    /// <see cref="ActOptions"/> matched to the model provider; the test agent leaves this
    /// <see langword="null"/> and defaults its per-act maximum tokens to the model provider's
    /// maximum instead.
    /// </summary>
    public ActOptions? ActDefaults { get; set; }

    /// <summary>
    /// Named values the agent substitutes into text it hands to the computer — typed input and
    /// url navigation. A value reaches only the sink, never the model, a callback, a hook or a
    /// message: the conversation keeps a <c>&lt;|secret|&gt;NAME&lt;|secret|&gt;</c> placeholder
    /// wherever a secret is used. A name the options do not define fails the step; a
    /// <c>&lt;|secret|&gt;</c> marker inside handed text runs as literal text.
    /// </summary>
    public IList<Secret> Secrets { get; } = new List<Secret>();
}
