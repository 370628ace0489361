using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>Modal shell for the welcome video. Opened only by operator action.</summary>
public class WelcomeVideoDialog : ComponentBase
{
    /// <summary>
    /// When false, nothing is rendered. The player is then removed, and each reopening creates a
    /// new player, which may count another first play.
    /// </summary>
    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Open)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "welcome-video-title");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "w-full max-w-3xl mx-4 rounded-lg border bg-card shadow-xl flex flex-col max-h-[85vh]");

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "px-5 py-3 border-b flex items-center gap-2 shrink-0");

        builder.OpenComponent<LucideIcon>(9);
        builder.AddComponentParameter(10, "Name", "monitor-play");
        builder.AddComponentParameter(11, "Size", 16);
        builder.AddComponentParameter(12, "Class", "text-primary");
        builder.CloseComponent();

        builder.OpenElement(13, "h2");
        builder.AddAttribute(14, "id", "welcome-video-title");
        builder.AddAttribute(15, "class", "text-base font-semibold flex-1");
        builder.AddContent(16, "Quick start: run your first test");
        builder.CloseElement();

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "aria-label", "Close");
        builder.AddAttribute(20, "class", "text-muted-foreground hover:text-foreground");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenComponent<LucideIcon>(22);
        builder.AddComponentParameter(23, "Name", "x");
        builder.AddComponentParameter(24, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "p-5 overflow-y-auto");
        builder.OpenComponent<WelcomeVideoPlayer>(27);
        // A failed source closes the modal through the same OnClose callback used by both close
        // buttons, so the host never shows an empty dialog.
        builder.AddComponentParameter(28, "OnUnavailable", EventCallback.Factory.Create(this, OnClose));
        builder.AddComponentParameter(29, "Surface", VideoSurface.Dialog);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(30, "footer");
        builder.AddAttribute(31, "class", "px-5 py-3 border-t flex items-center justify-end shrink-0");
        builder.OpenComponent<BbButton>(32);
        builder.AddComponentParameter(33, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(34, "Size", ButtonSize.Default);
        builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(content => content.AddContent(37, "Close")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// The welcome video with its poster and optional captions; a failed source hides the player
/// and is reported to the host instead of leaving a broken player behind.
/// </summary>
public class WelcomeVideoPlayer : ComponentBase
{
    [Inject]
    private IServiceProvider Sp { get; set; } = default!;

    [Inject]
    private Microsoft.JSInterop.IJSRuntime Js { get; set; } = default!;

    [Inject]
    private WelcomeVideo WelcomeVideo { get; set; } = default!;

    /// <summary>Fired when the source fails so the host can close gracefully.</summary>
    [Parameter]
    public EventCallback OnUnavailable { get; set; }

    /// <summary>Funnel-step surface, supplied by the host.</summary>
    [Parameter]
    public VideoSurface Surface { get; set; }

    private bool _played;
    private bool _ready;
    private bool _failed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A failed source or a video that is not offered renders nothing, not even the frame. This
        // removes the close path inside the player.
        if (!WelcomeVideo.IsOffered || _failed)
        {
            return;
        }

        builder.OpenElement(0, "div");
        // A tabindex of -1 makes the frame focusable by script but not by Tab. The Esc handler
        // needs that focus to receive keydown.
        builder.AddAttribute(1, "tabindex", "-1");
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // In overlay mode the inline fixed style replaces the relative layout classes, so both
        // attributes are switched together.
        builder.AddAttribute(3, "class", _filling ? "" : "relative w-full");
        builder.AddAttribute(4, "style", _filling ? FillingStyle : "");
        builder.AddElementReferenceCapture(5, reference => _frame = reference);

        builder.OpenElement(6, "video");
        builder.AddAttribute(7, "class", "rounded-md border bg-black");
        // The style is concatenated from parts. For example, a video that is not ready and not
        // filling gets "aspect-ratio: 16 / 9; width: 100%; display: none".
        builder.AddAttribute(8, "style",
            "aspect-ratio: 16 / 9; "
            + (_filling ? "max-width: 100%; max-height: 100%; width: auto; height: 100%;" : "width: 100%;")
            + " "
            + (_ready ? "" : "display: none"));
        builder.AddAttribute(9, "src", WelcomeVideo.VideoUrl);
        builder.AddAttribute(10, "poster", WelcomeVideo.PosterUrl);
        builder.AddAttribute(11, "controls");
        builder.AddAttribute(12, "preload", "metadata");
        builder.AddAttribute(13, "playsinline");
        builder.AddAttribute(14, "onloadedmetadata", EventCallback.Factory.Create<EventArgs>(this, OnReady));
        builder.AddAttribute(15, "onplay", EventCallback.Factory.Create<EventArgs>(this, OnPlay));
        builder.AddAttribute(16, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OnVideoErrorAsync));
        builder.AddElementReferenceCapture(17, reference => _video = reference);

        var captions = WelcomeVideo.CaptionsUrl;
        if (captions is not null)
        {
            builder.OpenElement(18, "track");
            builder.AddAttribute(19, "kind", "captions");
            builder.AddAttribute(20, "src", captions);
            builder.AddAttribute(21, "srclang", "en");
            builder.AddAttribute(22, "label", "English");
            builder.AddAttribute(23, "default");
            builder.CloseElement();
        }

        builder.CloseElement();

        // The full-screen button appears only once metadata has loaded, because the toggle needs a
        // playable element.
        if (_ready)
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "absolute top-2 right-2 inline-flex h-8 w-8 items-center justify-center rounded-md bg-black/80 text-white");
            // In overlay mode the button is moved clear of the frame's 16px padding. The inline
            // style overrides the top-2 and right-2 classes.
            builder.AddAttribute(27, "style", _filling ? "top: 16px; right: 16px;" : "");
            builder.AddAttribute(28, "aria-label", _filling ? "Exit full screen" : "Full screen");
            builder.AddAttribute(29, "title", _filling ? "Exit full screen (Esc)" : "Full screen");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFullScreenAsync));
            builder.OpenComponent<LucideIcon>(31);
            builder.AddComponentParameter(32, "Name", _filling ? "minimize-2" : "maximize-2");
            builder.AddComponentParameter(33, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Called from onplay, which fires on the first start AND every resume. Capped to one per
    /// player instance so a pause/resume loop cannot flood the analytics capture.
    /// </summary>
    private void OnPlay()
    {
        // Only the first onplay of this instance is counted. Resumes after a pause return here.
        if (_played)
        {
            return;
        }

        // The flag is set before capture, so even without an analytics service the play is not
        // counted again. GetService returns null when nothing is registered, and capture is then
        // skipped.
        _played = true;
        (Sp.GetService(typeof(IDesktopAnalytics)) as IDesktopAnalytics)
            ?.Capture(new WelcomeVideoPlayed(Surface));
    }

    // Overlay mode: the frame is fixed-positioned over the whole window instead of using the
    // native fullscreen, with a black background for the letterbox margin (the video box is 16:9).
    private const string FillingStyle =
        "position: fixed; inset: 0; z-index: 70; background: black;" +
        " display: flex; align-items: center; justify-content: center; padding: 16px;";
    private bool _filling;
    private ElementReference _frame;
    private ElementReference _video;

    private async Task ToggleFullScreenAsync()
    {
        // Exiting overlay mode is purely our DOM change — no native call.
        if (_filling)
        {
            // Leaving overlay mode only changes component state. The event callback re-renders
            // without the fixed style.
            _filling = false;
            return;
        }

        var native = false;
        try
        {
            // The native path is entirely JS-side; false = unsupported/denied: overlay fallback below.
            native = await Js.InvokeAsync<bool>("bridavanVideoFullscreen", _video);
        }
        catch (Microsoft.JSInterop.JSException)
        {
            // Shell predates the helper, or the call failed: overlay fallback.
        }
        // Native full screen succeeded, so the overlay is not used.
        if (native)
        {
            return;
        }

        _filling = true;
        // The render happens before the focus call so the frame already carries the overlay style
        // when it takes focus.
        StateHasChanged();
        try
        {
            // Focus moves to the frame so Esc reaches OnKeyDown. If the call fails, it is ignored,
            // and the overlay can still be left with the button.
            await Js.InvokeVoidAsync("bridavanFocus", _frame);
        }
        catch (Microsoft.JSInterop.JSException)
        {
        }
    }

    // Esc exits overlay mode; tabindex on the frame keeps the handler on a focusable element.
    private void OnKeyDown(KeyboardEventArgs e)
    {
        // Esc only matters in overlay mode. In native full screen the browser handles it.
        if (_filling && e.Key == "Escape")
        {
            _filling = false;
        }
    }

    private void OnReady()
    {
        _ready = true;
    }

    private async Task OnVideoErrorAsync()
    {
        // The flag is set before the host is notified, so any render during the callback already
        // hides the player.
        _failed = true;
        WelcomeVideo.MarkFailed();
        await OnUnavailable.InvokeAsync();
    }
}
