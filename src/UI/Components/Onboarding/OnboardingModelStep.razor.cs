using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>
/// Wizard step that picks the model the tests run on. The model is handed up as its raw id string.
/// </summary>
public class OnboardingModelStep : ComponentBase
{
    /// <summary>
    /// The root div and title render for both branches; only the body between them depends on
    /// Licence, so flipping it swaps the form for the picker without rebuilding the header.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full flex flex-col gap-6");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-center flex flex-col gap-2");
        builder.OpenComponent<CardTitle>(4);
        builder.AddComponentParameter(5, "Level", 1);
        builder.AddComponentParameter(6, "Size", CardTitleSize.Large);
        builder.AddComponentParameter(7, "Text", "Which model runs your tests?");
        builder.AddAttribute(8, "SentenceContent", (RenderFragment)(sentence =>
            sentence.AddContent(9, Licence
                ? "Your tests run on a model you control. Check it, or connect another one."
                : "The agent reads your test steps and acts on them with this model. You can switch any time in Settings.")));
        builder.CloseComponent();
        builder.CloseElement();

        // Sequence numbers 10 to 13 belong to the form and 14 to 44 to the picker, so the diff can
        // tell the two branches apart when Licence changes. Reusing numbers across them would let
        // it patch one component into the other.
        if (Licence)
        {
            builder.OpenComponent<ModelProviderForm>(10);
            builder.AddComponentParameter(11, "SubmitLabel", "Save");
            builder.AddComponentParameter(12, "ShowTruncation", true);
            // The form's save is handed straight to the parent. The model id is never raised from
            // this branch, so ModelIdChanged only fires from the small picker.
            builder.AddComponentParameter(13, "OnSaved", EventCallback.Factory.Create(this, OnSaved));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<BbAlert>(14);
            builder.AddComponentParameter(15, "Variant", AlertVariant.Success);
            builder.AddComponentParameter(16, "Class", "w-full");
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertTitle>(18);
                alert.AddAttribute(19, "ChildContent", (RenderFragment)(title =>
                {
                    title.AddContent(20, "We recommend starting with ");
                    title.AddContent(21, BridaVanModels.Haiku.DisplayName);
                    title.AddContent(22, ".");
                }));
                alert.CloseComponent();
                alert.AddMarkupContent(23, "\n            ");
                alert.OpenComponent<BbAlertDescription>(24);
                alert.AddAttribute(25, "ChildContent", (RenderFragment)(description =>
                    description.AddMarkupContent(26, "\n                It is fast and costs the least, and it runs the demo test well. Move to a larger\n                model later for harder flows.\n            ")));
                alert.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<BbField>(27);
            builder.AddComponentParameter(28, "Class", "w-full");
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<BbFieldLabel>(30);
                field.AddComponentParameter(31, "For", "onboarding-model");
                field.AddAttribute(32, "ChildContent", (RenderFragment)(label => label.AddContent(33, "Model")));
                field.CloseComponent();
                field.AddMarkupContent(34, "\n            ");
                field.OpenComponent<OptionSelect<string>>(35);
                field.AddComponentParameter(36, "Id", "onboarding-model");
                field.AddComponentParameter(37, "TriggerClass", "w-full");
                // The picker shows ModelId as given. Only what the user picks on the way back is
                // normalized, so an unknown incoming id is not corrected until the first change.
                field.AddComponentParameter(38, "Value", ModelId);
                field.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<string>(this, OnModelChangedAsync));
                // One option per entry in BridaVanModels.All, in that order, with the model id as
                // the value. The list is rebuilt on every render.
                IReadOnlyList<Choice<string>> options = [.. BridaVanModels.All.Select(m => new Choice<string>(m.Id, ModelLabel(m), null, null))];
                field.AddComponentParameter(40, "Options", options);
                field.CloseComponent();
                field.AddMarkupContent(41, "\n            ");
                field.OpenComponent<BbFieldDescription>(42);
                field.AddAttribute(43, "ChildContent", (RenderFragment)(description =>
                    description.AddContent(44, BridaVanModels.ResolveOrDefault(ModelId).Blurb)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(45, "p");
        builder.AddAttribute(46, "class", "text-center text-xs text-muted-foreground");
        builder.AddMarkupContent(47, "\n        Unsure which model to choose?\n        ");
        builder.OpenComponent<TextLink>(48);
        builder.AddComponentParameter(49, "Href", "https://vendor.example/downloads/ai-models-inference-guide.pdf");
        builder.AddComponentParameter(50, "External", true);
        builder.AddComponentParameter(51, "Tone", TextLinkTone.Muted);
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(link => link.AddContent(53, "Read the BridaVan model guide")));
        builder.CloseComponent();
        builder.AddMarkupContent(54, ".\n    ");
        builder.CloseElement();
        builder.CloseElement();
    }

    [Parameter]
    public string ModelId { get; set; } = BridaVanModels.Haiku.Id;

    /// <summary>
    /// Licence holders get the full model provider form; everyone else keeps the small picker.
    /// </summary>
    [Parameter]
    public bool Licence { get; set; }

    [Parameter]
    public EventCallback<string> ModelIdChanged { get; set; }

    [Parameter]
    public EventCallback OnSaved { get; set; }

    /// <summary>
    /// Normalizes an unrecognized value back down to the recommended model before handing it up, so the
    /// parent never has to validate what a dropdown or a save can hand it.
    /// </summary>
    private Task OnModelChangedAsync(string id)
    {
        // An id ResolveOrDefault does not recognize comes back as the default model's id, which is
        // what the parent then receives.
        return ModelIdChanged.InvokeAsync(BridaVanModels.ResolveOrDefault(id).Id);
    }

    /// <summary>
    /// The option label: the recommended model says so, the rest just show their name.
    /// </summary>
    private static string ModelLabel(BridaVanModel model)
    {
        // Reference comparison against BridaVanModels.Haiku, so only that exact instance gets the
        // suffix.
        return model == BridaVanModels.Haiku ? model.DisplayName + " (recommended to start)" : model.DisplayName;
    }
}
