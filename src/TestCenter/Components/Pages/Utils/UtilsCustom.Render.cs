using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Components.Utils;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Pages.Utils;

// The page's root: the Custom Tools section (forge action, folder
// actions, RenderToolsSection), and the remove and overwrite confirmations.
public partial class UtilsCustom
{
    /// <summary>
    /// Sequence numbers must be literal constants that stay the same on every render, so the diff
    /// can match frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ExtendingPage>(0);
        builder.AddComponentParameter(1, "Section", ExtendingSections.Custom);
        builder.AddComponentParameter(2, "Title", "Custom Tools");
        builder.AddComponentParameter(3, "Description", "Tools written in C# in this project's utils/custom_tools/ folder, loaded into every run.");
        builder.AddComponentParameter(4, "Actions", ForgeAction);
        builder.AddComponentParameter(5, "SecondaryActions", FolderActions);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)RenderToolsSection);
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(7);
        // Both dialogs stay in the tree and open only while their pending item is set. While one
        // is closed, the null name joins its title as empty text, for example "Remove ?".
        builder.AddComponentParameter(8, "Open", _confirmRemove is not null);
        builder.AddComponentParameter(9, "Title", "Remove " + _confirmRemove?.Name + "?");
        builder.AddComponentParameter(10, "Description", "The tool file is deleted from utils/custom_tools/.");
        builder.AddComponentParameter(11, "Irreversible", true);
        builder.AddComponentParameter(12, "Destructive", true);
        builder.AddComponentParameter(13, "ConfirmText", "Remove");
        builder.AddComponentParameter(14, "OnConfirm", EventCallback.Factory.Create(this, RemoveConfirmedAsync));
        builder.AddComponentParameter(15, "OnCancel", EventCallback.Factory.Create(this, CancelRemove));
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(16);
        builder.AddComponentParameter(17, "Open", _pendingOverwrite is not null);
        builder.AddComponentParameter(18, "Title", "Replace " + _pendingOverwrite?.Name + "?");
        builder.AddComponentParameter(19, "Description", "A tool of this name is already in utils/custom_tools/. The dropped file takes its place.");
        builder.AddComponentParameter(20, "Destructive", true);
        builder.AddComponentParameter(21, "ConfirmText", "Replace");
        builder.AddComponentParameter(22, "OnConfirm", EventCallback.Factory.Create(this, ConfirmOverwriteAsync));
        builder.AddComponentParameter(23, "OnCancel", EventCallback.Factory.Create(this, CancelOverwrite));
        builder.CloseComponent();
    }
}
