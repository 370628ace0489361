using System.Text.Json;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine.Mcp;

/// <summary>
/// The project's configured MCP servers — <c>utils/mcp.json</c>. Pure configuration; nothing
/// connects from this file alone.
/// </summary>
public sealed class McpConfig
{
    /// <summary>
    /// Kept in step by hand with PathOf, which builds the same "utils/mcp.json" location from its
    /// segments.
    /// </summary>
    public const string RelativePath = "utils/mcp.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        // Reuse the secret-ref dictionary converter so header values serialize/deserialize
        // as their raw `<vault:FQTN>` / `<env:VAR>` sigils instead of a typed object.
        Converters = { new SecretRefDictionaryConverter() }
    };

    public IReadOnlyList<McpServerConfig> Servers { get; init; } = Array.Empty<McpServerConfig>();

    public static McpConfig Load(string projectRoot)
    {
        var path = PathOf(projectRoot);
        // A missing file is the normal unconfigured case and loads as zero servers.
        if (!File.Exists(path))
        {
            return new McpConfig();
        }

        try
        {
            // A literal null document leaves dto null, which the ?? below turns into an empty
            // server list.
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
                        Headers = s.Headers ?? new Dictionary<string, string>()
                    })
                    .ToList()
            };
        }
        catch (JsonException)
        {
            // Malformed JSON degrades to no servers, so a broken file disables MCP instead of
            // breaking the run; I/O errors still propagate.
            return new McpConfig();
        }
    }

    public void Save(string projectRoot)
    {
        var dto = new FileDto(Servers.Select(s => new ServerDto(
            s.Name,
            s.Url,
            s.Transport,
            s.Enabled,
            s.Headers.Count > 0 ? new Dictionary<string, string>(s.Headers) : null)).ToList());
        var path = PathOf(projectRoot);
        // The "utils" folder may not exist yet on a first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(dto, JsonOptions));
    }

    private static string PathOf(string projectRoot) => Path.Combine(projectRoot, "utils", "mcp.json");

    // The file's shape — camelCase, indented; headers are a plain string-to-string map.
    private sealed record FileDto(List<ServerDto> Servers);

    private sealed record ServerDto(
        string Name,
        string Url,
        string Transport,
        bool? Enabled,
        Dictionary<string, string>? Headers);
}
