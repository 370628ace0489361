using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Caching;

/// <summary>
/// Modal warning shown before caching is switched on. It can only be confirmed once the user has
/// acknowledged that cached runs can produce wrong results.
/// </summary>
public class CachingActivationDialog : ComponentBase
{
    /// <summary>
    /// Cleared whenever the dialog goes from closed to open, so confirming always needs a fresh
    /// tick of the checkbox.
    /// </summary>
    private bool _ack;
    /// <summary>
    /// Open value from the previous parameter pass. Only a closed-to-open change resets the
    /// acknowledgement, so unrelated re-renders while the dialog is open keep the user's tick.
    /// </summary>
    private bool _wasOpen;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<ConfirmDialog>(0);
        __builder.AddComponentParameter(1, "Open", Open);
        __builder.AddComponentParameter(2, "Title", "Turn on caching — experimental");
        __builder.AddComponentParameter(3, "ConfirmText", "Turn on caching");
        // The confirm button follows the acknowledgement checkbox and stays disabled until the
        // user ticks it.
        __builder.AddComponentParameter(4, "CanConfirm", _ack);
        // Confirming only raises OnActivate. Whether caching is actually switched on, and whether
        // the dialog closes, is up to the parent through Open.
        __builder.AddComponentParameter(5, "OnConfirm", EventCallback.Factory.Create(this, OnActivate));
        __builder.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        __builder.AddAttribute(7, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(8, "div");
            __builder2.AddAttribute(9, "class", "space-y-3 text-sm leading-relaxed");
            __builder2.AddMarkupContent(10, "<p>\n                Caching is an <strong>experimental</strong> feature, and we do not recommend it\n                by default. A cached run replays the steps the agent recorded earlier instead of\n                deciding each one again.\n            </p>\n            ");
            __builder2.AddMarkupContent(11, "<p>\n                That means it can only handle the state it was recorded in. A banner that\n                appeared, a device that did not connect, an item that moved position in a list —\n                none of these existed when the trajectory was recorded, so the replay does not\n                know about them. When the visual check notices the difference, the run falls\n                back to the agent mid-way, which is where the extra time goes.\n            </p>\n            ");
            __builder2.AddMarkupContent(12, "<p>\n                You also give up some of what makes an agentic run robust: re-deciding every\n                step is what lets one test travel across product lines and projects without\n                being rewritten.\n            </p>\n            ");
            __builder2.AddMarkupContent(13, "<p><strong>Try it on a few stable tests first and compare the reports</strong>\n                before turning it on for a whole suite.\n            </p>\n            ");
            __builder2.OpenElement(14, "div");
            __builder2.AddAttribute(15, "class", "flex items-start gap-2 pt-1");
            __builder2.OpenComponent<BbCheckbox>(16);
            __builder2.AddComponentParameter(17, "Id", "caching-ack");
            __builder2.AddComponentParameter(18, "Class", "mt-0.5");
            __builder2.AddComponentParameter(19, "Checked", _ack);
            // The tick is stored only in this component. A new Open value from the parent never
            // changes it, except through the reset in OnParametersSet.
            __builder2.AddComponentParameter(20, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (v) =>
            {
                _ack = v;
                return;
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(21, "\n                ");
            __builder2.OpenComponent<BbLabel>(22);
            // Must match the checkbox Id above, so that clicking the label text toggles the
            // checkbox.
            __builder2.AddComponentParameter(23, "For", "caching-ack");
            __builder2.AddComponentParameter(24, "Class", "font-normal leading-relaxed");
            __builder2.AddAttribute(25, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.AddMarkupContent(26, "\n                    I understand that cached runs can produce wrong results, and I will check them.\n                ");
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
    }

    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback OnActivate { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    protected override void OnParametersSet()
    {
        // Re-opening is a fresh decision; an acknowledgement given for an earlier attempt no longer counts.
        if (Open && !_wasOpen)
        {
            _ack = false;
        }

        // Recorded on every pass, including while closed, so the next opening counts as a new one.
        _wasOpen = Open;
    }
}
