using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Results;

/// <summary>
/// One completed unit's verdict.
/// </summary>
/// <param name="SchemaVersion">The file's schema version. A verdict whose version differs from
/// <see cref="CurrentSchemaVersion"/> is new enough that this build must not trust it.</param>
/// <param name="Test">The test's name.</param>
/// <param name="File">Absolute path of the file the unit ran.</param>
/// <param name="Status">One of the <see cref="TestResultStatus"/> words.</param>
/// <param name="Reason">The failure text, or null.</param>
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
