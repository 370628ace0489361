using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Operations.Run.Engine.Totp;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// What a run makes available to the tools that opt in (<c>ISecretsConsumer</c>, <c>IAuthenticatorCodesConsumer</c>,
/// <c>IEmailIntegrationsConsumer</c>, <c>IRunWorkspaceConsumer</c>): its secrets, login codes, mail and agent workspace.
/// </summary>
public sealed class RunCapabilities
{
    /// <summary>Nothing: no secrets, codes or mail, and no workspace.</summary>
    public static RunCapabilities None { get; } = new();

    public IReadOnlyDictionary<string, string> Secrets { get; init; } = new Dictionary<string, string>();

    public IAuthenticatorCodes AuthenticatorCodes { get; init; } = new AuthenticatorCodes(new Dictionary<string, string>());

    public IEmailIntegrations Email { get; init; } = NoEmailIntegrations.Instance;

    /// <summary>The run's agent workspace; null outside a run.</summary>
    public string? RunWorkspace { get; init; }
}
