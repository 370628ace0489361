using System;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.TestCenter.Domain;

public abstract class Node
{
    // Mutated by the Project during file-system operations (rename/move update every descendant's
    // path) — kept internal so UI code can never rewrite paths behind the Project's back.
    public string RelativePath { get; internal set; }
    public Folder? Parent { get; internal set; }

    private protected Node(string relativePath, Folder? parent)
    {
        // "\\tests\\a.md/" becomes "tests/a.md"; null becomes "".
        RelativePath = NormalizePath(relativePath);
        Parent = parent;
    }

    /// <summary>
    /// Walks up through Parent; a node with no Parent and no override throws.
    /// </summary>
    public virtual Project Root => Parent?.Root
        ?? throw new InvalidOperationException("Detached node has no Root.");

    public virtual string Name
    {
        get
        {
            // An empty path gives an empty Name rather than failing.
            if (string.IsNullOrEmpty(RelativePath))
            {
                return string.Empty;
            }
            var slash = RelativePath.LastIndexOf('/');
            return slash >= 0 ? RelativePath.Substring(slash + 1) : RelativePath;
        }
    }

    /// <summary>
    /// Needs Root, so this throws for a detached node.
    /// </summary>
    public string FullPath => Root.GetFullPathOf(RelativePath);

    // The operations below forward to the owning Project, which does the work.
    public Task RenameAsync(string newName, CancellationToken cancellationToken = default)
        => Root.RenameNodeAsync(this, newName, cancellationToken);

    public Task MoveAsync(Folder target, CancellationToken cancellationToken = default)
        => Root.MoveNodeAsync(this, target, cancellationToken);

    public Task DeleteAsync(CancellationToken cancellationToken = default)
        => Root.DeleteNodeAsync(this, cancellationToken);

    public Task<Node> DuplicateAsync(string newName, CancellationToken cancellationToken = default)
        => Root.DuplicateNodeAsync(this, newName, cancellationToken);

    public Task<Node> CopyToAsync(Folder target, string newName, CancellationToken cancellationToken = default)
        => Root.CopyNodeAsync(this, target, newName, cancellationToken);

    /// <summary>
    /// Only outer slashes are trimmed; a doubled inner one such as "a//b" stays.
    /// </summary>
    internal static string NormalizePath(string path)
        => (path ?? string.Empty).Replace('\\', '/').Trim('/');
}
