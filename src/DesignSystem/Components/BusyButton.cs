using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BlazorBlueprint.Components;

namespace BridaVan.DesignSystem.Components;

// A button that runs its OnClick handler and shows a busy state while it is in flight:
// BbButton's spinner (Loading + LoadingText) with the button disabled, plus aria-busy.
// The busy state shows only once the handler has been pending for FeedbackDelay, so a
// fast action finishes with no spinner at all and a slow one still gets feedback.
// Clicks while the handler is still running are ignored.
public class BusyButton : ComponentBase
{
    // How long the handler may run before the busy state shows. Measured on the host's
    // registered TimeProvider, or the system clock when there is none.
    public static readonly TimeSpan FeedbackDelay = TimeSpan.FromMilliseconds(300);

    private bool _running;
    private bool _showBusy;

    [Inject] private IServiceProvider Services { get; set; } = null!;

    [Parameter, EditorRequired] public required EventCallback OnClick { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public ButtonVariant Variant { get; set; }
    [Parameter] public ButtonSize Size { get; set; } = ButtonSize.Default;
    [Parameter] public ButtonType Type { get; set; } = ButtonType.Button;
    [Parameter] public bool Disabled { get; set; }
    [Parameter, EditorRequired] public string BusyText { get; set; } = "";
    [Parameter] public string? Class { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object?>? AdditionalAttributes { get; set; }

    // Resolved directly rather than an injected TimeProvider service so no host is
    // required to register one.
    private TimeProvider Clock => Services.GetService(typeof(TimeProvider)) as TimeProvider ?? TimeProvider.System;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant);
        builder.AddComponentParameter(2, "Size", Size);
        builder.AddComponentParameter(3, "Type", Type);
        // Disabled only while the spinner shows, so during the first FeedbackDelay a click is
        // still accepted and dropped by the _running check.
        builder.AddComponentParameter(4, "Disabled", Disabled || _showBusy);
        builder.AddComponentParameter(5, "Loading", _showBusy);
        builder.AddComponentParameter(6, "LoadingText", BusyText);
        builder.AddComponentParameter(7, "Class", Class);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        // aria-busy follows _running rather than _showBusy, so assistive tech hears of the pending
        // work before the spinner appears.
        builder.AddComponentParameter(9, "aria-busy", _running ? "true" : "false");
        builder.AddMultipleAttributes(10, AdditionalAttributes);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content => content.AddContent(12, ChildContent)));
        builder.CloseComponent();
    }

    private async Task ClickAsync()
    {
        // A second click during a pending handler returns at once, so OnClick never runs twice
        // concurrently.
        if (_running) return;
        _running = true;
        try
        {
            // The handler starts before the delay race, so a handler that completes synchronously
            // wins it and the busy state never shows.
            var action = OnClick.InvokeAsync();
            // With the 300 ms FeedbackDelay, a 200 ms handler finishes unseen, while a 2 s handler
            // shows the spinner from 300 ms until it ends.
            if (await Task.WhenAny(action, Task.Delay(FeedbackDelay, Clock)) != action)
            {
                _showBusy = true;
                // This is needed because the button is mid-event; without it the busy state would
                // not render until the handler returns.
                StateHasChanged();
            }
            // Awaiting here surfaces a handler exception to the caller, after finally has reset
            // both flags.
            await action;
        }
        finally
        {
            // The flags are cleared even when the handler throws, so the button never stays stuck
            // busy; the event completion re-renders with them cleared.
            _running = false;
            _showBusy = false;
        }
    }
}
