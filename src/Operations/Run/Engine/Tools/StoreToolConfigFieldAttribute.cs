namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// Marks a property of a store tool's config as a user-configurable field and
/// describes how it is shown and validated. Property names match the keys
/// in the tool's configuration.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
public sealed class StoreToolConfigFieldAttribute : Attribute
{
    /// <summary>Field title; also names the field in validation messages.</summary>
    public required string Label { get; init; }

    /// <summary>True for a mandatory field.</summary>
    public bool Required { get; init; }

    /// <summary>The kind of field; path, path-list and script-list values are validated when bound.</summary>
    public StoreToolConfigFieldKind Kind { get; init; }

    /// <summary>Placeholder text shown while the field is empty.</summary>
    public string Placeholder { get; init; } = "";

    /// <summary>Property name of another field that makes this mandatory field optional while it has a value.</summary>
    public string RequiredUnless { get; init; } = "";

    /// <summary>Help text shown next to the field.</summary>
    public string Hint { get; init; } = "";

    /// <summary>Name of the group the field renders in; the empty string is the default group.</summary>
    public string Group { get; init; } = "";

    /// <summary>True to render the field at half width.</summary>
    public bool Half { get; init; }

    /// <summary>True to show the field among the advanced options.</summary>
    public bool Advanced { get; init; }

    /// <summary>
    /// True for a <see cref="StoreToolConfigFieldKind.PathList"/> /
    /// <see cref="StoreToolConfigFieldKind.Path"/> field whose value is a path
    /// on the connected device; passed on to path validation.
    /// </summary>
    public bool DevicePath { get; init; }

    /// <summary>
    /// True when a path field's value may be relative to the open project
    /// folder; such values are resolved against that folder.
    /// </summary>
    public bool ProjectRelative { get; init; }

    /// <summary>Smallest allowed value of an <see cref="Int32"/> field.</summary>
    public int Min { get; init; } = int.MinValue;

    /// <summary>Largest allowed value of an <see cref="Int32"/> field.</summary>
    public int Max { get; init; } = int.MaxValue;
}
