using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Shared.IO;

namespace BridaVan.TestCenter.Services.Transfer;

/// <summary>What the sender did to one path.</summary>
public enum UpdateChangeKind { Added, Changed, Deleted }

/// <summary>
/// One change an update would make.
///
/// <paramref name="EntryName"/> is how the archive spells the path, kept apart from
/// <see cref="Path"/>, which is the project's own.
/// </summary>
public sealed record UpdateChange(string Path, UpdateChangeKind Kind, string EntryName);

/// <summary>One entry an update would NOT change, and why.</summary>
public sealed record SkippedUpdateEntry(string Path, string Reason);

/// <summary>
/// What an update would change, worked out against the project as it is now,
/// before anything is changed.
/// </summary>
public sealed record ProjectUpdatePlan(
    string ArchivePath,
    string ProjectRoot,
    int FilesInUpdate,
    int DeletionsListed,
    int Unchanged,
    IReadOnlyList<UpdateChange> Changes,
    IReadOnlyList<SkippedUpdateEntry> Skipped)
{
    public IEnumerable<UpdateChange> Of(UpdateChangeKind kind) => Changes.Where(c => c.Kind == kind);

    public int Count(UpdateChangeKind kind) => Changes.Count(c => c.Kind == kind);
}

/// <summary>An update could not be read, or not safely applied. The message says what to do.</summary>
public sealed class ProjectUpdateException : Exception
{
    public ProjectUpdateException(string message) : base(message) { }
    public ProjectUpdateException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Reads an update, and applies it.
/// </summary>
public static class ProjectUpdate
{
    /// <summary>The name of the file in an update that lists paths to remove.</summary>
    public const string DeletionListName = "deleted.txt";

    /// <summary>
    /// Read an update's worth of work without doing it.
    /// </summary>
    public static ProjectUpdatePlan Read(string archivePath, string projectRoot)
    {
        using ZipArchive archive = Open(archivePath);
        List<SkippedUpdateEntry> skipped = [];

        // Paths that leave the project are refused, and platform clutter dropped, where
        // the entries are listed.
        Dictionary<string, ZipArchiveEntry> files = ProjectEntries(archive, skipped);

        // A single folder wrapping every entry is the project zipped with its folder,
        // and is stripped off; machine-owned paths are refused here as well.
        string folder = TopFolder(files.Keys, projectRoot);
        // Machine-owned paths are only checked after the wrapper folder is stripped; otherwise
        // "proj/.git/x" would slip through as the folder "proj".
        Dictionary<string, ZipArchiveEntry> project = Strip(files, folder, skipped);

        // The list of what to remove travels with the project, and is neither a change
        // in it nor a file to put in it.
        ZipArchiveEntry deleted = project.Remove(DeletionListName, out ZipArchiveEntry d) ? d : null;

        // Added and Changed entries are listed before any Deleted one, so ApplyAsync writes every
        // file before it removes any.
        var changes = new List<UpdateChange>();
        var unchanged = 0;
        // The ordinal order makes the plan come out the same from run to run, whatever order the
        // archive holds its entries in.
        foreach ((string relative, var entry) in project.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (Classify(entry, ProjectPaths.Under(projectRoot, relative)) is { } kind)
                changes.Add(new UpdateChange(relative, kind, entry.FullName));
            else
                unchanged++;
        }

        // Every listed line counts toward DeletionsListed, including lines that are later skipped
        // or name no file on disk.
        List<string> deletions = deleted is null ? [] : ReadLines(deleted);

        foreach (string line in deletions)
        {
            // A deletion line is stripped of the same wrapper folder as the files. A line that
            // does not start with that folder is taken as already relative to the project.
            string relative = DeletionPath(line, folder);
            if (relative is null)
                skipped.Add(new SkippedUpdateEntry(line, OutsideProject));
            else if (SkipReason(relative, project) is { } why)
                skipped.Add(new SkippedUpdateEntry(relative, why));
            else if (File.Exists(ProjectPaths.Under(projectRoot, relative)))
                changes.Add(new UpdateChange(relative, UpdateChangeKind.Deleted, null));
        }

        // FilesInUpdate counts the files left after junk, refused and machine-owned entries and
        // the deletion list are taken out.
        return new ProjectUpdatePlan(archivePath, projectRoot, project.Count, deletions.Count, unchanged, changes, skipped);
    }

    /// <summary>
    /// Apply a plan: write what the archive has that the project does not, overwrite
    /// what differs, and delete what it was asked to.
    ///
    /// Every file is written atomically, so a write that dies leaves that file as it was.
    /// </summary>
    /// <exception cref="ProjectUpdateException">An entry the plan names is no longer in the archive.</exception>
    public static async Task ApplyAsync(ProjectUpdatePlan plan, CancellationToken cancellationToken = default)
    {
        using ZipArchive archive = Open(plan.ArchivePath);

        foreach (UpdateChange change in plan.Changes)
        {
            // Cancellation is checked only between files. Changes already applied stay applied,
            // and the file being written is left as it was.
            cancellationToken.ThrowIfCancellationRequested();
            string target = ProjectPaths.Under(plan.ProjectRoot, change.Path);

            if (change.Kind == UpdateChangeKind.Deleted)
            {
                // Folders the deletion leaves empty go with it, up to the project.
                File.Delete(target);
                // The loop stops at the first folder that still holds anything, so folders that
                // other paths share are kept.
                RemoveEmptyFolders(Path.GetDirectoryName(target), plan.ProjectRoot);
                continue;
            }

            // The name the plan read this entry under, not the one the project would
            // write: they differ when the archive spells paths with backslashes.
            ZipArchiveEntry entry = change.EntryName is not null ? archive.GetEntry(change.EntryName) : null;
            // The archive is opened again here, so its contents may have changed since Read. A
            // missing entry stops the apply part way, and changes made before it remain.
            if (entry is null)
                throw new ProjectUpdateException(
                    $"{change.Path} is no longer in the update. Choose the update again and review it.");

            // Under never returns a bare root, so this fallback is only a guard.
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? plan.ProjectRoot);

            // Atomic, because an update overwrites without asking and a write that dies
            // would leave a file half carried over rather than as it was.
            await AtomicFile.WriteAsync(target, async (temp, ct) =>
            {
                using Stream source = await entry.OpenAsync(ct);
                using FileStream destination = File.Create(temp);
                // Only the temporary file is written; AtomicFile decides when it takes the
                // target's place.
                await source.CopyToAsync(destination, ct);
            }, cancellationToken);
        }
    }

    /// <summary>Opens the update's archive, or says why it cannot be read.</summary>
    private static ZipArchive Open(string archivePath)
    {
        if (!File.Exists(archivePath))
            throw new ProjectUpdateException($"{archivePath} does not exist. Choose the update's ZIP file.");
        try
        {
            // Other read failures, such as being denied access, pass through unchanged.
            return ZipFile.OpenRead(archivePath);
        }
        catch (InvalidDataException e)
        {
            throw new ProjectUpdateException(
                $"{Path.GetFileName(archivePath)} is not a ZIP file. Choose the ZIP file you received as the update.", e);
        }
    }

    /// <summary>
    /// The archive's files by their normalized path. A ZIP written on Windows may spell
    /// its paths with backslashes, and every project path is looked up with a slash.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> ProjectEntries(ZipArchive archive, List<SkippedUpdateEntry> skipped)
    {
        // Lookups ignore case, so two entries that differ only in case collapse into one, and the
        // later entry is kept.
        var files = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Folder entries carry no content. Folders are created from the file paths instead,
            // and an empty folder in the archive is not carried over.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                continue;   // folder

            string path = ProjectPaths.Normalize(entry.FullName);
            if (path is null)
                skipped.Add(new SkippedUpdateEntry(entry.FullName, OutsideProject));
            else if (!ProjectPaths.IsJunk(path))
                files[path] = entry;
        }
        return files;
    }

    /// <summary>
    /// The single folder every entry of the archive sits in, when that folder wraps the
    /// project rather than being a folder of it; otherwise null.
    /// </summary>
    private static string TopFolder(IEnumerable<string> paths, string projectRoot)
    {
        // The deletion list may sit beside the wrapper folder rather than inside it, so it does
        // not count against there being a single top folder.
        List<string> project = paths.Where(p => !p.Equals(DeletionListName, StringComparison.OrdinalIgnoreCase)).ToList();
        // One file at the top level means the archive has no wrapper folder.
        if (project.Count == 0 || project.Any(p => !p.Contains('/')))
            return null;

        string first = ProjectPaths.FirstSegment(project[0]);
        if (project.Any(p => !ProjectPaths.FirstSegment(p).Equals(first, StringComparison.OrdinalIgnoreCase)))
            return null;

        // A project that already has a folder of that name keeps it as content.
        return !Directory.Exists(Path.Combine(projectRoot, first)) ? first : null;
    }

    private static Dictionary<string, ZipArchiveEntry> Strip(Dictionary<string, ZipArchiveEntry> entries, string folder, List<SkippedUpdateEntry> skipped)
    {
        var project = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach ((string path, var entry) in entries)
        {
            // Entries that sit outside the folder keep their path; in practice this applies only
            // to a top-level deleted.txt.
            string relative = folder is not null && path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)
                ? path[(folder.Length + 1)..]
                : path;

            if (ProjectPaths.IsMachineOwned(relative))
                skipped.Add(new SkippedUpdateEntry(relative, MachineOwned));
            else
                project[relative] = entry;
        }
        return project;
    }

    private const string OutsideProject = "points outside the project";
    private const string MachineOwned = "belongs to a specific computer and is never updated";
    private const string AlsoInUpdate = "is also in the update, which wins";

    /// <summary>List markers a line of the deletion list may start with.</summary>
    private static readonly string[] ListMarkers = ["- ", "* "];

    /// <summary>The project path a line of the deletion list names, with the update's top folder removed, or null when it leaves the project.</summary>
    private static string DeletionPath(string line, string folder)
    {
        string p = line.Trim();
        // Only one marker is removed, so "- - a" leaves "- a".
        string marker = ListMarkers.FirstOrDefault(m => p.StartsWith(m, StringComparison.Ordinal));
        if (marker is not null)
            p = p[marker.Length..];

        string relative = ProjectPaths.Normalize(p);
        // With no wrapper folder the normalized path is already relative to the project.
        if (relative is null || folder is null)
            return relative;
        return relative.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)
            ? relative[(folder.Length + 1)..]
            : relative;
    }

    /// <summary>Why a named path is not to be removed, or null when it is.</summary>
    private static string SkipReason(string path, Dictionary<string, ZipArchiveEntry> files) => ProjectPaths.IsMachineOwned(path) ? MachineOwned
        : files.ContainsKey(path) ? AlsoInUpdate
        : null;

    /// <summary>Lines of a list, without blank lines and comments.</summary>
    private static List<string> ReadLines(ZipArchiveEntry entry)
    {
        using var reader = new StreamReader(entry.Open());
        var lines = new List<string>();
        string line;
        while ((line = reader.ReadLine()) is not null)
        {
            line = line.Trim();
            if (line.Length > 0 && !line.StartsWith('#'))
                lines.Add(line);
        }
        return lines;
    }

    /// <summary>Added when the path is new here, Changed when it is there and differs, null when it is the same.</summary>
    private static UpdateChangeKind? Classify(ZipArchiveEntry entry, string target)
    {
        // Only the file's presence is checked. A folder at the target path still classifies the
        // entry as Added.
        if (!File.Exists(target))
            return UpdateChangeKind.Added;
        // The length is the cheap answer, so a file that kept its size is still compared
        // byte by byte before it is called unchanged.
        if (new FileInfo(target).Length != entry.Length)
            return UpdateChangeKind.Changed;
        using Stream archived = entry.Open();
        using FileStream disk = File.OpenRead(target);
        // The archive entry is decompressed in full once the sizes match, so the cost grows with
        // the size of same-length files.
        return SameBytes(archived, disk) ? null : UpdateChangeKind.Changed;
    }

    private static bool SameBytes(Stream a, Stream b)
    {
        // Both buffers are the same size, so each chunk from a can be compared against an
        // equal-length read from b.
        var ba = new byte[81920];
        var bb = new byte[81920];
        int n;
        while ((n = a.ReadAtLeast(ba, ba.Length, throwOnEndOfStream: false)) > 0)
        {
            // ReadAtLeast fills up to n bytes unless the stream ends, so a short count means b
            // ends before a.
            if (b.ReadAtLeast(bb, n, throwOnEndOfStream: false) != n)
                return false;
            if (!ba.AsSpan(0, n).SequenceEqual(bb.AsSpan(0, n)))
                return false;
        }
        // Once a is exhausted, b must be exhausted too; one extra byte means b is longer than a.
        return b.ReadByte() < 0;   // both streams end together
    }

    /// <summary>Removing the folders a deletion empties, up to the project, never the project and never what is not in it.</summary>
    private static void RemoveEmptyFolders(string folder, string projectRoot)
    {
        // The path length is compared rather than the paths themselves, which relies on "at"
        // always being a folder reached by walking up from inside the root.
        string root = Path.GetFullPath(projectRoot).TrimEnd(Path.DirectorySeparatorChar);
        for (string at = folder; at is not null
            && Path.GetFullPath(at).Length > root.Length
            && Directory.Exists(at)
            && !Directory.EnumerateFileSystemEntries(at).Any();
            at = Path.GetDirectoryName(at))
        {
            // The check just above has confirmed the folder is empty, so this non-recursive delete
            // removes only that folder.
            Directory.Delete(at);
        }
    }
}
