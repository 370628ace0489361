using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// The state and usage of one test's execution report, stored beside
/// the test result.
/// </summary>
/// <param name="SchemaVersion">
/// Schema version of this exact JSON shape.
/// </param>
/// <param name="State">Latest production state.</param>
/// <param name="WrittenAt">When this JSON row was last written.</param>
/// <param name="Model">Solver id that answered, if any.</param>
/// <param name="InputTokens">Prompt tokens.</param>
/// <param name="OutputTokens">Completion tokens.</param>
/// <param name="CacheReadTokens">Cached tokens read.</param>
/// <param name="CacheWriteTokens">Tokens written to cache.</param>
/// <param name="Cost">Session cost, if known.</param>
/// <param name="Error">Coarse failure text, if any.</param>
public sealed record ExecutionReportSidecar(
    int SchemaVersion,
    ExecutionReportState State,
    DateTimeOffset WrittenAt,
    string? Model = null,
    long InputTokens = 0,
    long OutputTokens = 0,
    long CacheReadTokens = 0,
    long CacheWriteTokens = 0,
    decimal? Cost = null,
    string? Error = null)
{
    /// <summary>The current on-disk shape.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Sidecar suffix.</summary>
    public const string FileSuffix = "_report.json";

    /// <summary>Sibling prose suffix.</summary>
    public const string ReportSuffix = "_report.md";

    /// <summary>
    /// Camel-case names, string enums and omitted nulls set the on-disk shape; changing any of them
    /// breaks reading files already written under the same schema version.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>Where the sidecar goes, beside the test result.</summary>
    public static string PathFor(string workspace, string testName) =>
        Path.Combine(workspace, testName, testName + FileSuffix);

    /// <summary>Where the solver's prose goes.</summary>
    public static string ReportPathFor(string workspace, string testName) =>
        Path.Combine(workspace, testName, testName + ReportSuffix);

    /// <summary>Write atomically.</summary>
    public void Write(string workspace, string testName)
    {
        // Both the sidecar and the prose report sit in a folder named after the test, inside the
        // workspace.
        string path = PathFor(workspace, testName);
        // The test's folder may not exist yet when the report state is first recorded.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a sibling temp file and then moving it means a reader sees either the old
        // file or the complete new one, never a half-written file.
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Read, or null if absent or unreadable.</summary>
    public static ExecutionReportSidecar? TryRead(string workspace, string testName)
    {
        string path = PathFor(workspace, testName);
        try
        {
            // A missing file yields null without throwing; a file that exists but holds the JSON
            // literal null also deserializes to null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ExecutionReportSidecar>(File.ReadAllText(path), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable or malformed sidecars are treated as absent, so callers handle them as if
            // no report state exists yet.
            return null;
        }
    }
}
