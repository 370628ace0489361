using BridaVan.Operations.Run.Models;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// Renders one speaker turn: an optional handoff marker, then a stream wrapper holding each item of
/// the turn in order.
/// </summary>
public class SpeakerBlock : ComponentBase
{
    [Parameter, EditorRequired]
    public SpeakerTurn Block { get; set; } = null!;

    /// <summary>The speaker of the preceding turn, if there is one.</summary>
    [Parameter]
    public Speaker? PrevSpeaker { get; set; }

    /// <summary>
    /// Lower-cased so it can serve both as the handoff role and as a CSS modifier, such as
    /// "cl-speaker--guide".
    /// </summary>
    private string SpeakerName => Block.Speaker.ToString().ToLowerInvariant();

    /// <summary>
    /// The speakers that flow inline rather than opening with a handoff of
    /// their own: the first two speakers and the guide.
    /// </summary>
    private static bool FlowsInline(Speaker speaker) =>
        speaker <= Speaker.Recovery || speaker == Speaker.Guide;

    /// <summary>
    /// A turn that starts with a handoff names its speaker, provided a speaker
    /// came before it and this one does not flow inline.
    /// </summary>
    private bool ShowHandoff => Block.Handoff && PrevSpeaker.HasValue && !FlowsInline(Block.Speaker);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The handoff sits outside and before the speaker wrapper, so it renders above the turn
        // rather than inside its styling.
        if (ShowHandoff)
        {
            builder.OpenComponent<Handoff>(0);
            builder.AddComponentParameter(1, "Role", SpeakerName);
            builder.CloseComponent();
        }

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cl-speaker cl-speaker--" + SpeakerName);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cl-stream");

        // Items of any type the switch does not list render nothing, and an empty turn still
        // renders its empty wrapper.
        foreach (IBlockItem item in Block.Items)
        {
            switch (item)
            {
                case NarrationItem narration:
                    // Each case keeps its own fixed sequence numbers so the diff can tell the item
                    // kinds apart across renders.
                    builder.OpenComponent<Narration>(6);
                    builder.AddComponentParameter(7, "Item", narration);
                    builder.CloseComponent();
                    break;
                case ChipItem chip:
                    builder.OpenComponent<ToolChip>(8);
                    builder.AddComponentParameter(9, "Item", chip);
                    builder.CloseComponent();
                    break;
                case FlowItem flow:
                    builder.OpenComponent<FlowChip>(10);
                    builder.AddComponentParameter(11, "Flow", flow);
                    builder.CloseComponent();
                    break;
                case SystemNoticeItem notice:
                    builder.OpenComponent<SystemNotice>(12);
                    builder.AddComponentParameter(13, "Item", notice);
                    builder.CloseComponent();
                    break;
                case GuidanceNoticeItem guidance:
                    builder.OpenComponent<GuidanceNotice>(14);
                    builder.AddComponentParameter(15, "Item", guidance);
                    builder.CloseComponent();
                    break;
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
