namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// Marks a tool class as one the Store offers: its id in tools.json, whether it is optional, the card's name, icon,
/// one-line blurb and longer details, and the class describing its settings form (see <see cref="ToolCatalog"/>).
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class StoreToolAttribute : Attribute
{
    public required string Id { get; init; }

    public required ToolKind Kind { get; init; }

    public required string Name { get; init; }

    public required string Icon { get; init; }

    public string Blurb { get; init; } = "";

    public string Details { get; init; } = "";

    /// <summary>The settings class whose <see cref="StoreToolConfigFieldAttribute"/> properties make the tool's form;
    /// null for a tool without settings.</summary>
    public Type? ConfigType { get; init; }
}
