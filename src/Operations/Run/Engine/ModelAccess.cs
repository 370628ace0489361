namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The terms of an error from one of a run's language-model calls — which provider the
/// run spoke to and the remedy it carries.
/// </summary>
public sealed record ModelAccess(
    string Provider,
    string Remedy)
{
    /// <summary>The unknown model access — the remedy asks for the credentials to be checked.</summary>
    public static ModelAccess Unknown { get; } = new("The model provider", "Check the model's credentials.");
}
