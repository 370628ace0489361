using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Persistence;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Projects.Extending;

/// <summary>A Tool Store tool of the project as it is listed: on or off, and its setup fields without secrets.</summary>
/// <param name="Id">The tool's id, such as <c>sql_database</c>.</param>
/// <param name="Name">Its name on the Store's card.</param>
/// <param name="Enabled">Whether the project's runs offer it to the agent.</param>
/// <param name="Config">Its setup fields by key; a secret field reads <see cref="McpServerEntry.MaskedValue"/> when set.</param>
public sealed record StoreToolEntry(string Id, string Name, bool Enabled, IReadOnlyDictionary<string, string> Config);

/// <summary>The Tool Store tools of the project, in its <c>utils/tools.json</c>.</summary>
public static class ProjectStoreTools
{
    /// <summary>The project's <c>utils/tools.json</c>.</summary>
    public static ToolsConfig Read(ProjectRoot root) => ToolsConfig.Load(root.Path);

    /// <summary>Every optional tool of the Store, as the project has it.</summary>
    public static IReadOnlyList<StoreToolEntry> List(ProjectRoot root)
    {
        var config = Read(root);
        return [.. ToolCatalog.Entries.Where(e => e.Kind == ToolKind.Optional).Select(e => EntryOf(e, config))];
    }

    /// <summary>Saves one tool's switch and setup, as the Store's editor gives them; answers the configuration saved.</summary>
    public static async Task<ToolsConfig> SaveAsync(ProjectRoot root, ToolCatalogEntry tool, bool enabled,
        IReadOnlyDictionary<string, string> config, CancellationToken cancellationToken = default)
    {
        using (await ProjectFileStore.HoldWritesAsync(root, cancellationToken).ConfigureAwait(false))
        {
            var saved = Read(root).With(tool.Id, new ToolSetting(enabled, new Dictionary<string, string>(config)));
            saved.Save(root.Path);
            return saved;
        }
    }

    /// <summary>
    /// Turns a tool on or off and changes its setup fields by key; an empty value clears a field, and fields left out
    /// keep their values. A secret field is refused: the user sets it up in BridaVan Desktop. A tool that is on needs
    /// its required fields.
    /// </summary>
    public static async Task<StoreToolEntry> SetAsync(ProjectRoot root, string toolId, bool enabled,
        IReadOnlyDictionary<string, string> changes, CancellationToken cancellationToken = default)
    {
        var tool = ToolCatalog.Find(toolId) is { Kind: ToolKind.Optional } found
            ? found
            : throw ProjectOperationException.Refused(ProjectRefusal.NotFound,
                $"The Tool Store has no tool '{toolId}'. It has {string.Join(", ", ToolCatalog.Entries.Where(e => e.Kind == ToolKind.Optional).Select(e => e.Id))}.");
        var values = new Dictionary<string, string>(Read(root).ConfigOf(tool.Id));
        foreach (var (key, value) in changes)
        {
            var field = tool.ConfigFields.FirstOrDefault(f => f.Key == key)
                ?? throw new ArgumentException($"The tool {tool.Id} has no field '{key}'. It has {string.Join(", ", tool.ConfigFields.Select(f => f.Key))}.");
            if (field.Kind == StoreToolConfigFieldKind.Secret)
                throw ProjectOperationException.Refused(ProjectRefusal.AccessDenied,
                    $"The field {key} is a secret: the user sets it up in BridaVan Desktop.");
            if (value.Length == 0) values.Remove(key);
            else values[key] = value;
        }

        if (enabled && ToolConfigValidation.FirstError(tool.ConfigFields, values) is { } error)
            throw new ArgumentException(error);
        var saved = await SaveAsync(root, tool, enabled, values, cancellationToken).ConfigureAwait(false);
        return EntryOf(tool, saved);
    }

    private static StoreToolEntry EntryOf(ToolCatalogEntry tool, ToolsConfig config)
    {
        var values = config.ConfigOf(tool.Id);
        var shown = values.ToDictionary(kv => kv.Key, kv =>
            tool.ConfigFields.Any(f => f.Key == kv.Key && f.Kind == StoreToolConfigFieldKind.Secret) ? McpServerEntry.MaskedValue : kv.Value);
        return new StoreToolEntry(tool.Id, tool.Name, config.IsEnabled(tool.Id, tool.Kind), shown);
    }
}
