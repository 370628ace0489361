namespace BridaVan.Shared;

/// <summary>
/// A model fronted by the BridaVan inference proxy.
/// </summary>
public sealed record BridaVanModel(string Id, string DisplayName, string Blurb);
