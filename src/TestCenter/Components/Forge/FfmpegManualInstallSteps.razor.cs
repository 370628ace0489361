using System;
using System.Threading.Tasks;
using BridaVan.Shared;
using BridaVan.TestCenter.Services.Forge;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// The manual install instruction for ffmpeg, with a copy button for the command and a "Check again".
/// </summary>
public class FfmpegManualInstallSteps : ComponentBase
{
    [Inject]
    private ToastService Toast { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// The install guidance itself. Nothing is rendered without it.
    /// </summary>
    [Parameter]
    public FfmpegManualInstall? Manual { get; set; }

    /// <summary>
    /// The "Check again" button — the host re-probes and repaints.
    /// </summary>
    [Parameter]
    public EventCallback OnCheckAgain { get; set; }

    /// <summary>
    /// Once set, this flag stays set for the life of the component; the button keeps showing
    /// "Copied" after the first success.
    /// </summary>
    private bool _copied;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without guidance, the instruction, the copy button and "Check again" all vanish
        // together.
        if (Manual is not { } manual)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "space-y-2 text-xs");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-muted-foreground");
        builder.AddContent(4, manual.Instructions);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n        ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex items-center gap-2");
        builder.OpenElement(8, "code");
        // The command is selectable as a whole, so it can still be copied by hand when the
        // clipboard call fails.
        builder.AddAttribute(9, "class", "bridavan-evidence flex-1 min-w-0 select-all");
        builder.AddContent(10, manual.Command);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n            ");
        builder.OpenComponent<BbButton>(12);
        builder.AddComponentParameter(13, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(14, "Size", ButtonSize.Small);
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<LucideIcon>(17);
            // The icon and the label both switch on the same flag, so they change together after a
            // successful copy.
            button.AddComponentParameter(18, "Name", _copied ? "check" : "copy");
            button.AddComponentParameter(19, "Size", 12);
            button.AddComponentParameter(20, "Class", "mr-1.5");
            button.CloseComponent();
            button.AddMarkupContent(21, "\n                ");
            button.AddContent(22, _copied ? "Copied" : "Copy");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n        ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "flex items-center gap-2 text-muted-foreground");
        builder.AddMarkupContent(26, "<span>Then</span>\n            ");
        builder.OpenComponent<BbButton>(27);
        builder.AddComponentParameter(28, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(29, "Size", ButtonSize.Small);
        // The host's callback is passed straight through; re-probing and any feedback belong to
        // the host.
        builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCheckAgain));
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<LucideIcon>(32);
            button.AddComponentParameter(33, "Name", "refresh-cw");
            button.AddComponentParameter(34, "Size", 12);
            button.AddComponentParameter(35, "Class", "mr-1.5");
            button.CloseComponent();
            button.AddMarkupContent(36, "\n                Check again\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task CopyAsync()
    {
        // Manual can become null between render and click, after a parameter update.
        if (Manual is null)
        {
            return;
        }

        try
        {
            // The browser can refuse clipboard access, for example without focus or permission,
            // and that is why the call sits in a try.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Manual.Command);
            _copied = true;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(
                "Couldn't copy automatically — select the command and copy it manually.",
                "Copy blocked"
            );
        }
    }
}
