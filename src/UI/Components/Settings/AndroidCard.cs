using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.DeviceCenter.Components;
using BridaVan.Devices.Materialization;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Services;
using BridaVan.Devices.Setup.Android;
using BridaVan.Shared;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// The status of the Android SDK the provisioner runs against.
/// </summary>
/// <remarks>
/// Android has no launcher application: every Android device is reached through adb, from
/// platform-tools. So the card has two parts, shaped the same way the capabilities are - a
/// platform-tools row for the android toolchain, and an emulator section for the SDK the emulator
/// needs - each with its own Set up. Setting up the platform-tools installs adb and nothing else;
/// it is what a phone needs, and it creates no SDK folder. Setting up the emulator downloads
/// whatever is missing into the SDK folder.
/// </remarks>
public class AndroidCard : ComponentBase, IDisposable
{
    /// <summary>
    /// The bool is the value of _useDownloadedJdk: false keeps the machine's Java, true uses the
    /// one in the SDK folder.
    /// </summary>
    private static readonly IReadOnlyList<Choice<bool>> JavaChoices =
    [
        new(false, "Installed"),
        new(true, "Downloaded")
    ];

    private AndroidEmulatorProvisioner? _local;
    private IReadOnlyList<AndroidDependency> _dependencies = [];
    private IReadOnlyList<InstalledSystemImage> _images = [];
    private string? _sdkRoot;
    private bool? _folderIsOurs;
    private long? _size;
    private bool _confirming;
    private bool _deleting;
    private bool _saving;
    private bool _setupOpen;
    private bool _updatingJdk;
    /// <summary>
    /// Where the running JDK update is, because the operation has no progress of its own - the
    /// replaced toolchain is a state of the action, not a property of it (JdkSetup.UpdateAsync).
    /// So the Update button that started it carries the phase, the way Create's button does through
    /// the setup dialog it stays open for.
    /// </summary>
    private SetupProgress? _updatePhase;
    private bool _useDownloadedJdk;

    /// <summary>
    /// The last operation seen running, so the refresh that follows one can react to what it
    /// actually did rather than to whether it is running now.
    /// </summary>
    private SetupOperation? _lastRunning;

    [Inject]
    private ToastService ToastService { get; set; } = null!;

    [Inject]
    private IServiceProvider Sp { get; set; } = null!;

    /// <summary>
    /// Resolved lazily and cached after the first non-null lookup, so the instance whose Changed
    /// event is subscribed is the same one unsubscribed in Dispose. When no provisioner is
    /// registered, the card renders only the confirm dialog.
    /// </summary>
    private AndroidEmulatorProvisioner? Local =>
        _local ??= Sp.GetService<AndroidEmulatorProvisioner>();

    /// <summary>
    /// Unlike Local, this is not cached: every use resolves the store again, and null means the
    /// Java choice is neither shown nor saved.
    /// </summary>
    private AndroidToolchainSourceStore? Sources =>
        Sp.GetService<AndroidToolchainSourceStore>();

    /// <summary>
    /// The dependencies that live inside the SDK folder. adb has its own section, because a phone
    /// needs it and nothing else, while the rest are for running an emulator.
    /// </summary>
    private IEnumerable<AndroidDependency> Rows => _dependencies
        .Where(d => d.Id is not "sdk-location" and not "platform-tools");

    /// <summary>
    /// A dependency counts as missing when it is absent or present with a warning. The SDK location
    /// and platform-tools rows are excluded, matching Rows.
    /// </summary>
    private int MissingCount => Rows.Count(d => !d.Present || d.Warning is not null);

    /// <summary>
    /// True while this card is deleting or updating Java, or while the SDK setup reports itself
    /// busy. It disables the Delete and Update buttons.
    /// </summary>
    private bool SdkBusy => _deleting
        || _updatingJdk
        || (Local?.SdkSetup.IsBusy() ?? false);

    /// <summary>
    /// adb alone is listed in the platform-tools rows, while the summary covers both ids, so it
    /// reflects the emulator SDK too.
    /// </summary>
    private static readonly IReadOnlyList<string> PlatformToolsNeeds = ["android-platform-tools"];
    private static readonly IReadOnlyList<string> AndroidNeeds = ["android-platform-tools", "android-sdk"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Local is { } local)
        {
            RenderPlatformTools(builder);
            RenderEmulator(builder, local);
            // Images are listed only once a size has been computed. A null size hides the section
            // entirely.
            if (_size is not null)
            {
                RenderSystemImages(builder);
            }

            // Sequence numbers 60 onward and 70 onward keep these components apart from the
            // sections numbered 0, 10 and 30 in the same builder.
            builder.OpenComponent<SetupDialog>(60);
            builder.AddComponentParameter(61, "Open", _setupOpen);
            builder.AddComponentParameter(62, "OpenChanged",
                EventCallback.Factory.Create<bool>(this, OnSetupOpenChangedAsync));
            builder.AddComponentParameter(63, "ProfileName", "Android emulator");
            builder.AddComponentParameter(64, "Title", "Set up Android emulator");
            builder.AddComponentParameter(65, "Parent", "AgentOS");
            builder.AddComponentParameter(66, "Setups", AndroidSetups());
            builder.CloseComponent();
        }

        // Only an explicit false adds the warning. While ownership is unknown (null, before the
        // first refresh), the description says nothing about other contents.
        var notOurs = _folderIsOurs == false
            ? " BridaVan did not create this folder, so anything else installed there is removed too."
            : "";
        builder.OpenComponent<ConfirmDialog>(70);
        builder.AddComponentParameter(71, "Open", _confirming);
        builder.AddComponentParameter(72, "Title", "Delete the Android SDK?");
        builder.AddComponentParameter(73, "Description",
            "Deletes " + _sdkRoot + " and everything in it: command-line tools, emulator, platform-tools, system images and the JDK, plus the emulators (AVDs) created from it. Running emulators are stopped." + notOurs);
        builder.AddComponentParameter(74, "ConfirmText", "Delete everything");
        builder.AddComponentParameter(75, "BusyText", "Deleting…");
        builder.AddComponentParameter(76, "Destructive", true);
        builder.AddComponentParameter(77, "Irreversible", true);
        builder.AddComponentParameter(78, "OnConfirm", EventCallback.Factory.Create(this, DeleteAsync));
        builder.AddComponentParameter(79, "OnCancel", EventCallback.Factory.Create(this, () => { _confirming = false; }));
        builder.CloseComponent();
    }

    /// <summary>The platform-tools section: adb, and nothing an emulator needs.</summary>
    private void RenderPlatformTools(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "Platform-tools");
        builder.AddComponentParameter(2, "Description",
            "Every Android device is reached through adb, from Google's platform-tools. A phone needs nothing else.");
        builder.AddAttribute(3, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<SetupSummary>(0);
            actions.AddComponentParameter(1, "Ids", AndroidNeeds);
            actions.CloseComponent();
        }));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SetupRows>(0);
            content.AddComponentParameter(1, "Ids", PlatformToolsNeeds);
            content.AddComponentParameter(2, "Remove", (Func<ISetup, Task>)RemovePlatformToolsAsync);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The emulator section: the SDK folder and each dependency inside it.</summary>
    private void RenderEmulator(RenderTreeBuilder builder, AndroidEmulatorProvisioner local)
    {
        builder.OpenComponent<Section>(10);
        builder.AddComponentParameter(11, "Title", "Emulator");
        builder.AddComponentParameter(12, "Description",
            "Running an Android emulator needs the tooling below. BridaVan downloads whatever is missing into the SDK folder.");
        builder.AddAttribute(13, "Actions", (RenderFragment)(actions =>
        {
            if (_dependencies.Count > 0)
            {
                actions.OpenComponent<StatusMarker>(0);
                actions.AddComponentParameter(1, "Tone", MissingCount == 0 ? StatusTone.Ok : StatusTone.Warning);
                actions.AddComponentParameter(2, "Label", MissingCount == 0 ? "Present" : $"{MissingCount} missing");
                actions.CloseComponent();
            }
        }));
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ItemList>(0);
            content.AddComponentParameter(1, "AriaLabel", "Android SDK");
            content.AddAttribute(2, "ChildContent", (RenderFragment)(list =>
            {
                RenderSdkFolder(list, local);
                foreach (var d in Rows)
                {
                    RenderDependency(list, d);
                }
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderSdkFolder(RenderTreeBuilder list, AndroidEmulatorProvisioner local)
    {
        list.OpenComponent<ItemRow>(0);
        list.AddComponentParameter(1, "Icon", "folder");
        list.AddComponentParameter(2, "Title", "SDK folder");
        list.AddComponentParameter(3, "Subtitle", _sdkRoot);
        list.AddComponentParameter(4, "MonoSubtitle", true);
        list.AddAttribute(5, "Status", (RenderFragment)(status =>
        {
            status.OpenElement(0, "span");
            status.AddAttribute(1, "class", "text-xs text-muted-foreground");
            // A null size reads as "empty". It is also what hides the Delete button and the system
            // images section.
            status.AddContent(2, _size is { } size ? FormatSize(size) : "empty");
            status.CloseElement();
        }));
        list.AddAttribute(6, "Actions", (RenderFragment)(actions =>
        {
            // No actions while the SDK setup is busy or the delete dialog is open, so neither Set
            // up nor Delete can be started over a running operation.
            if (local.SdkSetup.Status is SetupStatus.Busy || _confirming) return;

            actions.OpenComponent<BbButton>(0);
            // Set up is the primary button while anything is missing. When all is present it
            // becomes an outline Re-check, and opens the same dialog.
            actions.AddComponentParameter(1, "Variant", MissingCount > 0 ? ButtonVariant.Default : ButtonVariant.Outline);
            actions.AddComponentParameter(2, "Size", ButtonSize.Small);
            actions.AddComponentParameter(3, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _setupOpen = true; }));
            actions.AddAttribute(4, "ChildContent", (RenderFragment)(label =>
            {
                RenderIcon(label, "download");
                label.AddContent(5, MissingCount > 0 ? "Set up" : "Re-check");
            }));
            actions.CloseComponent();

            if (_size is not null)
            {
                actions.OpenComponent<BbButton>(10);
                actions.AddComponentParameter(11, "Variant", ButtonVariant.Outline);
                actions.AddComponentParameter(12, "Size", ButtonSize.Small);
                actions.AddComponentParameter(13, "Disabled", SdkBusy);
                actions.AddComponentParameter(14, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirming = true; }));
                actions.AddAttribute(15, "ChildContent", (RenderFragment)(label =>
                {
                    RenderIcon(label, "trash-2");
                    label.AddContent(5, "Delete…");
                }));
                actions.CloseComponent();
            }
        }));
        list.AddAttribute(7, "ChildContent", (RenderFragment)(body =>
        {
            // The progress alert exists only while the SDK setup is busy. The pattern binds the
            // running state for the phase and percent below.
            if (local.SdkSetup.Status is not SetupStatus.Busy running) return;

            body.OpenComponent<BbAlert>(0);
            body.AddComponentParameter(1, "Variant", AlertVariant.Success);
            body.AddAttribute(2, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(0);
                alert.AddAttribute(1, "ChildContent", (RenderFragment)(description =>
                {
                    description.OpenElement(0, "span");
                    description.AddAttribute(1, "class", "flex items-center gap-2");
                    description.OpenComponent<BbSpinner>(2);
                    description.AddComponentParameter(3, "Size", SpinnerSize.Small);
                    description.CloseComponent();
                    description.OpenElement(4, "span");
                    description.AddAttribute(5, "class", "font-medium");
                    // When the operation reports no phase, its label with an ellipsis stands in,
                    // for example "Set up…".
                    description.AddContent(6, running.Progress?.Phase ?? running.Operation.Label + "…");
                    description.CloseElement();
                    // A percent, when present, takes the place of the detail text. Only one of the
                    // two is ever shown.
                    if (running.Progress?.Percent is { } percent)
                    {
                        description.OpenElement(7, "span");
                        description.AddAttribute(8, "class", "font-mono opacity-70");
                        description.AddContent(9, percent);
                        description.AddContent(10, "%");
                        description.CloseElement();
                    }
                    else if (running.Progress?.Detail is { Length: > 0 } detail)
                    {
                        description.OpenElement(11, "span");
                        description.AddAttribute(12, "class", "ml-auto font-mono opacity-70 truncate");
                        description.AddContent(13, detail);
                        description.CloseElement();
                    }
                    // Stop is offered only for operations this card did not start itself through
                    // Delete or Update to Java. Those two await their own calls and reset their
                    // flags afterwards.
                    if (!_deleting && !_updatingJdk)
                    {
                        description.OpenComponent<BbButton>(14);
                        description.AddComponentParameter(15, "Variant", ButtonVariant.Link);
                        description.AddComponentParameter(16, "Size", ButtonSize.Small);
                        description.AddComponentParameter(17, "Class", "ml-auto");
                        description.AddComponentParameter(18, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, StopSdkOperation));
                        description.AddAttribute(19, "ChildContent", (RenderFragment)(stop => stop.AddContent(0, "Stop")));
                        description.CloseComponent();
                    }
                    description.CloseElement();
                }));
                alert.CloseComponent();
            }));
            body.CloseComponent();
        }));
        list.CloseComponent();
    }

    private void RenderDependency(RenderTreeBuilder list, AndroidDependency d)
    {
        list.OpenComponent<ItemRow>(10);
        list.AddComponentParameter(11, "Title", d.Label);
        // An absent dependency shows where it would go, for example "will be installed to"
        // followed by its path. Only present paths use the monospace style.
        list.AddComponentParameter(12, "Subtitle", (d.Present ? "" : "will be installed to ") + d.Path);
        list.AddComponentParameter(13, "MonoSubtitle", d.Present);
        list.AddAttribute(14, "Status", (RenderFragment)(status =>
        {
            status.OpenComponent<StatusMarker>(0);
            status.AddComponentParameter(1, "Tone", DependencyTone(d));
            status.AddComponentParameter(2, "Label", DependencyLabel(d));
            status.CloseComponent();
        }));
        list.AddAttribute(15, "Actions", (RenderFragment)(actions =>
        {
            // The Java choice appears only on the jdk row, and only when the store can save it.
            if (d.Id != "jdk" || !(Sources?.CanPersist ?? false)) return;

            actions.OpenElement(0, "div");
            actions.AddAttribute(1, "title",
                "Which Java the Android tools run with: the one installed on this machine, or the one BridaVan downloads into the SDK folder");
            actions.OpenComponent<OptionSelect<bool>>(2);
            actions.AddComponentParameter(3, "Value", _useDownloadedJdk);
            actions.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, ChooseJdkAsync));
            actions.AddComponentParameter(5, "Options", JavaChoices);
            actions.AddComponentParameter(6, "AriaLabel", "Java");
            actions.AddComponentParameter(7, "Disabled", _saving);
            actions.AddComponentParameter(8, "TriggerClass", "w-36");
            actions.CloseComponent();
            actions.CloseElement();
        }));
        list.AddAttribute(16, "ChildContent", (RenderFragment)(body =>
        {
            if (d.Warning is not null)
            {
                body.OpenElement(0, "p");
                body.AddAttribute(1, "class", "text-xs text-destructive");
                body.AddContent(2, d.Warning);
                body.CloseElement();
            }
            // The update strip appears only when the dependency names a newer major version to
            // move to.
            if (d.UpdateTo is not { } major) return;

            body.OpenElement(3, "div");
            body.AddAttribute(4, "class", "flex items-center gap-2 text-xs");
            if (_updatingJdk)
            {
                body.OpenComponent<BbSpinner>(5);
                body.AddComponentParameter(6, "Size", SpinnerSize.Small);
                body.CloseComponent();
                body.OpenElement(7, "span");
                // The update reports its own phases through _updatePhase. Before the first report
                // arrives, the target version stands in.
                body.AddContent(8, _updatePhase?.Phase ?? $"Updating to Java {major}…");
                body.CloseElement();
                if (_updatePhase?.Percent is { } percent)
                {
                    body.OpenElement(9, "span");
                    body.AddAttribute(10, "class", "font-mono text-muted-foreground");
                    body.AddContent(11, percent);
                    body.AddContent(12, "%");
                    body.CloseElement();
                }
            }
            else
            {
                body.OpenElement(13, "span");
                body.AddAttribute(14, "class", StatusTones.TextClass(StatusTone.Warning));
                body.AddContent(15, $"BridaVan now downloads Java {major}.");
                body.CloseElement();
                body.OpenComponent<BbButton>(16);
                body.AddComponentParameter(17, "Variant", ButtonVariant.Outline);
                body.AddComponentParameter(18, "Size", ButtonSize.Small);
                body.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateJdkAsync));
                body.AddComponentParameter(20, "Disabled", SdkBusy);
                body.AddAttribute(21, "ChildContent", (RenderFragment)(label =>
                {
                    RenderIcon(label, "download");
                    label.AddContent(5, $"Update to Java {major}");
                }));
                body.CloseComponent();
            }
            body.CloseElement();
        }));
        list.CloseComponent();
    }

    /// <summary>The system images in the SDK folder, with the devices that boot each one.</summary>
    private void RenderSystemImages(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Section>(30);
        builder.AddComponentParameter(31, "Title", "Installed system images");
        builder.AddComponentParameter(32, "Description", "An emulator's create downloads the image it names.");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ItemList>(0);
            content.AddComponentParameter(1, "AriaLabel", "Installed system images");
            content.AddComponentParameter(2, "IsEmpty", _images.Count == 0);
            content.AddAttribute(3, "Empty", (RenderFragment)(empty =>
                empty.AddMarkupContent(0, "<p class=\"text-xs text-muted-foreground\">None yet. Creating an emulator downloads the image it names.</p>")));
            content.AddAttribute(4, "ChildContent", (RenderFragment)(list =>
            {
                foreach (var image in _images)
                {
                    // Looked up per image on each render, so renaming or re-pointing a profile
                    // shows here on the next render without a refresh.
                    var users = DevicesBooting(image.Image.Package);
                    list.OpenComponent<ItemRow>(0);
                    list.AddComponentParameter(1, "Title", $"{image.Image.Api} · {image.Image.Tag} · {image.Image.Abi}");
                    list.AddComponentParameter(2, "Subtitle", image.Path);
                    list.AddComponentParameter(3, "MonoSubtitle", true);
                    list.AddAttribute(4, "Status", (RenderFragment)(status =>
                    {
                        status.OpenComponent<StatusMarker>(0);
                        // The size label doubles as the status, and turns to a warning tone when
                        // this computer cannot boot the image.
                        status.AddComponentParameter(1, "Tone", image.RunsOnHost ? StatusTone.Ok : StatusTone.Warning);
                        status.AddComponentParameter(2, "Label", FormatSize(image.Bytes));
                        status.CloseComponent();
                    }));
                    list.AddAttribute(5, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenElement(0, "p");
                        body.AddAttribute(1, "class", "text-xs text-muted-foreground");
                        body.AddContent(2, users.Count == 0
                            ? "No device of this project boots it."
                            : "Booted by " + string.Join(", ", users) + ".");
                        if (!image.RunsOnHost)
                        {
                            body.OpenElement(3, "span");
                            body.AddAttribute(4, "class", StatusTones.TextClass(StatusTone.Warning));
                            body.AddContent(5, " This computer cannot boot it.");
                            body.CloseElement();
                        }
                        body.CloseElement();
                    }));
                    list.CloseComponent();
                }
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void RenderIcon(RenderTreeBuilder builder, string name)
    {
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", 13);
        builder.AddComponentParameter(3, "Class", "mr-1.5");
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        if (Local is { } local)
        {
            // Seed the last running operation, so a setup already running when the card opens
            // still triggers a refresh once it stops, even if no Busy change is seen first.
            _lastRunning = (local.SdkSetup.Status as SetupStatus.Busy)?.Operation;
            local.SdkSetup.Changed += OnStatusChanged;
        }
        await RefreshAsync();
    }

    public void Dispose()
    {
        if (Local is { } local)
        {
            // Local is cached, so this removes the same handler from the same instance that
            // OnInitializedAsync subscribed.
            local.SdkSetup.Changed -= OnStatusChanged;
        }
    }

    /// <summary>
    /// The map became ready. Re-reads once - and only once. Reading the map is itself what
    /// disturbs it on Windows (it re-asks the user for the package sources), so refreshing on every
    /// state change looped: each refresh arrived here as another change (Idle → Busy → Idle). A
    /// setup's own opening refresh, though, is exactly what finds a dependency that came into place
    /// outside BridaVan (the dependencies section below) - so remember the last operation seen running,
    /// and refresh when it stops.
    /// </summary>
    private void OnStatusChanged()
    {
        // Changed may fire off the renderer's thread, so all work, including the read of the
        // status, is marshalled through InvokeAsync.
        _ = InvokeAsync(async () =>
        {
            var current = (Local?.SdkSetup.Status as SetupStatus.Busy)?.Operation;
            // Only a change from running to not running counts as stopped. Busy → Busy (a new
            // operation) and Idle → Idle changes just re-render.
            var stopped = _lastRunning is not null && current is null;
            _lastRunning = current;
            // Delete and JDK update refresh in their own finally blocks, so refreshing here as
            // well would read the SDK twice, and mid-operation.
            if (stopped &&
                !_deleting &&
                !_updatingJdk)
            {
                await RefreshAsync();
            }
            else
            {
                StateHasChanged();
            }
        });
    }

    private void StopSdkOperation()
    {
        // Cancelling rolls back whatever was half-applied (see AndroidSdkSetup.InvokeAsync).
        _ = Local?.SdkSetup.InvokeOperationAsync(SetupOperation.Stop);
    }

    private async Task RefreshAsync()
    {
        if (Local is null) return;
        // Recheck before reading, so the root, size, dependencies and images below all describe
        // the state after the recheck, not the state before it.
        await Local.SdkSetup.RecheckAsync();
        _sdkRoot = Local.Sdk.SdkRootInUse;
        _folderIsOurs = Local.Sdk.SdkFolderIsOurs;
        _size = await Local.Sdk.ComputeSdkSizeAsync();
        _dependencies = await Local.Sdk.DescribeDependenciesAsync();
        _images = await Local.DescribeInstalledSystemImagesAsync();
        _useDownloadedJdk = Local.Sdk.Jdk.UsesDownloaded;
        StateHasChanged();
    }

    /// <summary>
    /// Re-reads the toolchain once a dependency setup has finished, or has been cancelled: they
    /// write the very files the status is read from.
    /// </summary>
    private async Task OnSetupOpenChangedAsync(bool open)
    {
        // Track the open state first, so closing the dialog hides it before the refresh runs.
        _setupOpen = open;
        if (!open)
        {
            await RefreshAsync();
        }
    }

    /// <summary>The Android units the setup dialog lists.</summary>
    private IReadOnlyList<ISetup>? _androidSetups;

    /// <summary>
    /// Built once and cached, so the dialog receives the same list on every render. When there is
    /// no provisioner, the empty result is cached too.
    /// </summary>
    private IReadOnlyList<ISetup> AndroidSetups() =>
        _androidSetups ??= Local is { } local
            ? [local.PlatformToolsSetup, local.SdkSetup]
            : Array.Empty<ISetup>();

    /// <summary>
    /// Which Java the Android tools run with: the one installed on this machine, or the one BridaVan
    /// downloads into the SDK folder. Only the emulator's tools use it, so a machine without an
    /// emulator never sees this.
    /// </summary>
    private async Task ChooseJdkAsync(bool useDownloaded)
    {
        // Ignore the change when nothing can be saved, a save is already in flight, or the value
        // equals the current one (the select echoing its own value).
        if (Sources is null || _saving || _useDownloadedJdk == useDownloaded) return;
        _saving = true;
        try
        {
            await Sources.SetUseDownloadedJdkAsync(useDownloaded);
            ToastService.Success(useDownloaded
                ? "The downloaded JDK will be used — press Set up if it is not there yet."
                : "The Java installed on this machine will be used again.");
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            ToastService.Error(e.Message, "Couldn't save the choice");
        }
        finally
        {
            _saving = false;
        }
        // Refresh whether the save succeeded or failed, so the select shows the choice actually in
        // effect.
        await RefreshAsync();
    }

    /// <summary>
    /// Re-downloads the pinned JDK and swaps it in, while the old one keeps running the Android
    /// tools (<see cref="JdkSetup.UpdateAsync"/>). This is the only way to take a newer toolchain
    /// once one is in place - switching between installed and downloaded keeps what is there.
    /// </summary>
    private async Task UpdateJdkAsync()
    {
        if (Local is null || _updatingJdk) return;
        _updatingJdk = true;
        // Progress reports update the phase, and the re-render goes through InvokeAsync, since a
        // report may arrive off the renderer's thread.
        var progress = new Progress<SetupProgress>(p =>
        {
            _updatePhase = p;
            _ = InvokeAsync(StateHasChanged);
        });
        try
        {
            var updated = await Local.SdkSetup.UpdateDownloadedJdkAsync(progress);
            if (updated)
            {
                ToastService.Success("Java 25 is in place — the Android tools use it from now on.");
            }
            else
            {
                ToastService.Error("The JDK in use is not one BridaVan downloaded, so there is nothing to update.", "Nothing to update");
            }
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            ToastService.Error(e.Message, "Couldn't update the JDK");
        }
        finally
        {
            // Clear the flags before refreshing, so the refresh and the render after it no longer
            // show the update as running.
            _updatingJdk = false;
            _updatePhase = null;
            await RefreshAsync();
        }
    }

    private async Task DeleteAsync()
    {
        if (Local is null) return;
        // The dialog closes before the work starts. The Delete… button and setup actions stay
        // hidden only while _confirming is true or SdkSetup reports Busy.
        _confirming = false;
        _deleting = true;
        try
        {
            // Only the AVD names the profiles would create are passed, and ForgetEmulatorsAsync
            // runs as the disconnect step, so saved emulator state is cleared as part of the
            // removal.
            await Local.RemoveSdkAsync(ProvisionedAvdNames(), whileLocked: ForgetEmulatorsAsync);
            ToastService.Success("Android SDK removed — press Set up to install it again.");
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            ToastService.Error(e.Message, "Couldn't delete the Android SDK");
        }
        finally
        {
            // Reset before the refresh, so OnStatusChanged stops treating changes as part of the
            // delete.
            _deleting = false;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// The platform-tools row. Its Delete shares a process with the emulator's map, so this is
    /// where the two meet: removing adb is only refused while something uses it (<see
    /// cref="AndroidPlatformToolsSetup.RemoveAsync"/>).
    /// </summary>
    private async Task RemovePlatformToolsAsync(ISetup setup)
    {
        // Only platform-tools setups can be removed here. Any other setup is ignored.
        if (setup is not AndroidPlatformToolsSetup platformTools) return;
        await platformTools.RemoveAsync(DisconnectAndroidAsync);
    }

    /// <summary>
    /// With no DriverService registered, there is nothing to disconnect and the call completes at
    /// once.
    /// </summary>
    private async Task DisconnectAndroidAsync() =>
        await (Sp.GetService<DriverService>()?.DisconnectKindAsync("android") ?? Task.CompletedTask);

    /// <summary>
    /// Deleting the SDK deletes the AVDs the provisioner recorded and booted, so their saved state
    /// and any tools built on the SDK's paths have to be forgotten too.
    /// </summary>
    private async Task ForgetEmulatorsAsync()
    {
        try
        {
            if (Sp.GetService<DriverService>() is { } drivers)
            {
                await drivers.ForgetProvisionerAsync("android");
            }
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // A failure to clear the state is reported and swallowed, so it never aborts the SDK
            // removal that called this.
            ToastService.Error(e.Message, "Couldn't clear the emulator's state");
        }
    }

    /// <summary>
    /// Every AVD name the profiles' provision recipes would create, so deletion removes exactly
    /// those and not AVDs the user made by hand.
    /// </summary>
    private IReadOnlyList<string> ProvisionedAvdNames()
    {
        var profiles = Sp.GetService<DeviceProfileService>();
        if (profiles is null) return [];
        // Only Android specs that name a system image count, since only those describe an emulator
        // the provisioner creates. Profiles without a provision spec are skipped.
        return profiles.Profiles.OfType<DeviceProfile>()
            .Select(p => p.Provision)
            .OfType<AndroidProvisionSpec>()
            .Where(spec => spec.SystemImage is not null)
            .Select(spec => spec.AvdName.Length > 0 ? spec.AvdName : "bridavan-android")
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// The names of the devices whose provisioners boot the given system image package, for the
    /// image rows below. Emulators are reached by name, so the name is what they are shown by.
    /// </summary>
    private IReadOnlyList<string> DevicesBooting(string package)
    {
        var profiles = Sp.GetService<DeviceProfileService>();
        if (profiles is null) return [];
        return profiles.Profiles.OfType<DeviceProfile>()
            .Where(p => p.Provision is AndroidProvisionSpec spec
                && spec.SystemImage is not null
                && string.Equals(spec.SystemImage, package, StringComparison.Ordinal))
            .Select(p => p.Name)
            .ToList();
    }

    /// <summary>
    /// A warning outranks absence: a dependency with a warning shows Danger whether or not it is
    /// present.
    /// </summary>
    private static StatusTone DependencyTone(AndroidDependency d) =>
        d.Warning is not null ? StatusTone.Danger
            : !d.Present ? StatusTone.Missing
            : StatusTone.Ok;

    private static string DependencyLabel(AndroidDependency d) =>
        !d.Present ? "not installed" : d.Version ?? "installed";

    /// <summary>
    /// Binary units with a threshold per unit: 1610612736 bytes gives "1.5 GB", 5242880 gives "5
    /// MB", 512000 gives "500 KB", and 0 gives "0 KB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        const long mb = 1024L * 1024L;
        const long gb = 1024L * 1024L * 1024L;
        return bytes >= gb
            ? $"{bytes / (double)gb:0.0} GB"
            : bytes >= mb
                ? $"{bytes / (double)mb:0} MB"
                : $"{bytes / 1024.0:0} KB";
    }
}
