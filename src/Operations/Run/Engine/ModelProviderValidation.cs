namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The outcome of checking a model provider.
/// </summary>
/// <param name="Ok">The check succeeded.</param>
/// <param name="Error">What the provider answered, shown as it is — <c>null</c> on <see cref="Ok"/>.</param>
/// <param name="CredentialsAccepted">
/// <see langword="false"/> only when the provider could not be reached at all.
/// </param>
public sealed record ModelProviderValidation(bool Ok, string? Error = null, bool CredentialsAccepted = true);
