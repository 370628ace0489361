using System.IO.Compression;
using BridaVan.Shared;
using Microsoft.AspNetCore.Components.Forms;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// Collects .mp4, .pdf and .csv inputs into one temporary work dir, skipping with a reason anything
/// over a limit, past the item count or outside the work dir. Dispose or Reset deletes that dir.
/// </summary>
public sealed class TestForgeIngestion : IDisposable
{
    /// <summary>
    /// Non-zip uploads are opened with this cap whatever their kind; documents are held to the
    /// smaller limit by the size check in IngestAsync.
    /// </summary>
    public const long MaxVideoBytes = 200 * ByteUnits.BytesPerMegabyte;
    public const long MaxDocumentBytes = 25 * ByteUnits.BytesPerMegabyte;
    public const long MaxZipBytes = 1024 * ByteUnits.BytesPerMegabyte;
    public const int MaxItems = 50;

    public const string VideoNeedsAccountReason =
        "a video needs an BridaVan account — sign in to forge tests from recordings";

    /// <summary>
    /// Matched against any single path segment, case-insensitively, for both archive entries and
    /// folder walks.
    /// </summary>
    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", ".git", ".svn", ".hg", ".vs", ".vscode", ".idea", "node_modules", "packages",
        "dist", "build", "out", "target", "__pycache__", ".venv", "venv", ".mypy_cache", ".pytest_cache",
        "TestResults", ".gradle", "Pods"
    };

    private static readonly IReadOnlyDictionary<string, TestForgeInputKind> ExtensionKinds =
        new Dictionary<string, TestForgeInputKind>(StringComparer.OrdinalIgnoreCase)
        {
            [".mp4"] = TestForgeInputKind.Video,
            [".pdf"] = TestForgeInputKind.Pdf,
            [".csv"] = TestForgeInputKind.Csv
        };

    private readonly List<TestForgeItem> _items = [];
    private readonly List<string> _skipped = [];
    private string? _workDir;

    public IReadOnlyList<TestForgeItem> Items => _items;
    public IReadOnlyList<string> Skipped => _skipped;

    /// <summary>Whether a video may be added. Set before anything is added:
    /// when false a video is skipped and not copied.</summary>
    public bool VideosAllowed { get; set; } = true;

    /// <summary>
    /// Deletes the work dir; the next add creates a fresh one lazily.
    /// </summary>
    public void Reset()
    {
        CleanupWorkDir();
        _items.Clear();
        _skipped.Clear();
    }

    public async Task AddFilesAsync(IReadOnlyList<IBrowserFile> files, CancellationToken cancellationToken = default)
    {
        // Skipped only reports the latest add call, while Items accumulate across calls.
        _skipped.Clear();
        foreach (var file in files)
        {
            if (string.Equals(Path.GetExtension(file.Name), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                // A zip is unpacked entry by entry, so each entry still faces the per-kind size
                // limit and the item limit.
                await using var zipStream = BrowserFiles.OpenRead(file, MaxZipBytes, cancellationToken);
                await IngestZipAsync(zipStream, cancellationToken);
            }
            else
            {
                await IngestAsync(file.Name, file.Size,
                    ct => Task.FromResult(BrowserFiles.OpenRead(file, MaxVideoBytes, ct)),
                    cancellationToken);
            }
        }
    }

    public async Task AddZipAsync(Stream zipContent, CancellationToken cancellationToken = default)
    {
        _skipped.Clear();
        await IngestZipAsync(zipContent, cancellationToken);
    }

    private async Task IngestZipAsync(Stream zipContent, CancellationToken cancellationToken)
    {
        // Extraction is synchronous file I/O; buffering the upload to disk first keeps that off the
        // browser stream and lets the archive be opened by path.
        var tempZip = Path.Combine(WorkDir, $"upload-{Guid.NewGuid():N}.zip");
        await using (var buffer = File.Create(tempZip))
            await zipContent.CopyToAsync(buffer, cancellationToken);

        try
        {
            using var archive = await Task.Run(() => ZipFile.OpenRead(tempZip), cancellationToken);
            // Directory entries have an empty Name and are dropped. Ordinal ordering makes the
            // items kept under MaxItems the same for the same archive.
            foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0).OrderBy(e => e.FullName, StringComparer.Ordinal))
            {
                var relative = entry.FullName.Replace('\\', '/');
                if (IsUnderSkippedDirectory(relative))
                    continue;

                // Opened lazily inside IngestAsync, only after the entry has passed every check.
                var capturedEntry = entry;
                await IngestAsync(relative, entry.Length,
                    _ => Task.FromResult(capturedEntry.Open()),
                    cancellationToken);
            }
        }
        finally
        {
            // The buffered zip is not an item, so it is removed even when extraction throws; a
            // failed delete is ignored and the work dir cleanup removes it later.
            try { File.Delete(tempZip); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public async Task AddFolderAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        _skipped.Clear();
        // Strips surrounding quotes as pasted from a file manager's "copy as path".
        var root = (folderPath ?? "").Trim().Trim('"');
        if (root.Length == 0)
            return;
        if (!Directory.Exists(root))
        {
            _skipped.Add($"{root} (folder not found)");
            return;
        }

        foreach (var path in EnumerateFiles(root))
        {
            // Checked per file because the walk itself cannot be cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
            var size = new FileInfo(path).Length;
            await IngestAsync(relative, size,
                _ => Task.FromResult<Stream>(File.OpenRead(path)),
                cancellationToken);
        }
    }

    private async Task IngestAsync(
        string rawRelativePath,
        long size,
        Func<CancellationToken, Task<Stream>> openStream,
        CancellationToken cancellationToken)
    {
        // Archive entries normalise their separators, but a browser-supplied relative path can
        // carry "." / ".." segments — keep only ordinary names.
        var relative = NormalizeRelativePath(rawRelativePath);
        // A path made only of "." / ".." or separators ends up empty and is dropped without a skip
        // message.
        if (relative.Length == 0)
            return;

        var extension = Path.GetExtension(relative);
        if (!ExtensionKinds.TryGetValue(extension, out var kind))
        {
            _skipped.Add($"{relative} (unsupported — only .mp4, .pdf and .csv are turned into tests)");
            return;
        }
        if (kind == TestForgeInputKind.Video && !VideosAllowed)
        {
            _skipped.Add($"{relative} ({VideoNeedsAccountReason})");
            return;
        }
        // Checked after the extension and video checks, so unsupported files never count towards
        // the limit and get their own reason.
        if (_items.Count >= MaxItems)
        {
            _skipped.Add($"{relative} (item limit of {MaxItems} reached)");
            return;
        }

        // Size is the declared length (browser size, entry length or file length) and is checked
        // before any bytes are copied.
        var limit = kind == TestForgeInputKind.Video ? MaxVideoBytes : MaxDocumentBytes;
        if (size > limit)
        {
            _skipped.Add($"{relative} (over the {FormatBytes(limit)} limit for a {kind.ToString().ToLowerInvariant()})");
            return;
        }

        // Whether the name came from a browser, an archive entry or a folder walk: refuse
        // anything that would land outside the work dir.
        var destination = Path.GetFullPath(Path.Combine(WorkDir, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "…-abcX" from passing as inside "…-abc".
        if (!destination.StartsWith(WorkDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            _skipped.Add($"{relative} (invalid path)");
            return;
        }
        // An earlier input with the same relative name keeps its copy; this one goes into its own
        // subfolder of the work dir.
        if (File.Exists(destination))
            destination = Path.Combine(WorkDir, Guid.NewGuid().ToString("N"), relative.Replace('/', Path.DirectorySeparatorChar));

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The stream is opened inside the try, so an unreadable source becomes a skip rather
            // than an exception.
            await using (var source = await openStream(cancellationToken))
            await using (var target = File.Create(destination))
                await source.CopyToAsync(target, cancellationToken);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _skipped.Add($"{relative} (unreadable: {e.Message})");
            return;
        }

        _items.Add(new TestForgeItem(relative, kind, destination));
    }

    private string WorkDir => _workDir ??= CreateWorkDir();

    private static string CreateWorkDir()
    {
        var workDir = Path.Combine(Path.GetTempPath(), "bridavan-testforge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        return workDir;
    }

    private void CleanupWorkDir()
    {
        if (_workDir is null)
            return;
        try
        {
            if (Directory.Exists(_workDir))
                Directory.Delete(_workDir, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Cleared even when deletion failed, so a later add starts a new dir and does not reuse a
        // half-deleted one.
        _workDir = null;
    }

    private static string NormalizeRelativePath(string path)
    {
        var segments = (path ?? "")
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s is not "." and not "..");
        return string.Join('/', segments);
    }

    private static bool IsUnderSkippedDirectory(string relativePath)
    {
        var segments = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The last segment is the file name, so a file itself called "bin" is not skipped. An
        // empty path yields Take(-1), which is empty.
        return segments.Take(segments.Length - 1).Any(SkippedDirectories.Contains);
    }

    private static IEnumerable<string> EnumerateFiles(string root)
    {
        void Walk(string directory, List<string> into)
        {
            into.AddRange(FilesIn(directory));
            foreach (var subdirectory in SubdirectoriesIn(directory))
                Walk(subdirectory, into);
        }

        var files = new List<string>();
        Walk(root, files);
        // Sorted so that which files fall under MaxItems does not depend on directory enumeration
        // order.
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    private static IEnumerable<string> FilesIn(string directory)
    {
        // A directory that cannot be read contributes nothing instead of aborting the whole walk.
        try { return Directory.GetFiles(directory).Where(f => !string.Equals(Path.GetFileName(f), ".DS_Store", StringComparison.OrdinalIgnoreCase)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private static IEnumerable<string> SubdirectoriesIn(string directory)
    {
        try { return Directory.GetDirectories(directory).Where(d => !SkippedDirectories.Contains(Path.GetFileName(d))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private static string FormatBytes(long bytes) =>
        bytes >= ByteUnits.BytesPerMegabyte ? $"{bytes / ByteUnits.BytesPerMegabyte} MB" : $"{bytes / ByteUnits.BytesPerKilobyte} KB";

    public void Dispose() => CleanupWorkDir();
}
