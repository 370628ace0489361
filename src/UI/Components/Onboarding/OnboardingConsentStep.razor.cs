using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared.Analytics;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>
///     The optional usage data choice: a plain-language
///     preview of what would (and wouldn't) be shared, then a choice between two cards. "No" is offered
///     directly: never a buried toggle.
/// </summary>
public class OnboardingConsentStep : ComponentBase
{
    /// <summary>
    /// Null until the user picks a card, so neither card starts checked and no default answer is
    /// implied.
    /// </summary>
    [Parameter] public bool? Choice { get; set; }
    [Parameter] public EventCallback<bool?> ChoiceChanged { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals and must stay constant per position for Blazor's
    /// diffing; the two loops reuse 15–21 and 28–34 for every item, which is how repeated content
    /// is expected to be numbered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full flex flex-col gap-5");

        builder.OpenComponent<CardTitle>(2);
        builder.AddComponentParameter(3, "Size", CardTitleSize.Display);
        builder.AddComponentParameter(4, "Level", 1);
        builder.AddComponentParameter(5, "Text", "Help us improve BridaVan");
        builder.AddComponentParameter(6, "Sentence",
            "With your permission, BridaVan Desktop sends usage data to BridaVan to improve the product, never for sales or advertising. BridaVan works the same either way.");
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "grid gap-x-6 gap-3 sm:grid-cols-2");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex flex-col gap-1.5");
        builder.OpenComponent<GroupHeading>(11);
        builder.AddComponentParameter(12, "Text", "What we share");
        builder.CloseComponent();
        builder.OpenElement(13, "ul");
        builder.AddAttribute(14, "class", "space-y-1");
        foreach (var item in OnboardingCopy.ConsentShared)
        {
            builder.OpenElement(15, "li");
            builder.AddAttribute(16, "class", "flex items-start gap-2 text-sm text-muted-foreground leading-snug");
            builder.OpenComponent<LucideIcon>(17);
            builder.AddComponentParameter(18, "Name", "check");
            builder.AddComponentParameter(19, "Size", 14);
            builder.AddComponentParameter(20, "Class", "mt-0.5 shrink-0 text-primary");
            builder.CloseComponent();
            builder.AddContent(21, item);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "flex flex-col gap-1.5");
        builder.OpenComponent<GroupHeading>(24);
        builder.AddComponentParameter(25, "Text", "What never leaves your machine");
        builder.CloseComponent();
        builder.OpenElement(26, "ul");
        builder.AddAttribute(27, "class", "space-y-1");
        foreach (var item in OnboardingCopy.ConsentNeverShared)
        {
            builder.OpenElement(28, "li");
            builder.AddAttribute(29, "class", "flex items-start gap-2 text-sm text-muted-foreground leading-snug");
            builder.OpenComponent<LucideIcon>(30);
            builder.AddComponentParameter(31, "Name", "shield-check");
            builder.AddComponentParameter(32, "Size", 14);
            builder.AddComponentParameter(33, "Class", "mt-0.5 shrink-0 text-primary");
            builder.CloseComponent();
            builder.AddContent(34, item);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(35, "p");
        builder.AddAttribute(36, "class", "text-xs text-muted-foreground leading-relaxed");
        // Terms come from AnalyticsConsentText, not OnboardingCopy, joined with single spaces into
        // one paragraph.
        builder.AddContent(37, string.Join(" ", AnalyticsConsentText.Terms));
        // The literal space keeps the terms text from running into the link text.
        builder.AddMarkupContent(38, " ");
        builder.OpenComponent<TextLink>(39);
        builder.AddComponentParameter(40, "Href", "https://www.vendor.example/privacy-policy");
        builder.AddComponentParameter(41, "External", true);
        builder.AddComponentParameter(42, "Tone", TextLinkTone.Muted);
        // ChildContent is passed as a RenderFragment; it uses sequence 44 inside its own builder,
        // separate from the outer numbering.
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(content => content.AddContent(44, "Privacy policy")));
        builder.CloseComponent();
        builder.CloseElement();

        // A fieldset with a visible legend groups the two cards as one labelled question for
        // assistive technology.
        builder.OpenElement(45, "fieldset");
        builder.AddAttribute(46, "class", "w-full");
        builder.OpenElement(47, "legend");
        builder.AddAttribute(48, "class", "text-sm font-semibold mb-2");
        builder.AddContent(49, "Share usage data with BridaVan?");
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "grid gap-2 sm:grid-cols-2");

        builder.OpenComponent<ChoiceCard>(52);
        builder.AddComponentParameter(53, "Id", "consent-yes");
        // Both cards share this Name so they act as one radio-style group; changing one without
        // the other would split the group.
        builder.AddComponentParameter(54, "Name", "analytics-consent");
        builder.AddComponentParameter(55, "Icon", "chart-no-axes-column");
        builder.AddComponentParameter(56, "Title", "Share usage data");
        builder.AddComponentParameter(57, "Hint", "As listed above.");
        // Choice == true is false for null, so with no answer yet neither card is checked.
        builder.AddComponentParameter(58, "Checked", Choice == true);
        builder.AddComponentParameter(59, "OnChange", EventCallback.Factory.Create<bool>(this, PickYesAsync));
        builder.CloseComponent();

        builder.OpenComponent<ChoiceCard>(60);
        builder.AddComponentParameter(61, "Id", "consent-no");
        builder.AddComponentParameter(62, "Name", "analytics-consent");
        builder.AddComponentParameter(63, "Icon", "circle-slash");
        // Only the "No" card overrides the checked mark icon; the "Yes" card keeps the default.
        builder.AddComponentParameter(64, "MarkIcon", "circle-x");
        builder.AddComponentParameter(65, "Title", "Don't share");
        builder.AddComponentParameter(66, "Hint", "Nothing is sent. BridaVan works the same.");
        // Uses == false rather than !Choice so null does not check this card.
        builder.AddComponentParameter(67, "Checked", Choice == false);
        builder.AddComponentParameter(68, "OnChange", EventCallback.Factory.Create<bool>(this, PickNoAsync));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The card's bool is ignored; selecting this card always reports true, and it never reports
    /// null.
    /// </summary>
    private Task PickYesAsync(bool _)
    {
        return ChoiceChanged.InvokeAsync(true);
    }

    private Task PickNoAsync(bool _)
    {
        // Reports false explicitly, which is distinct from null (not yet answered).
        return ChoiceChanged.InvokeAsync(false);
    }
}
