namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Reachable is false only when the network failed, which separates "couldn't connect" from
/// "connected and refused".
/// </summary>
public sealed record ModelProviderValidation(bool Ok, string? Error = null, bool Reachable = true);
