using System.Linq.Expressions;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// Machine-readable text field for code-like values — namespaces, <c>NamespacedName</c>s,
/// <c>&lt;code&gt;</c> tag names, URL slugs: a <see cref="BbInput"/> in a mono font that always
/// carries <c>autocapitalize="off"</c> / <c>autocorrect="off"</c> / <c>spellcheck="false"</c> /
/// <c>autocomplete="off"</c>, so the browser keeps the typed value character for character.
/// <para>
/// Markup:
/// <code>
/// &lt;CodeInput @bind-Value="_draft.Name" @bind-Value:after="MarkChanged" Type="InputType.Text" UpdateTiming="UpdateTiming.OnInput"
///            Id="field-name" AriaLabel="Name" Placeholder="source.bucket"/&gt;
/// </code>
/// </para>
/// </summary>
public class CodeInput : ComponentBase
{
    /// <summary>The field's machine-text attributes (see the class doc) — exposed for the lockstep tests.</summary>
    internal static readonly IReadOnlyDictionary<string, object?> MachineText = new Dictionary<string, object?>
    {
        ["autocapitalize"] = "off",
        ["autocorrect"] = "off",
        ["spellcheck"] = "false",
        ["autocomplete"] = "off",
    };

    /// <summary>The field's current value; couple with <c>@bind-Value</c> + <c>@bind-Value:after</c> to drive other state.</summary>
    [Parameter]
    public string? Value { get; set; }

    /// <summary>Invoked when the value changes.</summary>
    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>Forwarded as the inner <c>BbInput</c>'s <c>ValueExpression</c>.</summary>
    [Parameter]
    public Expression<Func<string?>>? ValueExpression { get; set; }

    /// <summary>Extra attributes forwarded to the inner input; the <see cref="MachineText"/> attributes take precedence over them (see <see cref="Merge"/>).</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>The inner <c>BbInput</c> type, untouched.</summary>
    [Parameter]
    public InputType Type { get; set; }

    /// <summary>The inner <c>BbInput</c> update timing, defaulting to <see cref="BlazorBlueprint.Components.UpdateTiming.OnInput"/> for the identity binds.</summary>
    [Parameter]
    public UpdateTiming UpdateTiming { get; set; } = UpdateTiming.OnInput;

    /// <summary>Caller styling hooks, appended after the mono font.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>The inner input's id.</summary>
    [Parameter]
    public string? Id { get; set; }

    /// <summary>Placeholder text.</summary>
    [Parameter]
    public string? Placeholder { get; set; }

    /// <summary>Inner input <c>aria-label</c>.</summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>Forwarded to the inner input.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbInput>(0);
        builder.AddComponentParameter(1, "Type", this.Type);
        builder.AddComponentParameter(2, "Value", this.Value);
        // Re-wrapping the caller's callback with this component as receiver keeps the result type
        // string? while forwarding each change unchanged.
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string?>(this, this.ValueChanged));
        builder.AddComponentParameter(4, "ValueExpression", this.ValueExpression);
        builder.AddComponentParameter(5, "UpdateTiming", this.UpdateTiming);
        builder.AddComponentParameter(6, "Id", this.Id);
        builder.AddComponentParameter(7, "Placeholder", this.Placeholder);
        builder.AddComponentParameter(8, "AriaLabel", this.AriaLabel);
        builder.AddComponentParameter(9, "Disabled", this.Disabled);
        // The mono font always comes first; a null Class just leaves a trailing space.
        builder.AddComponentParameter(10, "Class", "font-mono " + this.Class);
        // These attributes already have the machine-text values applied, so caller attributes
        // cannot switch off the capitalisation, correction, spellcheck or autocomplete settings.
        builder.AddMultipleAttributes(11, this.Attributes);
        builder.CloseComponent();
    }

    /// <summary>
    /// A new dictionary is built on every render, so the caller's dictionary is never changed.
    /// </summary>
    private Dictionary<string, object?> Attributes => Merge(this.AdditionalAttributes);

    /// <summary>
    /// The caller's attributes with <see cref="MachineText"/> applied on top, so the machine-text
    /// attributes always win over caller-supplied values of the same name.
    /// </summary>
    internal static Dictionary<string, object?> Merge(IReadOnlyDictionary<string, object>? attributes)
    {
        // A null attribute set gives just the four machine-text entries.
        Dictionary<string, object?> merged = attributes is null
            ? new()
            : new Dictionary<string, object?>(attributes);
        foreach ((string name, object? value) in MachineText)
        {
            // Assignment by indexer overwrites a caller value of the same name instead of
            // throwing, as Add would; names are compared case-sensitively, so "SpellCheck" from
            // the caller would sit next to "spellcheck".
            merged[name] = value;
        }

        return merged;
    }
}
