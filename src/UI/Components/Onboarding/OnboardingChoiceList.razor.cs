using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>
///     Stacked (or two-column on wider screens) choice cards
///     for a single enum value. Value is <see langword="null" />
///     when nothing has been picked yet.
/// </summary>
public class OnboardingChoiceList<TValue> : ComponentBase where TValue : struct, Enum
{
    /// <summary>
    /// One handler cache per instance, so each card's change callback can be built from its own
    /// choice value on every render.
    /// </summary>
    private readonly LoopHandlers _loop = new();

    [Parameter, EditorRequired] public IReadOnlyList<OnboardingChoice<TValue>> Choices { get; set; } = [];

    [Parameter, EditorRequired] public string Name { get; set; } = "";

    [Parameter, EditorRequired] public string Legend { get; set; } = "";

    [Parameter] public int Columns { get; set; } = 1;

    /// <summary>
    /// Null means no card is checked yet; ValueChanged can carry null back for the same state.
    /// </summary>
    [Parameter] public TValue? Value { get; set; }

    [Parameter] public EventCallback<TValue?> ValueChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "w-full grid gap-2 " + (Columns == 2 ? "sm:grid-cols-2" : ""));

        builder.OpenElement(2, "legend");
        builder.AddAttribute(3, "class", "sr-only");
        builder.AddContent(4, Legend);
        builder.CloseElement();

        foreach (var choice in Choices)
        {
            // Equality is by enum value; a null Value leaves every card unchecked.
            var isChecked = Value.HasValue && Value.Value.Equals(choice.Value);

            builder.OpenComponent<ChoiceCard>(5);
            // The id joins Name with the enum member name, e.g. "mode-Fast", so two lists on one
            // page need different Name values to keep ids unique.
            builder.AddComponentParameter(6, "Id", $"{Name}-{choice.Value}");
            builder.AddComponentParameter(7, "Name", Name);
            builder.AddComponentParameter(8, "Icon", choice.Icon);
            builder.AddComponentParameter(9, "Title", choice.Label);
            builder.AddComponentParameter(10, "Checked", isChecked);
            // The card's bool is ignored; the captured choice value is what gets reported.
            builder.AddComponentParameter(11, "OnChange",
                EventCallback.Factory.Create<bool>(this, _loop.For<TValue, bool>(choice.Value, PickAsync)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private Task PickAsync(TValue value, bool _)
    {
        return ValueChanged.InvokeAsync(value);
    }
}
