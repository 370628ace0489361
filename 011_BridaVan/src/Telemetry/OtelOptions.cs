using BridaVan.App;

namespace BridaVan.Telemetry;

/// <summary>Resolved options for the OpenTelemetry export.</summary>
public sealed class OtelOptions
{
    /// <summary>Whether the export is active. Off by default: no network I/O unless opted in.</summary>
    public bool Enabled { get; set; }

    /// <summary>Basic-auth username for the collector endpoint.</summary>
    public string? User { get; set; }

    /// <summary>Basic-auth token for the collector endpoint.</summary>
    public string? Secret { get; set; }

    /// <summary>OTLP/HTTP endpoint; <c>null</c> selects the OpenTelemetry default.</summary>
    public string? Endpoint { get; set; }

    /// <summary>
    ///     Identifier emitted as the <c>bridavan.workspace.id</c> OTel resource attribute.
    ///     <c>null</c> emits nothing.
    /// </summary>
    public string? WorkspaceId { get; set; }

    /// <summary>
    ///     Checks that the options would actually produce a working export: when
    ///     <see cref="Enabled">enabled</see>, both the basic-auth <see cref="User">user</see> and
    ///     <see cref="Secret">secret</see> must be set. Throws rather than silently shipping an
    ///     export the collector would reject.
    /// </summary>
    /// <exception cref="ConfigurationException">Enabled without a user and secret.</exception>
    public void Validate()
    {
        // Only null is rejected. When Enabled is false, neither field is checked.
        if (Enabled && User is null)
        {
            // User is checked first, so when both are missing only User is named in the error.
            throw new ConfigurationException(
                "OtelOptions.User is required when OpenTelemetry is enabled.");
        }

        if (Enabled && Secret is null)
        {
            throw new ConfigurationException(
                "OtelOptions.Secret is required when OpenTelemetry is enabled.");
        }
    }

    /// <summary>
    /// Becomes the service.name resource attribute through AddService in OtelSetup.
    /// </summary>
    public string ServiceName { get; set; } = "bridavan-dotnet-sdk";

    /// <summary>
    /// Defaults to the same version string as the SDK's ActivitySource.
    /// </summary>
    public string ServiceVersion { get; set; } = AppVersion.Version;
}
