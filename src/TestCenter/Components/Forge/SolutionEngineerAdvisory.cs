using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// The Forge's escape hatch for anything the blocks and Extend can't express:
/// an honest "you need a solution engineer" — with the user's own description
/// one Copy click away.
/// </summary>
public partial class SolutionEngineerAdvisory : ComponentBase
{
    /// <summary>
    /// Never reset, so the button keeps reading "Copied" for the life of this component.
    /// </summary>
    private bool _copied;

    [Inject] private ToastService Toast { get; set; } = null!;

    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>Why the Forge can't cover this — the model's missing part or its confusion term.</summary>
    [Parameter] public string? Reason { get; set; }

    /// <summary>What else the model saw while judging — secondary, not the point.</summary>
    [Parameter] public string? Detail { get; set; }

    /// <summary>The user's original description — what to paste into the email.</summary>
    [Parameter, EditorRequired] public string CopyText { get; set; } = "";

    private async Task CopyAsync()
    {
        try
        {
            // Goes through the browser clipboard API. Outside a secure context, or when the page
            // blocks it, the call fails and the catch below handles it.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", CopyText);
            // Set only after the write succeeds, so a failed copy never shows the check mark.
            _copied = true;
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // Non-secure context / blocked API — the text is still one drag away.
            Toast.Error("Couldn't copy automatically — select the text and copy it manually.", "Copy blocked");
        }
    }
}
