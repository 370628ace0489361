namespace BridaVan.Configuration;

/// <summary>
/// One entry of <c>IConfigurationProvider.Variables</c>: an environment variable a provider
/// reads, with its help line. Lives here so providers can declare variables and <c>BridaVan.Core</c> can
/// gather them, without either depending on the other.
/// </summary>
/// <param name="Name">The variable as it appears in the environment, including any prefix of its source.</param>
/// <param name="Help">One line for a catalog to show.</param>
public sealed record DeclaredVariable(string Name, string Help);
