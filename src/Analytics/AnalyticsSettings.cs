using System;
using Microsoft.Extensions.Configuration;

namespace BridaVan.Analytics;

/// <summary>
/// Where the numbers are sent. Without a project key and a host nothing leaves the
/// device: no code path can fall back to a default.
/// </summary>
public sealed record AnalyticsSettings(string? ProjectKey, Uri? Host)
{
    /// <summary>
    /// A host that is not an absolute https URI becomes null, which leaves the settings
    /// unconfigured.
    /// </summary>
    public static AnalyticsSettings From(IConfiguration configuration)
    {
        var section = configuration.GetSection(Section);
        var raw = section["Host"];

        return new AnalyticsSettings(
            section["ProjectKey"],
            Uri.TryCreate(raw, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps ? parsed : null
        );
    }

    public const string Section = "Analytics";

    /// <summary>Events need both a key and a destination.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ProjectKey) && Host is not null;
}
