namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// Describes one configurable field of a catalog tool.
/// </summary>
public sealed record ToolConfigField
(
    string Key,
    string Label,
    string Placeholder,
    bool Required,
    string RequiredUnless,
    string DefaultValue,
    StoreToolConfigFieldKind Kind,
    string Hint,
    string Group,
    bool Half,
    bool Advanced,
    bool Numeric = false,
    int Min = int.MinValue,
    int Max = int.MaxValue,
    IReadOnlyList<string>? Choices = null,
    bool DevicePath = false,
    bool ProjectRelative = false
);
