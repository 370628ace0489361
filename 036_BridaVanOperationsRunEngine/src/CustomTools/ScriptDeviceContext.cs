using BridaVan.Tools.Android;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Ios;
using BridaVan.Tools.Web;

namespace BridaVan.Operations.Run.Engine.CustomTools;

/// <summary>
/// Device-specific entry points surfaced to scripts: <see cref="AgentOs"/>,
/// <see cref="AndroidAgentOs"/>, <see cref="IosAgentOs"/> and <see cref="WebAgentOs"/>.
/// </summary>
/// <remarks>
/// Each property is <see langword="null"/> when the active run targets
/// a different device, so helpers shared between devices should null-guard
/// (e.g. <c>if (ctx.AgentOs is { } c) ...</c>).
/// A web context also exposes its agent through <see cref="AgentOs"/>.
/// </remarks>
public readonly struct ScriptDeviceContext
{
    public IAgentOs? AgentOs { get; init; }
    public IAndroidAgentOs? AndroidAgentOs { get; init; }
    public IIosAgentOs? IosAgentOs { get; init; }
    public IWebAgentOs? WebAgentOs { get; init; }

    /// <summary>An empty context: every field is <see langword="null"/>.</summary>
    public static ScriptDeviceContext None => default;

    /// <summary>
    /// Only AgentOs is set here, so a non-null WebAgentOs is what tells a browser run apart from a
    /// desktop one.
    /// </summary>
    public static ScriptDeviceContext FromComputer(IAgentOs agentOs) => new() { AgentOs = agentOs };
    public static ScriptDeviceContext FromAndroid(IAndroidAgentOs agentOs) => new() { AndroidAgentOs = agentOs };
    public static ScriptDeviceContext FromIos(IIosAgentOs agentOs) => new() { IosAgentOs = agentOs };
    /// <summary>
    /// Setting both properties lets helpers that only check AgentOs also run against a browser,
    /// which compiles because IWebAgentOs converts to IAgentOs.
    /// </summary>
    public static ScriptDeviceContext FromWeb(IWebAgentOs agentOs) => new() { WebAgentOs = agentOs, AgentOs = agentOs };
}
