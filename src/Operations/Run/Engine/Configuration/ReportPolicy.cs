using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// When the run report site is generated and auto-opened.
/// </summary>
public enum ReportPolicy
{
    /// <summary>Generate and open after every run.</summary>
    [JsonStringEnumMemberName("always")]
    Always,

    /// <summary>Only when a test fails.</summary>
    [JsonStringEnumMemberName("failures")]
    Failures,

    /// <summary>Never.</summary>
    [JsonStringEnumMemberName("never")]
    Never,
}
