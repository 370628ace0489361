namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// The form contract of a tool config property: how the desktop app's form and the cloud's
/// admin console show it. Declared once on the tool's config type, along with its DSL contract,
/// so both forms are driven by the same declaration.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
public sealed class StoreToolConfigFieldAttribute : Attribute
{
    /// <summary>The label of the form field.</summary>
    public required string Label { get; init; }

    /// <summary>Optional input placeholder.</summary>
    public string Placeholder { get; init; } = "";

    /// <summary>True when the value is required—the form refuses to save without it.</summary>
    public bool Required { get; init; }

    /// <summary>
    /// Makes <see cref="Required"/> conditional: the value is mandatory unless this other
    /// property (by name) has a non-empty value. For interchangeable alternatives—fill one or
    /// the other; filling both is allowed. Ignored when the property is not <see cref="Required"/>.
    /// </summary>
    public string RequiredUnless { get; init; } = "";

    /// <summary>
    /// Shown under the field, explaining it. Rendered as the text itself - keep it to mere text,
    /// without formatting syntax.
    /// </summary>
    public string Hint { get; init; } = "";

    /// <summary>
    /// The form's group name. The form shows a group heading at its first member and indents
    /// the members, so the tool form reads like the requirement's configuration block. Fields
    /// with an empty group are the tool's top-level configuration and come first.
    /// </summary>
    public string Group { get; init; } = "";

    /// <summary>How the value is validated and shown.</summary>
    public StoreToolConfigFieldKind Kind { get; init; }

    /// <summary>Lets a narrow text field place itself in the half-width area next to another one.</summary>
    public bool Half { get; init; }

    /// <summary>The inclusive lower end of an allowed integer range. Defaults to unbounded.</summary>
    public int Min { get; init; } = int.MinValue;

    /// <summary>The inclusive upper end of an allowed integer range. Defaults to unbounded.</summary>
    public int Max { get; init; } = int.MaxValue;

    /// <summary>
    /// The field is filled by a picker instead of being hand-typed, so the form should not offer
    /// to type it. Still the value's mechanism in sidecar mode; in the cloud it comes with the
    /// argument and the field should not be offered for agents at all — only for people.
    /// </summary>
    public bool Advanced { get; init; }

    /// <summary>
    /// MCP path: the value is a path on the device the agent talks to, which this host cannot
    /// resolve. Hosts whose file store is provisioned by the host's operator (the cloud's) skip
    /// the "file does not exist" check through it.
    /// </summary>
    public bool DevicePath { get; init; }
}
