using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.TestCenter.Domain;

public class Folder : Node
{
    public IReadOnlyList<Node> Nodes { get; internal set; } = Array.Empty<Node>();

    internal Folder(string relativePath, Folder? parent) : base(relativePath, parent) { }

    public event Action? Changed;

    internal void RaiseChanged() => Changed?.Invoke();

    public Task<File> CreateFileAsync(string name, string? initialContent = null, CancellationToken cancellationToken = default)
        => Root.CreateFileInAsync(this, name, initialContent, cancellationToken);

    public Task<Folder> CreateFolderAsync(string name, CancellationToken cancellationToken = default)
        => Root.CreateFolderInAsync(this, name, cancellationToken);

    /// <summary>
    /// "Untitled.md", then "Untitled_1.md", "Untitled_2.md", …
    /// </summary>
    public string NextUniqueName(string baseName, string extension)
    {
        // Only the direct children in Nodes are checked, ignoring case, so an existing
        // "untitled.md" also blocks "Untitled.md".
        var existing = new HashSet<string>(Nodes.Select(n => n.Name), StringComparer.OrdinalIgnoreCase);
        var primary = baseName + extension;
        if (!existing.Contains(primary))
        {
            return primary;
        }
        var index = 1;
        // The lowest free index wins, so gaps are reused: with only "_2" present, "_1" is
        // returned.
        while (existing.Contains($"{baseName}_{index}{extension}"))
        {
            index++;
        }
        return $"{baseName}_{index}{extension}";
    }

    public Node? Find(string relativePath)
    {
        var normalized = NormalizePath(relativePath);
        // A path equal to this folder's own, after slash normalizing, returns the folder itself.
        if (string.Equals(normalized, RelativePath, StringComparison.OrdinalIgnoreCase))
        {
            return this;
        }
        return FindIn(this, normalized);
    }

    /// <summary>
    /// target is a full project-relative path, not one relative to this folder.
    /// </summary>
    internal static Node? FindIn(Folder folder, string target)
    {
        foreach (var node in folder.Nodes)
        {
            if (string.Equals(node.RelativePath, target, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }
            // The trailing "/" stops "tests" from matching "tests2/a.md".
            if (node is Folder child && target.StartsWith(child.RelativePath + "/", StringComparison.OrdinalIgnoreCase))
            {
                return FindIn(child, target);
            }
        }
        return null;
    }
}
