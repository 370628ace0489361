using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Drivers.AgentOS;

[SpecKind("agent-os")]
public sealed record AgentOSDriverSpec(
    DisplayConfig? Display = null,
    UserSessionConfig? UserSession = null
) : DriverSpec
{
    private const int DefaultDisplayId = 1;

    /// <summary>
    /// When no display is configured the summary shows 1, while FixedDisplay below stays null.
    /// </summary>
    public override string PromptSummary() =>
        $"display {Display?.Id ?? DefaultDisplayId}";

    public override int? FixedDisplay => Display?.Id;
}
