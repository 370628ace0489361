namespace BridaVan.Projects.Catalog;

/// <summary>An enabled tool as an authoring guide lists it.</summary>
public sealed record ToolInfo(string Id, string Name, string Blurb);
