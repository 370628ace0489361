using BridaVan.DesignSystem;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Models;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// One act of the conversation as a disclosure: its number, the instruction, the test's verdict and
/// the count of tool calls and errors; open, what was expected and the speakers' turns. The live act
/// or a failed one starts open, a tile jump (a new reveal nonce) opens it, and a click overrides
/// either.
/// </summary>
public class ActBlock : ComponentBase
{
    [Parameter, EditorRequired]
    public GroupedAct Act { get; set; } = null!;

    /// <summary>Whether this is the act in flight.</summary>
    [Parameter]
    public bool IsLive { get; set; }

    /// <summary>The act's number as the stream shows it, from 1.</summary>
    [Parameter]
    public int Index { get; set; }

    /// <summary>Changes when a tile jump asks to reveal this act; 0 when none did.</summary>
    [Parameter]
    public int RevealNonce { get; set; }

    /// <summary>The project the run belongs to.</summary>
    [Parameter]
    public string ProjectRoot { get; set; } = null!;

    private bool? _chosen;
    private int _seenNonce;

    /// <summary>The element id a jump scrolls to.</summary>
    public static string AnchorId(int actId) => $"cl-act-{actId}";

    private bool IsOpen => _chosen ?? (IsLive || Act.Failed);

    protected override void OnParametersSet()
    {
        // A new nonce is a jump to this act: it opens, whatever was clicked before.
        if (RevealNonce != 0 && RevealNonce != _seenNonce)
        {
            _chosen = true;
        }

        _seenNonce = RevealNonce;
    }

    private void Toggle() => _chosen = !IsOpen;

    /// <summary>The test's verdict on this act; null when none is recorded.</summary>
    private TestOutcome? Verdict => TestOutcomeDisplay.FromConvoWire(Act.Source?.Status);

    private string Counts => (Act.Stats.Calls == 1 ? "1 call" : $"{Act.Stats.Calls} calls")
                             + (Act.Stats.Errors > 0 ? Act.Stats.Errors == 1 ? " · 1 error" : $" · {Act.Stats.Errors} errors" : "");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", AnchorId(Act.Id));
        builder.AddAttribute(2, "class", "cl-act" + (IsLive ? " cl-act--live" : "") + (Act.Failed ? " cl-act--failed" : "")
                                         + (Act.Predicted ? " cl-act--predicted" : ""));
        builder.AddAttribute(3, "aria-label", $"Act {Index}");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cl-act__head");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "cl-act__disclosure");
        builder.AddAttribute(9, "aria-expanded", IsOpen ? "true" : "false");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.OpenComponent<LucideIcon>(11);
        builder.AddComponentParameter(12, "Name", "chevron-right");
        builder.AddComponentParameter(13, "Size", 12);
        builder.AddComponentParameter(14, "Class", IsOpen ? "cl-act__disclosure-chev cl-act__disclosure-chev--open" : "cl-act__disclosure-chev");
        builder.CloseComponent();
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "cl-act__index mono");
        builder.AddContent(17, Index);
        builder.CloseElement();
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "cl-act__intent");
        builder.AddAttribute(20, "title", Act.Intent);
        builder.AddContent(21, Act.Intent);
        builder.CloseElement();
        builder.CloseElement();

        if (Verdict is { } verdict)
        {
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "cl-act__verdict " + StatusTones.TextClass(TestOutcomeDisplay.Tone(verdict)));
            builder.AddContent(24, TestOutcomeDisplay.ConvoLabel(verdict));
            builder.CloseElement();
        }

        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "cl-act__stats mono");
        builder.AddContent(27, Counts);
        builder.CloseElement();
        builder.CloseElement();

        // Collapsed, the turns are left out of the tree.
        if (IsOpen)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "cl-act__body");
            if (!string.IsNullOrEmpty(Act.Expected))
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "cl-act__expected");
                builder.AddMarkupContent(32, "<span class=\"cl-act__label\">Expected</span> ");
                builder.AddContent(33, Act.Expected);
                builder.CloseElement();
            }

            Speaker? previous = null;
            foreach (var turn in Act.Blocks)
            {
                builder.OpenComponent<SpeakerBlock>(34);
                builder.AddComponentParameter(35, "Block", turn);
                builder.AddComponentParameter(36, "PrevSpeaker", previous);
                builder.CloseComponent();
                previous = turn.Speaker;
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
