using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// The Lucide icon for each node type — folders open/closed, test specs
/// distinguished by spec type, other recognized files by extension.
/// </summary>
public static class NodeIcons
{
    /// <summary>The icon name for a node, from its already-known spec kind.</summary>
    public static string For(Node node, Kind kind, bool expanded = false)
    {
        // Folders are decided before the kind is looked at, so any kind passed with a folder has
        // no effect.
        if (node is Folder)
        {
            return expanded ? "folder-open" : "folder";
        }

        // Design specs share the file-text icon with plain markdown files.
        return kind switch
        {
            Kind.TestCase => "play",
            Kind.Teardown => "circle-stop",
            Kind.Rules => "scale",
            Kind.Setup => "app-window",
            Kind.UiInformation => "file-text",
            _ => FallbackByExtension(node.Name),
        };
    }

    /// <summary>The icon name for a node, classifying the spec itself.</summary>
    public static string For(Node node, bool expanded = false) =>
        For(node, ProjectContextService.Classify(node), expanded);

    /// <summary>Icon for an "other recognized" file, by its extension.</summary>
    private static string FallbackByExtension(string name)
    {
        // Lowercased so that ".MD" or ".Json" still match. Any unlisted extension falls through to
        // the generic file icon.
        string n = name.ToLowerInvariant();
        if (n.EndsWith(".md"))
        {
            return "file-text";
        }

        if (n.EndsWith(".csv") || n.EndsWith(".json"))
        {
            return "file-code";
        }

        return "file";
    }
}
