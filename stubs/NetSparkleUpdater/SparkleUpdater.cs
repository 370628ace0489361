// Stand-in for NetSparkleUpdater.SparkleUpdater: reads a Sparkle appcast (RSS), offers the releases newer than the running
// app, downloads one with progress and checks its Ed25519 signature, then runs it as the installer. Written from BridaVan's
// calls; the appcast and downloads may be http(s) or file URLs.
using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater;

public class SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier) : IDisposable
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private readonly HttpClient _http = new();
    private CancellationTokenSource? _download;

    /// <summary>The installer started by <see cref="RunDownloadedInstaller"/>.</summary>
    protected Process? _installerProcess;

    public UserInteractionMode UserInteractionMode { get; set; }

    public bool RelaunchAfterUpdate { get; set; }

    /// <summary>Arguments handed to an executable installer.</summary>
    public string CustomInstallerArguments { get; set; } = string.Empty;

    public Configuration? Configuration { get; set; }

    /// <summary>The process an installer waits for before it replaces the app: this one.</summary>
    public string ProcessIDToKillBeforeInstallerRuns { get; set; } = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether the app is asked to quit once the installer runs.</summary>
    public bool ShouldKillParentProcessWhenStartingInstaller { get; set; } = true;

    public event DownloadEvent? DownloadStarted;
    public event DownloadProgressEvent? DownloadMadeProgress;
    public event DownloadEvent? DownloadFinished;
    public event DownloadErrorEvent? DownloadHadError;
    public event CloseApplication? CloseApplication;
    public event InstallerProcessAboutToStart? InstallerProcessAboutToStart;

    /// <summary>Reads the appcast: the releases for this OS newer than the running app, newest first.</summary>
    public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions = false)
    {
        XDocument appcast;
        try
        {
            appcast = XDocument.Parse(await ReadTextAsync(appcastUrl).ConfigureAwait(false));
        }
        catch (Exception e) when (e is HttpRequestException or IOException or System.Xml.XmlException or TaskCanceledException or UriFormatException)
        {
            return new UpdateInfo(UpdateStatus.CouldNotDetermine);
        }

        var installed = Configuration?.InstalledVersion ?? "0";
        var newer = appcast.Descendants("item").Select(ItemOf).OfType<AppCastItem>()
            .Where(i => CompareVersions(i.Version, installed) > 0)
            .OrderByDescending(i => i.Version, Comparer<string?>.Create(CompareVersions))
            .ToList();
        return newer.Count > 0 ? new UpdateInfo(UpdateStatus.UpdateAvailable, newer) : new UpdateInfo(UpdateStatus.UpdateNotAvailable);
    }

    /// <summary>Downloads the release's file and checks its signature; the events report how it went.</summary>
    public async Task InitAndBeginDownload(AppCastItem item)
    {
        var path = Path.Combine(Path.GetTempPath(), "NetSparkle", Path.GetFileName(new Uri(item.DownloadLink ?? "file:///update").LocalPath));
        _download = new CancellationTokenSource();
        DownloadStarted?.Invoke(item, path);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var source = await OpenAsync(item.DownloadLink!, _download.Token).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long received = 0;
                var total = item.UpdateSize > 0 ? item.UpdateSize : source.CanSeek ? source.Length : 0;
                int read;
                while ((read = await source.ReadAsync(buffer, _download.Token).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), _download.Token).ConfigureAwait(false);
                    received += read;
                    var percent = total > 0 ? (int)Math.Min(100, received * 100 / total) : 0;
                    DownloadMadeProgress?.Invoke(this, item, new ItemDownloadProgressEventArgs(percent, null, received, total));
                }
            }

            if (!IsSigned(item, path))
            {
                File.Delete(path);
                DownloadHadError?.Invoke(item, path, new InvalidDataException("The update's signature does not check out, so it was deleted."));
                return;
            }

            DownloadFinished?.Invoke(item, path);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException or UriFormatException)
        {
            DownloadHadError?.Invoke(item, path, e);
        }
    }

    public void CancelFileDownload() => _download?.Cancel();

    /// <summary>Checks the downloaded file's signature again and runs it as the installer.</summary>
    public async Task InstallUpdate(AppCastItem item, string? downloadPath = null)
    {
        if (downloadPath is null || !File.Exists(downloadPath) || !IsSigned(item, downloadPath))
        {
            throw new InvalidOperationException("No downloaded update with a valid signature is there to install.");
        }

        await RunDownloadedInstaller(downloadPath).ConfigureAwait(false);
    }

    /// <summary>Starts the downloaded file (with <see cref="CustomInstallerArguments"/> for an executable), then asks the app to quit.</summary>
    protected virtual async Task RunDownloadedInstaller(string downloadFilePath)
    {
        var start = downloadFilePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo(downloadFilePath, CustomInstallerArguments)
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "/usr/bin/open" : "xdg-open") { ArgumentList = { downloadFilePath } };
        start.UseShellExecute = false;
        var installer = new Process { StartInfo = start };
        if (InstallerProcessAboutToStart?.Invoke(installer, downloadFilePath) == false)
        {
            return;
        }

        installer.Start();
        _installerProcess = installer;
        if (ShouldKillParentProcessWhenStartingInstaller)
        {
            await QuitApplication().ConfigureAwait(false);
        }
    }

    /// <summary>Asks the app to close (<see cref="CloseApplication"/>).</summary>
    protected virtual Task QuitApplication()
    {
        CloseApplication?.Invoke();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _download?.Dispose();
        _http.Dispose();
        GC.SuppressFinalize(this);
    }

    private bool IsSigned(AppCastItem item, string path) =>
        signatureVerifier.VerifySignature(item.DownloadSignature, File.ReadAllBytes(path)) switch
        {
            ValidationResult.Valid => true,
            ValidationResult.Unchecked => signatureVerifier.SecurityMode == SecurityMode.Unsafe,
            _ => false,
        };

    private static AppCastItem? ItemOf(XElement item)
    {
        var enclosure = item.Element("enclosure");
        var os = enclosure?.Attribute(Sparkle + "os")?.Value;
        if (enclosure?.Attribute("url") is not { } url || (os is not null && !IsThisOs(os)))
        {
            return null;
        }

        return new AppCastItem
        {
            Title = item.Element("title")?.Value,
            Version = enclosure.Attribute(Sparkle + "version")?.Value ?? item.Element(Sparkle + "version")?.Value,
            DownloadLink = url.Value,
            DownloadSignature = enclosure.Attribute(Sparkle + "edSignature")?.Value ?? enclosure.Attribute(Sparkle + "signature")?.Value,
            UpdateSize = long.TryParse(enclosure.Attribute("length")?.Value, out var length) ? length : 0,
            PublicationDate = DateTime.TryParse(item.Element("pubDate")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var date) ? date : default,
        };
    }

    private static bool IsThisOs(string os) => os.ToLowerInvariant() switch
    {
        "windows" or "win" => OperatingSystem.IsWindows(),
        "macos" or "osx" or "mac" => OperatingSystem.IsMacOS(),
        "linux" => OperatingSystem.IsLinux(),
        _ => false,
    };

    /// <summary>Compares versions such as <c>1.4.0</c> and <c>1.4.0-beta.2</c>: by number, then a release above its pre-releases.</summary>
    private static int CompareVersions(string? left, string? right)
    {
        static (Version Number, string Label) Parse(string? text)
        {
            var core = (text ?? "0").Split('+')[0];
            var dash = core.IndexOf('-');
            var number = dash < 0 ? core : core[..dash];
            var parts = number.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).Concat([0, 0, 0, 0]).Take(4).ToArray();
            return (new Version(parts[0], parts[1], parts[2], parts[3]), dash < 0 ? "" : core[(dash + 1)..]);
        }

        var (a, b) = (Parse(left), Parse(right));
        var byNumber = a.Number.CompareTo(b.Number);
        if (byNumber != 0 || a.Label == b.Label)
        {
            return byNumber;
        }

        return a.Label.Length == 0 ? 1 : b.Label.Length == 0 ? -1 : string.CompareOrdinal(a.Label, b.Label);
    }

    private async Task<string> ReadTextAsync(string url)
    {
        await using var stream = await OpenAsync(url, CancellationToken.None).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    private async Task<Stream> OpenAsync(string url, CancellationToken cancellationToken)
    {
        var uri = new Uri(url);
        if (uri.IsFile)
        {
            return File.OpenRead(uri.LocalPath);
        }

        var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }
}
