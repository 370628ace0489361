using BridaVan.DesignSystem.Components;
using BridaVan.Shared.Network;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// Proxy settings section whose header buttons act on an embedded form. It is hidden entirely when
/// NetworkProxyService is not registered.
/// </summary>
public class ProxyCard : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The service is only checked for presence here. All the actual work happens inside
        // ProxySettingsForm.
        if (Sp.GetService<NetworkProxyService>() != null)
        {
            __builder.OpenComponent<Section>(0);
            __builder.AddComponentParameter(1, "Title", "Proxy");
            __builder.AddComponentParameter(2, "Description", "How BridaVan Desktop reaches the internet: sign-in, the workspaces API and AI models. Device connections to AgentOS skip the proxy unless the device enables it.");
            __builder.AddAttribute(3, "Actions", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
            {
                __builder2.OpenComponent<BusyButton>(4);
                __builder2.AddComponentParameter(5, "Variant", ButtonVariant.Outline);
                __builder2.AddComponentParameter(6, "Size", ButtonSize.Small);
                __builder2.AddComponentParameter(7, "BusyText", "Testing…");
                __builder2.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create(this, TestAsync));
                __builder2.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
                {
                    __builder3.AddContent(10, "Save and test");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(11, "\n            ");
                __builder2.OpenComponent<BusyButton>(12);
                __builder2.AddComponentParameter(13, "Size", ButtonSize.Small);
                __builder2.AddComponentParameter(14, "BusyText", "Saving…");
                __builder2.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create(this, SaveAsync));
                __builder2.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
                {
                    __builder3.AddContent(17, "Save");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
            {
                __builder2.OpenComponent<ProxySettingsForm>(19);
                // The form's own buttons are turned off, because Save and Save-and-test sit in the
                // section header and reach the form through the captured reference.
                __builder2.AddComponentParameter(20, "InlineActions", false);
                // The reference is only set once the form has rendered. A click before that, or
                // while the service is absent, hits the null checks in SaveAsync and TestAsync.
                __builder2.AddComponentReferenceCapture(21, __value => { _form = (ProxySettingsForm)__value; });
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Stays null when the section is not rendered. Nothing subscribes to events here, so the
    /// component does not need disposal.
    /// </summary>
    private ProxySettingsForm? _form;
    /// <summary>
    /// With no form, this returns a completed task, so the BusyButton ends at once without doing
    /// anything.
    /// </summary>
    private Task SaveAsync() => _form?.SaveAsync() ?? Task.CompletedTask;
    /// <summary>
    /// The button says "Save and test", but this only calls the form's TestAsync. Whether that call
    /// also saves is up to the form.
    /// </summary>
    private Task TestAsync() => _form?.TestAsync() ?? Task.CompletedTask;

    [Inject]
    private IServiceProvider Sp { get; set; } = null!;
}
