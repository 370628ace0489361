using System;
using System.Threading.Tasks;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared.Updates;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// Settings card for the optional update service. When no IUpdateService is registered it renders
/// nothing and never subscribes, so every member that dereferences Updates without a check runs
/// only after that null test.
/// </summary>
public class UpdateCard: ComponentBase, IDisposable
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Updates resolves the service anew on every read. Each use below therefore depends on the
        // container handing back the same instance each time.
        if (Updates != null)
        {
            __builder.OpenComponent<Section>(0);
            __builder.AddComponentParameter(1, "Title", "App updates");
            __builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(3, "div");
                content.AddAttribute(4, "class", "flex items-center justify-between gap-4");
                content.OpenElement(5, "div");
                content.AddAttribute(6, "class", "min-w-0");
                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "text-sm font-medium");
                content.AddContent(9, "Version ");
                content.AddContent(10, Updates.InstalledVersion);
                content.CloseElement();
                content.OpenElement(11, "div");
                content.AddAttribute(12, "class", "text-xs text-muted-foreground mt-0.5");
                content.AddContent(13, StatusText);
                content.CloseElement();
                if (Updates.LastCheckTime is { } lastCheckTime)
                {
                    content.OpenElement(14, "div");
                    content.AddAttribute(15, "class", "text-xs text-muted-foreground mt-0.5");
                    content.AddContent(16, "Last checked ");
                    content.AddContent(17, FormatLastCheckTime(lastCheckTime));
                    content.CloseElement();
                }
                content.CloseElement();
                if (ActionLabel != null)
                {
                    content.OpenComponent<BbButton>(18);
                    // The button is emphasised only when the click moves the update forward,
                    // meaning download or install. For checking or for a blocked installation it
                    // stays outlined.
                    content.AddComponentParameter(19, "Variant", Updates.State is UpdateState.Available or UpdateState.Ready ? ButtonVariant.Default : ButtonVariant.Outline);
                    content.AddComponentParameter(20, "Size", ButtonSize.Default);
                    content.AddComponentParameter(21, "Disabled", ActionDisabled);
                    content.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunActionAsync));
                    content.AddAttribute(23, "ChildContent", (RenderFragment)(button =>
                    {
                        if (ShowSpinner)
                        {
                            button.OpenComponent<BbSpinner>(24);
                            button.AddComponentParameter(25, "Size", SpinnerSize.Small);
                            button.AddComponentParameter(26, "Class", "mr-1.5");
                            button.CloseComponent();
                        }
                        button.AddContent(27, ActionLabel);
                    }));
                    content.CloseComponent();
                }
                content.CloseElement();
                // The automatic-updates switch is hidden in Unsupported. The blocked-install note
                // further down is suppressed for the same state, so an unconfigured build shows
                // only its status line.
                if (Updates.State != UpdateState.Unsupported)
                {
                    content.OpenElement(28, "div");
                    content.AddAttribute(29, "class", "flex items-center justify-between gap-4");
                    content.AddMarkupContent(30, "<div class=\"min-w-0\"><div class=\"text-sm font-medium\">Automatic updates</div><p class=\"text-xs text-muted-foreground mt-0.5\">Download new versions in the background when the app starts, and install them at the next start. Never in the middle of a session.</p></div>");
                    content.OpenComponent<BbSwitch>(31);
                    content.AddComponentParameter(32, "Size", SwitchSize.Default);
                    content.AddComponentParameter(33, "AriaLabel", Updates.AutoUpdateEnabled ? "Turn off automatic updates" : "Turn on automatic updates");
                    content.AddComponentParameter(34, "Checked", Updates.AutoUpdateEnabled);
                    content.AddComponentParameter(35, "CheckedChanged", EventCallback.Factory.Create<bool>(this, ToggleAutoUpdateAsync));
                    content.CloseComponent();
                    content.CloseElement();
                }
                if (Updates.State == UpdateState.Downloading)
                {
                    content.OpenComponent<BbProgress>(36);
                    // The cast is needed because BbProgress takes a double. Max is fixed at 100,
                    // so DownloadProgressPercent is read as 0–100.
                    content.AddComponentParameter(37, "Value", (double)Updates.DownloadProgressPercent);
                    content.AddComponentParameter(38, "Max", 100.0);
                    content.AddComponentParameter(39, "ShowLabel", true);
                    content.CloseComponent();
                }
                // A failed state with a null Error still shows the generic status line, just
                // without this detail paragraph.
                if (Updates.State == UpdateState.Failed && Updates.Error != null)
                {
                    content.OpenElement(40, "p");
                    content.AddAttribute(41, "class", "text-xs text-destructive");
                    content.AddContent(42, Updates.Error);
                    content.CloseElement();
                }
                if (Updates.InstallBlockedReason != null && Updates.State != UpdateState.Unsupported)
                {
                    content.OpenElement(43, "p");
                    content.AddAttribute(44, "class", "text-xs text-muted-foreground");
                    content.AddContent(45, Updates.InstallBlockedReason);
                    content.CloseElement();
                }
            }));
            __builder.CloseComponent();
        }
    }
#pragma warning disable CS8618
    [Microsoft.AspNetCore.Components.Inject]
#pragma warning restore CS8618
    private IServiceProvider Sp { get; set; }
    /// <summary>
    /// This is a lookup through the provider rather than an injected service, so a missing
    /// registration yields null instead of failing component activation.
    /// </summary>
    private IUpdateService? Updates => Sp.GetService<IUpdateService>();

    /// <summary>
    /// Only Idle and NotAvailable trigger an automatic check on open. Reopening the page during a
    /// download, or once an update is ready or failed, must not restart or overwrite that state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (Updates == null) return;
        // The subscription is made before the awaited check, so state changes raised by that check
        // already reach this card.
        Updates.OnChange += OnChanged;
        if (Updates.State is UpdateState.Idle or UpdateState.NotAvailable)
            await Updates.CheckForUpdatesAsync();
    }

    /// <summary>
    /// The service may raise OnChange off the renderer's sync context. InvokeAsync marshals the
    /// re-render back onto it.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// This formats in the offset the value carries, not converted to local time. An example output
    /// is "Mar 4, 2025 14:07".
    /// </summary>
    private static string FormatLastCheckTime(DateTimeOffset lastCheckTime) =>
        lastCheckTime.ToString("MMM d, yyyy HH:mm");

    private async Task ToggleAutoUpdateAsync(bool enabled)
    {
        await Updates!.SetAutoUpdateEnabledAsync(enabled);
    }

    /// <summary>
    /// The status text is split across two switches. States the first one does not name fall
    /// through to the second, and anything still unmatched ends in RestingText.
    /// </summary>
    private string StatusText => CheckingText() ?? SettledText();

    /// <summary>
    /// The Available case with a blocked install has to come before the plain Available case,
    /// because switch arms match top to bottom.
    /// </summary>
    private string? CheckingText() => Updates.State switch
    {
        UpdateState.Unsupported => "Automatic updates aren't configured in this build.",
        UpdateState.Checking => "Checking for updates…",
        UpdateState.NotAvailable => "You're on the latest version.",
        UpdateState.Available when Updates.InstallBlockedReason != null =>
            "Version " + Updates.AvailableVersion +
            " is available, but this installation can't update itself.",
        UpdateState.Available => "Version " + Updates.AvailableVersion + " is available.",
        UpdateState.Downloading => "Downloading " + Updates.AvailableVersion + "…",
        _ => null
    };

    private string SettledText() => Updates.State switch
    {
        UpdateState.Ready => ReadyText(),
        UpdateState.Installing => "Installing — the app will close and reopen…",
        UpdateState.Failed => "The last update attempt failed.",
        _ => RestingText()
    };

    private string ReadyText() => Updates.AutoUpdateEnabled
        ? "Version " + Updates.AvailableVersion +
          " is downloaded and verified — it installs the next time you start BridaVan Desktop."
        : "Version " + Updates.AvailableVersion +
          " is downloaded and verified — install it whenever you're ready.";

    private string RestingText() => Updates.InstallBlockedReason != null
        ? "Checking works, but this installation can't update itself."
        : Updates.AutoUpdateEnabled
            ? "New versions download automatically — you choose when to install."
            : "Automatic updates are off — check here for new versions.";

    /// <summary>
    /// Once an install is blocked, the only action offered is checking. This arm precedes the
    /// per-state arms so Available and Ready never offer download or install, and RunActionAsync
    /// applies the same rule.
    /// </summary>
    private string? ActionLabel => Updates.State switch
    {
        UpdateState.Unsupported => null,
        _ when Updates.InstallBlockedReason != null =>
            Updates.State is UpdateState.Checking ? "Checking…" : "Check for updates",
        UpdateState.Checking => "Checking…",
        UpdateState.Downloading => "Downloading…",
        UpdateState.Installing => "Installing…",
        UpdateState.Available => "Download update",
        UpdateState.Ready => "Install now",
        _ => "Check for updates"
    };

    /// <summary>
    /// The button is disabled during the in-progress states, so repeated clicks cannot start a
    /// second check, download or install.
    /// </summary>
    private bool ActionDisabled => Updates.State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing;
    private bool ShowSpinner => ActionDisabled;

    private async Task RunActionAsync()
    {
        var service = Updates!;
        // This mirrors ActionLabel: with a blocked install, any click only checks, whatever the
        // state.
        if (service.InstallBlockedReason != null)
        {
            await service.CheckForUpdatesAsync();
            return;
        }

        // States that are not listed, such as Checking, Downloading, Installing and Unsupported,
        // do nothing here. The button is disabled or absent in those states anyway.
        switch (service.State)
        {
            case UpdateState.Available:
                await service.DownloadAsync();
                break;
            case UpdateState.Ready:
                await service.InstallAsync();
                break;
            case UpdateState.Idle:
            case UpdateState.NotAvailable:
            case UpdateState.Failed:
                await service.CheckForUpdatesAsync();
                break;
        }
    }

    public void Dispose()
    {
        // Unsubscribing keeps the service from holding this disposed component and calling
        // StateHasChanged on it.
        if (Updates != null) Updates.OnChange -= OnChanged;
    }
}
