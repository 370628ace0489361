namespace BridaVan.Operations.Run.Engine.Configuration;

using System.Text.Json.Serialization;

/// <summary>
/// Serialized as lowercase strings, so settings files hold "always", "failures" or "never".
/// </summary>
public enum ReportPolicy
{
  [JsonStringEnumMemberName("always")]
  Always,

  [JsonStringEnumMemberName("failures")]
  Failures,

  [JsonStringEnumMemberName("never")]
  Never
}
