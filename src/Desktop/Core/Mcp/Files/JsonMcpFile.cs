using BridaVan.Shared.IO;
using BridaVan.Shared.Mcp;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVan.Desktop.Core.Mcp.Files;

/// <summary>
/// A client settings file which is JSON, where the server lives under one key: every client file
/// that matters, bar Codex.
/// </summary>
public sealed class JsonMcpFile(
    string path,
    string topKey = "mcpServers",
    IReadOnlyDictionary<string, JsonNode>? shape = null) : IMcpFile
{
    /// <summary>
    /// Written indented so that the user's file stays readable after an edit.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <inheritdoc />
    public string Path => path;

    /// <inheritdoc />
    public string? Command()
        => (string?)Read()?[topKey]?["bridavan"]?["command"];

    /// <inheritdoc />
    public void Write(McpEntry entry)
    {
        var root = Read() ?? new JsonObject();
        // A missing top key, or one holding a non-object, is replaced by an empty object.
        if (root[topKey] is not JsonObject servers)
        {
            servers = new JsonObject();
            root[topKey] = servers;
        }

        var body = new JsonObject
        {
            ["command"] = entry.Command,
            ["args"] = new JsonArray(McpEntry.Args.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray()),
        };

        // Shape values are cloned because one JsonNode cannot have two parents, and the same shape
        // is reused on every write.
        foreach (var (key, value) in shape ?? new Dictionary<string, JsonNode>())
        {
            body[key] = value.DeepClone();
        }

        // Any existing bridavan entry is replaced whole, so keys left over from an older shape are
        // dropped.
        servers["bridavan"] = body;

        // The user's own config carries a great deal more than this; it is written carefully.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        AtomicFile.WriteAllText(path, root.ToJsonString(Indented));
    }

    /// <inheritdoc />
    public void Remove()
    {
        var root = Read();
        // The file is rewritten only when an entry was actually removed; a missing file or key
        // writes nothing.
        if (root?[topKey] is not JsonObject servers || !servers.Remove("bridavan"))
        {
            return;
        }

        AtomicFile.WriteAllText(path, root.ToJsonString(Indented));
    }

    private JsonObject? Read()
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var text = File.ReadAllText(path);

            // Comments and trailing commas are accepted when reading, but the file is written back
            // without them. A root that is not an object reads as null.
            return JsonNode.Parse(
                text,
                documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                as JsonObject;
        }
        catch (JsonException)
        {
            // Overwriting what could mean the user's whole config; BridaVan writes nothing instead.
            throw new InvalidDataException(path + " is no JSON BridaVan can read. Fix it in the client, then try again.");
        }
    }
}
