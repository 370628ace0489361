using BridaVan.Internal;

namespace BridaVan.Telemetry;

/// <summary>
/// Configuration for exporting OpenTelemetry spans to Dynatrace over OTLP/HTTP.
/// Off by default - the SDK exports nothing unless <see cref="Enabled"/> is true.
/// </summary>
public sealed class OtelOptions
{
    /// <summary>
    /// Master switch. Default false - the SDK exports nothing unless this is true.
    /// Read from the BRIDAVAN__OTEL_ENABLED environment variable.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The Dynatrace ingest username. Required when <see cref="Enabled"/> is true. Read from
    /// the BRIDAVAN__OTEL_USER environment variable.
    /// </summary>
    public string? User { get; set; }

    /// <summary>
    /// The API token. Required when <see cref="Enabled"/> is true. Read from the
    /// BRIDAVAN__OTEL_SECRET environment variable.
    /// </summary>
    public string? Secret
    {
        // Holds the token in plain form; it is only combined with User into the basic-auth header
        // when Setup builds the exporter.
        get; set;
    }

    /// <summary>
    /// The service.name resource attribute, e.g. bridavan-dotnet-sdk.
    /// </summary>
    public string ServiceName { get; set; } = "bridavan-dotnet-sdk";

    /// <summary>
    /// The service.version resource attribute; defaults to the SDK version.
    /// </summary>
    public string ServiceVersion { get; set; } = SdkVersion.Version;

    /// <summary>
    /// Written as the bridavan.workspace.id resource attribute when set.
    /// Read from the BRIDAVAN_WORKSPACE_ID environment variable.
    /// </summary>
    public string? WorkspaceId { get; set; } = EnvReader.Get("BRIDAVAN_WORKSPACE_ID");

    /// <summary>
    /// The OTLP/HTTP base endpoint. When null, the OTLP exporter's default endpoint
    /// is used. Read from the BRIDAVAN__OTEL_ENDPOINT environment variable.
    /// </summary>
    public string? Endpoint { get; set; }

    /// <summary>
    /// Creates <see cref="OtelOptions"/> from the BRIDAVAN__OTEL_* environment variables
    /// described on each property, e.g. BRIDAVAN__OTEL_ENABLED, BRIDAVAN__OTEL_USER, BRIDAVAN__OTEL_SECRET, BRIDAVAN__OTEL_ENDPOINT.
    /// </summary>
    /// <returns>The populated options.</returns>
    public static OtelOptions FromEnvironment()
    {
        // Any variable left unset falls back to the same default as the matching property
        // initializer, so FromEnvironment and a plain new OtelOptions() agree except for Enabled,
        // User, Secret and Endpoint.
        OtelOptions options = new()
        {
            Enabled = EnvReader.Resolve(null, "BRIDAVAN__OTEL_ENABLED", false),
            User = EnvReader.Get("BRIDAVAN__OTEL_USER") ?? null,
            Secret = EnvReader.Get("BRIDAVAN__OTEL_SECRET") ?? null,
            ServiceName = EnvReader.Get("BRIDAVAN__OTEL_SERVICE_NAME") ?? "bridavan-dotnet-sdk",
            ServiceVersion = EnvReader.Get("BRIDAVAN__OTEL_SERVICE_VERSION") ?? SdkVersion.Version,
            Endpoint = EnvReader.Get("BRIDAVAN__OTEL_ENDPOINT") ?? null,
        };
        return options;
    }

    /// <summary>
    /// Throws a <see cref="ConfigurationException"/> when <see cref="Enabled"/> is true but
    /// <see cref="User"/> or <see cref="Secret"/> is missing.
    /// </summary>
    public void Validate()
    {
        // Only null counts as missing here; an empty user still passes and yields a header with an
        // empty name.
        if (Enabled && User is null)
        {
            throw new ConfigurationException(
                "OtelOptions.User is required when OpenTelemetry is enabled. Set the BRIDAVAN__OTEL_USER environment variable.");
        }

        // Checked separately from User so the message names the exact variable that must be set.
        if (Enabled && Secret is null)
        {
            throw new ConfigurationException(
                "OtelOptions.Secret is required when OpenTelemetry is enabled. Set the BRIDAVAN__OTEL_SECRET environment variable.");
        }
    }
}
