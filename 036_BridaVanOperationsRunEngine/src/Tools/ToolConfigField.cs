namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// One field of a tool's configuration as exposed across the store's configuration contract: the flat view both the desktop form and the cloud form render from
/// </summary>
public sealed record ToolConfigField(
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
    bool DevicePath = false
);
