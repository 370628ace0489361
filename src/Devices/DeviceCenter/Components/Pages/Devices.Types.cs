using BridaVan.Devices.Declarations.Provisioning;

namespace BridaVan.Devices.DeviceCenter.Components.Pages;

public partial class Devices : IDisposable
{
    private sealed record ProbeResult(bool Ok, DateTimeOffset At, string? Detail = null);

    private sealed partial record ConnectError;

    /// <summary>
    /// Pairs a handle with the delete operation offered for replacing it.
    /// </summary>
    private sealed record ReplaceOfferOn(string Handle, InstanceOperation Delete);

    /// <summary>True while the profile editor is open and holds edits that were not saved.</summary>
    private bool HasUnsavedEdits()
    {
        // Only the editor view can hold unsaved edits; a missing editor reference counts as no
        // changes, so any other detail view returns false.
        if (_detail == DeviceDetail.Editor)
            return _editor?.HasUnsavedChanges() ?? false;
        return false;
    }
}
