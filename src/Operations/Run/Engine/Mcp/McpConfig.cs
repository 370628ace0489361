using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Configuration;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine.Mcp;

/// Project-scoped MCP server connections, stored in utils/mcp.json.
/// A checked-in server file with no local secrets holds nothing but keyring
/// references, which travel safely into published suites.
public sealed class McpConfig
{
    /// <summary>
    /// PathOf builds this same location with the platform separator, so keep the two in step.
    /// </summary>
    public const string RelativePath = "utils/mcp.json";

    /// <summary>
    /// The converter applies to header dictionaries, so secret references are written as
    /// {"type":"secret","path":…} objects rather than plain strings.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new SecretRefDictionaryConverter() }
    };

    public IReadOnlyList<McpServerConfig> Servers { get; init; } = [];

    public static McpConfig Load(string projectRoot)
    {
        var path = PathOf(projectRoot);
        // A missing file is not an error; the project simply has no servers.
        if (!File.Exists(path))
        {
            return new McpConfig();
        }

        try
        {
            // Entries lacking a name or URL are dropped without notice. Missing fields default to
            // transport "sse", enabled, and failures ignored.
            var dto = JsonSerializer.Deserialize<FileDto>(File.ReadAllText(path), JsonOptions);
            return new McpConfig
            {
                Servers = (dto?.Servers ?? [])
                    .Where(s => !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.Url))
                    .Select(s => new McpServerConfig
                    {
                        Name = s.Name!,
                        Url = s.Url!,
                        Transport = s.Transport ?? "sse",
                        Enabled = s.Enabled ?? true,
                        IgnoreFailure = s.IgnoreFailure ?? true,
                        Headers = s.Headers ?? []
                    })
                    .ToList()
            };
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like a missing file. Only JsonException is caught, so I/O
            // errors still propagate.
            return new McpConfig();
        }
    }

    public void Save(string projectRoot)
    {
        // Empty headers and the default IgnoreFailure of true become null, so WhenWritingNull
        // omits them. Load restores the same defaults.
        var dto = new FileDto(
            Servers
                .Select(s => new ServerDto(
                    s.Name, s.Url, s.Transport, s.Enabled,
                    s.Headers.Count > 0 ? new Dictionary<string, string>(s.Headers) : null,
                    s.IgnoreFailure ? null : false))
                .ToList());

        var path = PathOf(projectRoot);
        // Creates utils/ so the first save in a fresh project succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(dto, JsonOptions));
    }

    static string PathOf(string projectRoot) => Path.Combine(projectRoot, "utils", "mcp.json");

    sealed record FileDto(List<ServerDto> Servers);

    sealed record ServerDto(
        string? Name, string? Url, string? Transport, bool? Enabled,
        Dictionary<string, string>? Headers, bool? IgnoreFailure = null);
}

/// One configured MCP server. Transport "sse" or "http" (Streamable HTTP).
public sealed record McpServerConfig
{
    public required string Name { get; init; }
    public required string Url { get; init; }
    public string Transport { get; init; } = "sse";
    public bool Enabled { get; init; } = true;
    public bool IgnoreFailure { get; init; } = true;
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();

    /// Headers with secret:// references resolved and ${ENV_VAR} substituted — the
    /// real request headers, never persisted.
    public McpServerConfig ResolveEnvironment(IReadOnlyDictionary<string, string>? secrets = null) =>
        this with
        {
            Headers = SecretRef.ResolveAll(Headers, secrets ?? new Dictionary<string, string>())
                .ToDictionary(h => h.Key, h => EnvVarSubstitution.Substitute(h.Value, secrets))
        };
}
