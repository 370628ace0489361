using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A component title — the shared title heading for cards and rows: an
/// optional eyebrow above, a heading whose scale follows <see cref="Size"/>
/// and whose element follows <see cref="Level"/>, and an optional sentence
/// under it, given as plain text via <see cref="Sentence"/> or as markup via
/// <see cref="SentenceContent"/>; the fragment wins when both are set.
/// </summary>
public class CardTitle : ComponentBase
{
    /// <summary>
    /// The title text — the subject, not the status (a deal title, a
    /// conversation subject, a company name). The one required parameter.
    /// </summary>
    [Parameter, EditorRequired]
    public string Text { get; set; } = "";

    /// <summary>
    /// A plain-text sentence rendered under the heading;
    /// <see cref="SentenceContent"/> is the markup-carrying variant. Null or
    /// empty renders nothing.
    /// </summary>
    [Parameter]
    public string? Sentence { get; set; }

    /// <summary>
    /// A render fragment rendered under the heading in place of
    /// <see cref="Sentence"/>. Wins over Sentence when both are set.
    /// Null renders Sentence instead.
    /// </summary>
    [Parameter]
    public RenderFragment? SentenceContent { get; set; }

    /// <summary>
    /// A small label rendered above the heading. Null or empty renders none.
    /// </summary>
    [Parameter]
    public string? Eyebrow { get; set; }

    /// <summary>
    /// The heading's id attribute — a card's aria-labelledby target, or any
    /// landmark a containing page hangs its region's label on. Null
    /// renders none.
    /// </summary>
    [Parameter]
    public string? Id { get; set; }

    /// <summary>
    /// The title's scale, rendered as the root's is-{size} class. The
    /// heading element itself is chosen by <see cref="Level"/>.
    /// </summary>
    [Parameter]
    public CardTitleSize Size { get; set; }

    /// <summary>
    /// Extra classes the root div renders after its own.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Parameters this component does not declare — forwarded onto the
    /// root div after its class attribute.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <inheritdoc cref="ComponentBase.BuildRenderTree"/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // Size drives a lowercase is-{size} class, e.g. is-large for a Large value; Class is added
        // last so callers can extend the styling.
        __builder.AddAttribute(1, "class", $"bridavan-card-title is-{Size.ToString().ToLowerInvariant()} {Class}");
        // Unmatched attributes follow the class attribute; how a duplicate "class" among them is
        // resolved is left to the renderer.
        __builder.AddMultipleAttributes(2, AdditionalAttributes);

        if (!string.IsNullOrEmpty(Eyebrow))
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "bridavan-card-title__eyebrow");
            __builder.AddContent(5, Eyebrow);
            __builder.CloseElement();
        }

        // Each branch uses its own block of four sequence numbers (6, 10, 14) so that changing
        // Level swaps the heading element in the diff instead of reusing another one's numbers.
        switch (Level)
        {
            case 1:
                Heading(6, "h1");
                break;
            case 3:
                Heading(10, "h3");
                break;
            default:
                Heading(14, "h2");
                break;
        }

        // The fragment is checked first, so SentenceContent wins and a set Sentence is ignored.
        if (SentenceContent is not null)
        {
            // Each sentence branch has its own sequence numbers, so switching between fragment and
            // text rebuilds the paragraph.
            __builder.OpenElement(18, "p");
            __builder.AddAttribute(19, "class", "bridavan-card-title__sentence");
            __builder.AddContent(20, SentenceContent);
            __builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(Sentence))
        {
            __builder.OpenElement(21, "p");
            __builder.AddAttribute(22, "class", "bridavan-card-title__sentence");
            __builder.AddContent(23, Sentence);
            __builder.CloseElement();
        }

        __builder.CloseElement();

        // Local helper that takes up sequence through sequence+3; callers must leave four free
        // numbers for it.
        void Heading(int sequence, string element)
        {
            __builder.OpenElement(sequence, element);
            // A null Id leaves the attribute out, so the heading carries no empty id.
            __builder.AddAttribute(sequence + 1, "id", Id);
            __builder.AddAttribute(sequence + 2, "class", "bridavan-card-title__text");
            __builder.AddContent(sequence + 3, Text);
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// The heading element: 1 renders h1, 3 renders h3, any other value
    /// renders h2. Defaults to 2.
    /// </summary>
    [Parameter]
    public int Level { get; set; } = 2;
}
