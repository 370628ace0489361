using BridaVan.Operations.Run.Models;

using BlazorBlueprint.Icons.Lucide.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// A grouped stage as one disclosure. Collapsed it is a single line: the
/// chevron, the title and a summary of the tools per target. Open, it lists
/// the stage milestones, each with a check or a spinner, a disclosure of the
/// tools each target was given, and any other system notices. A live stage,
/// or one holding a notice that needs reading, starts open; a click overrides
/// that either way.
/// </summary>
public class SurfaceStageBlock : ComponentBase
{
    /// <summary>
    /// Null or empty renders nothing at all; Items falls back to an empty sequence so the derived
    /// properties hold up while null.
    /// </summary>
    [Parameter]
    public GroupedAct Stage { get; set; } = null!;

    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    [Parameter]
    public bool IsLive { get; set; }

    /// <summary>
    /// Flattens every block's items into one sequence, in block order, and this is enumerated anew
    /// on each use.
    /// </summary>
    private IEnumerable<IBlockItem> Items => Stage?.Blocks.SelectMany(block => block.Items)
                                             ?? [];

    /// <summary>
    /// Null means the user has not clicked, so the open state follows live status and notices; once
    /// set, it holds whatever those later become.
    /// </summary>
    private bool? _chosen;

    /// <summary>
    /// Example: a finished stage holding one non-milestone notice starts open; after one click
    /// _chosen is false and it stays shut.
    /// </summary>
    private bool IsOpen => _chosen ?? (IsLive || Items.Any(NeedsARead));

    /// <summary>Any system notice other than a stage milestone needs reading and opens the group.</summary>
    private static bool NeedsARead(IBlockItem item) =>
        item is SystemNoticeItem { Kind: not SystemNoticeKind.Stage };

    /// <summary>
    /// Flips the shown state instead of the stored one, so the first click always does the opposite
    /// of what is on screen.
    /// </summary>
    private void Toggle() => _chosen = !IsOpen;

    /// <summary>
    /// Tool lists without a target are left out of the collapsed line; with two targets it reads
    /// like "a: 1 tool · b: 3 tools".
    /// </summary>
    private string Summary => string.Join(" · ", Items.OfType<ToolListItem>()
        .Where(tools => tools.Target is not null)
        .Select(tools => tools.Target + ": " + Count(tools)));

    /// <summary>The heading of a tool list, naming its target when it has one.</summary>
    private static string ToolsLabel(ToolListItem tools) => tools.Target is { } target
        ? "Tools of '" + target + "': " + Count(tools)
        : "Tools for every target: " + Count(tools);

    /// <summary>
    /// Singular only for exactly one; zero reads "0 tools".
    /// </summary>
    private static string Count(ToolListItem tools) =>
        tools.Tools.Count == 1 ? "1 tool" : $"{tools.Tools.Count} tools";

    /// <summary>A milestone ending in an ellipsis is still running and gets the spinner; any other the check.</summary>
    private static string StageIcon(string text) => text.EndsWith('…') ? "loader" : "check";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Null stage or one without blocks renders no element at all, not even the header.
        if (Stage is not { Blocks.Count: > 0 })
        {
            return;
        }

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cl-stage");
        builder.AddAttribute(2, "aria-label", Title);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cl-stage__head");

        // The toggle button wraps only the chevron and the title, so the summary stays outside the
        // clickable area.
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "cl-act__disclosure");
        // aria-expanded is computed from the same IsOpen that decides whether the rows render, so
        // the two stay in step.
        builder.AddAttribute(8, "aria-expanded", IsOpen ? "true" : "false");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.OpenComponent<LucideIcon>(10);
        builder.AddComponentParameter(11, "Name", "chevron-right");
        builder.AddComponentParameter(12, "Size", 12);
        builder.AddComponentParameter(13, "Class", IsOpen
            ? "cl-act__disclosure-chev cl-act__disclosure-chev--open"
            : "cl-act__disclosure-chev");
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\n                ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "cl-stage__title mono");
        builder.AddContent(17, Title);
        builder.CloseElement();
        builder.CloseElement();

        // Read once into a local because every read of Summary enumerates all the items again.
        string summary = Summary;
        if (!string.IsNullOrEmpty(summary))
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "cl-stage__summary");
            builder.AddContent(20, summary);
            builder.CloseElement();
        }

        builder.CloseElement();

        // Collapsed, the rows are left out of the tree, not hidden, so any state inside them is
        // dropped.
        if (IsOpen)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "cl-stage__rows");

            foreach (IBlockItem item in Items)
            {
                switch (item)
                {
                    // This pattern must come before the general notice case, or milestones would
                    // render as plain notices.
                    case SystemNoticeItem { Kind: SystemNoticeKind.Stage } milestone:
                        builder.OpenElement(23, "div");
                        builder.AddAttribute(24, "class", "cl-stage__row");
                        builder.OpenComponent<LucideIcon>(25);
                        builder.AddComponentParameter(26, "Name", StageIcon(milestone.Text));
                        builder.AddComponentParameter(27, "Size", 13);
                        builder.AddComponentParameter(28, "Class", "cl-stage__icon");
                        builder.CloseComponent();
                        builder.AddMarkupContent(29, "\n                                ");
                        builder.OpenElement(30, "span");
                        builder.AddContent(31, milestone.Text);
                        builder.CloseElement();
                        builder.CloseElement();
                        break;

                    // Sequence numbers 49 and 50 fall after the tool-list range, since the render
                    // tree needs them fixed per call site, not in order.
                    case SystemNoticeItem notice:
                        builder.OpenComponent<SystemNotice>(49);
                        builder.AddComponentParameter(50, "Item", notice);
                        builder.CloseComponent();
                        break;

                    case ToolListItem tools:
                        // A native details element, so each tool list opens and closes in the
                        // browser without component state, and starts closed.
                        builder.OpenElement(32, "details");
                        builder.AddAttribute(33, "class", "cl-stage__tools");
                        builder.OpenElement(34, "summary");
                        builder.AddAttribute(35, "class", "cl-stage__row");
                        builder.OpenComponent<LucideIcon>(36);
                        builder.AddComponentParameter(37, "Name", "wrench");
                        builder.AddComponentParameter(38, "Size", 13);
                        builder.AddComponentParameter(39, "Class", "cl-stage__icon");
                        builder.CloseComponent();
                        builder.AddMarkupContent(40, "\n                                    ");
                        builder.OpenElement(41, "span");
                        builder.AddContent(42, ToolsLabel(tools));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(43, "\n                                ");
                        builder.OpenElement(44, "div");
                        builder.AddAttribute(45, "class", "cl-stage__names mono");
                        foreach (string name in tools.Tools)
                        {
                            builder.OpenElement(46, "span");
                            builder.AddAttribute(47, "class", "cl-stage__name");
                            builder.AddContent(48, name);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        break;
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
