using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Caching;

/// <summary>
/// One-time confirmation before turning on agent trajectory record & replay.
/// </summary>
public class CachingActivationDialog : ComponentBase
{
    /// <summary>
    /// Cleared on each open by OnParametersSet and set only by the checkbox.
    /// </summary>
    private bool _ack;
    /// <summary>
    /// Value of Open from the previous parameter pass, used to detect the closed-to-open
    /// transition.
    /// </summary>
    private bool _wasOpen;

    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback OnActivate { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When closed, nothing is rendered at all, so the backdrop and its focus trap vanish
        // entirely rather than being hidden.
        if (!Open)
        {
            return;
        }

        // Backdrop
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");

        // Panel
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "w-full max-w-lg mx-4 rounded-lg border bg-card shadow-xl flex flex-col max-h-[85vh]");
        // Stops clicks inside the panel from bubbling to the backdrop, so a click within the
        // dialog never acts as an outside click.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);

        // Header
        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "px-5 py-3 border-b flex items-center gap-2 shrink-0");
        builder.OpenComponent<LucideIcon>(9);
        builder.AddComponentParameter(10, "Name", "triangle-alert");
        builder.AddComponentParameter(11, "Size", 16);
        builder.AddComponentParameter(12, "Class", "text-amber-600");
        builder.CloseComponent();
        builder.AddMarkupContent(13, "<h2 class=\"text-base font-semibold\">Turn on caching — experimental</h2>");
        builder.CloseElement();

        // Body
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "px-5 py-4 space-y-3 overflow-y-auto text-sm leading-relaxed");
        builder.AddMarkupContent(16,
            "<p>Caching is an <strong>experimental</strong> feature, and we do not recommend it " +
            "by default. A cached run replays the steps the agent recorded earlier instead of " +
            "deciding each one again.</p>");
        builder.AddMarkupContent(17,
            "<p>That means it can only handle the state it was recorded in. A banner that " +
            "appeared, a device that did not connect, an item that moved position in a list — " +
            "none of these existed when the trajectory was recorded, so the replay does not " +
            "know about them. When the visual check notices the difference, the run falls " +
            "back to the agent mid-way, which is where the extra time goes.</p>");
        builder.AddMarkupContent(18,
            "<p>You also give up some of what makes an agentic run robust: re-deciding every " +
            "step is what lets one test travel across product lines and projects without " +
            "being rewritten.</p>");
        builder.AddMarkupContent(19,
            "<p><strong>Try it on a few stable tests first and compare the reports</strong> " +
            "before turning it on for a whole suite.</p>");

        builder.OpenElement(20, "label");
        builder.AddAttribute(21, "class", "flex items-start gap-2 pt-1");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "type", "checkbox");
        builder.AddAttribute(24, "class", "h-4 w-4 rounded border-input mt-0.5");
        builder.AddAttribute(25, "checked", _ack);
        builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAckChanged));
        builder.CloseElement();
        builder.AddMarkupContent(27, "<span>I understand that cached runs can produce wrong results, and I will check them.</span>");
        builder.CloseElement();
        builder.CloseElement();

        // Footer
        builder.OpenElement(28, "footer");
        builder.AddAttribute(29, "class", "flex items-center justify-end gap-2 px-5 py-3 border-t shrink-0");

        builder.OpenComponent<BbButton>(30);
        builder.AddComponentParameter(31, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(32, "Size", default(ButtonSize));
        // Cancel passes the parent callback straight through. This component never closes itself,
        // so the parent must set Open to false.
        builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(content => content.AddContent(35, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(36);
        builder.AddComponentParameter(37, "Variant", default(ButtonVariant));
        builder.AddComponentParameter(38, "Size", default(ButtonSize));
        // The confirm button stays disabled until the acknowledgement is ticked. This gate is the
        // only thing stopping activation without consent.
        builder.AddComponentParameter(39, "Disabled", !_ack);
        // Activation is also left to the parent, which decides whether to close the dialog.
        builder.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnActivate));
        builder.AddAttribute(41, "ChildContent", (RenderFragment)(content => content.AddContent(42, "Turn on caching")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter update, not only on open. The tick is cleared only on a
    /// closed-to-open transition, so re-renders while the dialog stays open keep the user's choice.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Reset the ack checkbox each time the dialog opens, so a previous
        // cancel doesn't leave 'confirm' ticked when the human re-enables.
        if (Open && !_wasOpen)
        {
            _ack = false;
        }

        // Must come after the check above. Updating it first would make Open and _wasOpen always
        // equal, and the reset would never fire.
        _wasOpen = Open;
    }

    /// <summary>
    /// Anything other than a boolean true counts as unticked, so a missing or non-bool value leaves
    /// the confirm button disabled.
    /// </summary>
    private void OnAckChanged(ChangeEventArgs e) => _ack = e.Value is bool b && b;
}
