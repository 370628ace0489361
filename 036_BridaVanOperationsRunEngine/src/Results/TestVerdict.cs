using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Results;

public sealed record TestVerdict(
    int SchemaVersion,
    string Test,
    string File,
    string Status,
    string? Reason,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt)
{
    /// <summary>
    /// Bump this only with a schema change, since a verdict carrying any other number is to be
    /// distrusted.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    // CamelCase property names, indented output.
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>Wall time the verdict covers.</summary>
    [JsonIgnore]
    public TimeSpan Duration => EndedAt - StartedAt;
}
