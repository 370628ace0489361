using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// One target's device-setup state: a progress line while in progress, a ready mark or an error line
/// once settled, a muted note for the other states, and nothing at all otherwise.
/// </summary>
///
/// <remarks>The progress line comes from the shared <see cref="ProgressLine"/>, so it looks the same as
/// every other waiting screen.</remarks>
public class DeviceSetupStatusLine : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public TestTarget Target { get; set; }

    /// <summary>True to add a note under the progress line that the download goes on in the background.</summary>
    [Parameter] public bool BackgroundHint { get; set; }

    [Inject] IDeviceSetup Setup { get; set; } = null!;

    /// <summary>
    /// Subscribed for the whole lifetime; Dispose must undo it, or the setup service keeps this
    /// component alive and keeps asking it to render.
    /// </summary>
    protected override void OnInitialized() => Setup.Changed += OnChanged;

    public void Dispose() => Setup.Changed -= OnChanged;

    // Raised from outside the renderer's context, so the render is handed back to it.
    void OnChanged() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Status is read fresh on every render rather than cached, so each Changed event shows the
        // latest state.
        var status = Setup.StatusOf(Target);
        // Any state not listed here renders nothing.
        switch (status.State)
        {
            case DeviceSetupState.Installing:
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "flex flex-col gap-1.5");
                builder.OpenComponent<ProgressLine>(2);
                // An absent detail becomes an empty label instead of null.
                builder.AddComponentParameter(3, "Label", status.Detail ?? "");
                builder.AddComponentParameter(4, "Percent", status.Percent);
                builder.AddComponentParameter(5, "Remaining", status.Remaining);
                // Only Android's remaining time is labelled as per step; other targets get no
                // scope text.
                builder.AddComponentParameter(6, "RemainingScope", Target == TestTarget.Android ? " for this step" : "");
                builder.CloseComponent();
                // The note sits inside the same column as the progress line, so it stays stacked
                // under it.
                if (BackgroundHint)
                {
                    builder.AddMarkupContent(7, "<div class=\"text-xs text-muted-foreground\">Downloads in the background — you can continue.</div>");
                }

                builder.CloseElement();
                break;

            case DeviceSetupState.Ready:
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "flex items-center gap-1.5 text-xs font-medium text-primary");
                builder.OpenComponent<LucideIcon>(10);
                builder.AddComponentParameter(11, "Name", "check");
                builder.AddComponentParameter(12, "Size", 12);
                builder.CloseComponent();
                builder.AddContent(13, "Ready on this computer");
                builder.CloseElement();
                break;

            case DeviceSetupState.Failed:
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "text-xs text-destructive");
                // Failed, Skipped and Unsupported all show only the status detail; a null detail
                // gives an empty line.
                builder.AddContent(16, status.Detail);
                builder.CloseElement();
                break;

            case DeviceSetupState.Interrupted:
                // Skipped and Unsupported share the muted style, unlike Failed's destructive one.
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "text-xs text-muted-foreground");
                builder.AddContent(19, status.Detail);
                builder.CloseElement();
                break;

            case DeviceSetupState.Unsupported:
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "text-xs text-muted-foreground");
                builder.AddContent(22, status.Detail);
                builder.CloseElement();
                break;
        }
    }
}
