namespace BridaVan.Operations.Run.Engine.Tools;

using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Operations.Run.Engine.Totp;
using BridaVan.Tools;

/// <summary>
/// Tools that implement these hooks are handed codes, settings, secrets or the workspace by the
/// host before they are used.
/// </summary>
public interface IAuthenticatorCodesConsumer
{
  void UseAuthenticatorCodes(IAuthenticatorCodes codes);
}

public interface IConfigOptionsProvider
{
  IReadOnlyList<string> ConfigOptionsFor(string key);
}

/// <summary>
/// Returns whether the configuration works, together with a message to show.
/// </summary>
public interface IConfigTestable
{
  ValueTask<(bool, string)> TestConfigAsync(IReadOnlyDictionary<string, string> config, CancellationToken cancellationToken = default);
}

public interface IConfigurableTool
{
  void Configure(IReadOnlyDictionary<string, string> config);
}

public interface IEmailIntegrationsConsumer
{
  void UseEmailIntegrations(IEmailIntegrations integrations);
}

/// <summary>
/// A tool that expands into several concrete tools.
/// </summary>
public interface IExpandingTool
{
  IReadOnlyList<Tool> Expand();
}

public interface IRunWorkspaceConsumer
{
  void UseRunWorkspace(string workspace);
}

public interface ISecretsConsumer
{
  void UseSecrets(IReadOnlyDictionary<string, string> secrets);
}
