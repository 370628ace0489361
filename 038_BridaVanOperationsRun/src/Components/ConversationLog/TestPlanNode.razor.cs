using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Models;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// Renders one planned test row, with its status icon and label.
/// </summary>
public class TestPlanNode : ComponentBase
{
    [Parameter, EditorRequired]
    public TestPlan Test { get; set; } = null!;

    /// <summary>
    /// Status is a wire string. An unrecognised value yields a null outcome.
    /// </summary>
    private TestOutcome? Outcome => TestOutcomeDisplay.FromConvoWire(Test.Status);

    /// <summary>
    /// Unrecognised statuses are shown as their raw string.
    /// </summary>
    private string StatusLabel =>
        Outcome is { } o ? TestOutcomeDisplay.ConvoLabel(o) : Test.Status;

    private string StatusIcon => TestOutcomeDisplay.Icon(Outcome);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The raw status string becomes the CSS modifier, even when it is not recognised.
        builder.AddAttribute(1, "class", "cl-testnode cl-testnode--" + Test.Status);

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "cl-testnode__node");
        builder.AddAttribute(4, "aria-hidden", "true");
        // The loader icon is replaced by an animated spinner component.
        if (StatusIcon == "loader-circle")
        {
            builder.OpenComponent<BbSpinner>(5);
            builder.AddComponentParameter(6, "Size", SpinnerSize.Small);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<LucideIcon>(7);
            builder.AddComponentParameter(8, "Name", StatusIcon);
            builder.AddComponentParameter(9, "Size", 12);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.AddMarkupContent(10, "\n    ");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "cl-testnode__col");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "cl-testnode__path mono");
        builder.AddAttribute(15, "title", Test.Path);
        builder.AddContent(16, Test.Path);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Test.Id))
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "cl-testnode__id mono");
            builder.AddMarkupContent(19, "· ");
            builder.AddContent(20, Test.Id);
            builder.CloseElement();
        }
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "cl-testnode__status");
        builder.AddMarkupContent(23, "<span class=\"cl-testnode__status-dot\" aria-hidden=\"true\"></span>\n            ");
        builder.OpenElement(24, "span");
        builder.AddContent(25, StatusLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
