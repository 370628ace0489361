using System.Diagnostics;
using System.Reflection;
using System.Text;
using OpenTelemetry;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace BridaVan.Telemetry;

/// <summary>
/// Builds the application-owned OpenTelemetry <see cref="TracerProvider"/> that exports the
/// SDK's <see cref="BridaVan.Telemetry.OtelSetup.ActivitySource"/> spans over OTLP/HTTP to Dynatrace.
/// The SDK does not run this automatically; the host calls <see cref="Setup"/> and disposes the result.
/// </summary>
public static class OtelSetup
{
    /// <summary>
    /// The shared <see cref="ActivitySource"/> every SDK span is created on. Kept as a public
    /// static so the provider built by <see cref="Setup"/> can subscribe to exactly the SDK's source.
    /// </summary>
    public static ActivitySource ActivitySource { get; } = new("BridaVan.Sdk", SdkVersion.Version);

    /// <summary>
    /// Builds the OTLP/HTTP exporter pipeline. Always returns <c>null</c> when
    /// <see cref="OtelOptions.Enabled"/> is false. Otherwise builds and returns the
    /// <see cref="TracerProvider"/>.
    /// </summary>
    /// <param name="options">Optional explicit options; when null, use
    /// <see cref="OtelOptions.FromEnvironment"/>.</param>
    /// <returns>The configured tracer provider, or null when disabled.</returns>
    public static TracerProvider? Setup(OtelOptions? options = null)
    {
        // Validate runs before the Enabled check, but both checks depend on Enabled, so disabled
        // options never throw.
        options ??= OtelOptions.FromEnvironment();
        options.Validate();
        if (!options.Enabled)
        {
            return null;
        }

        List<KeyValuePair<string, object>> resourceAttributes = new();
        // The workspace attribute is added only when set, so no empty attribute is sent.
        if (options.WorkspaceId is { } workspaceId) {
            resourceAttributes.Add(new("bridavan.workspace.id", workspaceId));
        }
        // Basic auth takes base64 of "user:secret"; for user "a" and secret "b", "a:b" encodes to
        // "YWI6Yg==".
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{options.User}:{options.Secret}"));
        return Sdk.CreateTracerProviderBuilder()
            .ConfigureResource(resource => resource.AddService(
                    serviceName: options.ServiceName,
                    serviceVersion: options.ServiceVersion
                )
                .AddAttributes(resourceAttributes))
            .AddSource(ActivitySource.Name)
            .AddOtlpExporter(exporter =>
            {
                // HTTP/protobuf is forced because the exporter can also default to gRPC, and the
                // endpoint is expected to be OTLP/HTTP.
                exporter.Protocol = OpenTelemetry.Exporter.OtlpExportProtocol.HttpProtobuf;
                if (options.Endpoint is { } endpoint)
                {
                    // The Uri constructor throws on a malformed endpoint string, and that happens
                    // while the provider is being built.
                    exporter.Endpoint = new(endpoint);
                }
                // The exporter reads Headers as comma-separated key=value pairs, so the whole
                // value becomes a single Authorization header.
                exporter.Headers = $"Authorization=Basic {encoded}";
            })
            .Build();
    }
}

/// <summary>
/// Reads the informational version of the SDK assembly, without any <c>+</c> build metadata,
/// so the ActivitySource and the telemetry service version report one consistent identity.
/// </summary>
internal static class SdkVersion
{
    public static string Version { get; } = GetVersion();

    private static string GetVersion()
    {
        try
        {
            var assembly = typeof(SdkVersion).Assembly;
            string? informational = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrEmpty(informational))
            {
                // Example: "1.4.0+abc123" becomes "1.4.0", so builds from different commits report
                // the same version.
                int plus = informational.IndexOf('+', StringComparison.Ordinal);
                return plus >= 0 ? informational[..plus] : informational;
            }
            return assembly.GetName().Version?.ToString() ?? "unknown";
        }
        catch (Exception)
        {
            // Reflection failure must not break static initialization, since ActivitySource and
            // the options defaults read this value.
            return "unknown";
        }
    }
}
