namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>
/// The store used when a caller has none — a run with nothing on file, an embedding with no
/// remote source. It always reads as empty so a test that reaches for one says what is missing
/// rather than failing on a store that is not there.
/// </summary>
public sealed class NoEmailIntegrations : IEmailIntegrations
{
    /// <summary>The process-wide instance, since every answer about it is the same.</summary>
    public static NoEmailIntegrations Instance { get; } = new();

    /// <summary>
    /// The private constructor keeps Instance the only instance.
    /// </summary>
    private NoEmailIntegrations()
    {
    }

    public IReadOnlyList<IEmailIntegration> Available => [];

    /// <summary>
    /// Every id yields null, matching the empty Available list.
    /// </summary>
    public IEmailIntegration? Get(string id) => null;
}
