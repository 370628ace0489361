using System;
using System.Threading.Tasks;
using BridaVan.TestCenter.Services.Forge;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// The ffmpeg section of the Forge stack, shared by the dialog and
/// the wizard so the two surfaces cannot drift. Watches the machine-wide
/// <see cref="IFfmpegSetupService"/>: a probe or a repair elsewhere updates
/// this card too.
/// </summary>
public class FfmpegSetupCard : ComponentBase, IDisposable
{
    [Inject]
    private ToastService Toast { get; set; } = null!;

    [Inject]
    private IFfmpegSetupService Setup { get; set; } = null!;

    private FfmpegSetupStatus _status = FfmpegSetupStatus.Unknown;

    /// <summary>
    /// Raised after the card's explicit check moves the status to
    /// <see cref="FfmpegSetupState.Available"/>. The wizard advances the
    /// step; the dialog ignores it.
    /// </summary>
    [Parameter]
    public EventCallback OnAvailable { get; set; }

    /// <summary>
    /// Re-probe on first display, even when ffmpeg is already available.
    /// The dialog does this — it is its only source of fresh setup news.
    /// </summary>
    [Parameter]
    public bool RecheckOnShow { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Available has no case and renders nothing, so the card disappears once ffmpeg works.
        switch (_status.State)
        {
            case FfmpegSetupState.Unknown:
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "flex items-center gap-1.5 text-xs text-muted-foreground");
                builder.OpenComponent<BbSpinner>(2);
                builder.AddComponentParameter(3, "Size", SpinnerSize.Small);
                builder.CloseComponent();
                builder.AddMarkupContent(4, "\n        Checking for ffmpeg…\n    ");
                builder.CloseElement();
                break;

            case FfmpegSetupState.Missing:
                builder.OpenComponent<BbAlert>(5);
                builder.AddComponentParameter(6, "Variant", AlertVariant.Info);
                builder.AddComponentParameter(7, "data-testid", "ffmpeg-setup");
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<BbAlertTitle>(9);
                    alert.AddAttribute(10, "ChildContent", (RenderFragment)(title =>
                        title.AddContent(11, "ffmpeg is needed for videos")));
                    alert.CloseComponent();
                    alert.AddMarkupContent(12, "\n        ");
                    alert.OpenComponent<BbAlertDescription>(13);
                    alert.AddComponentParameter(14, "Class", "space-y-3");
                    alert.AddAttribute(15, "ChildContent", (RenderFragment)(description =>
                    {
                        description.AddMarkupContent(
                            16,
                            "<p>\n                TestForge takes the frames and the voiceover out of a video with ffmpeg, and it\n                isn't installed on this machine. PDF and CSV sources work without it.\n            </p>\n            "
                        );
                        description.OpenComponent<FfmpegManualInstallSteps>(17);
                        // A missing install uses the service's general guidance, while a broken
                        // one uses the repair carried in the status.
                        description.AddComponentParameter(18, "Manual", Setup.ManualInstall);
                        description.AddComponentParameter(19, "OnCheckAgain", EventCallback.Factory.Create(this, CheckAgainAsync));
                        description.CloseComponent();
                    }));
                    alert.CloseComponent();
                }));
                builder.CloseComponent();
                break;

            case FfmpegSetupState.Broken:
                builder.OpenComponent<BbAlert>(20);
                builder.AddComponentParameter(21, "Variant", AlertVariant.Warning);
                builder.AddComponentParameter(22, "data-testid", "ffmpeg-broken");
                builder.AddAttribute(23, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<BbAlertTitle>(24);
                    alert.AddAttribute(25, "ChildContent", (RenderFragment)(title =>
                        title.AddContent(26, "ffmpeg is installed but doesn't run")));
                    alert.CloseComponent();
                    alert.AddMarkupContent(27, "\n        ");
                    alert.OpenComponent<BbAlertDescription>(28);
                    alert.AddComponentParameter(29, "Class", "space-y-3");
                    alert.AddAttribute(30, "ChildContent", (RenderFragment)(description =>
                    {
                        description.AddMarkupContent(
                            31,
                            "<p>TestForge needs a working ffmpeg for videos. PDF and CSV sources work without it.</p>\n            "
                        );
                        description.OpenElement(32, "pre");
                        description.AddAttribute(33, "class", "bridavan-codeblock max-h-44 break-words");
                        description.AddAttribute(34, "data-testid", "ffmpeg-problem");
                        description.AddContent(35, _status.Problem);
                        description.CloseElement();
                        description.AddMarkupContent(36, "\n            ");
                        description.OpenComponent<FfmpegManualInstallSteps>(37);
                        description.AddComponentParameter(38, "Manual", _status.Repair);
                        description.AddComponentParameter(39, "OnCheckAgain", EventCallback.Factory.Create(this, CheckAgainAsync));
                        description.CloseComponent();
                    }));
                    alert.CloseComponent();
                }));
                builder.CloseComponent();
                break;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before reading the status and refreshing means a change raised by the
        // refresh below is not missed.
        Setup.Changed += OnSetupChanged;
        _status = Setup.Status;
        // A status that is not yet Available is always re-probed; a dialog re-probes even when it
        // is, to pick up changes made elsewhere.
        if (RecheckOnShow || _status.State is not FfmpegSetupState.Available)
        {
            await Setup.RefreshAsync();
        }
    }

    /// <summary>
    /// Unsubscribing matters because the service is machine-wide and outlives the card; without it
    /// the event would keep calling a disposed component.
    /// </summary>
    public void Dispose() => Setup.Changed -= OnSetupChanged;

    /// <summary>
    /// The event can fire off the render thread, so the handling is marshalled through InvokeAsync
    /// and is not awaited.
    /// </summary>
    private void OnSetupChanged() => _ = InvokeAsync(HandleSetupChangedAsync);

    private async Task HandleSetupChangedAsync()
    {
        var previous = _status;
        _status = Setup.Status;
        // OnAvailable fires only on the transition into Available, not on repeated Available
        // notifications.
        var becameAvailable =
            previous.State is not FfmpegSetupState.Available
            && _status.State is FfmpegSetupState.Available;
        // The card repaints before the callback, so the wizard can advance with the card already
        // showing the new state.
        StateHasChanged();

        if (becameAvailable)
        {
            await OnAvailable.InvokeAsync();
        }
    }

    private async Task CheckAgainAsync()
    {
        // A successful probe needs no toast here, because the Changed handler repaints the card
        // and raises OnAvailable.
        await Setup.RefreshAsync();
        // Unknown and Available produce no toast.
        switch (Setup.Status.State)
        {
            case FfmpegSetupState.Missing:
                Toast.Warning(
                    "ffmpeg still wasn't found. Run the command above, then check again.",
                    "Not found"
                );
                break;
            case FfmpegSetupState.Broken:
                Toast.Warning(
                    "ffmpeg still doesn't run. Run the command above, then check again.",
                    "Still broken"
                );
                break;
        }
    }
}
