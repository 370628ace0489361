using BridaVan.Devices.Declarations.Setup;

namespace BridaVan.Devices.Setup;

/// <summary>
/// Downloads a file to a destination path, reporting progress under the given phase label.
/// </summary>
public interface IFileDownloader
{
    /// <summary>
    /// The phase label is passed through so progress reports from several downloads can be told
    /// apart.
    /// </summary>
    Task DownloadAsync(string url, string destinationFile, string phaseLabel, IProgress<SetupProgress>? progress = null, CancellationToken cancellationToken = default);
}
