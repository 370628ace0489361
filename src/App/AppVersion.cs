using System.Net.Http.Headers;
using System.Reflection;

namespace BridaVan.App;

/// <summary>
/// Versão e identidade do app (SDK) para chamadas HTTP de saída.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Product token of the User-Agent; the version, when one survives, follows it after a slash.
    /// </summary>
    public const string ProductName = "BridaVan";

    /// <summary>O header definido pela RFC 9110 para identificar o cliente.</summary>
    public const string UserAgentHeader = "User-Agent";

    /// <summary>A versão de produto do assembly.</summary>
    public static string Version { get; } = Read();

    /// <summary>
    /// O produto <see cref="ProductName"/> com a <see cref="Version"/> do assembly.
    /// </summary>
    public static ProductInfoHeaderValue UserAgent { get; } = CreateUserAgent(Version);

    /// <summary>
    /// Monta o produto com a versão dada; se a versão não vira valor de header válido,
    /// o produto vai sem versão.
    /// </summary>
    internal static ProductInfoHeaderValue CreateUserAgent(string version)
    {
        // The version can come from assembly metadata, so it may hold characters a product token
        // refuses; the constructor then throws FormatException.
        try
        {
            return new ProductInfoHeaderValue(ProductName, version);
        }
        catch (FormatException)
        {
            return new ProductInfoHeaderValue(ProductName, null);
        }
    }

    private static string Read()
    {
        try
        {
            var assembly = typeof(AppVersion).Assembly;

            // The informational version is preferred over the numeric assembly version because it
            // can carry pre-release labels such as "-beta".
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(version))
            {
                // Build metadata (`+sha`) é SemVer-legal, mas o header nunca pode carregá-la.
                var plus = version.IndexOf('+', StringComparison.Ordinal);
                // Example: "1.4.0-beta+abc123" becomes "1.4.0-beta".
                return plus >= 0 ? version[..plus] : version;
            }

            // Falls back to the four-part assembly version, or "unknown" when even that is absent.
            return assembly.GetName().Version?.ToString() ?? "unknown";
        }
        catch (Exception ex) when (Internal.Boundary.Tolerates(ex))
        {
            // A failure here would break the static initializer and make the whole type unusable,
            // so it degrades to "unknown".
            return "unknown";
        }
    }
}
