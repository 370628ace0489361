namespace BridaVan.Shared;

/// <summary>The outcome of validating a model-provider configuration.</summary>
public sealed record ModelProviderValidation(bool Ok, string? Error = null, bool Reachable = true);
