using BridaVan.Conversations;
using BridaVan.Conversations.Truncation;
using BridaVan.Models;
using BridaVan.Reporting;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;

namespace BridaVan;

/// <summary>
/// Common options shared by every agent type.
/// </summary>
public class AgentOptions
{
    /// <summary>
    /// The vision language model provider.
    /// </summary>
    public IVlmProvider? VlmProvider { get; set; }

    /// <summary>
    /// The truncation strategy applied to conversation messages sent to the VLM.
    /// </summary>
    public ITruncationStrategy? TruncationStrategy { get; set; }

    /// <summary>
    /// The reporters receiving the agent's events.
    /// </summary>
    public IList<IReporter> Reporters { get; } = new List<IReporter>();

    /// <summary>
    /// Default act options (timeouts, iteration limits) applied unless a per-call
    /// <see cref="ActOptions"/> is passed explicitly.
    /// </summary>
    public ActOptions? ActDefaults { get; set; }

    /// <summary>
    /// The tool providers added to the default tool selection.
    /// </summary>
    public IList<Tool> Tools { get; } = new List<Tool>();

    /// <summary>
    /// Callbacks hooked into the agent's tool-use loop.
    /// </summary>
    public IList<IConversationCallback> Callbacks { get; } = new List<IConversationCallback>();

    /// <summary>
    /// Secret values the agent may use. In instructions or tool arguments, placeholders
    /// <c>&lt;|secret|&gt;name&lt;|secret|&gt;</c> are replaced with the secret's value.
    /// </summary>
    public IList<Secret> Secrets { get; } = new List<Secret>();

    /// <summary>
    /// Logger factory for the agent's internal operational logging.
    /// Pass <see langword="null"/> (the default) to create no operational loggers.
    /// </summary>
    public ILoggerFactory? LoggerFactory { get; set; }
}
