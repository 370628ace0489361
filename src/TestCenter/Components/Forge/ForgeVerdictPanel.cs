using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services.Forge;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// The verdict's two branches, one panel, identically placed and laid out in
/// <b>both</b> Forge modes (the "equally designed" requirement): the
/// understanding, then — when judged insufficient — what's missing. Either way
/// it closes with the free-text answer box whose submit continues the same
/// conversation.
/// </summary>
public partial class ForgeVerdictPanel : ComponentBase
{
    /// <summary>Stable id pairing the label's for= with the textarea.</summary>
    private readonly string _answerId = "forge-answer-" + Guid.NewGuid().ToString("N");

    /// <summary>What the Forge title reads when the model is confident this runs as is.</summary>
    [Parameter, EditorRequired] public string ReadyTitle { get; set; } = "";

    /// <summary>The answer box's placeholder when the verdict is sufficient.</summary>
    [Parameter, EditorRequired] public string ReadyPlaceholder { get; set; } = "";

    /// <summary>The submit-button word ("Verify" / "Ask"), for the placeholder copy.</summary>
    [Parameter] public string ContinueLabel { get; set; } = "Verify";

    /// <summary>The verdict whose branch renders.</summary>
    [Parameter, EditorRequired] public ForgeVerdict Verdict { get; set; } = null!;

    /// <summary>The free-text answer/correction (two-way bound). Empty = none given.</summary>
    [Parameter] public string Answer { get; set; } = "";

    /// <summary>
    /// Bound to the textarea's ValueChanged with immediate timing, so this fires on every
    /// keystroke. The parent must write the value back into Answer, or the box snaps back to the
    /// old text on the next render.
    /// </summary>
    [Parameter] public EventCallback<string> AnswerChanged { get; set; }

    /// <summary>True while the continue round is generating — locks the textarea.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>The cost of the judgment that produced this verdict.</summary>
    [Parameter] public ForgeCost? Cost { get; set; }

    /// <summary>
    /// The "what's missing" block, one bullet per line, with list markers stripped.
    /// </summary>
    private static List<string> BulletLines(string text) =>
        string.IsNullOrWhiteSpace(text)
            ? []
            : text.Split('\n')
                  .Select(line => line.Trim().TrimStart('-', '*', '•').Trim())
                  .Where(line => line.Length > 0)
                  .ToList();
}
