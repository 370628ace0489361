using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BlazorBlueprint.Components;

namespace BridaVan.DesignSystem.Components;

// Confirmation dialog built on BbAlertDialog, with its content rendered only while Open.
// The title wraps long words (break-words), so a long dynamic name does not push the
// layout. Description and ChildContent go under the title; Irreversible appends
// "This cannot be undone." to the description. The footer holds an outline cancel
// button, an optional Alternative (for a third outcome), and the confirm action as a
// BusyButton, destructive when Destructive is set, disabled unless CanConfirm, with
// BusyText defaulting to the confirm text followed by an ellipsis. Closing the dialog
// any other way raises OnCancel.
public class ConfirmDialog : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbAlertDialog>(0);
        builder.AddComponentParameter(1, "Open", (bool?)Open);
        builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, OnOpenChangedAsync));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<BbAlertDialogContent>(4);
            dialog.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                // Content is built only while Open, so the parameters it reads are not evaluated
                // for a closed dialog.
                if (!Open) return;

                content.OpenComponent<BbAlertDialogHeader>(6);
                content.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<BbAlertDialogTitle>(8);
                    header.AddComponentParameter(9, "Class", "break-words");
                    header.AddAttribute(10, "ChildContent", (RenderFragment)(title => title.AddContent(11, Title)));
                    header.CloseComponent();

                    // The description block renders when either Description or ChildContent is
                    // present; with ChildContent alone it shows only the irreversibility note when
                    // Irreversible is set.
                    if (!string.IsNullOrEmpty(Description) || ChildContent is not null)
                    {
                        header.OpenComponent<BbAlertDialogDescription>(12);
                        header.AddAttribute(13, "ChildContent", (RenderFragment)(description =>
                        {
                            description.AddContent(14, Description);
                            if (Irreversible)
                            {
                                // The leading space inside the span separates the note from the
                                // end of Description.
                                description.AddMarkupContent(15, "<span class=\"bridavan-confirm__irreversible\"> This cannot be undone.</span>");
                            }
                        }));
                        header.CloseComponent();
                        // ChildContent goes after the description element, not inside it, so it
                        // can hold block content.
                        header.AddContent(16, ChildContent);
                    }
                }));
                content.CloseComponent();
                content.AddMarkupContent(17, "\n            ");

                content.OpenComponent<BbAlertDialogFooter>(18);
                content.AddAttribute(19, "ChildContent", (RenderFragment)(footer =>
                {
                    footer.OpenComponent<BbButton>(20);
                    footer.AddComponentParameter(21, "Variant", ButtonVariant.Outline);
                    footer.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
                    footer.AddAttribute(23, "ChildContent", (RenderFragment)(cancel => cancel.AddContent(24, CancelText)));
                    footer.CloseComponent();
                    footer.AddMarkupContent(25, "\n                ");
                    // A null Alternative renders nothing, leaving only the cancel and confirm
                    // buttons.
                    footer.AddContent(26, Alternative);
                    footer.AddMarkupContent(27, "\n                ");
                    footer.OpenComponent<BusyButton>(28);
                    footer.AddComponentParameter(29, "Variant", Destructive ? ButtonVariant.Destructive : ButtonVariant.Default);
                    // The confirm BusyButton also disables itself while busy, so CanConfirm false
                    // and an in-flight confirm both block it.
                    footer.AddComponentParameter(30, "Disabled", !CanConfirm);
                    footer.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create(this, OnConfirm));
                    // An explicit BusyText, even empty, overrides the default; with ConfirmText
                    // "Delete" and no BusyText the spinner reads "Delete…".
                    footer.AddComponentParameter(32, "BusyText", BusyText ?? ConfirmText + "…");
                    footer.AddAttribute(33, "ChildContent", (RenderFragment)(confirm => confirm.AddContent(34, ConfirmText)));
                    footer.CloseComponent();
                }));
                content.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    [Parameter] public bool Open { get; set; }
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public string? Description { get; set; }
    [Parameter, EditorRequired] public string ConfirmText { get; set; } = "";
    [Parameter] public string? BusyText { get; set; }
    [Parameter] public string CancelText { get; set; } = "Cancel";
    [Parameter] public bool CanConfirm { get; set; } = true;
    [Parameter] public bool Destructive { get; set; }
    [Parameter] public bool Irreversible { get; set; }
    [Parameter, EditorRequired] public required EventCallback OnConfirm { get; set; }
    [Parameter, EditorRequired] public required EventCallback OnCancel { get; set; }
    [Parameter] public RenderFragment? Alternative { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The cancel button does not close the dialog itself; OnCancel must set Open to false.
    /// </summary>
    private Task CancelAsync() => OnCancel.InvokeAsync();

    /// <summary>
    /// Only a close raises OnCancel; an open request does nothing, because the parent owns Open and
    /// must set it itself.
    /// </summary>
    private Task OnOpenChangedAsync(bool open) => open ? Task.CompletedTask : OnCancel.InvokeAsync();
}
