using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Devices.DeviceCenter.Components;

/// <summary>
/// Renders one ProvisionProgress: a progress line with the remaining time when a percent is known,
/// otherwise the phase's detail.
/// </summary>
public partial class ProvisionPhaseLine : ComponentBase
{
    [Parameter] public ProvisionProgress? Phase { get; set; }
    /// <summary>
    /// Kept per component instance so the remaining-time estimate builds on earlier percent
    /// readings across renders.
    /// </summary>
    private readonly ProgressPace _pace = new();
}
