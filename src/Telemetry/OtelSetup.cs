using System.Diagnostics;
using System.Text;
using BridaVan.App;
using OpenTelemetry;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace BridaVan.Telemetry;

/// <summary>
///     Builds the SDK's own <see cref="TracerProvider"/>, OTLP-exporting to the configured
///     endpoint under a dedicated <see cref="ActivitySource"/> — fully decoupled from whatever
///     the host application configures, so the host never inherits the BridaVan exporter by
///     accident. Call from <c>Main</c> and keep the provider in a <c>using</c> so it is disposed
///     (flushing buffered spans) on exit:
///     <code>
/// using var tracerProvider = OtelSetup.Setup(options.Otel);
/// </code>
/// </summary>
public static class OtelSetup
{
    /// <summary>
    ///     Validates the options and builds the provider; returns <c>null</c> when the export is
    ///     not enabled. The configured <see cref="OtelOptions.WorkspaceId"/>, if any, becomes the
    ///     <c>bridavan.workspace.id</c> resource attribute.
    /// </summary>
    public static TracerProvider? Setup(OtelOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validate runs even when export is disabled, but it only throws for enabled options, so a
        // disabled configuration always returns null below.
        options.Validate();

        if (!options.Enabled)
        {
            return null;
        }

        var resourceAttributes = new List<KeyValuePair<string, object>>();
        if (options.WorkspaceId is { } workspaceId)
        {
            resourceAttributes.Add(new("bridavan.workspace.id", workspaceId));
        }

        // Validate has already thrown if export is enabled without a user or secret, so both are
        // set here. The header value is Base64 of the UTF-8 text "user:secret", for example "u:p"
        // becomes "dTpw".
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{options.User}:{options.Secret}"));
        return Sdk.CreateTracerProviderBuilder()
            .ConfigureResource(resource => resource
                .AddService(options.ServiceName, serviceVersion: options.ServiceVersion)
                .AddAttributes(resourceAttributes))
            .AddSource(ActivitySource.Name)
            .AddOtlpExporter(exporter =>
            {
                exporter.Protocol = OpenTelemetry.Exporter.OtlpExportProtocol.HttpProtobuf;
                // When no endpoint is configured, the exporter keeps its own default endpoint.
                if (options.Endpoint is { } endpoint)
                {
                    // A malformed endpoint string makes the Uri constructor throw
                    // UriFormatException.
                    exporter.Endpoint = new(endpoint);
                }

                // The exporter parses Headers as a comma-separated key=value list, so this sends a
                // single Authorization header.
                exporter.Headers = $"Authorization=Basic {encoded}";
            })
            .Build();
    }

    /// <summary>The SDK's own trace source.</summary>
    public static ActivitySource ActivitySource { get; } = new("BridaVan.Sdk", AppVersion.Version);
}
