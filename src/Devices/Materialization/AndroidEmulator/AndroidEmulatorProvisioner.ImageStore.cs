using System.Text.RegularExpressions;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// Total size of the files under a folder; files that vanish mid-walk are skipped.
    /// </summary>
    private static long FolderBytes(string folder, CancellationToken cancellationToken)
    {
        // A folder that is missing throws from the enumeration itself. Only failures on single
        // files are skipped.
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                total += new FileInfo(file).Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Expected: a file came or went mid-walk — the sum is an estimate, not an accounting.
            }
        }

        return total;
    }

    /// <param name="listOutput">
    /// <c>sdkmanager --list</c> output. Lines look like:
    /// <c>system-images;android-34;google_apis;x86_64 | ... | Google APIs Intel x86_64 Atom System Image</c>
    /// </param>
    private static IReadOnlyList<AndroidSystemImage> ParseSystemImages(string listOutput)
    {
        // e.g. `system-images;android-34;google_apis;x86_64`
        var regex = new Regex(@"system-images;([^;\s|]+);([^;\s|]+);([^;\s|]+)", RegexOptions.None, TimeSpan.FromSeconds(2));
        // The set removes duplicates, because sdkmanager can name a package more than once, for
        // example when it is both installed and available. The order of the returned list is
        // therefore unspecified.
        var results = new HashSet<AndroidSystemImage>();
        foreach (var groups in regex.Matches(listOutput).Select(m => m.Groups))
        {
            var image = new AndroidSystemImage(groups[1].Value, groups[2].Value, groups[3].Value);
            if (ImageRunsOnHost(image))
            {
                results.Add(image);
            }
        }

        return results.ToList();
    }

    /// <summary>
    /// The heading sdkmanager's <c>--list</c> output carries when it could list the repository.
    /// </summary>
    private const string AvailablePackagesHeading = "Available Packages";
}
