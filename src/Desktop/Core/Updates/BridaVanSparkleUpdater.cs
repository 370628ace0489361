using System.Diagnostics;
using BridaVan.AppData.Storage;
using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;

namespace BridaVan.Desktop.Core.Updates;

/// <summary>
/// <c>SparkleUpdater</c> that applies the downloaded update itself on macOS.
/// </summary>
/// <remarks>
/// It downloads, checks, extracts. What's left after the app has quit differs per operating system.
/// </remarks>
public sealed class BridaVanSparkleUpdater : SparkleUpdater
{
    private readonly string? _bundlePath;

    private readonly string _logPath;

    /// <summary>
    /// Creates the updater.
    /// </summary>
    /// <param name="appcastUrl">
    /// The URL of the feed that says whether an update is out.
    /// </param>
    /// <param name="signatureVerifier">
    /// Checks the downloaded update's signature.
    /// </param>
    /// <param name="bundlePath">
    /// The bundle to update. Unknown when the app didn't start from one; then this behaves exactly like <c>SparkleUpdater</c>.
    /// </param>
    /// <param name="logPath">
    /// Where the script writes its output once the process is gone.
    /// </param>
    public BridaVanSparkleUpdater(
        string appcastUrl,
        ISignatureVerifier signatureVerifier,
        string? bundlePath,
        string logPath)
        : base(appcastUrl, signatureVerifier)
    {
        _bundlePath = bundlePath;
        _logPath = logPath;
        // Hooked at construction so every installer start that raises this event gets its working
        // directory moved.
        InstallerProcessAboutToStart += StartScriptOutsideTheInstallation;
    }

    private static bool StartScriptOutsideTheInstallation(Process installer, string downloadFilePath)
    {
        // The working directory must exist, even when the app never created it.
        Directory.CreateDirectory(AppDataPaths.Root);

        // Keeps the installer from running inside the directory that is being updated.
        installer.StartInfo.WorkingDirectory = AppDataPaths.Root;

        return true;
    }

    /// <inheritdoc />
    protected override async Task RunDownloadedInstaller(string downloadFilePath)
    {
        // Off macOS, or without a known bundle, the base class installs unchanged.
        if (!OperatingSystem.IsMacOS() || _bundlePath == null)
        {
            await base.RunDownloadedInstaller(downloadFilePath);
            return;
        }

        // The process the script waits for before it replaces the bundle; this process when the property holds no valid id.
        var pid = int.TryParse(
            ProcessIDToKillBeforeInstallerRuns,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : Environment.ProcessId;

        // The id above accepts digits only, so a value with a sign or whitespace such as "-1"
        // falls back to this process.
        var script = MacApplyScript.Build(new MacApplyScript.Parameters(pid, downloadFilePath, _bundlePath, _logPath));

        // A new name for each update, so a script from an earlier run is not overwritten or run
        // again.
        var scriptPath = Path.Combine(Path.GetTempPath(), $"bridavan-update-{Guid.NewGuid():N}.sh");
        await File.WriteAllTextAsync(scriptPath, script);

        // The file is handed to /bin/sh rather than executed, so it needs no execute permission.
        _installerProcess = Process.Start(new ProcessStartInfo("/bin/sh")
        {
            // Passed as a single argument, so spaces in the path need no quoting.
            ArgumentList = { scriptPath },
            UseShellExecute = false
        });

        // The app quits only after the script has started. The script waits for that process
        // before it touches the bundle.
        if (ShouldKillParentProcessWhenStartingInstaller)
        {
            await QuitApplication();
        }
    }
}
