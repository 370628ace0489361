using System.IO.Compression;
using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.TestCenter.Services.Transfer;

/// <summary>Select every run, or runs that started in the trailing N days.</summary>
public sealed record RunSelection(int? FromLastDays)
{
    /// <summary>
    /// The cast picks the int? constructor argument explicitly; null means no date filter.
    /// </summary>
    public static RunSelection All { get; } = new((int?)null);
}

public sealed record ExportEstimate(int ProjectFiles, int Runs, long Bytes);

/// <summary>
/// Package a project as a zip that sits loose next to the project — outside it, so the export can't
/// contaminate the workspace it was made from. Entries are rooted at the project folder name, so an unzip
/// in the transfer target simply creates that folder.
///
/// The zip is for sharing and backup: the target copy is a fresh project once imported — its run history
/// is not shared back into the source.
/// </summary>
public static class ProjectExport
{
    public static ExportEstimate Estimate(string projectRoot, RunSelection? runs, DateTimeOffset now)
    {
        var files = ProjectFiles(projectRoot).ToList();
        // A null selection exports no runs at all, unlike RunSelection.All, which exports every
        // run folder.
        var runDirs = runs is null ? [] : RunFolders(projectRoot, runs, now).ToList();
        // Run bytes are counted before junk filtering, so the estimate can exceed what ExportAsync
        // actually writes.
        var bytes = files.Sum(f => new FileInfo(f.FullPath).Length)
                  + runDirs.Sum(r => Directory.EnumerateFiles(r, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length));
        return new ExportEstimate(files.Count, runDirs.Count, bytes);
    }

    /// <summary>Writes to a sibling temp file first and swaps it in, so an interrupted export never truncates the previous zip at the destination.</summary>
    public static Task ExportAsync(string projectRoot, string destination, RunSelection? runs,
                                   DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // Trimming the trailing separator keeps GetFileName from returning an empty string for a
        // root like "C:\proj\".
        var folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(projectRoot));
        var destinationFull = Path.GetFullPath(destination);
        var files = ProjectFiles(projectRoot)
            .Concat(runs is null ? Array.Empty<ExportFile>() : RunFiles(projectRoot, runs, now))
            .Where(f => !string.Equals(Path.GetFullPath(f.FullPath), destinationFull, StringComparison.OrdinalIgnoreCase))
            .ToList();

        return BridaVan.Shared.IO.AtomicFile.WriteAsync(destination, async (temp, ct) =>
        {
            await Task.Run(() =>
            {
                using var zip = System.IO.Compression.ZipFile.Open(temp, System.IO.Compression.ZipArchiveMode.Create);
                foreach (var f in files)
                {
                    // Checked per entry, so cancellation stops between files rather than inside
                    // one.
                    ct.ThrowIfCancellationRequested();
                    zip.CreateEntryFromFile(f.FullPath, $"{folder}/{f.RelativePath}", System.IO.Compression.CompressionLevel.Fastest);
                }
            }, ct);
        }, cancellationToken);
    }

    public static string SuggestedFileName(string projectName, DateTimeOffset now) => $"{projectName}_{now.LocalDateTime:yyyy-MM-dd}.zip";

    static IEnumerable<ExportFile> ProjectFiles(string projectRoot) =>
        Directory.EnumerateFiles(projectRoot, "*", SearchOption.AllDirectories)
            .Select(f => new ExportFile(f, Relative(projectRoot, f)))
            // Machine-owned: secrets, per-machine preferences — regenerating saves clobbers whatever a receiving user wrote here.
            // Junk: OS/editor droppings that would be dead baggage in a shared folder.
            .Where(f => !ProjectPaths.IsMachineOwned(f.RelativePath) && !ProjectPaths.IsJunk(f.RelativePath));

    static IEnumerable<string> RunFolders(string projectRoot, RunSelection runs, DateTimeOffset now)
    {
        var workspace = Path.Combine(projectRoot, "agent_workspace");
        if (!Directory.Exists(workspace)) return [];
        var all = Directory.EnumerateDirectories(workspace);
        // A run counts when it started within the last N days; e.g. days = 7 and now at noon keeps
        // runs from noon seven days ago onward.
        return runs.FromLastDays is not { } days ? all
             : all.Where(f => StartedAt(f) >= now.AddDays(-days));
    }

    /// <summary>Runs without readable meta still have a folder time; folder mtime is the last write, close enough for a date filter.</summary>
    static DateTimeOffset StartedAt(string runFolder) =>
        RunFolder.ReadRunMeta(runFolder)?.StartedAt
        ?? new DateTimeOffset(Directory.GetLastWriteTimeUtc(runFolder), TimeSpan.Zero);

    /// <summary>
    /// Paths stay relative to the project root, so runs land under agent_workspace inside the zip
    /// just as they do on disk.
    /// </summary>
    static IEnumerable<ExportFile> RunFiles(string projectRoot, RunSelection runs, DateTimeOffset now) =>
        RunFolders(projectRoot, runs, now)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            .Select(f => new ExportFile(f, Relative(projectRoot, f)))
            // Report server runtime left by a concurrently running test, and editor crash freezes.
            .Where(f => !ProjectPaths.IsJunk(f.RelativePath));

    static string Relative(string root, string path) =>
        Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');

    sealed record ExportFile(string FullPath, string RelativePath);
}
