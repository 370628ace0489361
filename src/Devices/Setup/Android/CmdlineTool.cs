using BridaVan.Devices.Declarations.Setup;
using BridaVan.Shared.IO;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// The Android command-line tools: the managers everything else in this SDK is asked
/// with, and so the one piece with no other way to come.
/// <para>
/// They arrive as a zip whose top-level "cmdline-tools" folder becomes "latest". A folder
/// that turned out to be half-there is replaced rather than trusted.
/// </para>
/// </summary>
public sealed class CmdlineTool
{
    internal const string Dir = "cmdline-tools";
    internal const string LatestDir = "latest";

    /// <summary>Pinned rather than "latest", which Google serves without a version number in the URL.</summary>
    private const string BuildVersion = "14742923";

    /// <summary>The start of the temporary download's file name.</summary>
    internal const string ArchivePrefix = "bridavan-cmdline-tools-";

    private readonly AndroidSdk _sdk;

    internal CmdlineTool(AndroidSdk sdk)
    {
        _sdk = sdk;
    }

    /// <summary>The bootstrap's directory, where its tools live.</summary>
    internal static string LatestPath(string sdkRoot) =>
        Path.Combine(sdkRoot, Dir, LatestDir);

    /// <summary>
    /// On Windows the launchers are batch files, so "sdkmanager" becomes "sdkmanager.bat".
    /// </summary>
    internal static string ToolPath(string sdkRoot, string tool) =>
        Path.Combine(LatestPath(sdkRoot), "bin", OperatingSystem.IsWindows() ? tool + ".bat" : tool);

    /// <summary>
    /// True where "bin" is present without "lib": half a cmdline-tools, which sdkmanager
    /// refuses to run out of.
    /// </summary>
    internal static bool IsHalfInstalled(string sdkRoot)
    {
        string latest = LatestPath(sdkRoot);

        return Directory.Exists(Path.Combine(latest, "bin"))
            && !Directory.Exists(Path.Combine(latest, "lib"));
    }

    /// <summary>
    /// True where sdkmanager is available and the set is not half-installed.
    /// </summary>
    internal bool IsInstalled(string installRoot) =>
        _sdk.Sdkmanager.IsAvailable && !IsHalfInstalled(installRoot);

    /// <summary>
    /// Fetches the command-line tools where they are not installed, and does nothing else.
    /// <para>
    /// The folder is replaced through a stage: the old managers vanish only once their
    /// replacement has extracted with its "lib" present; a failure leaves them where they were.
    /// </para>
    /// </summary>
    internal async Task EnsureAsync(
        string sdkRoot, IProgress<SetupProgress>? progress, CancellationToken cancellationToken)
    {
        // An installed but half-present folder counts as missing, so "bin" without "lib" is
        // fetched again.
        if (IsInstalled(sdkRoot))
            return;

        string host = AndroidSdk.ByHostOs("win", "mac", "linux");
        string url = $"https://dl.google.com/android/repository/commandlinetools-{host}-{BuildVersion}_latest.zip";
        // The pinned build number is part of the temp file name, so downloads of different builds
        // don't collide.
        string zip = _sdk.TempDownloadPath(ArchivePrefix + BuildVersion, ".zip");
        string latest = LatestPath(sdkRoot);
        string sdkmanager = ToolPath(sdkRoot, "sdkmanager");

        try
        {
            await _sdk.Downloader.DownloadAsync(
                url: url, destinationFile: zip, phaseLabel: "Downloading command-line tools…",
                progress: progress, cancellationToken: cancellationToken);

            AndroidSdk.Report(progress, "Unpacking command-line tools…");

            // The old "latest" survives unless the staged copy passes the check inside
            // materialise.
            await AtomicFile.ReplaceDirectoryAsync(
                destination: latest,
                materialise: async (staging, ct) =>
                {
                    await System.IO.Compression.ZipFile.ExtractToDirectoryAsync(zip, staging, ct);

                    // The archive wraps everything in a "cmdline-tools" folder; that folder
                    // becomes "latest".
                    string made = Path.Combine(staging, Dir);

                    // Requires both the launcher and "lib", the same pair IsHalfInstalled tests,
                    // so a passing archive can't be half-installed.
                    if (!File.Exists(Path.Combine(made, "bin", Path.GetFileName(sdkmanager)))
                        || !Directory.Exists(Path.Combine(made, "lib")))
                    {
                        throw new InvalidDataException(
                            $"The command-line tools archive from {url} does not contain " +
                            $"bin/{Path.GetFileName(sdkmanager)} and lib/. Press Set up again.");
                    }

                    // The wrapped folder is returned so it, not the staging root, becomes
                    // "latest".
                    return made;
                },
                cancellationToken: cancellationToken);
        }
        finally
        {
            // The zip is deleted whether the download, extraction or check succeeded or failed.
            AndroidSdk.DeleteTempDownload(zip);
        }

        // Registered only after a successful replacement, since any failure above has already
        // thrown.
        _sdk.Bootstrapped("sdkmanager", sdkmanager);
        _sdk.Bootstrapped(AvdmanagerTool.ToolName, ToolPath(sdkRoot, AvdmanagerTool.ToolName));

        // The launcher scripts must be executable to run.
        AndroidSdk.MakeBinExecutable(Path.Combine(latest, "bin"));
    }
}
