using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

// ListDetail's markup: the list, always mounted; the detail beside
// it while Open; and the "Discard your changes to …?" question while an open waits (_pending).
public partial class ListDetail
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-list-detail " + Class);
        builder.AddAttribute(2, "data-open", Open ? "true" : "false");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bridavan-list-detail__list");
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
        // The detail exists only while Open, so closing removes its content from the tree rather
        // than hiding it.
        if (Open)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "bridavan-list-detail__detail");
            builder.AddContent(8, Detail);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The dialog sits outside the list-detail div and is always rendered; its Open follows
        // _pending, so it shows only while an open waits.
        builder.OpenComponent<ConfirmDialog>(9);
        builder.AddComponentParameter(10, "Open", _pending is not null);
        // A null DetailName gives "Discard your changes to this item?".
        builder.AddComponentParameter(11, "Title", $"Discard your changes to {DetailName ?? "this item"}?");
        builder.AddComponentParameter(12, "ConfirmText", "Discard");
        builder.AddComponentParameter(13, "CancelText", "Keep editing");
        builder.AddComponentParameter(14, "Destructive", true);
        builder.AddComponentParameter(15, "OnConfirm", EventCallback.Factory.Create(this, DiscardAndOpenAsync));
        builder.AddComponentParameter(16, "OnCancel", EventCallback.Factory.Create(this, KeepEditing));
        builder.CloseComponent();
    }
}
