using BridaVan.Operations.Run.Models;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// Collapsible line for a nested flow. Closed, it shows a crumb per step; open, it shows a full
/// ToolChip for each step.
/// </summary>
public class FlowChip : ComponentBase
{

    [Parameter, EditorRequired] public FlowItem Flow { get; set; } = null!;

    private bool _open;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Same node shape as ToolChip so the flow reads as its own line in the
        // timeline; expanding it shows each step as its own chip.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cl-chip cl-chip--ok cl-flow");
        __builder.OpenElement(2, "button");
        __builder.AddAttribute(3, "type", "button");
        __builder.AddAttribute(4, "class", "cl-chip__node cl-flow__lead-toggle");
        __builder.AddAttribute(5, "aria-expanded", _open);
        __builder.AddAttribute(6, "aria-label", _open ? "Collapse flow steps" : "Expand flow steps");
        __builder.AddAttribute(7, "title", _open ? "Collapse flow" : "Expand flow");
        __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Toggle));
        // Stops the click from reaching any handler on an enclosing element, so toggling the flow
        // does not also act on its container.
        __builder.AddEventStopPropagationAttribute(9, "onclick", true);
        __builder.OpenComponent<LucideIcon>(10);
        __builder.AddComponentParameter(11, "Name", _open ? "chevron-down" : "chevron-right");
        __builder.AddComponentParameter(12, "Size", 11);
        __builder.CloseComponent();
        __builder.CloseElement();

        // Open: bare count — the chips below already show each step.
        // Closed: icon · target crumbs, one per step.
        if (_open)
        {
            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "cl-flow__count");
            __builder.AddContent(15, Flow.Steps.Count);
            __builder.AddContent(16, " steps");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "cl-flow__steps");
            var idx = 0;
            foreach (var step in Flow.Steps)
            {
                __builder.OpenElement(19, "code");
                __builder.AddAttribute(20, "class", "cl-flow__step mono");
                __builder.AddAttribute(21, "title", step.ToolName);
                __builder.OpenComponent<LucideIcon>(22);
                __builder.AddComponentParameter(23, "Name", step.Icon);
                __builder.AddComponentParameter(24, "Size", 11);
                __builder.AddComponentParameter(25, "Class", "cl-flow__icon");
                __builder.CloseComponent();
                if (!string.IsNullOrEmpty(step.Target))
                {
                    __builder.OpenElement(26, "span");
                    __builder.AddAttribute(27, "class", "cl-flow__target");
                    __builder.AddContent(28, step.Target);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // Separators go only between crumbs, so three steps give two arrows and a single
                // step gives none.
                if (idx < Flow.Steps.Count - 1)
                {
                    __builder.AddMarkupContent(29, "<span class=\"cl-flow__sep\" aria-hidden=\"true\">›</span>");
                }

                idx++;
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();
        if (_open)
        {
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "cl-flow__detail");
            var n = 0;
            foreach (var step in Flow.Steps)
            {
                var last = n == Flow.Steps.Count - 1;
                // A step with no result that is not the last is shown as passed, since later steps
                // ran after it. The last step keeps its null, so it can still read as in progress.
                var item = step with { Ok = step.Ok is null && !last ? true : step.Ok };
                __builder.OpenComponent<ToolChip>(32);
                __builder.AddComponentParameter(33, "Item", item);
                __builder.CloseComponent();
                n++;
            }

            __builder.CloseElement();
        }
    }

    private void Toggle() => _open = !_open;
}
