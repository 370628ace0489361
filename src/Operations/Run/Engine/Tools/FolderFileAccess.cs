namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// <see cref="IFileAccess"/> over folders of this computer: a path is usable when it lies inside one of them.
/// Writes go to a temporary file beside the target first, so a failed write leaves the old file as it was.
/// </summary>
public sealed class FolderFileAccess(IReadOnlyList<string> folders) : IFileAccess
{
    /// <summary>
    /// Normalised once and without trailing separators, so every later comparison and the
    /// FolderList message use the same form.
    /// </summary>
    public IReadOnlyList<string> Folders { get; } = [.. folders.Select(f => Path.TrimEndingDirectorySeparator(Path.GetFullPath(f)))];

    public string FolderList => Folders.Count == 0 ? "(none)" : string.Join(", ", Folders);

    public bool Covers(string path)
    {
        var full = Path.GetFullPath(path);
        return Folders.Any(folder =>
        {
            var relative = Path.GetRelativePath(folder, full);
            // Unlike the write tool's check, "." passes here, so an allowed folder itself counts
            // as covered. A rooted result means another drive.
            return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && !Path.IsPathRooted(relative);
        });
    }

    public string Resolve(string path)
    {
        if (Folders.Count == 0)
            throw new FileAccessException("No folder is allowed yet. Add one in the tool's settings.");
        // Refused rather than resolved, because GetFullPath would anchor a relative path at the
        // process's current directory.
        if (!Path.IsPathRooted(path))
            throw new FileAccessException($"'{path}' is not an absolute path. Give a full path inside: {FolderList}.");
        var full = Path.GetFullPath(path);
        return Covers(full) ? full : throw new FileAccessException($"'{path}' is outside the allowed folders: {FolderList}.");
    }

    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default) =>
        Task.FromResult(File.Exists(Resolve(path)));

    public Task<byte[]> ReadAsync(string path, CancellationToken cancellationToken = default) =>
        File.ReadAllBytesAsync(Resolve(path), cancellationToken);

    public async Task WriteAsync(string path, Func<Stream, CancellationToken, Task> write, CancellationToken cancellationToken = default)
    {
        var target = Resolve(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + ".tmp";
        try
        {
            // The stream is disposed before the move, so the temporary file is closed by the time
            // it replaces the target.
            await using (var stream = File.Create(temp))
                await write(stream, cancellationToken).ConfigureAwait(false);
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, and File.Delete does nothing for
            // a missing file. After a failure it removes the partial write and leaves the target
            // untouched.
            File.Delete(temp);
        }
    }
}
