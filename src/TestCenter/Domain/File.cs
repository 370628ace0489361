using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Shared.IO;

namespace BridaVan.TestCenter.Domain;

public sealed class File : Node
{
    /// <summary>
    /// The suffix an unsaved buffer is stored under — a sibling of the file itself
    /// (<c>login.md</c> → <c>login.md.unsaved</c>), never written over the real content.
    /// </summary>
    public const string DraftSuffix = ".unsaved";

    internal File(string relativePath, Folder parent) : base(relativePath, parent) { }

    public Task<string> ReadTextAsync(CancellationToken cancellationToken = default)
        => Project.WrapIOAsync($"Couldn't read '{Name}'.",
            () => System.IO.File.ReadAllTextAsync(FullPath, cancellationToken));

    /// <summary>
    /// Writes only the real file; any draft beside it is left in place.
    /// </summary>
    public Task WriteTextAsync(string content, CancellationToken cancellationToken = default)
        => Project.WrapIOAsync($"Couldn't save '{Name}'.",
            () => AtomicFile.WriteAllTextAsync(FullPath, content, cancellationToken));

    /// <summary>
    /// Whether <paramref name="fileName"/> is a draft, judged by its name alone.
    /// </summary>
    public static bool IsDraftName(string fileName)
        => fileName.EndsWith(DraftSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The drafts anywhere under <paramref name="root"/>, recursive, found on disk directly
    /// rather than through the node tree.
    /// </summary>
    public static IEnumerable<string> EnumerateDraftPaths(string root)
    {
        // An explicit stack rather than recursion, so deep trees can't overflow the call stack;
        // paths come out in no sorted order.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            string[] files;
            string[] subdirectories;
            try
            {
                files = Directory.GetFiles(directory);
                subdirectories = Directory.GetDirectories(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be listed is skipped along with everything under it; an
                // unreadable root yields nothing.
                continue;
            }
            // The suffix match ignores case, so "a.md.UNSAVED" counts as a draft too.
            foreach (var path in files.Where(f => IsDraftName(Path.GetFileName(f))))
            {
                yield return path;
            }
            foreach (var subdirectory in subdirectories)
            {
                // Version-control, dependency and cache folders are never searched.
                var name = Path.GetFileName(subdirectory);
                // These names are compared case-sensitively, unlike the draft suffix.
                if (name is ".git" or "node_modules" or "__pycache__" or ".venv")
                    continue;
                pending.Push(subdirectory);
            }
        }
    }

    /// <summary>
    /// The real file a draft shadows — the inverse of the suffixing.
    /// </summary>
    public static string RealPathOfDraft(string draftPath)
        => draftPath[..^DraftSuffix.Length];

    /// <summary>
    /// Recomputed from FullPath on every use, so after a path change it refers to the new location.
    /// </summary>
    string DraftFullPath => FullPath + DraftSuffix;

    /// <summary>Whether an unsaved buffer is currently stored.</summary>
    public bool HasDraft => System.IO.File.Exists(DraftFullPath);

    /// <summary>
    /// The stored unsaved buffer.
    /// </summary>
    /// <exception cref="IOException">The draft can't be read.</exception>
    public Task<string> ReadDraftAsync(CancellationToken cancellationToken = default)
        => Project.WrapIOAsync($"Couldn't read the unsaved copy of '{Name}'.",
            () => System.IO.File.ReadAllTextAsync(DraftFullPath, cancellationToken));

    /// <summary>
    /// Stores an unsaved buffer. Written atomically.
    /// </summary>
    /// <exception cref="IOException">The draft can't be written.</exception>
    public Task WriteDraftAsync(string content, CancellationToken cancellationToken = default)
        => Project.WrapIOAsync($"Couldn't stash unsaved changes for '{Name}'.",
            () => AtomicFile.WriteAllTextAsync(DraftFullPath, content, cancellationToken));

    /// <summary>
    /// Discards the stored buffer. Best-effort: IO and access failures are ignored. Idempotent.
    /// </summary>
    public void DeleteDraft()
    {
        // A failure between the check and the delete lands in the catch below, so callers never
        // see it.
        try
        {
            if (System.IO.File.Exists(DraftFullPath))
            {
                System.IO.File.Delete(DraftFullPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
