using System.Text;
using BridaVan.Persistence;
using BridaVan.Shared.IO;
using BridaVan.Shared.Storage;

namespace BridaVan.TestCenter.Domain;

/// <summary>
/// Reading, writing, moving and deleting of project files. Every path is confirmed to lie inside the project, outside <c>.bridavan</c> and <c>.git</c>,
/// and every change is made under the project's write lock.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ReadAsync"/> never changes a byte and always says the <see cref="ProjectDocument.Revision"/> it read.
/// <see cref="WriteAsync"/> writes only when the file still has the revision it names, and refuses a file with unsaved changes in BridaVan Desktop.
/// <see cref="SaveFromEditorAsync"/> checks the revision the same way but writes even when such unsaved changes exist.
/// </para>
/// <para>
/// The revision is checked and the file written under <c>.bridavan/locks/project-files.lock</c>, held for one check and one write at a time.
/// </para>
/// </remarks>
public static class ProjectFileStore
{
    internal const string WriteLockName = "project-files.lock";

    private static readonly TimeSpan WriteLockWait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WriteLockRetryInterval = TimeSpan.FromMilliseconds(50);

    // Two folders a project-relative path may never go in: BridaVan's own data and git's.
    private static readonly string[] OwnFolders = [".bridavan", ".git"];
    private const string LocksFolder = "locks";
    private static readonly UTF8Encoding Utf8WithoutBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>The file's content and its revision, and whether a draft of the user's work is on it.</summary>
    /// <exception cref="ProjectOperationException"><see cref="ProjectRefusal.NotFound"/> or <see cref="ProjectRefusal.OutsideProject"/>.</exception>
    public static async Task<ProjectDocument> ReadAsync(ProjectRoot root, string relativePath, CancellationToken cancellationToken = default)
    {
        (string path, string full) = Resolve(root, relativePath);
        // Checked up front so a missing file is reported as NotFound rather than as an I/O
        // failure.
        if (!System.IO.File.Exists(full))
        {
            throw NotFound(path);
        }

        byte[] bytes = await Project.WrapIOAsync($"Couldn't read '{path}'.",
                () => System.IO.File.ReadAllBytesAsync(full, cancellationToken))
            .ConfigureAwait(false);
        // The revision comes from the bytes read, not from the decoded text, so it matches what
        // WriteCoreAsync hashes later.
        return new ProjectDocument(path, Decode(bytes), Revision.Of(bytes), HasDraftAt(full));
    }

    /// <inheritdoc cref="WriteCoreAsync"/>
    public static Task<Revision> WriteAsync(ProjectRoot root, string relativePath, string text, Revision expected, CancellationToken cancellationToken = default)
        => WriteCoreAsync(root, relativePath, text, expected, draftIsTheWriters: false, cancellationToken);

    /// <inheritdoc cref="WriteCoreAsync"/>
    public static Task<Revision> SaveFromEditorAsync(ProjectRoot root, string relativePath, string text, Revision expected, CancellationToken cancellationToken = default)
        => WriteCoreAsync(root, relativePath, text, expected, draftIsTheWriters: true, cancellationToken);

    /// <summary>
    /// Puts a file's content down only when nobody changed the file since the caller read it, and says the file's new revision.
    /// <paramref name="expected"/> <c>null</c> is creating the file and has to find nothing under that name. Unless <paramref name="draftIsTheWriters"/>,
    /// a file with unsaved changes in BridaVan Desktop is refused.
    /// </summary>
    /// <exception cref="ProjectOperationException"><see cref="ProjectRefusal.NameTaken"/>, <see cref="ProjectRefusal.ChangedSinceRead"/>
    /// or <see cref="ProjectRefusal.UnsavedDraft"/>; nothing was written then.</exception>
    private static async Task<Revision> WriteCoreAsync(ProjectRoot root, string relativePath, string text, Revision expected, bool draftIsTheWriters, CancellationToken cancellationToken)
    {
        (string path, string full) = Resolve(root, relativePath);
        using IDisposable? held = await LockAsync(root, cancellationToken).ConfigureAwait(false);

        // The draft check runs under the lock so no draft can appear between the check and the
        // write.
        if (!draftIsTheWriters && HasDraftAt(full))
        {
            throw UnsavedDraft(path);
        }

        // A missing file has no revision; current is null then.
        Revision? current = System.IO.File.Exists(full) ? Revision.Of(await System.IO.File.ReadAllBytesAsync(full, cancellationToken).ConfigureAwait(false)) : null;
        if (expected == null && current != null)
        {
            throw ProjectOperationException.Refused(ProjectRefusal.NameTaken, $"'{path}' exists already. Read it, then write it with the revision you read.");
        }

        // Revision is a record, so != compares the hash strings by value.
        if (expected != null && current != expected)
        {
            throw ProjectOperationException.Refused(ProjectRefusal.ChangedSinceRead, $"'{path}' changed since you read it. Read it again, then write.");
        }

        // Written without BOM, so the returned revision is the hash of exactly these bytes.
        byte[] bytes = Utf8WithoutBom.GetBytes(text);
        await Project.WrapIOAsync($"Couldn't save '{path}'.", async () =>
        {
            // Lets a write create a file in a folder that does not exist yet.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(full));
            await AtomicFile.WriteAsync(full,
                    (temp, token) => System.IO.File.WriteAllBytesAsync(temp, bytes, token),
                    cancellationToken)
                .ConfigureAwait(false);
        }).ConfigureAwait(false);
        // Hashed from the written bytes, without reading the file back.
        return Revision.Of(bytes);
    }

    /// <summary>
    /// Renames a file or moves it, possibly into another directory of the project, holding the write lock across the existence checks and the move.
    /// A destination differing from the source only in case counts as the source.
    /// </summary>
    /// <exception cref="ProjectOperationException"><see cref="ProjectRefusal.NotFound"/>, <see cref="ProjectRefusal.NameTaken"/>,
    /// <see cref="ProjectRefusal.UnsavedDraft"/> or <see cref="ProjectRefusal.OutsideProject"/>.</exception>
    public static async Task MoveAsync(ProjectRoot root, string from, string to, CancellationToken cancellationToken = default)
    {
        (string fromPath, string fromFull) = Resolve(root, from);
        (string toPath, string toFull) = Resolve(root, to);
        using IDisposable? held = await LockAsync(root, cancellationToken).ConfigureAwait(false);

        if (!System.IO.File.Exists(fromFull))
        {
            throw NotFound(fromPath);
        }

        if (HasDraftAt(fromFull))
        {
            throw UnsavedDraft(fromPath);
        }

        // A case-only rename is allowed even where the file system reports the target as existing
        // because it is the same file.
        if (Path.Exists(toFull) && !string.Equals(fromFull, toFull, StringComparison.OrdinalIgnoreCase))
        {
            throw ProjectOperationException.Refused(ProjectRefusal.NameTaken, $"'{toPath}' exists already. Choose another name.");
        }

        Project.WrapIO($"Couldn't move '{fromPath}' to '{toPath}'.", () =>
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(toFull));
            // A draft of the source stays under the old name; the draft check above refuses a move
            // whenever one exists.
            System.IO.File.Move(fromFull, toFull);
        });
    }

    /// <summary>The project-relative path of a file or folder that may be deleted, and whether it is a folder.</summary>
    /// <exception cref="ProjectOperationException"><see cref="ProjectRefusal.NotFound"/>, <see cref="ProjectRefusal.UnsavedDraft"/> or <see cref="ProjectRefusal.OutsideProject"/>.</exception>
    public static (string path, bool isDirectory) CheckDelete(ProjectRoot root, string relativePath)
    {
        (string path, string full) = Resolve(root, relativePath);
        // Runs without the lock, so the answer can be outdated by the time a delete happens.
        return (path, EnsureDeletable(path, full, draftsAreTheDeleters: false));
    }

    /// <inheritdoc cref="DeleteCoreAsync"/>
    public static Task DeleteAsync(ProjectRoot root, string relativePath, Revision expected, CancellationToken cancellationToken = default)
        => DeleteCoreAsync(root, relativePath, expected, draftsAreTheDeleters: false, cancellationToken);

    /// <inheritdoc cref="DeleteCoreAsync"/>
    public static Task DeleteFromAppAsync(ProjectRoot root, string relativePath, CancellationToken cancellationToken = default)
        => DeleteCoreAsync(root, relativePath, expected: null, draftsAreTheDeleters: true, cancellationToken);

    private static async Task DeleteCoreAsync(ProjectRoot root, string relativePath, Revision? expected, bool draftsAreTheDeleters, CancellationToken cancellationToken)
    {
        (string path, string full) = Resolve(root, relativePath);
        using IDisposable? held = await LockAsync(root, cancellationToken).ConfigureAwait(false);
        // Existence and draft checks are repeated under the lock because files can change after
        // CheckDelete.
        bool isDirectory = EnsureDeletable(path, full, draftsAreTheDeleters);
        // Only files are checked against a revision; a folder has none, and expected null skips
        // the check.
        if (!isDirectory && expected != null && Revision.Of(await System.IO.File.ReadAllBytesAsync(full, cancellationToken).ConfigureAwait(false)) != expected)
        {
            throw ProjectOperationException.Refused(ProjectRefusal.ChangedSinceRead, $"'{path}' changed since you read it. Read it again, then decide.");
        }

        Remove(full, path);
    }

    /// <summary>
    /// Deletes one file, with any draft left of it, or a whole folder, which <see cref="AtomicFile.DeleteDirectory"/> removes.
    /// </summary>
    /// <exception cref="ProjectOperationException"><see cref="ProjectRefusal.AccessDenied"/> when the system or the user's permissions deny access to <paramref name="path"/>;
    /// without a refusal for any other I/O failure.</exception>
    internal static void Remove(string full, string path)
    {
        try
        {
            // A folder is removed whole, drafts inside included; the draft check belongs to
            // EnsureDeletable.
            if (Directory.Exists(full))
            {
                AtomicFile.DeleteDirectory(full);
            }
            else
            {
                // File.Delete does nothing when the file is missing, so deleting a draft that does
                // not exist is harmless.
                System.IO.File.Delete(full);
                // A draft left without its file goes with it.
                System.IO.File.Delete(full + ".unsaved");
            }
        }
        catch (Exception exception) when ((exception is IOException || exception is UnauthorizedAccessException) && FolderAccess.IsDenied(exception))
        {
            throw ProjectOperationException.Refused(ProjectRefusal.AccessDenied, $"The system or the user's permissions keep '{path}' closed to BridaVan, so it was not deleted. Ask the user to open it to BridaVan, or to delete it themselves.", exception);
        }
        catch (IOException exception)
        {
            throw new ProjectOperationException($"Couldn't delete '{path}': {exception.Message}", exception);
        }
    }

    private static bool EnsureDeletable(string path, string full, bool draftsAreTheDeleters)
    {
        bool isDirectory = Directory.Exists(full);
        if (!isDirectory && !System.IO.File.Exists(full))
        {
            throw NotFound(path);
        }

        // Deletes from the app drop drafts along with the files, so they skip the draft checks.
        if (draftsAreTheDeleters)
        {
            return isDirectory;
        }

        if (!isDirectory && HasDraftAt(full))
        {
            throw UnsavedDraft(path);
        }

        if (isDirectory)
        {
            // Any single draft anywhere under the folder blocks the delete; only the first is
            // named in the message.
            string? draft = File.EnumerateDraftPaths(full).FirstOrDefault();
            if (draft != null)
            {
                string relative = Path.GetRelativePath(full, File.RealPathOfDraft(draft)).Replace('\\', '/');
                throw ProjectOperationException.Refused(ProjectRefusal.UnsavedDraft, $"'{path}' holds unsaved changes in BridaVan Desktop, in {path}/{relative}. Ask the user to save or discard them first.");
            }
        }

        return isDirectory;
    }

    /// <summary>Whether BridaVan Desktop has unsaved changes of this file's.</summary>
    public static bool HasDraft(ProjectRoot root, string relativePath) => HasDraftAt(Resolve(root, relativePath).full);

    /// <summary>
    /// The relative path normalized to forward slashes, and its full path, confirmed to lie inside <paramref name="root"/>: not empty, not rooted,
    /// not under <c>.bridavan</c> or <c>.git</c>, and no <c>.unsaved</c> name.
    /// </summary>
    private static (string path, string full) Resolve(ProjectRoot root, string relativePath)
    {
        string path = Node.NormalizePath(relativePath);
        // The raw input is tested for rootedness, since normalizing could hide a leading drive or
        // slash.
        if (path.Length == 0 || Path.IsPathRooted(relativePath))
        {
            throw Outside(relativePath);
        }

        string full = Path.GetFullPath(Path.Combine(root.Path, path));
        // The trailing separator stops a sibling like "proj2" from passing as under "proj", and
        // the root itself from passing as a file.
        bool under = full.StartsWith(root.Path + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        // Compared case-insensitively, so ".GIT/config" is refused as well.
        string firstComponent = Path.GetRelativePath(root.Path, full).Replace('\\', '/').Split('/')[0];
        // Draft files themselves may never be addressed, so they can change only through the app.
        if (!under || OwnFolders.Contains(firstComponent, StringComparer.OrdinalIgnoreCase) || File.IsDraftName(path))
        {
            throw Outside(relativePath);
        }

        // Recomputed from the full path so that ".." segments are resolved in the returned name.
        return (Path.GetRelativePath(root.Path, full).Replace('\\', '/'), full);
    }

    /// <summary>
    /// A draft lives beside its file under the same name plus ".unsaved".
    /// </summary>
    private static bool HasDraftAt(string full) => System.IO.File.Exists(full + ".unsaved");

    /// <inheritdoc cref="LockAsync"/>
    /// <remarks>For a caller that is about to put down several files and must know none of them meanwhile changed under it.</remarks>
    public static Task<IDisposable?> HoldWritesAsync(ProjectRoot root, CancellationToken cancellationToken = default)
        => LockAsync(root, cancellationToken);

    /// <summary>
    /// Takes the write lock <c>.bridavan/locks/project-files.lock</c>, waiting up to 5 s for it, and throws when another process still holds it then.
    /// </summary>
    private static async Task<IDisposable?> LockAsync(ProjectRoot root, CancellationToken cancellationToken)
    {
        string dataPath = root.Under(".bridavan");
        // The lock file's folder has to exist before the lock can be taken.
        ProjectRuntimeStorage.EnsureFolder(dataPath);
        IDisposable? held = await FileLock.AcquireAsync(Path.Combine(dataPath, LocksFolder, WriteLockName), WriteLockWait, WriteLockRetryInterval, FileLockMode.Exclusive, cancellationToken).ConfigureAwait(false);
        // A null result means the 5 s wait ran out; the 50 ms retry interval sets how often it
        // tried.
        return held ?? throw new ProjectOperationException("Another BridaVan process is saving files of this project and still was after 5 s. Try again.");
    }

    /// <summary>UTF-8, with or without a byte order mark, no matter which.</summary>
    private static string Decode(byte[] bytes)
    {
        using StreamReader reader = new StreamReader(new MemoryStream(bytes), System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        // A BOM at the start is dropped from the text but still counted in the revision.
        return reader.ReadToEnd();
    }

    private static ProjectOperationException NotFound(string path) => ProjectOperationException.Refused(ProjectRefusal.NotFound, $"'{path}' does not exist in the project.");

    private static ProjectOperationException UnsavedDraft(string path) => ProjectOperationException.Refused(ProjectRefusal.UnsavedDraft, $"'{path}' has unsaved changes in BridaVan Desktop. Ask the user to save or discard them, then read it again.");

    private static ProjectOperationException Outside(string path) => ProjectOperationException.Refused(ProjectRefusal.OutsideProject, $"'{path}' is no file of the project. Name a path inside the project, outside .bridavan and .git.");
}
