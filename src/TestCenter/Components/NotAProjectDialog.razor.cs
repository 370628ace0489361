using BridaVan.DesignSystem.Components;

using BlazorBlueprint.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Asks whether a folder that is not a project should be set up as one.
/// </summary>
public class NotAProjectDialog : ComponentBase
{
    /// <summary>
    /// Trailing separators are trimmed first because Path.GetFileName returns an empty string for a
    /// path ending in one; "C:\work\app\" gives "app".
    /// </summary>
    private string FolderName =>
        Folder != null
            ? Path.GetFileName(Folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            : "";

    /// <summary>
    /// The folder that is not a project; shown to the user, <c>null</c> while no question is open — then the dialog
    /// is closed.
    /// </summary>
    [Parameter]
    public string? Folder { get; set; }

    /// <summary>
    /// Raised when the user wants the folder set up as a project.
    /// </summary>
    [Parameter]
    public EventCallback OnConfirm { get; set; }

    /// <summary>
    /// Raised when the user declines to set the folder up.
    /// </summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    private const string Description =
        "Set it up as one? BridaVan adds only what it needs: the tests and utils folders, the device list and a .gitignore. No tests are written.";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(0);
        // The dialog's visibility follows Folder alone, so the parent closes it by setting Folder
        // back to null after either callback.
        builder.AddComponentParameter(1, "Open", Folder != null);
        builder.AddComponentParameter(2, "Title", FolderName + " is not an BridaVan project");
        builder.AddComponentParameter(3, "Description", Description);
        builder.AddComponentParameter(4, "CancelText", "No");
        builder.AddComponentParameter(5, "ConfirmText", "Yes, set it up");
        // The callbacks are rewrapped with this component as receiver so the parent's handlers run
        // through this component's event dispatch.
        builder.AddComponentParameter(6, "OnConfirm", EventCallback.Factory.Create(this, OnConfirm));
        builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        builder.CloseComponent();
    }
}
