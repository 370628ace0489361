using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Downloads a released AgentOS controller and installs it into a dedicated, self-contained folder.
/// </summary>
/// <remarks>
/// <para>
/// The directory is <em>owned</em> by the installer: installing simply replaces the whole directory.
/// </para>
/// <para>
/// Partially-written or obsolete files can never run: the new release is downloaded to a temporary
/// file, unpacked into a staging directory, and only then switched in with a directory move.
/// </para>
/// </remarks>
public sealed class ControllerInstaller
{
    private HttpClient http;

    private ControllerInstallerOptions options;

    private const string ControllerBinaryName = "BridavanRemoteDeviceController";

    /// <summary>
    /// 80 KiB per read, the same size Stream.CopyTo uses by default.
    /// </summary>
    private const int ProgressBufferSize = 81920;

    private const int PercentScale = 100;

    /// <summary>
    /// Execute for owner, group and others.
    /// </summary>
    private const UnixFileMode Executable =
        UnixFileMode.OtherExecute | UnixFileMode.GroupExecute | UnixFileMode.UserExecute;

    /// <summary>
    /// Initializes a new instance of the <see cref="ControllerInstaller"/> class.
    /// </summary>
    /// <param name="http">The <see cref="HttpClient"/> used for downloading.</param>
    /// <param name="options">The install destination and download address.</param>
    public ControllerInstaller(HttpClient http, ControllerInstallerOptions options)
    {
        this.http = http;
        this.options = options;
    }

    /// <summary>
    /// Gets the asset-name suffix of the AgentOS release matching this computer (e.g. <c>Linux-x64</c>),
    /// or <see langword="null"/> if there is no release for it.
    /// </summary>
    public static string? PlatformSuffix()
    {
        // OS architecture, not process architecture: an x64 process on an ARM64 machine still gets
        // the ARM64 release.
        var architecture = RuntimeInformation.OSArchitecture;

        if (OperatingSystem.IsWindows())
        {
            // Any architecture other than ARM64, x86 included, maps to the x64 asset.
            return architecture == Architecture.Arm64 ? "Windows-ARM64" : "Windows-x64";
        }

        if (OperatingSystem.IsMacOS())
        {
            // There is no Intel Mac release, so IsSupported is false there and InstallAsync
            // throws.
            return architecture == Architecture.Arm64 ? "MacOS-ARM64" : null;
        }

        if (OperatingSystem.IsLinux())
        {
            return architecture == Architecture.Arm64 ? "Linux-ARM64" : "Linux-x64";
        }

        return null;
    }

    /// <summary>
    /// Gets a value indicating whether this computer has an AgentOS release at all; when
    /// <see langword="false"/> there is nothing to install or recommend.
    /// </summary>
    public static bool IsSupported => ControllerInstaller.PlatformSuffix() is not null;

    /// <summary>
    /// Downloads and installs the released controller for this computer, replacing the previous
    /// installation.
    /// </summary>
    public async Task<string> InstallAsync(
        IProgress<int>? percent = null,
        CancellationToken cancellationToken = default)
    {
        // Fails before anything is downloaded or created on disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(this.options.InstallDirectory, $"{nameof(this.options)}.{nameof(this.options.InstallDirectory)}");

        string suffix = PlatformSuffix()
            ?? throw new ControllerInstallException(
                $"There is no AgentOS release for this computer ({RuntimeInformation.OSDescription}, {RuntimeInformation.OSArchitecture}).");

        // The platform suffix fills placeholder {0} of DownloadUrlFormat.
        var url = string.Format(
            CultureInfo.InvariantCulture,
            this.options.DownloadUrlFormat,
            suffix);
        var target = Path.GetFullPath(this.options.InstallDirectory);

        // The parent must exist before staging can be created beside the target.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // A random name keeps concurrent installs from sharing an archive.
        var zip = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // Staging is a sibling of target, so the final moves stay inside the same parent
        // directory.
        var staging = target + ".new-" + Path.GetRandomFileName();

        try
        {
            // Every step before the switch below happens aside: an interrupted download or a corrupt
            // (or wrong-platform) archive must not replace the installed controller.
            await this.DownloadAsync(url, file: zip, percent, cancellationToken).ConfigureAwait(false);

            Directory.CreateDirectory(staging);

            try
            {
                await ZipFile.ExtractToDirectoryAsync(zip, staging, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException ex)
            {
                throw new ControllerInstallException(
                    $"The AgentOS download from {url} is not a valid release archive: {ex.Message}",
                    ex);
            }

            // The path is relative to staging, so it stays valid once staging becomes target.
            var controller = await this.PrepareReleaseAsync(staging, cancellationToken).ConfigureAwait(false);

            // The swap itself is short and must not be torn in half.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                SwapIn(staging, target, this.options.MoveDirectory);
            }
            catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ControllerInstallException(
                    $"AgentOS could not be moved into {target}: {ex.Message}",
                    ex);
            }

            return Path.Combine(target, controller);
        }
        finally
        {
            // Runs on success too. After a successful swap, staging no longer exists, so only the
            // archive is removed.
            DeleteQuietly(action: () => File.Delete(zip));
            DeleteQuietly(action: () =>
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            });
        }
    }

    /// <summary>
    /// Finds the controller executable under a release root.
    /// </summary>
    public static string? FindController(string root)
    {
        // Returns null when no file matches. Ties at equal depth go to the ordinal-first path.
        var binaryName = OperatingSystem.IsWindows()
            ? ControllerBinaryName + ".exe"
            : ControllerBinaryName;

        // Files under __MACOSX are skipped, since AppleDouble entries there carry the controller's
        // name too.
        return Directory
            .EnumerateFiles(root, binaryName, SearchOption.AllDirectories)
            .Where(f => !Path.GetRelativePath(root, f)
                .Split(Path.DirectorySeparatorChar).Contains(ExecutableFormat.MacResourceFolder))
            .OrderBy(
                // The shallowest match wins.
                f => f.Count(static c => c == Path.DirectorySeparatorChar))
            .ThenBy(f => f, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    private async Task<string> PrepareReleaseAsync(string staging, CancellationToken cancellationToken)
    {
        var controller = FindController(staging)
            ?? throw new ControllerInstallException("The AgentOS download did not contain the controller.");

        if (!OperatingSystem.IsWindows())
        {
            // Archive permissions are not always preserved; mark the controller and every Mach-O or
            // ELF file executable.
            foreach (var file in ExecutableFormat.ReleaseFiles(staging)
                .Where(f => f == controller || ExecutableFormat.IsMachO(f) || ExecutableFormat.IsElf(f)))
            {
                // ORs in the execute bits, so existing read and write bits stay.
                File.SetUnixFileMode(file, File.GetUnixFileMode(file) | Executable);
            }
        }

        // A null result accepts the release. Any other value is the reason for rejecting it.
        var rejected = await this.options.VerifyReleaseAsync(staging, controller, cancellationToken)
            .ConfigureAwait(false);

        if (rejected is not null)
        {
            throw new ControllerInstallException($"The AgentOS download was not installed: {rejected}.");
        }

        return Path.GetRelativePath(staging, controller);
    }

    /// <summary>
    /// Moves the old install aside, moves the new one in, and restores the old one if the second
    /// move fails. The old copy is deleted only after success. If that delete fails, a ".old-"
    /// directory is left behind.
    /// </summary>
    internal static void SwapIn(string staging, string target, Action<string, string> move)
    {
        var previous = target + ".old-" + Path.GetRandomFileName();

        if (Directory.Exists(target))
        {
            move(target, previous);
        }

        try
        {
            move(staging, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Restores only when target is absent, so a target that the failed move did create is
            // not overwritten.
            if (Directory.Exists(previous) && !Directory.Exists(target))
            {
                move(previous, target);
            }

            throw;
        }

        DeleteQuietly(action: () =>
        {
            if (Directory.Exists(previous)) // NOSONAR S2583
            {
                Directory.Delete(previous, recursive: true);
            }
        });
    }

    private async Task DownloadAsync(
        string url,
        string file,
        IProgress<int>? percent,
        CancellationToken cancellationToken)
    {
        // Cancels on either the caller's token or IdleTimeout without progress.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        idle.CancelAfter(this.options.IdleTimeout);

        try
        {
            // Headers-read completion streams the body instead of buffering it. The idle timer
            // already covers waiting for the headers.
            using var response = await this.http
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, idle.Token)
                .ConfigureAwait(false);

            response.EnsureSuccessStatusCode();

            var total = response.Content.Headers.ContentLength;

            var source = await response.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false);
            await using var sourceScope = source.ConfigureAwait(false);
            var sink = File.Create(file);
            await using var sinkScope = sink.ConfigureAwait(false);

            var buffer = new byte[ProgressBufferSize];
            long done = 0;
            int read;

            while ((read = await source.ReadAsync(buffer, idle.Token).ConfigureAwait(false)) > 0)
            {
                // Measured from the last byte, not from the start: the download may be arbitrarily
                // slow as long as it keeps going.
                idle.CancelAfter(this.options.IdleTimeout);

                // Uses only the caller's token: the idle timeout covers network reads, not disk
                // writes.
                await sink.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

                done += read;

                if (total is > 0)
                {
                    // Without a positive Content-Length, no progress is reported. For 40 MB done
                    // of 80 MB, this reports 40e6 * 100 / 80e6 = 50.
                    percent?.Report((int)(done * PercentScale / total.Value));
                }
            }
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ControllerInstallException(
                $"The AgentOS download from {url} stalled: nothing arrived for {this.options.IdleTimeout.TotalSeconds:0} s.",
                ex);
        }
        catch (HttpRequestException ex)
        {
            throw new ControllerInstallException(
                $"The AgentOS download from {url} failed: {ex.Message}",
                ex);
        }
    }

    /// <summary>
    /// Swallows only IO and access errors. Anything else still propagates.
    /// </summary>
    private static void DeleteQuietly(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing harmed.
        }
    }
}
