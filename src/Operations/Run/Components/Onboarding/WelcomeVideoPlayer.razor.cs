using System.Threading.Tasks;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Shared.Onboarding;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>Plays the welcome tutorial in its own surface (the quick-start dialog or the video library).</summary>
public class WelcomeVideoPlayer : ComponentBase
{
    /// <summary>
    /// Fixed, inset 0 and z-index 70 make the frame cover the viewport and sit above the takeover
    /// when native fullscreen is refused.
    /// </summary>
    private const string FillingStyle =
        "position: fixed; inset: 0; z-index: 70; background: var(--scope); display: flex; "
        + "align-items: center; justify-content: center; padding: 16px;";

    private bool _played;
    [Inject] private IServiceProvider Sp { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private WelcomeVideo WelcomeVideo { get; set; } = null!;

    [Parameter] public EventCallback OnUnavailable { get; set; }
    [Parameter] public VideoSurface Surface { get; set; }
    private bool _ready;
    private bool _failed;
    private bool _filling;
    private ElementReference _frame;
    private ElementReference _video;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Once the video has failed, the player renders nothing, and a later render will not retry
        // the load.
        if (!WelcomeVideo.IsOffered || _failed)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "tabindex", "-1");
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // Relative positioning anchors the absolute full-screen button; in fill mode the fixed
        // style already does that.
        builder.AddAttribute(3, "class", _filling ? "" : "relative w-full");
        builder.AddAttribute(4, "style", _filling ? FillingStyle : "");
        builder.AddElementReferenceCapture(5, reference => _frame = reference);

        builder.OpenElement(6, "video");
        builder.AddAttribute(7, "class", "rounded-md border bg-[var(--scope)]");
        builder.AddAttribute(8, "style", "aspect-ratio: 16 / 9; "
            + (_filling ? "max-width: 100%; max-height: 100%; width: auto; height: 100%;" : "width: 100%;")
            + " " + (_ready ? "" : "display: none"));
        builder.AddAttribute(9, "src", WelcomeVideo.VideoUrl);
        builder.AddAttribute(10, "poster", WelcomeVideo.PosterUrl);
        builder.AddAttribute(11, "controls");
        // Only metadata is preloaded, enough to raise onloadedmetadata and show the player without
        // downloading the whole file.
        builder.AddAttribute(12, "preload", "metadata");
        builder.AddAttribute(13, "playsinline");
        builder.AddAttribute(14, "onloadedmetadata", EventCallback.Factory.Create<EventArgs>(this, OnReady));
        builder.AddAttribute(15, "onplay", EventCallback.Factory.Create<EventArgs>(this, OnPlay));
        builder.AddAttribute(16, "onerror",
            EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OnVideoErrorAsync));
        builder.AddElementReferenceCapture(17, reference => _video = reference);

        var captionsUrl = WelcomeVideo.CaptionsUrl;
        if (captionsUrl is not null)
        {
            builder.OpenElement(18, "track");
            builder.AddAttribute(19, "kind", "captions");
            builder.AddAttribute(20, "src", captionsUrl);
            builder.AddAttribute(21, "srclang", "en");
            builder.AddAttribute(22, "label", "English");
            builder.AddAttribute(23, "default");
            builder.CloseElement();
        }

        builder.CloseElement();

        // The full-screen button only appears once the video is ready, so the toggle never acts on
        // a hidden element.
        if (_ready)
        {
            builder.OpenComponent<BbButton>(24);
            builder.AddComponentParameter(25, "Variant", ButtonVariant.Secondary);
            builder.AddComponentParameter(26, "Size", ButtonSize.Icon);
            builder.AddComponentParameter(27, "Class", "absolute top-2 right-2");
            builder.AddComponentParameter(28, "style", _filling ? "top: 16px; right: 16px;" : "");
            builder.AddComponentParameter(29, "AriaLabel", _filling ? "Exit full screen" : "Full screen");
            builder.AddComponentParameter(30, "title", _filling ? "Exit full screen (Esc)" : "Full screen");
            builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFullScreenAsync));
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<LucideIcon>(33);
                button.AddComponentParameter(34, "Name", _filling ? "minimize-2" : "maximize-2");
                button.AddComponentParameter(35, "Size", 16);
                button.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void OnPlay()
    {
        // Analytics records at most one play per component instance; pausing and playing again is
        // not counted twice.
        if (_played)
            return;

        _played = true;

        (Sp.GetService(typeof(IDesktopAnalytics)) as IDesktopAnalytics)
            ?.Capture(new WelcomeVideoPlayed(Surface));
    }

    /// <summary>
    /// Takes the native route first: the browser's own fullscreen, which actually fills the screen
    /// (WebView2 grants it silently). If that route declines, falls back to filling the
    /// viewport ourselves.
    /// </summary>
    private async Task ToggleFullScreenAsync()
    {
        // Leaving in-page fill needs no script; native fullscreen exits through the browser's own
        // controls.
        if (_filling)
        {
            _filling = false;
            return;
        }

        var native = false;
        try
        {
            native = await Js.InvokeAsync<bool>("bridavanVideoFullscreen", _video);
        }
        catch (JSException)
        {
            // Native fullscreen unavailable; the in-page fill below still gives a usable toggle.
        }

        if (native)
            return;

        _filling = true;
        // Render first so the fixed frame exists before focus is moved to it; focus is what lets
        // the Escape key reach OnKeyDown.
        StateHasChanged();

        try
        {
            await Js.InvokeVoidAsync("bridavanFocus", _frame);
        }
        catch (JSException)
        {
            // The frame is gone (e.g. the takeover closed in the same breath); nothing left to focus.
        }
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        // Escape only leaves in-page fill mode; in native fullscreen the browser handles Escape
        // itself.
        if (_filling && e.Key == "Escape")
            _filling = false;
    }

    private void OnReady() => _ready = true;

    private async Task OnVideoErrorAsync()
    {
        _failed = true;
        // The failure is recorded on the shared WelcomeVideo so other surfaces also stop offering
        // the video.
        WelcomeVideo.MarkFailed();
        await OnUnavailable.InvokeAsync();
    }
}
