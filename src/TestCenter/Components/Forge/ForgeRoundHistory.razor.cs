using System.Collections.Generic;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services.Forge;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// The rounds behind the current turn, oldest first:
/// what the forge asked (or what it parked), then the
/// tester's reply. Empty on a first turn, so renders
/// nothing then.
/// </summary>
public class ForgeRoundHistory : ComponentBase
{
    /// <summary>
    /// The rounds to show, in the order they happened.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<ForgeRound> Rounds { get; set; } = [];

    /// <summary>
    /// The forge's name, for the model's turns in the history.
    /// </summary>
    [Parameter, EditorRequired]
    public string ForgeName { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // On a first turn there are no rounds, so not even the section title is rendered.
        if (Rounds.Count == 0)
        {
            return;
        }

        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "Earlier rounds");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(body =>
        {
            foreach (var round in Rounds)
            {
                // Every round shares the same sequence numbers, so rounds are diffed by position
                // in the list.
                RenderRound(body, round);
            }
        }));
        builder.CloseComponent();
    }

    private void RenderRound(RenderTreeBuilder body, ForgeRound round)
    {
        body.OpenElement(3, "div");
        body.AddAttribute(4, "class", "bridavan-entry space-y-2 text-sm");

        // An agent task takes precedence over a missing-info question; when neither is present,
        // only the reply is shown.
        if (round.Verdict.IsAgentTask)
        {
            body.OpenElement(5, "div");
            body.OpenElement(6, "div");
            body.AddAttribute(7, "class", "text-xs font-medium text-muted-foreground mb-1");
            body.AddContent(8, ForgeName);
            body.AddContent(9, " said the agent does this itself");
            body.CloseElement();
            body.AddMarkupContent(10, "\n                        ");
            body.OpenElement(11, "p");
            body.AddAttribute(12, "class", "whitespace-pre-wrap text-muted-foreground");
            body.AddContent(13, round.Verdict.RejectionReason);
            body.CloseElement();
            body.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(round.Verdict.MissingInfo))
        {
            body.OpenElement(14, "div");
            body.OpenElement(15, "div");
            body.AddAttribute(16, "class", "text-xs font-medium text-muted-foreground mb-1");
            body.AddContent(17, ForgeName);
            body.AddContent(18, " asked");
            body.CloseElement();
            body.AddMarkupContent(19, "\n                        ");
            body.OpenElement(20, "p");
            body.AddAttribute(21, "class", "whitespace-pre-wrap text-muted-foreground");
            body.AddContent(22, round.Verdict.MissingInfo);
            body.CloseElement();
            body.CloseElement();
        }

        body.OpenElement(23, "div");
        body.AddMarkupContent(
            24,
            "<div class=\"text-xs font-medium text-muted-foreground mb-1\">You answered</div>\n                    "
        );
        body.OpenElement(25, "p");
        body.AddAttribute(26, "class", "whitespace-pre-wrap");
        // A blank or whitespace reply shows as "(nothing)", so the row never looks broken.
        body.AddContent(27, string.IsNullOrWhiteSpace(round.TesterReply) ? "(nothing)" : round.TesterReply);
        body.CloseElement();
        body.CloseElement();

        body.CloseElement();
    }
}
