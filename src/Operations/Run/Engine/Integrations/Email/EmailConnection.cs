using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>An email integration together with the way its secrets are resolved.</summary>
public sealed record EmailConnection(Integration Integration, Func<string, string> ResolveSecret)
{
    /// <summary>
    /// Reads through to the integration's account rather than storing it.
    /// </summary>
    public EmailAccount Account => this.Integration.Account;
}
