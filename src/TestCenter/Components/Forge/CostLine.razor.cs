using System.Globalization;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.TestCenter.Services.Forge;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// One line of AI cost: tokens (and an estimate, when the
/// model has one). Rendered once per round and once for the
/// total, so the two read the same.
/// </summary>
public class CostLine : ComponentBase
{
    /// <summary>
    /// The cost to show — omit it to show nothing.
    /// </summary>
    [Parameter]
    public ForgeCost? Cost { get; set; }

    /// <summary>
    /// Leads the line, muted — for the total line.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both a missing cost and a cost of zero tokens render nothing, so an unused round shows
        // no empty line.
        if (Cost is not { TotalTokens: > 0L } cost)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "text-xs text-muted-foreground");

        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "font-medium");
            builder.AddContent(4, Label);
            builder.CloseElement();
            builder.AddMarkupContent(5, "\n            <span></span>");
        }

        // The dollar figure comes first, and only when the model has a price; otherwise the line
        // starts with the token count.
        if (cost.UsdCost is { } usd)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "font-mono");
            builder.AddContent(8, CostFormat.Usd(usd));
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n            ");
            builder.AddMarkupContent(10, "<span> · </span>");
        }

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "font-mono");
        // The invariant culture keeps the grouping fixed whatever the server locale, for example
        // 12345 shows as "12,345".
        builder.AddContent(13, cost.TotalTokens.ToString("N0", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.AddMarkupContent(14, " tokens\n");

        if (!string.IsNullOrEmpty(cost.ModelLabel))
        {
            builder.OpenElement(15, "span");
            builder.AddMarkupContent(16, " · ");
            builder.AddContent(17, cost.ModelLabel);
            builder.CloseElement();
        }

        // The disclaimer follows only a dollar estimate; a tokens-only line has nothing estimated
        // to qualify.
        if (cost.UsdCost.HasValue)
        {
            builder.AddMarkupContent(
                18,
                "<span class=\"italic\"> — Estimated; your individually negotiated rate may vary.</span>"
            );
        }

        builder.CloseElement();
    }
}
