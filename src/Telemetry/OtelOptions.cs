using BridaVan.App;
using BridaVan.Internal;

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

    /// <summary>
    /// Creates <see cref="OtelOptions"/> from the BRIDAVAN__OTEL_* environment variables
    /// (BRIDAVAN__OTEL_ENABLED, _USER, _SECRET, _ENDPOINT, _SERVICE_NAME, _SERVICE_VERSION) and
    /// BRIDAVAN_WORKSPACE_ID; unset ones keep the property defaults.
    /// </summary>
    public static OtelOptions FromEnvironment() => new()
    {
        Enabled = EnvReader.Resolve(null, "BRIDAVAN__OTEL_ENABLED", false),
        User = EnvReader.Get("BRIDAVAN__OTEL_USER"),
        Secret = EnvReader.Get("BRIDAVAN__OTEL_SECRET"),
        Endpoint = EnvReader.Get("BRIDAVAN__OTEL_ENDPOINT"),
        ServiceName = EnvReader.Get("BRIDAVAN__OTEL_SERVICE_NAME") ?? "bridavan-dotnet-sdk",
        ServiceVersion = EnvReader.Get("BRIDAVAN__OTEL_SERVICE_VERSION") ?? AppVersion.Version,
        WorkspaceId = EnvReader.Get("BRIDAVAN_WORKSPACE_ID"),
    };
}
