using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Labelled text or password input whose label is tied to the input through a generated id.
/// </summary>
public class Field : ComponentBase
{
    [Parameter, EditorRequired]
    public string Label { get; set; } = "";

    [Parameter]
    public string Placeholder { get; set; } = "";

    [Parameter]
    public string Value { get; set; } = "";

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public bool Mono { get; set; }

    // "text" or "password"
    [Parameter]
    public string Type { get; set; } = "text";

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Generated once per instance, so several fields on one page never share an id and each label
    /// targets its own input.
    /// </summary>
    private readonly string _id = "field-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Any Type other than exactly "password", including a different case, renders as plain text.
    /// </summary>
    private InputType InputKind => Type == "password" ? InputType.Password : InputType.Text;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(2);
            field.AddComponentParameter(3, "For", _id);
            field.AddAttribute(4, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(5, Label);
            }));
            field.CloseComponent();

            // Mono switches to the code-style input; both branches pass the same parameters, so a
            // new one has to be added to each.
            if (Mono)
            {
                field.OpenComponent<CodeInput>(6);
                field.AddComponentParameter(7, "Id", _id);
                field.AddComponentParameter(8, "Type", InputKind);
                field.AddComponentParameter(9, "Placeholder", Placeholder);
                field.AddComponentParameter(10, "Disabled", Disabled);
                field.AddComponentParameter(11, "Value", Value);
                // Rewrapping with this as receiver makes the parent's handler re-render this
                // component after a change.
                field.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
                field.CloseComponent();
            }
            else
            {
                field.OpenComponent<BbInput>(13);
                field.AddComponentParameter(14, "Id", _id);
                field.AddComponentParameter(15, "Type", InputKind);
                field.AddComponentParameter(16, "Placeholder", Placeholder);
                field.AddComponentParameter(17, "Disabled", Disabled);
                field.AddComponentParameter(18, "Value", Value);
                field.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
                field.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
