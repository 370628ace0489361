using BridaVan.Shared;
using BridaVan.TestCenter.Services.Forge;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace BridaVan.TestCenter.Components.Forge;

public partial class AgentTaskAdvisory : ComponentBase
{
    /// <summary>Why this should not become a tool; may be empty.</summary>
    [Parameter] public string? Reason { get; set; }

    /// <summary>Proposed test steps; may be empty.</summary>
    [Parameter] public string? Steps { get; set; }

    [Inject] ToastService Toast { get; set; } = null!;
    [Inject] IJSRuntime JS { get; set; } = null!;

    /// <summary>Whether the steps behind this advisory have already been copied, so the button reads "Copied" instead.</summary>
    private bool _copied;

    /// <summary>
    /// Which steps <see cref="_copied"/> refers to. When the steps change, this resets the button, otherwise it
    /// would claim "Copied" for text that was never put on the clipboard.
    /// </summary>
    private string? _copiedSteps;

    /// <summary>
    /// Runs on every parameter update; when Steps differs from the text last copied, the button
    /// reverts to "Copy".
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_copiedSteps != Steps)
        {
            // _copiedSteps is left as is, so switching back to the copied text won't restore
            // "Copied" until copied again.
            _copied = false;
        }
    }

    /// <summary>
    /// Copies the steps to the clipboard. When the clipboard can't be used, a toast says to copy by hand
    /// instead of leaving a button that seems to do nothing.
    /// </summary>
    private async Task CopyAsync()
    {
        try
        {
            // Steps may be null or empty here only if the button is shown, which the markup
            // prevents for blank steps.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Steps);
            // Set only after the clipboard call returns, so a failed copy never shows "Copied".
            _copied = true;
            _copiedSteps = Steps;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Only tolerated exceptions reach this toast; others propagate out of the click
            // handler.
            Toast.Error("Couldn't copy automatically — select the text and copy it manually.", "Copy blocked");
        }
    }
}
