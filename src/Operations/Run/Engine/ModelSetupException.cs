namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// A setup-time model call that a provider rejected, carrying the provider's message.
/// </summary>
/// <param name="innerException">The provider's own exception.</param>
public sealed class ModelSetupException(Exception innerException) : Exception(innerException.Message, innerException)
{
}
