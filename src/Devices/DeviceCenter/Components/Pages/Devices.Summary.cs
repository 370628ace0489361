using Microsoft.AspNetCore.Components;

namespace BridaVan.Devices.DeviceCenter.Components.Pages;

/// <summary>
///     The device center as an engineer uses it day to day: the full catalog — every named device,
///     with its status and what's running on it — and the way in to each diagnostic.
///     <para>
///         Every action a device offers is opened from a row — one button for the device's own
///         actions, a small menu for the provisioning operations and the diagnostics.
///     </para>
/// </summary>
public partial class Devices : ComponentBase, IDisposable
{
}
