using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Services;
using BridaVan.Devices.Services;
using BridaVan.Shared;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BlazorBlueprint.Icons.Lucide;

namespace BridaVan.Devices.DeviceCenter.Components.Pages;

/// <summary>
/// The devices page.
/// </summary>
[Route("/devices")]
public partial class Devices : ComponentBase, IDisposable
{
    private DeviceDetail _detail;
    private Profile? _editTarget;
    private DeviceEditor? _editor;
    private int _editorSession;
    private ListDetail _list = default!;
    private ElementReference _deviceList;
    private string? _dragDeviceId;
    private string? _dragOverDeviceId;
    private string? _replaceConfirmId;
    private const string BusyReason = "Wait for the current operation to finish";
    private DeviceProfile? _setupProfile;
    private string? _deleteConfirmId;
    private (string ProfileId, InstanceOperation Operation)? _confirmOperation;
    private Profile? _renameProfile;
    private string? _renameProfileId;
    internal const string CompanionIcon = "monitor-smartphone";

    [Parameter]
    [SupplyParameterFromQuery(Name = "new")]
    public bool? AddNew { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        if (AddNew == true)
        {
            // The flag is reset before the await so a later parameter set during or after the
            // dialog doesn't open it a second time.
            AddNew = null;
            await OpenAddDialogAsync();
        }
    }

    private string MembersLabel(EnvironmentProfile environment)
    {
        // Members whose definition can't be found stay in the label with a marker instead of being
        // dropped.
        var names = environment.Members
            .Select(id => DeviceProfiles.FindById(id)?.Name ?? id + " (missing)")
            .ToList();
        return names.Count != 0 ? string.Join(" + ", names) : "no devices";
    }

    private Task PressOperationAsync((Profile Profile, InstanceOperation Operation) press)
    {
        // Destructive operations are held for confirmation; others run at once.
        if (!press.Operation.IsDestructive)
        {
            return InvokeOperationAsync(press.Profile, press.Operation);
        }

        // The id rather than the profile is stored, so the confirmation refers to whichever
        // profile has that id when it is answered.
        _confirmOperation = (press.Profile.Id, press.Operation);
        return Task.CompletedTask;
    }

    /// <summary>
    /// An environment still in flight takes precedence over the row's own state, busy included.
    /// </summary>
    private RowPrimary PrimaryAction(Profile p, DeviceState state, bool busy, bool launches, RowSetup rowSetup) =>
        WaitingForEnvironment(state, launches) ?? OwnAction(p, state, busy, launches, rowSetup);

    private static RowPrimary? WaitingForEnvironment(DeviceState state, bool launches)
    {
        var environment = state.EnvironmentInFlight;
        if (environment is null)
        {
            return null;
        }

        var reason = $"Part of '{environment}'. Wait until '{environment}' is done.";
        return launches
            ? new RowPrimary("Start", "play", null, false, reason)
            : new RowPrimary("Connect", "plug", null, false, reason);
    }

    private RowPrimary OwnAction(Profile p, DeviceState state, bool busy, bool launches, RowSetup rowSetup)
    {
        if (busy)
        {
            return new RowPrimary(DeviceDisplay.PrimaryLabel(state, launches), "loader", null, true, BusyReason);
        }

        if (state.HoldsConnection)
        {
            return new RowPrimary(
                DeviceDisplay.PrimaryLabel(state, launches),
                launches ? "square" : "power-off",
                () => DisconnectAsync(p),
                false,
                null);
        }

        return rowSetup switch
        {
            RowSetup.NotHere notHere => new RowPrimary("Not available", "ban", null, false, notHere.Reason),
            RowSetup.Checking => new RowPrimary("Checking…", "loader-circle", null, true, null),
            RowSetup.SetUp setUp => new RowPrimary(setUp.Label, "wrench", () => OpenSetupAsync(p), false, null),
            _ => new RowPrimary(
                DeviceDisplay.PrimaryLabel(state, launches),
                launches ? "play" : "plug",
                () => ConnectAsync(p),
                false,
                null),
        };
    }

    private Task RunPrimaryAsync(Profile p)
    {
        var state = DeviceStates.Resolve(p);
        // Busy is true if this page started an operation on the row or the resolved state reports
        // one.
        var busy = _busyIds.Contains(p.Id) || state.Busy;
        // Run is null for disabled actions, so a blocked or busy row does nothing instead of
        // throwing.
        return PrimaryAction(p, state, busy, DeviceDisplay.LaunchesDevice(p), RowSetup.Of(SetupsOf(p))).Run?.Invoke()
            ?? Task.CompletedTask;
    }

    private Task RunProbeAsync(Profile p)
    {
        // Uses the same setup rules as the probe button so this path can't probe a row whose
        // button is disabled.
        if (ProbeBlockedReason(RowSetup.Of(SetupsOf(p))) is not null)
        {
            return Task.CompletedTask;
        }

        return ProbeAction(
                p,
                ClientOf(p) as AgentOSClientSpec,
                p as EnvironmentProfile,
                ClientOf(p) as CompanionClientSpec,
                ClientOf(p) as IosClientSpec)?.Run.Invoke()
            ?? Task.CompletedTask;
    }

    internal static string? ProbeBlockedReason(RowSetup rowSetup) => rowSetup switch
    {
        RowSetup.NotHere notHere => notHere.Reason,
        RowSetup.Checking => "Checking what this device needs on this computer…",
        RowSetup.SetUp => "Set up this device first: there is nothing to probe yet.",
        _ => null,
    };

    private RowProbe? ProbeAction(
        Profile p,
        AgentOSClientSpec? agentOs,
        EnvironmentProfile? environment,
        CompanionClientSpec? companion,
        IosClientSpec? iosSim)
    {
        // Agent OS devices with a provision are left out here; their checks come from instance
        // operations.
        if (agentOs is not null && ProvisionOf(p) is null)
        {
            return new RowProbe(() => ProbeAsync(p, agentOs), null);
        }

        if (environment is not null &&
            DeviceProfiles.MembersOf(environment).Any(m => m.Client is AgentOSClientSpec { Host.Length: > 0 }))
        {
            return new RowProbe(() => ProbeAsync(environment), null);
        }

        if (companion is not null)
        {
            return new RowProbe(
                () => ProbeCompanionAsync(companion, p),
                "Checks that the BridaVan Companion accepts a connection");
        }

        // Managed simulators are skipped; only an unmanaged one has a fixed host and port to
        // probe.
        if (iosSim is { Managed: false })
        {
            return new RowProbe(() => ProbeEndpointAsync(p.Id, iosSim.Host, iosSim.Port), null);
        }

        return null;
    }

    private IReadOnlyList<InstanceOperation> RowOperations(Profile p, DeviceState state, bool busy)
    {
        // Only provisioned profiles have instances to operate on.
        if (ProvisionOf(p) is null)
        {
            return Array.Empty<InstanceOperation>();
        }

        // Operations are hidden while the row is busy, held elsewhere or driven by an environment,
        // as DeviceDisplay decides.
        if (!DeviceDisplay.OffersInstanceOperations(state, busy, Provisioning.IsHeldElsewhere(p.Id), EnvironmentDrives(p)))
        {
            return Array.Empty<InstanceOperation>();
        }

        return Provisioning.InstanceFor(p.Id)?.Operations ?? Array.Empty<InstanceOperation>();
    }

    private Task CopyErrorFixAsync((string, string) fix) => CopyFixAsync(fix.Item1, fix.Item2);

    private void CollapseDetails(string profileId) => _expandedDetails.Remove(profileId);
    private void ExpandDetails(string profileId) => _expandedDetails.Add(profileId);

    private void DismissSetupHint(string profileId) => SetupHints.Dismiss(profileId);

    private void DismissConnectError(string profileId)
    {
        Drivers.ClearConnectError(profileId);
        _expandedDetails.Remove(profileId);
    }

    private async Task RefreshInstanceAsync(string profileId) =>
        await Provisioning.RefreshInstanceAsync(profileId);

    private void HideMachine(string profileId) => _expandedInstanceIds.Remove(profileId);
    private async Task CopyFieldAsync((string Id, string Value) field) => await CopyValueAsync(field.Id, field.Value);

    /// <remarks>
    /// Nothing to reorder until there are two, and nothing to reorder the list by while
    /// the search filter has hidden some of it.
    /// </remarks>
    private bool CanReorderDevices =>
        _deviceQuery.Trim().Length == 0 && ProfileBinder.CanPersist && DeviceProfiles.Profiles.Count > 1;

    private void HandleDeviceDragStart(string id) => _dragDeviceId = id;

    private void HandleDeviceDragEnd()
    {
        _dragDeviceId = null;
        _dragOverDeviceId = null;
        StateHasChanged();
    }

    private DropPosition DropLine(string id)
    {
        // The drop line appears only on the row currently hovered during a drag.
        if (_dragDeviceId is null || _dragOverDeviceId != id)
        {
            return DropPosition.Off;
        }

        var ids = DeviceProfiles.Profiles.Select(p => p.Id).ToList();
        return DropPositions.Between(ids.IndexOf(_dragDeviceId), ids.IndexOf(id));
    }

    private void HandleDeviceDragOver(string id)
    {
        // Hovering the dragged row itself sets no target, so it never shows a drop line.
        if (_dragDeviceId is null || _dragDeviceId == id)
        {
            return;
        }

        // Re-renders only when the target changes, since dragover fires repeatedly.
        if (_dragOverDeviceId != id)
        {
            _dragOverDeviceId = id;
            StateHasChanged();
        }
    }

    private void HandleDeviceDragLeave(string id)
    {
        // Leave events from a row other than the current target are ignored, so a late leave
        // doesn't clear a newer target.
        if (_dragOverDeviceId == id)
        {
            _dragOverDeviceId = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Gives every copied definition its own id. See
    /// <see cref="ProjectProfileBinder.GiveUniqueIdsAsync"/>.
    /// </summary>
    private async Task GiveUniqueIdsAsync()
    {
        try
        {
            var changed = await ProfileBinder.GiveUniqueIdsAsync();
            // One sentence per changed definition, joined into a single toast.
            ToastService.Success(
                string.Join(" ", changed.Select(p => $"'{p.Name}' now has the id '{p.Id}'.")) +
                " Test plans that named the old id still use the first device.");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't change the ids");
        }
    }

    /// <summary>
    /// Moves the dragged definition to the place of <paramref name="target"/>.
    /// </summary>
    private async Task HandleDeviceDropAsync(string target)
    {
        // The drag state is cleared before any check or await so a rejected or failed drop still
        // removes the drop line.
        var dragged = _dragDeviceId;
        _dragDeviceId = null;
        _dragOverDeviceId = null;
        if (dragged is null || dragged == target)
        {
            return;
        }

        var ids = DeviceProfiles.Profiles.Select(p => p.Id).ToList();
        var from = ids.IndexOf(dragged);
        var to = ids.IndexOf(target);
        // Either id may have left the list while the drag was in progress; nothing is reordered
        // then.
        if (from < 0 || to < 0)
        {
            return;
        }

        ids.RemoveAt(from);
        // After RemoveAt the target's index shifts down by one when dragging downward, so +1 puts
        // the dragged id after the target; dragging upward inserts before it. Example: [a,b,c,d],
        // drag a onto c: from 0, to 2, list becomes [b,c,d], c is at 1, insert at 2 gives
        // [b,c,a,d].
        var insertAt = ids.IndexOf(target) + (from < to ? 1 : 0);
        ids.Insert(insertAt, dragged);

        // Hover is paused before the reorder so rows that move under a still pointer don't pick up
        // hover styles.
        await ReorderHover.PauseUntilPointerMovesAsync(JS, _deviceList);
        try
        {
            await ProfileBinder.ReorderAsync(ids);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't reorder devices");
        }
    }

    // ----- Filtering -----

    private List<Profile> GetFilteredProfiles()
    {
        var q = _deviceQuery.Trim();
        if (q.Length == 0)
        {
            // Returns a copy, so callers don't hold the live profile list.
            return [.. DeviceProfiles.Profiles];
        }

        return DeviceProfiles.Profiles
            .Where(p =>
                p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (p.Description ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                ClientOf(p) is AgentOSClientSpec e && $"{e.Host}:{e.Port}".Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    // ----- Replace -----

    private void ConfirmReplace(string profileId) => _replaceConfirmId = profileId;
    private void CancelReplace(string profileId)
    {
        // Cancelling a row that no longer holds the confirmation leaves another row's pending
        // confirmation in place.
        if (_replaceConfirmId == profileId)
        {
            _replaceConfirmId = null;
        }
    }

    private ReplaceOfferOn? ReplaceOffer(Profile p)
    {
        var instance = Provisioning.InstanceFor(p.Id);
        // A replace is offered only for a stale instance whose declared delete can be invoked
        // right now.
        if (instance is not { State: InstanceState.Stale })
        {
            return null;
        }

        var delete = instance.Declared("delete");
        if (delete is null || !instance.CanInvoke(delete))
        {
            return null;
        }

        // Falls back to the profile name when the instance has no handle.
        return new ReplaceOfferOn(instance.Handle ?? p.Name, delete);
    }

    private async Task ReplaceInstanceAsync(Profile p)
    {
        _replaceConfirmId = null;
        // The label is read before the delete runs, while the stale instance still offers it, so
        // the error toast can name the operation.
        var label = ReplaceOffer(p)?.Delete.Label ?? "Delete";
        _busyIds.Add(p.Id);
        StateHasChanged();
        try
        {
            // A non-device profile still passes through finally, so the busy mark added above is
            // always removed.
            if (p is not DeviceProfile device)
            {
                return;
            }

            await Drivers.InvokeInstanceOperationAsync(device, "delete");
            Drivers.ClearConnectError(p.Id);
            _expandedDetails.Remove(p.Id);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, $"{label} failed for '{p.Name}'");
            return;
        }
        finally
        {
            _busyIds.Remove(p.Id);
            StateHasChanged();
        }

        // Creates the missing simulator/AVD, waits, then connects. Done outside the busy frame
        // so the row reads "Connecting…" throughout, not "Busy".
        await ConnectAsync(p);
    }

    // ----- Edit drawer -----

    private IReadOnlyCollection<string> GetExistingIds() =>
        DeviceProfiles.Profiles.Select(p => p.Id).ToArray();
}
