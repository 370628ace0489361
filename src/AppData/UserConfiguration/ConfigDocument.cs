using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Configuration;

namespace BridaVan.AppData.UserConfiguration;

/// <summary>
/// A settings document as text: the configuration's raw tree with the <c>version</c> of its shape beside it. Keys the
/// catalog does not know (a project's <c>testsPath</c>) travel along untouched.
/// </summary>
internal static class ConfigDocument
{
    /// <summary>The shape this version writes and the newest it reads.</summary>
    public const int Version = 1;

    private const string VersionKey = "version";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The document as a configuration; the catalog's defaults for no document.</summary>
    /// <exception cref="ConfigDocumentInvalidException">The text is no JSON object.</exception>
    /// <exception cref="ConfigDocumentNewerException">A newer version wrote it.</exception>
    public static Config Read(ConfigSchema catalog, string? text, string origin) =>
        Config.FromRaw(catalog, Raw(text, origin), null, origin);

    /// <summary>The document's tree without its version; empty for no document.</summary>
    public static JsonObject Raw(string? text, string origin)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        JsonObject raw;
        try
        {
            raw = JsonNode.Parse(text) as JsonObject ?? throw new ConfigDocumentInvalidException(origin, "it is not a JSON object", null);
        }
        catch (JsonException exception)
        {
            throw new ConfigDocumentInvalidException(origin, exception.Message, exception);
        }

        if (raw[VersionKey] is JsonValue value && value.TryGetValue<int>(out var version) && version > Version)
        {
            throw new ConfigDocumentNewerException(origin, version, Version);
        }

        raw.Remove(VersionKey);
        return raw;
    }

    /// <summary>The tree as the document's text, stamped with this version.</summary>
    public static string Write(JsonObject raw)
    {
        var document = new JsonObject { [VersionKey] = Version };
        foreach (var (key, value) in raw)
        {
            document[key] = value?.DeepClone();
        }

        return document.ToJsonString(Indented);
    }
}
