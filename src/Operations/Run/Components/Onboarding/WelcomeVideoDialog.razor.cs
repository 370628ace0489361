using System.Threading.Tasks;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>Welcome video in a full-page takeover that follows the app's light/dark theme.</summary>
public class WelcomeVideoDialog : ComponentBase
{
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTakeover>(0);
        builder.AddComponentParameter(1, "Open", Open);
        builder.AddComponentParameter(2, "AriaLabel", "Quick start video");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(takeover =>
        {
            takeover.OpenComponent<FullPageEditor>(4);
            takeover.AddComponentParameter(5, "Parent", "Dashboard");
            takeover.AddComponentParameter(6, "Title", "Quick start: run your first test");
            takeover.AddComponentParameter(7, "HasSave", false);
            takeover.AddComponentParameter(8, "CancelText", "Close");
            // The editor needs a save callback even with HasSave false; this one returns no
            // errors.
            takeover.AddComponentParameter(9, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)NoSaveAsync);
            takeover.AddComponentParameter(10, "OnCancel", EventCallback.Factory.Create(this, OnClose));
            takeover.AddAttribute(11, "ChildContent", (RenderFragment)(editor =>
            {
                editor.OpenComponent<WelcomeVideoPlayer>(12);
                // If the video cannot load, the player asks to close, so the whole takeover shuts
                // rather than showing an empty page.
                editor.AddComponentParameter(13, "OnUnavailable", EventCallback.Factory.Create(this, OnClose));
                editor.AddComponentParameter(14, "Surface", VideoSurface.QuickStart);
                editor.CloseComponent();
            }));
            takeover.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The dialog has nothing to save — only the section close/cancel apply.</summary>
    private static Task<IReadOnlyList<EditorError>> NoSaveAsync()
        => Task.FromResult<IReadOnlyList<EditorError>>([]);
}
