using BridaVan.Tools.Android;
using BridaVan.Tools.BridaVanController;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Ios;
using BridaVan.Tools.Web;
using BridaVan.Devices.Drivers.AgentOS;

namespace BridaVan.Agent.Surface;

/// <summary>
/// The concrete device bundle handed to the Skill runner's surface factory.
/// One variant per Skill device type, each carrying exactly the surface its
/// commands execute against: the AgentOS tools already hold whichever
/// implementation won — a local computer, a remote one, or (with more than one
/// computer declared) the targets surface — so the variant records which path
/// was taken and what it drives. Kept outside the engine for the same reason
/// the inventory is: the engine must not learn the pieces' concrete types.
/// </summary>
public abstract record RunnerSurface {
    /// <summary>
    /// Sensitive values to hand to the runner's definition environment so
    /// command arguments of the form <c>{{secrets.NAME}}</c> resolve. Empty
    /// unless the runtime snapshot carries a <c>secrets</c> binding.
    /// </summary>
    public IReadOnlyList<RunSecret> Secrets { get; init; } = [];
}

/// <summary>A resolved sensitive value exposed to Skill command arguments.</summary>
/// <param name="Name">How Skills reference the value: <c>{{secrets.NAME}}</c>.</param>
/// <param name="Value">The resolved (decrypted or injected) value.</param>
/// <param name="Description">The declaration's note, for redaction and prompts.</param>
public sealed record RunSecret(string Name, string Value, string Description);

/// <summary>
/// Surface for an owned desktop device. <see cref="Driver"/> is the same AgentOS
/// driver behind <see cref="DeviceLayer"/>'s agentOS facet and its observable
/// lifecycle, exposed explicitly so the runner can hand the engine the capability
/// Skills need without rediscovering it behind a facet. <c>IUserNotifications</c>
/// is deliberately absent and the engine rejects notification commands in this
/// mode: merge readiness must not be emulated locally.
/// </summary>
public sealed record DesktopRunnerSurface(IAgentOs DeviceLayer, AgentOSDriver Driver) : RunnerSurface;

/// <summary>
/// Surface for an owned web browser: the AgentOS tools plus the web tools over
/// the same connection. <c>IBridaVanScreenshotProvider</c> is deliberately absent —
/// browser screenshots are CDP-backed and not the remote-desktop capture path,
/// so inheriting that capability would make the same command's screenshot source
/// differ by device. Command support, not provider presence, is what Execution /
/// Start checks decide.
/// </summary>
public sealed record WebRunnerSurface(IWebAgentOs DeviceLayer) : RunnerSurface;

/// <summary>
/// Surface for an owned Android device. <c>IUserNotifications</c> is deliberately
/// absent and the engine rejects notification commands: merge readiness must
/// not be emulated by the runner's local computer —
/// the same exclusion the desktop and web surfaces carry.
/// </summary>
public sealed record AndroidRunnerSurface(IAndroidAgentOs DeviceLayer, string Serial) : RunnerSurface;

/// <summary>
/// Surface for an owned iOS device. <c>IBridaVanScreenshotProvider</c> is deliberately
/// absent: Skill artifacts stay on previews and pixel judgments stay with inline
/// coordinate tools, matching the CLI's owned-device boundary. <c>IUserNotifications</c>
/// is absent like every owned surface.
/// </summary>
public sealed record IosRunnerSurface(IIosAgentOs DeviceLayer, string Endpoint) : RunnerSurface;

/// <summary>
/// Surface for named computer targets resolved from one controller: the selected
/// target's agentOS tools route through the targets surface (resolved per command
/// from the agent's trusted routing context) while Skill actions execute against
/// the target's own driver. Multiple computers are never one shared surface.
/// </summary>
public sealed record MultiComputerRunnerSurface(
    IReadOnlyList<ComputerTarget> Targets,
    IReadOnlyList<AgentOSDriver> Drivers) : RunnerSurface;
