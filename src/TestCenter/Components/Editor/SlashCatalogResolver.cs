using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Domain;
using System.Collections.Concurrent;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>Resolves a project into the slash menu's call catalog: section files under <c>procedures/</c> → procedure calls, secrets → <c>${name}</c>, enabled tools and custom tools → tool calls. The enabled state is read through <see cref="ToolsConfig.Load"/> against the project's path. Custom tool names are scanned from the raw sources; scan results cache by file content, so a repeated query re-uses every unchanged file's answer.</summary>
public static class SlashCatalogResolver
{
    private const string CustomToolIcon = "code";
    private const string CustomToolNote = "custom";

    public static async Task<IReadOnlyList<SlashItem>> ResolveAsync(Project? project, ISecretStore secrets)
    {
        var items = new List<SlashItem>();
        // Kinds keep a fixed order, procedures then secrets then tools; sorting happens within
        // each kind only, so the list is never interleaved by name across kinds.
        items.AddRange(Procedures(project).ByLabel());
        items.AddRange((await SecretsAsync(secrets)).ByLabel());
        items.AddRange(Tools(project).ByLabel());
        return items;
    }

    private static IEnumerable<SlashItem> ByLabel(this IEnumerable<SlashItem> items) =>
        items.OrderBy(i => i.Label, StringComparer.OrdinalIgnoreCase);

    /// <summary>A project's top-level section files (<c>.md</c>), offered as procedure calls (<c>name[]</c>); nested files are not listed.</summary>
    private static IEnumerable<SlashItem> Procedures(Project? project) =>
        project?.Procedures is not { } procedures
            ? []
            : procedures.Nodes.OfType<Domain.File>()
                .Where(f => f.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                .Select(f => Path.GetFileNameWithoutExtension(f.Name))
                .Select(name => new SlashItem(
                    SlashKind.Procedure,
                    name,
                    "workflow",
                    $"`{name}[]`"));

    /// <summary>Only plain value secrets currently in the store are offered. Any tolerated store failure yields no entries, so the menu degrades to its remaining kinds.</summary>
    private static async Task<IEnumerable<SlashItem>> SecretsAsync(ISecretStore secrets)
    {
        // An unavailable store is skipped before listing, so it costs no call and raises nothing.
        if (!secrets.IsAvailable) return [];

        try
        {
            return (await secrets.ListAsync())
                .Where(s => s.Kind is SecretKind.Value)
                .Select(s => new SlashItem(
                    SlashKind.Secret,
                    s.Name,
                    "key-round",
                    $"`${{{s.Name}}}`"));
        }
        catch (Exception e) when (Boundary.Tolerates(e)) { return []; }
    }

    /// <summary>Enabled tools from the built-in catalog (per the project's tool configuration) plus a scan of the project's custom-tool sources. Each entry's <see cref="SlashItem.Insert"/> is the name in backticks.</summary>
    private static List<SlashItem> Tools(Project? project)
    {
        var items = new List<SlashItem>();

        foreach (var entry in ToolCatalog.Entries.Where(EnabledIn(LoadToolsConfig(project))))
            items.Add(new SlashItem(SlashKind.Tool, entry.Name, entry.Icon, $"`{entry.Name}`"));

        // Custom names are not checked against built-in names, so a custom tool sharing a
        // built-in's name shows twice, once with the "custom" note.
        foreach (var custom in CustomToolNamesOf(project))
            items.Add(new SlashItem(SlashKind.Tool, custom, CustomToolIcon, $"`{custom}`", CustomToolNote));

        return items;
    }

    /// <summary>
    /// Enablement is decided by the entry's id and kind; the name only labels the item.
    /// </summary>
    private static Func<ToolCatalogEntry, bool> EnabledIn(ToolsConfig config) => entry => config.IsEnabled(entry.Id, entry.Kind);

    /// <summary>Loads the project's tool configuration; without a project, or when loading fails in a tolerated way, defaults are used so the catalog degrades to the full built-in list rather than going empty.</summary>
    private static ToolsConfig LoadToolsConfig(Project? project)
    {
        // Defaults apply without a project, so the built-in tools still appear.
        if (project is null) return new ToolsConfig();

        try
        {
            return ToolsConfig.Load(project.FullPath);
        }
        catch (Exception e) when (Boundary.Tolerates(e)) { return new ToolsConfig(); }
    }

    /// <summary>All tool names declared in the project's custom-tool sources (<c>.cs</c> files in its loaded tree), de-duplicated across files; sources are read from disk per occurrence.</summary>
    private static IEnumerable<string> CustomToolNamesOf(Project? project)
    {
        // A project without a custom-tool tree, or no project, yields no custom entries rather
        // than failing.
        if (project?.CustomTools is not { } tools)
            return [];

        return tools.Nodes.OfType<Domain.File>()
            .Where(f => f.Name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            .SelectMany(f => NamesIn(f.FullPath))
            .Distinct(StringComparer.Ordinal);
    }

    /// <summary>Cache of tool names by path, checked against the source content so an unchanged file never re-runs the parse.</summary>
    private static readonly ConcurrentDictionary<string, (string Source, IReadOnlyList<string> Names)> NamesByPath = new(StringComparer.Ordinal);

    /// <summary>One source's registered tool names via <see cref="RoslynScriptLoader.ToolNames"/>; unreadable ⇒ none.</summary>
    private static IReadOnlyList<string> NamesIn(string path)
    {
        try
        {
            string source = System.IO.File.ReadAllText(path);
            // The whole file is read before the cache check, because the content comparison is
            // what proves a hit valid; a path whose file changed re-parses and overwrites its
            // entry.
            if (NamesByPath.TryGetValue(path, out var cached) && cached.Source == source) return cached.Names;

            var names = RoslynScriptLoader.ToolNames(source);
            // Last writer wins when two queries parse the same path at once; both store a parse of
            // the source they read, so either entry stays consistent with its own content.
            NamesByPath[path] = (Source: source, Names: names);
            return names;
        }
        catch (Exception e) when (Boundary.Tolerates(e)) { return []; }
    }
}
