using BridaVan.Tools.BridaVanController;
using BridaVan.Tools.Computer;

namespace BridaVan;

/// <summary>
/// Options for a <see cref="ComputerAgent"/>.
/// </summary>
public sealed class ComputerAgentOptions : AgentOptions
{
    /// <summary>
    /// Connection options for the BridaVan remote server. Ignored when a custom
    /// <see cref="AgentOs"/> is supplied.
    /// </summary>
    public BridaVanControllerOptions Controller { get; set; } = new();

    /// <summary>
    /// The display to act on. Defaults to <c>1</c>. Ignored when a custom
    /// <see cref="AgentOs"/> is supplied.
    /// </summary>
    public int Display { get; set; } = 1;

    /// <summary>
    /// The targets for a multi-target run, used when no custom <see cref="AgentOs"/> is
    /// supplied: one concrete target computer per entry.
    /// </summary>
    public IList<ComputerTarget> TargetComputers { get; } =
        new List<ComputerTarget>();

    /// <summary>
    /// A custom agent OS. When set, takes precedence over server connection
    /// options.
    /// </summary>
    public IAgentOs? AgentOs { get; set; }
}
