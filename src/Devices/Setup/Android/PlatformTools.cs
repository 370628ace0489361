using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Shared.IO;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
///   adb is BridaVan's control point for an Android device: taps, screenshots, boot polling.
/// </summary>
public sealed class PlatformTools
{
  public const string ToolName = "adb";
  internal const string Dir = "platform-tools";
  internal static readonly string AdbExe = OperatingSystem.IsWindows() ? "adb.exe" : "adb";

  private readonly AndroidSdk _sdk;

  internal PlatformTools(AndroidSdk sdk)
  {
    _sdk = sdk;
  }

  /// <summary>True when the SDK folder holds the platform-tools package with adb.</summary>
  internal static bool IsInstalled(string sdkRoot)
  {
    return AndroidSdk.PackageInstalled(sdkRoot, Dir, AdbExe);
  }

  /// <summary>
  ///   adb as a setup prerequisite: BridaVan reaches every Android device through it. Met when it is
  ///   in the SDK folder or found elsewhere.
  /// </summary>
  internal Prerequisite Prerequisite()
  {
    var sdkRoot = _sdk.SdkRootInUse;
    // Looks for adb against the detected SDK root, which may be null, while the remedy text names
    // the root in use.
    var beside = AdbOutsideSdkFolder(_sdk.DetectedSdkRootOrNull());
    return new Prerequisite(
      "Install the Android platform-tools",
      InSdkFolder() || beside != null,
      PrerequisiteKind.Required,
      beside != null
        ? $"adb, which BridaVan reaches every Android device through, at {beside}."
        : $"adb, which BridaVan reaches every Android device through. Download Google's platform-tools and"
          + $" unzip it so adb lands in {Path.Combine(sdkRoot, Dir)}.",
      Url: "https://developer.android.com/tools/releases/platform-tools",
      LinkLabel: "download"
    );
  }

  /// <summary>Installed in the SDK folder.</summary>
  internal bool InSdkFolder() => IsInstalled(_sdk.DetectedSdkRootOrNull());

  // The adb that resolves to somewhere other than the SDK folder's platform-tools, or null.
  private string? AdbOutsideSdkFolder(string? sdkRoot)
  {
    var adb = _sdk.ResolveToolPath(ToolName);
    if (adb == null || !File.Exists(adb))
      return null;
    // The trailing separator stops a sibling like platform-tools-old from counting as inside;
    // Linux compares by case, other systems ignore it.
    if (
      sdkRoot != null
      && Path.GetFullPath(adb)
        .StartsWith(Path.GetFullPath(Path.Combine(sdkRoot, Dir)) + Path.DirectorySeparatorChar,
          OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)
    )
      return null;
    return adb;
  }

  // Google's zip: a platform-tools folder holding adb and source.properties.
  private static string Url() =>
    "https://dl.google.com/android/repository/platform-tools-latest-"
    + AndroidSdk.ByHostOs("windows", "darwin", "linux") + ".zip";

  internal async Task InstallAsync(
    IProgress<SetupProgress>? progress,
    CancellationToken cancellationToken
  )
  {
    var sdkRoot = _sdk.SdkRootInUse;
    // One at a time, across processes, before the check.
    using var sdkLock = AndroidSdk.LockSdkRoot(sdkRoot);
    // Done under the lock before the installed check, so a fresh root is marked even when adb is
    // already there.
    AndroidSdk.MarkManagedIfFresh(sdkRoot);
    if (IsInstalled(sdkRoot))
      return;
    // A half-made package tree blocks the unpack; repair it first.
    await _sdk.RepairHalfInstalledPackagesAsync(sdkRoot, progress, cancellationToken);
    var url = Url();
    var zip = _sdk.TempDownloadPath("bridavan-platform-tools", ".zip");
    try
    {
      await _sdk.Downloader.DownloadAsync(url, zip, "Downloading platform-tools…", progress, cancellationToken);
      AndroidSdk.Report(progress, "Unpacking platform-tools…");
      await AtomicFile.ReplaceDirectoryAsync(
        Path.Combine(sdkRoot, Dir),
        async (staging, ct) =>
        {
          await System.IO.Compression.ZipFile.ExtractToDirectoryAsync(zip, staging, ct);
          // Google's zip holds a platform-tools folder, so that inner folder becomes the new
          // directory, not the staging root.
          var dir = Path.Combine(staging, Dir);
          if (!File.Exists(Path.Combine(dir, AdbExe)) || !File.Exists(Path.Combine(dir, "source.properties")))
            throw new InvalidDataException(
              $"The platform-tools archive from {url} does not contain {AdbExe} and source.properties. Press Set up again."
            );
          return dir;
        },
        cancellationToken
      );
    }
    finally
    {
      AndroidSdk.DeleteTempDownload(zip);
    }

    // Zip extraction drops Unix permission bits that adb needs to run.
    AndroidSdk.MakeBinExecutable(Path.Combine(sdkRoot, Dir));
  }

  /// <summary>
  ///   Delete the platform-tools directory.
  /// </summary>
  internal async Task RemoveAsync(
    IProgress<SetupProgress>? progress,
    CancellationToken cancellationToken,
    Func<Task>? whileLocked = null
  )
  {
    var sdkRoot = _sdk.SdkRootInUse;
    using var sdkLock = AndroidSdk.LockSdkRoot(sdkRoot);
    var folder = Path.Combine(sdkRoot, Dir);
    if (!Directory.Exists(folder))
      return;

    // Another setup may have changed the tree while this stop waited its turn; a removal decided
    // from disk state gathered out here could delete what that setup just made.
    if (whileLocked != null)
      await whileLocked();
    AndroidSdk.Report(progress, "Stopping adb…");
    // The adb server is stopped before deleting, since its open files would make deletion fail.
    await StopServerAsync(cancellationToken);
    AndroidSdk.Report(progress, "Deleting platform-tools…", folder);
    await AndroidSdk.DeleteWithRetryAsync(
      folder,
      AndroidSdk.DeleteDirectoryForce,
      $"The platform-tools at '{folder}'",
      cancellationToken
    );
  }

  // Before deleting the platform-tools: a running adb server holds its files open.
  internal async Task StopServerAsync(CancellationToken cancellationToken)
  {
    try
    {
      await RunAdbAsync(["kill-server"], cancellationToken);
      // Give the server time to release its files.
      await Task.Delay(AndroidSdk.TeardownSettleDelay, cancellationToken);
    }
    catch (ToolMissingException)
    {
      // No Android tools → no daemon to stop.
    }
  }

  /// <summary>
  ///   Run the managed adb, with a 30-second timeout; callers read the exit code and the output themselves.
  /// </summary>
  public Task<ProcessResult> RunAdbAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
  {
    // An adb resolved from settings or PATH wins; otherwise the first candidate SDK root holding
    // platform-tools adb.
    var adb =
      _sdk.ResolveToolPath(ToolName)
      ?? AndroidSdk
        .CandidateSdkRoots()
        .Select(r => Path.Combine(r, Dir, AdbExe))
        .FirstOrDefault(File.Exists)
      ?? throw new ToolMissingException(
        "android-sdk",
        ToolName,
        "Set ANDROID_HOME or BRIDAVAN_ADB_PATH, or press Set up on the device card."
      );
    return _sdk.Runner.RunAsync(
      adb,
      args,
      timeout: TimeSpan.FromSeconds(30),
      cancellationToken: cancellationToken
    );
  }
}
