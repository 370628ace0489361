using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Run.Headless;

/// <summary>The source of the app settings the CLI signs in with.</summary>
internal enum AppSettingsSource
{
    Machine,
    None,
    Ignored,
}

/// <summary>Signs in through the browser with the given app settings.</summary>
internal delegate Task<CliAuth0Outcome> CliBrowserSignIn(CliAppSettings settings, CancellationToken cancellationToken);

/// <summary>Whether the CLI may ask the user or runs unattended.</summary>
public enum CliMode
{
    Interactive,
    Ci,
}

/// <summary>Validates a model provider config.</summary>
internal delegate Task<global::BridaVan.Operations.Run.Engine.ModelProviderValidation> ModelCheck(global::BridaVan.Shared.ModelProviderConfig model, CancellationToken cancellationToken);

/// <summary>Reads a secret after showing a prompt.</summary>
internal delegate Task<string?> SecretReader(string prompt, CancellationToken cancellationToken);

/// <summary>How much the CLI prints.</summary>
public enum Verbosity
{
    Quiet,
    Normal,
    Verbose,
}
