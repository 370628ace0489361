using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.DesignSystem;
using BridaVan.Devices.Services;

namespace BridaVan.Devices.DeviceCenter.Components;

/// <summary>
/// Maps a device row's availability state to its status-dot tone — separated from the razor table so it's testable without a Blazor harness.
/// </summary>
public static class DeviceStatusDisplay
{
    public static StatusTone RowTone(DeviceState state)
    {
        // Failure wins over any transition or connection state; a missing instance state counts as
        // not failed.
        if (state.HasFailed || state.Instance.GetValueOrDefault() == InstanceState.Failed)
        {
            return StatusTone.Error;
        }

        // In flight beats connected, so a row mid-change shows a warning even while connected.
        return state.InstanceTransition is not null || state.IsWireInFlight
            ? StatusTone.Warn
            : state.IsConnected ? StatusTone.Success : StatusTone.Neutral;
    }
}
