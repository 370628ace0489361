using BridaVan.Devices.Declarations.Setup;
using BridaVan.Shared;

namespace BridaVan.Devices.Setup;

/// <summary>The <see cref="IFileDownloader"/> that fetches over HTTP(S), reporting the share done.</summary>
public sealed class HttpFileDownloader(HttpClient? http = null) : IFileDownloader
{
    /// <summary>
    /// With no timeout, long downloads are not cut at HttpClient's default 100 s; only the token
    /// ends them. A caller's client keeps its own timeout.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = Timeout.InfiniteTimeSpan };

    public async Task DownloadAsync(string url, string destinationFile, string phaseLabel, IProgress<SetupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // ResponseHeadersRead streams the body instead of buffering it whole.
        using var response = await (http ?? Shared).GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        // GetFullPath gives a bare file name a parent directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationFile))!);
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // An existing file is truncated.
        await using var target = File.Create(destinationFile);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        var lastPercent = -1;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            done += read;
            // 25 MB of 100 MB gives 25; an unknown or zero length gives -1, reported as no
            // percentage.
            var percent = total is > 0 ? (int)(done * 100 / total.Value) : -1;
            // Reports only when the percentage changes; with an unknown length that means the
            // first chunk only.
            if (percent != lastPercent)
            {
                lastPercent = percent;
                // Megabytes are whole, by integer division.
                progress?.Report(new SetupProgress(phaseLabel, $"{done / ByteUnits.BytesPerMegabyte} MB", percent >= 0 ? percent : null));
            }
        }
    }
}
