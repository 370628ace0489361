using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.AppData.Storage;
using BridaVan.Shared;
using BridaVan.Shared.Storage;

namespace BridaVan.Desktop.Core.Updates;

/// Removes the files currently invalidating an unverifiable bundle seal.
public sealed class BundleSealRepair
{
    /// Stores the version whose seal has been checked.
    public const string CheckedVersionKey = "bundle_seal_checked_version";

    /// <summary>
    /// The prefixes match codesign's per-file report lines after trimming; matching is ordinal, so
    /// wording must be exact.
    /// </summary>
    private const string FileAddedPrefix = "file added: ";
    private const string FileModifiedPrefix = "file modified: ";
    private const string FileMissingPrefix = "file missing: ";
    private readonly ICodesign _codesign;
    private readonly ILocalStorage _storage;
    private readonly string _logPath;

    /// Creates the repair with the injected code-signing tool and local key-value store.
    public BundleSealRepair(ICodesign codesign, ILocalStorage storage, string? logPath = null)
    {
        _codesign = codesign;
        _storage = storage;
        _logPath = logPath ?? AppDataPaths.UpdateLog;
    }

    /// <summary>
    /// Verifies the bundle once for a version and removes files that came in unsigned.
    /// A version is recorded as checked unless files were modified or the check failed,
    /// so those cases are checked again on the next run.
    /// </summary>
    /// <param name="bundle">The application bundle directory.</param>
    /// <param name="version">The running version.</param>
    /// <returns>The repair outcome, or <see cref="SealRepairOutcome.Skipped"/> when done before.</returns>
    public async Task<SealRepairOutcome> RunAsync(string bundle, string version)
    {
        try
        {
            // A version already recorded skips the codesign run, which makes every later start of
            // the same version cheap.
            if (await _storage.GetAsync(CheckedVersionKey).ConfigureAwait(false) == version)
            {
                return SealRepairOutcome.Skipped;
            }

            // The bundle is made absolute and stripped of a trailing separator so the
            // inside-bundle prefix test in AddedFiles builds exactly one separator.
            var (outcome, removed) = await RepairAsync(Path.TrimEndingDirectorySeparator(Path.GetFullPath(bundle)))
                .ConfigureAwait(false);
            // Modified and Failed are left unrecorded so the next start checks that version again;
            // every other outcome ends checking for it.
            if (outcome is not SealRepairOutcome.Modified and not SealRepairOutcome.Failed)
            {
                await _storage.SetAsync(CheckedVersionKey, version).ConfigureAwait(false);
            }

            Log($"seal check of {version}: {outcome}, {removed} file(s) removed");
            return outcome;
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            Log($"seal check of {version} failed: {e.Message}");
            return SealRepairOutcome.Failed;
        }
    }

    private async Task<(SealRepairOutcome Outcome, int Removed)> RepairAsync(string bundle)
    {
        var result = await _codesign.VerifyAsync(bundle).ConfigureAwait(false);
        if (result.ExitCode == 0)
        {
            return (SealRepairOutcome.Valid, 0);
        }

        // Any modified or missing file, or a failure that names no added file, cannot be fixed by
        // deleting, so nothing is removed then.
        if (ReportsModifiedOrMissing(result.Output)
            || !result.Output.Contains(FileAddedPrefix, StringComparison.Ordinal))
        {
            return (SealRepairOutcome.Modified, 0);
        }

        var added = AddedFiles(result.Output, bundle);
        // Added files reported only outside the bundle, or already gone, leave nothing to delete,
        // so the seal stays invalid.
        if (added.Count == 0)
        {
            return (SealRepairOutcome.StillInvalid, 0);
        }

        var removed = 0;
        foreach (var file in added)
        {
            try
            {
                // Deletion stops at the first failure; files removed before it stay removed and
                // are counted in the result.
                File.Delete(file);
                removed++;
            }
            catch (UnauthorizedAccessException)
            {
                return (SealRepairOutcome.NotWritable, removed);
            }
            catch (IOException e)
            {
                Log($"could not delete {file}: {e.Message}");
                return (SealRepairOutcome.Failed, removed);
            }
        }

        // Only a second verification proves the removals restored the seal.
        return (await _codesign.VerifyAsync(bundle).ConfigureAwait(false)).ExitCode == 0
            ? (SealRepairOutcome.Repaired, removed)
            : (SealRepairOutcome.StillInvalid, removed);
    }

    // "file modified" and "file missing" are checksum errors, which a repair does not fix.
    private static bool ReportsModifiedOrMissing(string output)
    {
        return output.Split('\n')
            .Select(line => line.Trim())
            .Any(line => line.StartsWith(FileModifiedPrefix, StringComparison.Ordinal)
                         || line.StartsWith(FileMissingPrefix, StringComparison.Ordinal));
    }

    // Only files inside the bundle, so a path brought in from outside is never deleted.
    private static List<string> AddedFiles(string output, string bundle)
    {
        // The trailing separator keeps a sibling such as "App.app2" from passing as inside
        // "App.app".
        var inside = bundle + Path.DirectorySeparatorChar;
        return output.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith(FileAddedPrefix, StringComparison.Ordinal))
            .Select(line => Path.GetFullPath(line[FileAddedPrefix.Length..]))
            .Where(path => path.StartsWith(inside, StringComparison.Ordinal) && File.Exists(path))
            .ToList();
    }

    private void Log(string message)
    {
        try
        {
            // Logging must never throw into the repair, so only IO and permission errors are
            // swallowed and anything else still surfaces.
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            File.AppendAllText(
                _logPath,
                FormattableString.Invariant(
                    $"{DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {message}\n"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The log is support text.
        }
    }
}
