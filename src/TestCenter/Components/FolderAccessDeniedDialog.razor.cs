using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components;

public class FolderAccessDeniedDialog : ComponentBase
{
    /// <summary>
    /// A non-null Folder opens the dialog; the host sets it to null to close.
    /// </summary>
    [Parameter] public string? Folder { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private ISystemPermissions Permissions { get; set; } = null!;

    /// <summary>
    /// IsSupported decides between sending the user to system privacy settings and asking for
    /// another folder. The confirm text must follow the same switch.
    /// </summary>
    private string Explanation =>
        Permissions.IsSupported

            ? "Allow BridaVan Desktop under System Settings → Privacy & Security → Files and Folders, then try again."
            : "Choose a folder you can write to, or ask for access to this one, then try again.";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match frames between renders;
        // keep them unique and increasing when editing.
        builder.OpenComponent<BridaVan.DesignSystem.Components.ConfirmDialog>(0);
        builder.AddComponentParameter(1, "Open", Folder is not null);
        builder.AddComponentParameter(2, "Title", "BridaVan Desktop has no access to this folder");
        builder.AddComponentParameter(3, "Description", Explanation);
        builder.AddComponentParameter(4, "CancelText", "Close");
        builder.AddComponentParameter(5, "ConfirmText", Permissions.IsSupported ? "Open System Settings" : "Choose another folder");
        builder.AddComponentParameter(6, "OnConfirm", EventCallback.Factory.Create(this, ConfirmAsync));
        builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, OnClose));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(9, "p");
            content.AddAttribute(10, "class", "font-mono break-all text-xs text-muted-foreground");
            content.AddContent(11, Folder);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Closes the dialog in both cases. When settings are not supported, "Choose another folder"
    /// only closes it.
    /// </summary>
    private async Task ConfirmAsync()
    {
        if (Permissions.IsSupported)
            Permissions.OpenSettings(SystemPermissionKind.FilesAndFolders);

        await OnClose.InvokeAsync();
    }
}
