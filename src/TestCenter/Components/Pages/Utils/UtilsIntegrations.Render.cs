using BridaVan.DesignSystem.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Pages.Utils;

// The page's root: its title, the account list beside the connect
// editor (RenderIntegrationList, RenderConnectEditor), and the disable and remove confirmations.
public partial class UtilsIntegrations
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This name is fully qualified because the class's own PageTitle member, used as the
        // content on the next line, hides the component type.
        builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", PageTitle);
        builder.CloseComponent();

        builder.OpenComponent<ListDetail>(2);
        builder.AddComponentParameter(3, "Open", _showAdd);
        builder.AddComponentParameter(4, "OpenKey", OpenKey);
        // This is passed as a delegate, so ListDetail reads the dirty state when it needs it.
        builder.AddComponentParameter(5, "IsDirty", (Func<bool>)IsDirty);
        // While reconnecting, the detail is named by the account's email.
        builder.AddComponentParameter(6, "DetailName", _reconnecting ? _email : "the new account");
        builder.AddAttribute(7, "Detail", (RenderFragment)RenderConnectEditor);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderIntegrationList);
        // The reference capture has to come after every attribute of the component.
        builder.AddComponentReferenceCapture(9, CaptureList);
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(10);
        builder.AddComponentParameter(11, "Open", _confirmDisable is not null);
        // The title is built only while a disable is pending. The closed dialog gets empty text.
        builder.AddComponentParameter(12, "Title", _confirmDisable is { } pending ? $"Disable {DisplayNameOf(pending.Integration)}?" : "");
        builder.AddComponentParameter(13, "Description", DisableConsequence);
        builder.AddComponentParameter(14, "ConfirmText", "Disable");
        builder.AddComponentParameter(15, "Destructive", true);
        builder.AddComponentParameter(16, "OnConfirm", EventCallback.Factory.Create(this, ConfirmDisableAsync));
        builder.AddComponentParameter(17, "OnCancel", EventCallback.Factory.Create(this, CancelDisable));
        builder.AddAttribute(18, "ChildContent", (RenderFragment)RenderToolsBrokenByDisabling);
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(19);
        builder.AddComponentParameter(20, "Open", _confirmRemove is not null);
        builder.AddComponentParameter(21, "Title", _confirmRemove is { } removing ? $"Remove {DisplayNameOf(removing)}?" : "");
        builder.AddComponentParameter(22, "Description", "Tools and triggers that use this account lose it.");
        builder.AddComponentParameter(23, "Irreversible", true);
        builder.AddComponentParameter(24, "Destructive", true);
        builder.AddComponentParameter(25, "ConfirmText", "Remove");
        builder.AddComponentParameter(26, "OnConfirm", EventCallback.Factory.Create(this, RemoveConfirmedAsync));
        builder.AddComponentParameter(27, "OnCancel", EventCallback.Factory.Create(this, CancelRemove));
        builder.CloseComponent();
    }
}
