using System.Text.Json.Nodes;
using BridaVan.Persistence;

namespace BridaVan.Configuration;

/// <summary>The outcome of an assignment.</summary>
/// <param name="Value">The setting's value after the change.</param>
/// <param name="Scope">The scope the whole change was written to.</param>
/// <param name="Shadowed">Values the change was applied over.</param>
public sealed record ConfigChange<T>(T Value, PersistenceScope Scope, IReadOnlyList<string> Shadowed);

/// <summary>An assignment's outcome without re-reading a value.</summary>
public sealed record ConfigWrite(IReadOnlyDictionary<string, PersistenceScope> Scopes, IReadOnlyList<string> Shadowed);

/// <summary>Export and import: one JSON file is the configuration as it stands.</summary>
public static class ConfigFile
{
    /// <summary>
    /// Everything as one readable document. Secrets are left out unless
    /// asked for: a secret never needs to travel in the file.
    /// </summary>
    public static string Export(Config config, bool includeSecrets)
    {
        var node = config.ToRaw();
        if (!includeSecrets)
        {
            // Only secret fields actually present in the document are removed.
            foreach (var field in config.Catalog.FieldsIn(node).Where(f => f.Secret))
            {
                JsonPath.Remove(node, field.Segments);
            }
            // Pruning drops objects left empty by the removals, so a section holding only secrets
            // vanishes from the export.
            JsonPath.Prune(node);
        }
        return node.ToJsonString(ConfigJson.Options);
    }

    /// <summary>
    /// Reads a file as a configuration layer. Unlike the store, this
    /// refuses what the file may not hold: an unknown setting in a
    /// declared section, a marker, a recorded value, a secret, or a
    /// value whose references do not check.
    ///
    /// Paths in sections that declare no fields are kept raw in
    /// <see cref="ConfigLayer.Unknown"/>.
    /// </summary>
    public static ConfigLayer Import(string json, ConfigSchema catalog, string origin)
    {
        JsonNode? document;
        try { document = JsonNode.Parse(json); }
        catch (System.Text.Json.JsonException exception)
        {
            throw new ConfigDocumentInvalidException(origin, exception.Message, exception);
        }
        var root = document as JsonObject
            ?? throw new ConfigDocumentInvalidException(origin, "it is not a JSON object", null);

        var unknown = new JsonObject();
        // Only paths the catalog does not know are looked at here; known fields are handled below.
        foreach (string path in JsonPath.LeafPaths(root).Where(p => catalog.Find(p) is null))
        {
            // The longest matching section key wins, so a nested section owns its paths rather
            // than its parent.
            var owner = catalog.Sections
                .Where(s => path == s.Key || path.StartsWith(s.Key + ".", StringComparison.Ordinal))
                .MaxBy(s => s.Key.Length);
            // A path under a section that declares fields is an error; a path under no section, or
            // under one without fields, is kept raw.
            if (owner is not null && catalog.Fields.Any(f => f.Section == owner.Key))
            {
                throw new UnknownSettingException(path);
            }
            string[] segments = path.Split('.');
            JsonPath.Set(unknown, segments, JsonPath.Get(root, segments)?.DeepClone());
        }

        var known = new JsonObject();
        foreach (var field in catalog.FieldsIn(root))
        {
            if (JsonPath.TryGet(root, field.Segments, out var imported))
            {
                CheckImported(field, imported, origin);
                JsonPath.Set(known, field.Segments, imported?.DeepClone());
            }
        }

        return new ConfigLayer(ConfigSource.Imported, known) { Unknown = unknown };
    }

    private static void CheckImported(ConfigField field, JsonNode? value, string origin)
    {
        // A null value is accepted without further checks, whatever the field's flags.
        if (value is null)
        {
            return;
        }
        if (field.Explicit)
        {
            throw new ConfigValueInvalidException(field.Path, origin, "is only set by a person, never by a file");
        }
        if (!field.Editable)
        {
            throw new ConfigValueInvalidException(field.Path, origin, "is recorded by BridaVan and cannot be set");
        }
        if (field.Secret)
        {
            throw new ConfigValueInvalidException(field.Path, origin, "is a secret, which a file never holds: set its variable, or store it with bridavan config set");
        }
        // Only string values can hold references; numbers, booleans and objects are not checked.
        if (value is JsonValue v && v.TryGetValue<string>(out var text))
        {
            field.CheckReferences(text, origin);
        }
    }
}
