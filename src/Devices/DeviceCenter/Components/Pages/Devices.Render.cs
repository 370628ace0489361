using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Services;
using BridaVan.Devices.Materialization;
using BridaVan.Devices.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Devices.DeviceCenter.Components.Pages;

public partial class Devices : ComponentBase, IDisposable
{
    /// <summary>The page renders its body; the route is declared once, in Devices.razor.cs.</summary>
    /// The body is the list side of a ListDetail whose detail pane holds the editor or a setup dialog
    /// (RequestDetailAsync asks the captured list before it opens one).
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ListDetail>(0);
        builder.AddComponentParameter(1, "Open", _detail is not DeviceDetail.None);
        builder.AddComponentParameter(2, "IsDirty", (Func<bool>)HasUnsavedEdits);
        builder.AddComponentParameter(3, "DetailName", _editTarget?.Name);
        builder.AddComponentParameter(4, "OpenKey", OpenKey);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderPageBody);
        builder.AddAttribute(6, "Detail", (RenderFragment)RenderDetail);
        builder.AddComponentReferenceCapture(7, CaptureListDetail);
        builder.CloseComponent();
    }

    /// <summary>The detail pane: the device editor, a device's setup, or AgentOS's setup.</summary>
    private void RenderDetail(RenderTreeBuilder builder)
    {
        var openChanged = EventCallback.Factory.Create<bool>(this, OnDetailOpenChanged);
        if (_detail is DeviceDetail.Editor)
        {
            builder.OpenComponent<DeviceEditor>(0);
            builder.SetKey(_editorSession);
            builder.AddComponentParameter(1, "Open", true);
            builder.AddComponentParameter(2, "OpenChanged", openChanged);
            builder.AddComponentParameter(3, "Initial", _editTarget);
            builder.AddComponentParameter(4, "Notice", EditNotice());
            builder.AddComponentParameter(5, "ExistingIds", GetExistingIds());
            builder.AddComponentParameter(6, "OnSubmit", EventCallback.Factory.Create<Profile>(this, HandleDialogSubmitAsync));
            builder.AddComponentReferenceCapture(7, editor => _editor = (DeviceEditor)editor);
            builder.CloseComponent();
        }
        else if (_detail is DeviceDetail.Setup or DeviceDetail.AgentOsSetup)
        {
            var agentOs = _detail is DeviceDetail.AgentOsSetup;
            builder.OpenComponent<SetupDialog>(8);
            builder.SetKey(agentOs ? "agentos" : _setupProfile?.Id);
            builder.AddComponentParameter(9, "Open", true);
            builder.AddComponentParameter(10, "OpenChanged", openChanged);
            builder.AddComponentParameter(11, "InPlace", true);
            builder.AddComponentParameter(12, "ProfileName", agentOs ? "AgentOS" : _setupProfile?.Name ?? "");
            builder.AddComponentParameter(13, "Title", agentOs ? "AgentOS on this computer" : SetupTitle());
            builder.AddComponentParameter(14, "Setups", agentOs ? AgentOsSetups : _setupList);
            if (agentOs)
            {
                builder.AddComponentParameter(15, "ReadyText", "AgentOS is installed on this computer. To control another computer, install AgentOS there.");
                builder.AddComponentParameter(16, "ManualUrl", "https://docs.bridavan.example/docs/agentos");
            }
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Builds the page by hand with sequence numbers; each number is a fixed position Blazor diffs
    /// against the previous render, so numbers inside one method must stay unique and must not
    /// depend on loop index or data.
    /// </summary>
    private void RenderPageBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Devices");
        builder.AddComponentParameter(2, "Description", "Everything the agent can control. Connect one here, then drive it from Tests, Plans or LiveRun.");
        builder.AddComponentParameter(3, "SecondaryActions", HeaderActions());
        builder.AddAttribute(4, "Actions", (RenderFragment)RenderHeaderButtons);
        builder.CloseComponent();

        // When profiles cannot be persisted, the add buttons are disabled and this hint explains
        // why; both read ProfileBinder.CanPersist so they stay in step.
        if (!ProfileBinder.CanPersist)
        {
            builder.OpenComponent<BbAlert>(5);
            builder.AddComponentParameter(6, "Variant", AlertVariant.Info);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, DeviceProfiles.PersistenceHint)));
            builder.CloseComponent();
        }

        builder.OpenComponent<DevicesPanel>(8);
        builder.CloseComponent();

        builder.OpenElement(9, "section");
        builder.AddAttribute(10, "class", "flex flex-col gap-2 min-h-0 flex-1");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "flex items-center gap-2");
        builder.OpenComponent<GroupHeading>(13);
        builder.AddComponentParameter(14, "Text", "Devices");
        builder.CloseComponent();
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "text-xs text-muted-foreground tabular-nums");
        builder.AddContent(17, GetFilteredProfiles().Count);
        builder.CloseElement();
        // Reordering is turned off while a query filters the list, because dropping onto a partial
        // list would not say where the device lands among the hidden ones; the hint only appears
        // when there is more than one device to reorder.
        if (_deviceQuery.Trim().Length > 0 && DeviceProfiles.Profiles.Count > 1)
        {
            builder.AddMarkupContent(18, "<span class=\"text-xs text-muted-foreground\">· clear the search to reorder</span>");
        }
        // The search box is only offered once the list has more than three devices; a query typed
        // earlier stays in effect if the count drops, and the "no device matches" branch below
        // still shows it.
        if (DeviceProfiles.Profiles.Count > 3)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "ml-auto w-56");
            builder.OpenComponent<BbInput>(21);
            builder.AddComponentParameter(22, "Type", InputType.Search);
            builder.AddComponentParameter(23, "AriaLabel", "Find device");
            builder.AddComponentParameter(24, "Placeholder", "Find device…");
            builder.AddComponentParameter(25, "UpdateTiming", UpdateTiming.OnInput);
            builder.AddComponentParameter(26, "Class", "h-8 text-xs");
            builder.AddComponentParameter(27, "Value", _deviceQuery);
            builder.AddComponentParameter(28, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _deviceQuery = value ?? ""));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        // GetErrors may return null or an empty list; both mean no error panel.
        var listErrors = DeviceProfiles.GetErrors();
        if (listErrors is not null && listErrors.Count > 0)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "rounded-md border border-destructive/50 bg-destructive/10 p-3 w-full space-y-1.5");
            builder.AddAttribute(31, "role", "alert");
            builder.AddAttribute(32, "data-testid", "device-list-errors");
            builder.AddMarkupContent(33, "<div class=\"text-sm font-medium text-destructive\">Duplicated ID. Should we fix this for you?</div>");
            foreach (var err in listErrors)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "text-xs text-destructive/70 break-words");
                builder.AddContent(36, err.ErrorMessage);
                builder.CloseElement();
            }
            // Only duplicate-id errors can be repaired automatically, so the repair button shows
            // just when at least one of them is in the list, while every error message is still
            // listed.
            if (listErrors.OfType<DuplicateProfileIdError>().Any())
            {
                builder.OpenComponent<BbButton>(37);
                builder.AddComponentParameter(38, "Variant", ButtonVariant.Outline);
                builder.AddComponentParameter(39, "Size", ButtonSize.Sm);
                builder.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GiveUniqueIdsAsync));
                builder.AddAttribute(41, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Give every device a unique id")));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        // An empty store and an empty search result are told apart: the first offers the add
        // button, the second names the query and offers no action.
        if (DeviceProfiles.Profiles.Count == 0)
        {
            builder.OpenComponent<BbEmpty>(42);
            builder.AddComponentParameter(43, "Title", "No devices yet");
            builder.AddComponentParameter(44, "Description", "A device is what the agent controls: this computer, a browser, a phone or a whole bench.");
            builder.AddAttribute(45, "ChildContent", (RenderFragment)RenderAddDeviceButton);
            builder.CloseComponent();
        }
        else if (GetFilteredProfiles().Count == 0)
        {
            builder.OpenComponent<BbEmpty>(46);
            builder.AddComponentParameter(47, "Title", "No device matches");
            builder.AddComponentParameter(48, "Description", $"Nothing is called \"{_deviceQuery.Trim()}\". Clear the search to see every device.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(49, "div");
            // The wrapper div is captured so drag-and-drop code can reach the rendered list
            // element; it is only set when rows exist.
            builder.AddElementReferenceCapture(50, element => _deviceList = element);
            builder.OpenComponent<ItemList>(51);
            builder.AddComponentParameter(52, "AriaLabel", "Devices");
            builder.AddAttribute(53, "ChildContent", (RenderFragment)RenderDeviceRows);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<DiscoveredSection>(54);
        builder.CloseComponent();

        // RequestDelete asks here before a profile with a provisioned machine goes; the option
        // beneath the question says whether the machine goes with it.
        var doomed = DeleteTarget;
        builder.OpenComponent<ConfirmDialog>(55);
        builder.AddComponentParameter(56, "Open", doomed is not null);
        builder.AddComponentParameter(57, "Title", "Delete " + doomed?.Name + "?");
        builder.AddComponentParameter(58, "Description", "The device is removed from this project.");
        builder.AddComponentParameter(59, "ConfirmText", "Delete");
        builder.AddComponentParameter(60, "Destructive", true);
        builder.AddComponentParameter(61, "OnConfirm", EventCallback.Factory.Create(this, () => ConfirmDeleteAsync(doomed!)));
        builder.AddComponentParameter(62, "OnCancel", EventCallback.Factory.Create(this, CancelDeleteConfirm));
        if (doomed is not null)
            builder.AddComponentParameter(63, "ChildContent", DeleteInstanceOption(doomed));
        builder.CloseComponent();
    }

    private void RenderHeaderButtons(RenderTreeBuilder builder)
    {
        // The download link is offered only while no AgentOS is known to the page; the add button
        // is always rendered after it.
        if (AgentOs is null)
        {
            builder.OpenComponent<BbButton>(0);
            builder.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(2, "Href", "https://docs.vendor.example/docs/agentos");
            builder.AddComponentParameter(3, "Target", "_blank");
            builder.AddComponentParameter(4, "Rel", "noreferrer");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<LucideIcon>(0);
                button.AddComponentParameter(1, "Name", "download");
                button.AddComponentParameter(2, "Size", 14);
                button.CloseComponent();
                button.AddContent(3, "Get AgentOS");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<BbButton>(6);
        builder.AddComponentParameter(7, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(8, "Disabled", !ProfileBinder.CanPersist);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddDialogAsync));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<LucideIcon>(0);
            button.AddComponentParameter(1, "Name", "plus");
            button.AddComponentParameter(2, "Size", 14);
            button.CloseComponent();
            button.AddContent(3, "Add device");
        }));
        builder.CloseComponent();
    }

    private void RenderAddDeviceButton(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(2, "Disabled", !ProfileBinder.CanPersist);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddDialogAsync));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Add device")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each row gathers all of its state before rendering, so the row fragments read one consistent
    /// snapshot instead of asking the services again during render.
    /// </summary>
    private void RenderDeviceRows(RenderTreeBuilder builder)
    {
        // Inside this loop every row reuses sequence numbers 0–18; rows carry no key, so Blazor
        // matches them by position.
        foreach (var profile in GetFilteredProfiles())
        {
            var client = ClientOf(profile);
            var agentosSpec = client as AgentOSClientSpec;
            var envProfile = profile as EnvironmentProfile;
            var iosSpec = client as IosClientSpec;
            var companionSpec = client as CompanionClientSpec;
            var state = DeviceStates.Resolve(profile);
            var provisioned = ProvisionOf(profile) is not null;
            var launches = DeviceDisplay.LaunchesDevice(profile);
            // A row counts as busy if the page started work on it or the device state itself
            // reports busy; the edit, delete and primary actions all take this combined flag.
            var busy = _busyIds.Contains(profile.Id) || state.Busy;
            // Only the latest connect failure per device id is shown; no recorded failure leaves
            // Error null.
            var error = Drivers.LastConnectError(profile.Id) is { } connectFailure
                ? ToConnectError(connectFailure) : null;
            var rowSetup = RowSetup.Of(SetupsOf(profile));
            var editBlocked = EditBlockedReason(profile, state, busy);
            var deleteBlocked = DeleteBlockedReason(profile, state, busy);
            var primary = PrimaryAction(profile, state, busy, launches, rowSetup);
            var probeAction = ProbeAction(profile, agentosSpec, envProfile, companionSpec, iosSpec);
            var probeBlocked = ProbeBlockedReason(rowSetup);
            var reconnect = OffersReconnect(profile, state);
            // A controller restart is offered based on the profile and whether the connection is
            // in the ControllerFailed state.
            var restart = ControllerRestartService.ShouldOffer(
                profile, state.Connection == DeviceConnectionState.Failed);
            var operations = RowOperations(profile, state, busy);

            var row = new DeviceRow
            {
                Page = this,
                Profile = profile,
                State = state,
                Launches = launches,
                Primary = primary,
                Operations = operations,
                Restart = restart,
                Reconnect = reconnect,
                Busy = busy,
                Provisioned = provisioned,
                ProbeAction = probeAction,
                ProbeBlocked = probeBlocked,
                EditBlocked = editBlocked,
                DeleteBlocked = deleteBlocked,
                Error = error,
                Setup = rowSetup,
            };

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "title", profile.Description);
            builder.AddAttribute(2, "ondragover",
                EventCallback.Factory.Create<DragEventArgs>(this, _loop.For(profile.Id, HandleDeviceDragOver)));
            // Preventing default on dragover is what lets the browser treat this row as a drop
            // target; without it ondrop never fires.
            builder.AddEventPreventDefaultAttribute(3, "ondragover", true);
            builder.AddAttribute(4, "ondragleave",
                EventCallback.Factory.Create<DragEventArgs>(this, _loop.For(profile.Id, HandleDeviceDragLeave)));
            builder.AddAttribute(5, "ondrop",
                EventCallback.Factory.Create<DragEventArgs>(this, _loop.For(profile.Id, HandleDeviceDropAsync)));
            // Preventing default on drop stops the browser from handling the dropped data itself,
            // such as opening it as a link.
            builder.AddEventPreventDefaultAttribute(6, "ondrop", true);

            builder.OpenComponent<ItemRow>(7);
            builder.AddComponentParameter(8, "Icon", profile.Icon ?? DefaultIconFor(profile));
            builder.AddComponentParameter(9, "Title", ListName(profile));
            builder.AddComponentParameter(10, "Subtitle", DetailLine(profile));
            builder.AddComponentParameter(11, "MonoSubtitle", true);
            builder.AddComponentParameter(12, "Selected", IsOpenBeside(profile));
            // A row whose edit is blocked gets a default callback, so selecting it does nothing
            // instead of opening the editor.
            builder.AddComponentParameter(13, "OnSelect", editBlocked is null
                ? EventCallback.Factory.Create(this, _loop.For(profile, OpenEditDialogAsync))
                : default(EventCallback));
            builder.AddComponentParameter(14, "Drop", DropLine(profile.Id));
            builder.AddAttribute(15, "Leading", (RenderFragment)row.RenderLeading);
            builder.AddAttribute(16, "Status", (RenderFragment)row.RenderStatus);
            builder.AddAttribute(17, "Actions", (RenderFragment)row.RenderActions);
            builder.AddAttribute(18, "ChildContent", (RenderFragment)row.RenderDetails);
            builder.CloseComponent();

            builder.CloseElement();
        }
    }

    private void CaptureListDetail(object value) => _list = (ListDetail)value;

    /// <summary>
    /// Returns a fragment shown in the delete confirmation; it renders nothing when the device has
    /// no provisioned instance or the instance is adopted, so only instances this tool provisioned
    /// can be removed along with the device.
    /// </summary>
    private RenderFragment DeleteInstanceOption(Profile doomed) => builder =>
    {
        if (ProvisionOf(doomed) is null || IsAdopted(doomed))
        {
            return;
        }

        builder.OpenComponent<BbField>(0);
        builder.AddComponentParameter(1, "Orientation", FieldOrientation.Horizontal);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbCheckbox>(0);
            field.AddComponentParameter(1, "Id", "delete-instance");
            // The checkbox is bound to page state, and ConfirmDeleteAsync reads the same field, so
            // what the user ticked is what gets deleted.
            field.AddComponentParameter(2, "Checked", _deleteAlsoEmulator);
            field.AddComponentParameter(3, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, value => _deleteAlsoEmulator = value));
            field.CloseComponent();

            field.OpenComponent<BbFieldLabel>(4);
            field.AddComponentParameter(5, "For", "delete-instance");
            field.AddAttribute(6, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(0, "Also delete the ");
                label.AddContent(1, InstanceNoun(doomed));
                // The instance identifier is shown in parentheses only when one is known;
                // otherwise the label reads just "Also delete the <noun> and its data".
                if (InstanceIdentifier(doomed) is { } identifier)
                {
                    label.AddContent(2, " (");
                    label.OpenElement(3, "span");
                    label.AddAttribute(4, "class", "font-mono");
                    label.AddContent(5, identifier);
                    label.CloseElement();
                    label.AddContent(6, ")");
                }
                label.AddContent(7, " and its data");
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Passes the checkbox value at confirm time; when the option was not rendered the field keeps
    /// whatever value it already held.
    /// </summary>
    private Task ConfirmDeleteAsync(Profile doomed) => DeleteAsync(doomed, _deleteAlsoEmulator);

    private void CancelDeleteConfirm() => _deleteConfirmId = null;

    private Task ConfirmOperationAsync(Profile target, InstanceOperation operation) => InvokeOperationAsync(target, operation);

    private void CancelOperationConfirm() => _confirmOperation = null;

    private Task ConfirmReplaceAsync(Profile broken) => ReplaceInstanceAsync(broken);

    private void CancelReplaceConfirm(Profile broken) => CancelReplace(broken.Id);

    private sealed partial class DeviceRow
    {
        public Devices Page = null!;
        public Profile Profile = null!;
        public DeviceState State;
        public bool Launches;
        public RowPrimary Primary;
        public IReadOnlyList<InstanceOperation> Operations = null!;
        public bool Restart;
        public bool Reconnect;
        public bool Busy;
        public bool Provisioned;
        public RowProbe ProbeAction;
        public string? ProbeBlocked;
        public string? EditBlocked;
        public string? DeleteBlocked;
        public ConnectError? Error;
        public RowSetup Setup;

        public void RenderLeading(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DragHandle>(0);
            // The drag handle follows the page-wide reorder rule, so it is disabled while a search
            // is active, matching the hint rendered in the header.
            builder.AddComponentParameter(1, "Enabled", Page.CanReorderDevices);
            builder.AddComponentParameter(2, "Label", $"Reorder {Profile.Name}");
            builder.AddComponentParameter(3, "OnDragStart",
                EventCallback.Factory.Create(Page, Page._loop.For(Profile.Id, Page.HandleDeviceDragStart)));
            builder.AddComponentParameter(4, "OnDragEnd",
                EventCallback.Factory.Create(Page, Page.HandleDeviceDragEnd));
            builder.CloseComponent();
        }
    }
}
