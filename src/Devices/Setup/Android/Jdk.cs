using System.ComponentModel;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Shared.IO;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Finds the JDK the Android tools run on: machine Java unless the choice is Downloaded, otherwise
/// or as a fallback a Temurin unpacked into the jdk folder under the SDK root.
/// </summary>
public sealed class Jdk
{
  /// <summary>The Temurin major BridaVan downloads (<c>Downloaded</c> in Settings → Machine → Android SDK).</summary>
  public const int DownloadedMajor = 25;

  /// <summary>
  /// Below this major, JavaProblem rejects a JDK; a JDK whose release file gives no readable
  /// version is not rejected on age.
  /// </summary>
  const int MinimumMajor = 17;
  internal const string Dir = "jdk";
  internal const string ArchivePrefix = "bridavan-temurin-";
  private const int ProcessExitWait = 10000;
  private const string AndroidStudioJbr = "/Applications/Android Studio.app/Contents/jbr/Contents/Home";

  static readonly string JavaExe = OperatingSystem.IsWindows() ? "java.exe" : "java";
  static readonly string JavacExe = OperatingSystem.IsWindows() ? "javac.exe" : "javac";

  private readonly AndroidSdk _sdk;
  private readonly Func<string?>? _resolveJavaHomeOverride;
  private readonly Func<CancellationToken, Task<bool>>? _readUseDownloaded;
  /// <summary>
  /// Stays false until RefreshChoiceAsync reads the choice, so machine Java is preferred before
  /// then.
  /// </summary>
  private bool _useDownloaded;
  // The JDK BridaVan downloaded, kept in memory.
  private string? _bootstrappedJavaHome;

  internal Jdk(
    AndroidSdk sdk,
    Func<string?> resolveJavaHome,
    Func<CancellationToken, Task<bool>> useDownloaded
  )
  {
    _sdk = sdk;
    _resolveJavaHomeOverride = resolveJavaHome;
    _readUseDownloaded = useDownloaded;
  }

  /// <summary><c>Downloaded</c>: BridaVan keeps its own Temurin instead of machine Java.</summary>
  public bool UsesDownloaded => _useDownloaded;

  internal async Task RefreshChoiceAsync(CancellationToken cancellationToken)
  {
    // Without a reader the choice keeps its last value.
    if (_readUseDownloaded != null)
      _useDownloaded = await _readUseDownloaded(cancellationToken);
  }

  // The in-memory half (see _bootstrappedJavaHome).
  internal void Forget() => _bootstrappedJavaHome = null;

  /// <summary>The <c>JAVA_HOME</c> of the JDK the Android tools use, or null if there is none.</summary>
  internal string? ResolveJavaHome()
  {
    if (UsesDownloaded)
      return Downloaded();

    // Machine Java first (JAVA_HOME, the macOS locations, java on PATH); BridaVan's download when
    // that Java is unusable.
    var fromMachine = _resolveJavaHomeOverride != null ? _resolveJavaHomeOverride() : ProbeMachineJavaHome();
    if (fromMachine != null && JavaProblem(fromMachine) == null)
      return fromMachine;
    // A broken machine Java is still returned when nothing was downloaded, so callers can report
    // its problem instead of reporting no Java at all.
    return Downloaded() ?? fromMachine;
  }

  /// <summary>
  ///   The JDK in a shape the Android tools can use, or <c>null</c> if there is none.
  /// </summary>
  internal string? UsableJavaHome()
  {
    var javaHome = ResolveJavaHome();
    // The jdk folder counts as downloaded against the SDK root in use, so a partial download there
    // is rejected here.
    if (javaHome == null || JdkProblem(javaHome, _sdk.SdkRootInUse) != null)
      return null;
    return javaHome;
  }

  /// <summary>
  ///   The JDK as a setup prerequisite: met when there is a usable JDK; its detail says where one
  ///   comes from.
  /// </summary>
  internal Prerequisite Prerequisite(string installRoot) =>
    new(
      "Install a JDK (17 or newer)",
      UsableJavaHome() != null,
      PrerequisiteKind.Required,
      UsesDownloaded
        ? "The JDK is set to \"Downloaded\" (Settings → Machine → Android SDK), so Java on this "
            + $"machine (JAVA_HOME, PATH) is ignored. \"Set up\" downloads Temurin {DownloadedMajor} into "
            + $"{Path.Combine(installRoot, Dir)}; to do it yourself, unzip the Temurin {DownloadedMajor} JDK into that folder."
        : "The SDK's sdkmanager and avdmanager are Java tools, so they need a JDK 17 or newer. Install Temurin 17 or newer, then make sure java is on your PATH or JAVA_HOME points at it. If the machine's Java must stay as it is, set the JDK to \"Downloaded\" in Settings → Machine → Android SDK instead.",
      Url: $"https://adoptium.net/temurin/releases/?version={DownloadedMajor}",
      LinkLabel: "download"
    );

  /// <summary>The JDK as a dependency, with its version, location, source and remedy.</summary>
  internal AndroidDependency Describe(string baseRoot)
  {
    var javaHome = ResolveJavaHome();
    var version = javaHome == null ? null : ReadJavaVersion(javaHome);
    var source = SourceOf(javaHome, baseRoot);
    // A downloaded JDK older than DownloadedMajor is flagged with RequiredMajor so it can be
    // updated; a JDK 21 in the jdk folder yields RequiredMajor 25, machine Java never does.
    var installed =
      source == ToolchainSource.Downloaded
      && version != null
      && MajorJavaVersion(version) is { } major
      && major < DownloadedMajor;
    return new AndroidDependency(
      Dir,
      "JDK",
      javaHome != null,
      version,
      javaHome ?? Path.Combine(baseRoot, Dir),
      Source: source,
      Warning: javaHome != null ? JdkProblem(javaHome, baseRoot) : null,
      UpdateTo: installed ? DownloadedMajor : null
    );
  }

  internal async Task EnsureAsync(
    string sdkRoot,
    IProgress<SetupProgress>? progress,
    CancellationToken cancellationToken
  )
  {
    // Only downloads when nothing usable resolves; an unusable machine Java does not stop the
    // download.
    if (UsableJavaHome() != null)
      return;
    await DownloadAsync(sdkRoot, progress, cancellationToken);
  }

  /// <summary>
  ///   The SDK root in use, after rereading the choice, when the resolved JDK is BridaVan's download
  ///   under it; otherwise <c>null</c>.
  /// </summary>
  internal async Task<string?> DownloadedRootAsync(CancellationToken cancellationToken)
  {
    await RefreshChoiceAsync(cancellationToken);
    var root = _sdk.SdkRootInUse;
    var javaHome = ResolveJavaHome();
    return javaHome != null && SourceOf(javaHome, root) == ToolchainSource.Downloaded
      ? root
      : null;
  }

  /// <summary>
  ///   Update: download a fresh JDK over the old one; a JDK that is in use cannot be replaced.
  /// </summary>
  internal async Task ReplaceAsync(
    string root,
    IProgress<SetupProgress>? progress,
    CancellationToken cancellationToken
  )
  {
    // Held for the whole download and swap so no other setup touches the SDK root meanwhile.
    using var sdkLock = AndroidSdk.LockSdkRoot(root);
    try
    {
      await DownloadAsync(root, progress, cancellationToken);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      var busyDir = Path.Combine(root, Dir);
      throw new ProvisionerBusyException(
        "android-sdk",
        busyDir,
        $"The Java in {busyDir} is in use, so it cannot be replaced: an emulator, avdmanager or Android Studio keeps a file of it open. Stop the emulators and close Android Studio, then update again.",
        e
      );
    }
  }

  private async Task DownloadAsync(
    string sdkRoot,
    IProgress<SetupProgress>? progress,
    CancellationToken cancellationToken
  )
  {
    var isZip = OperatingSystem.IsWindows();
    var archive = _sdk.TempDownloadPath($"{ArchivePrefix}{DownloadedMajor}", isZip ? ".zip" : ".tar.gz");
    var jdkDir = Path.Combine(sdkRoot, Dir);

    try
    {
      await _sdk.Downloader.DownloadAsync(
        TemurinUrl(),
        archive,
        $"Downloading JDK {DownloadedMajor}…",
        progress,
        cancellationToken
      );
      AndroidSdk.Report(progress, "Unpacking JDK…");
      // The old jdk folder is replaced only after the staged unpack holds a bin/java, so a bad
      // archive leaves the previous JDK in place.
      await AtomicFile.ReplaceDirectoryAsync(
        jdkDir,
        async (staging, ct) =>
        {
          await UnpackAsync(archive, staging, isZip, ct);
          if (FindJavaHome(staging) == null)
            throw new InvalidDataException("Downloaded JDK archive has an unexpected layout.");
          return staging;
        },
        cancellationToken
      );
    }
    finally
    {
      // The archive is deleted whether the download or unpack succeeded or failed.
      AndroidSdk.DeleteTempDownload(archive);
    }

    // Record only after the swap succeeded, so a failed update does not look installed.
    _bootstrappedJavaHome =
      FindJavaHome(jdkDir)
      ?? throw new InvalidDataException("Downloaded JDK archive has an unexpected layout.");
    // java cannot run without its executable bits.
    AndroidSdk.MakeBinExecutable(Path.Combine(_bootstrappedJavaHome, "bin"));
  }

  // Eclipse Temurin: the latest GA build of DownloadedMajor for this OS and architecture.
  private static string TemurinUrl()
  {
    var os = AndroidSdk.ByHostOs("windows", "mac", "linux");
    // Every architecture other than Arm64 is treated as x64.
    var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x64";
    return $"https://api.adoptium.net/v3/binary/latest/{DownloadedMajor}/ga/{os}/{arch}/jdk/hotspot/normal/eclipse";
  }

  private static async Task UnpackAsync(string archive, string dest, bool isZip, CancellationToken cancellationToken)
  {
    // The JDK root folder is inside the archive; FindJavaHome finds it.
    if (isZip)
      await ZipFile.ExtractToDirectoryAsync(archive, dest, cancellationToken);
    else
      await ExtractTarGzAsync(archive, dest, cancellationToken);
  }

  // The folder containing bin/java: the root itself, otherwise wherever the archive put it.
  private static string? FindJavaHome(string root)
  {
    if (File.Exists(Path.Combine(root, "bin", JavaExe)))
      return root;
    // Depth-first over every folder; the first bin/java found wins, so an archive with more than
    // one JDK root gives whichever enumerates first.
    return Directory
      .EnumerateDirectories(root, "*", SearchOption.AllDirectories)
      .FirstOrDefault(dir => File.Exists(Path.Combine(dir, "bin", JavaExe)));
  }

  private static async Task ExtractTarGzAsync(string tarGz, string dest, CancellationToken cancellationToken)
  {
    await using var fs = File.OpenRead(tarGz);
    await using var gz = new GZipStream(fs, CompressionMode.Decompress);
    await TarFile.ExtractToDirectoryAsync(gz, dest, overwriteFiles: true, cancellationToken: cancellationToken);
  }

  // Downloaded when the JDK lives in the jdk folder under the base root.
  private static ToolchainSource? SourceOf(string? java, string baseRoot)
  {
    if (java == null)
      return null;
    // A plain prefix match, ignoring case, so a sibling such as jdk-old under the same root also
    // counts as downloaded.
    return java.StartsWith(Path.Combine(baseRoot, Dir), StringComparison.OrdinalIgnoreCase)
      ? ToolchainSource.Downloaded
      : ToolchainSource.Installed;
  }

  private static string? JdkProblem(string javaHome, string baseRoot)
  {
    // A downloaded JDK without its release file is taken as an interrupted unpack; machine Java is
    // not held to that.
    if (SourceOf(javaHome, baseRoot) != ToolchainSource.Downloaded || File.Exists(Path.Combine(javaHome, "release")))
      return JavaProblem(javaHome);
    return "BridaVan's JDK is incomplete: its download stopped part-way. Press Set up to download it again.";
  }

  private string? Downloaded() =>
    IsJavaHome(_bootstrappedJavaHome) ? _bootstrappedJavaHome : PreviouslyBootstrappedJavaHome();

  private static string? ProbeMachineJavaHome() => EnvJavaHome() ?? MacJavaHome() ?? JavaHomeOnPath();

  private static string? JavaProblem(string javaHome)
  {
    // Checked first so Windows paths under folders like "Program Files (x86)" are refused before
    // the version is read.
    if (OperatingSystem.IsWindows() && javaHome.AsSpan().IndexOfAny('(', ')') >= 0)
      return "The Android tools' batch scripts cannot read a Java path containing \"(\" or \")\". Set the JDK to \"Downloaded\", or install one outside such a folder.";

    // No release file or an unparsable version passes this check.
    if (ReadJavaVersion(javaHome) is { } version && MajorJavaVersion(version) is { } major && major < MinimumMajor)
      return $"Java {major} is too old — the Android tools need {MinimumMajor} or newer.";

    var bin = Path.Combine(javaHome, "bin");
    // A missing java does not count as a JRE here; only java without javac does.
    if (File.Exists(Path.Combine(bin, JavaExe)) && !File.Exists(Path.Combine(bin, JavacExe)))
      return "This is a JRE, not a JDK — it has no compiler, which the Android tools need. Install a full JDK, or use BridaVan's own.";
    return null;
  }

  private static string? ReadJavaVersion(string javaHome) =>
    AndroidSdk.ReadProperty(Path.Combine(javaHome, "release"), "JAVA_VERSION=")?.Trim('"');

  private static int? MajorJavaVersion(string version)
  {
    // Examples: "17.0.9" gives 17, "1.8.0_392" gives 8, "25-ea" gives 25; a non-numeric first part
    // gives null.
    var parts = version.Split(['.', '_', '-']);
    if (
      !int.TryParse(
        parts[0],
        System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture,
        out var first
      )
    )
      return null;
    if (first != 1)
      return first;
    // The old "1.8" form: the major is the second part.
    return parts.Length > 1
      && int.TryParse(
        parts[1],
        System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture,
        out var second
      )
      ? second
      : null;
  }

  private static bool IsJavaHome(string? dir) =>
    !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "bin", JavaExe));

  // A JDK downloaded by an earlier run, found on disk and remembered.
  private string? PreviouslyBootstrappedJavaHome()
  {
    foreach (var root in _sdk.SdkRootsForJdkScan())
    {
      var jdkDir = Path.Combine(root, Dir);
      if (!Directory.Exists(jdkDir))
        continue;
      var javaHome = FindJavaHome(jdkDir);
      if (javaHome != null)
        return _bootstrappedJavaHome = javaHome;
    }
    return null;
  }

  private static string? EnvJavaHome()
  {
    var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
    return IsJavaHome(javaHome) ? javaHome : null;
  }

  private static string? MacJavaHome()
  {
    if (!OperatingSystem.IsMacOS())
      return null;
    if (IsJavaHome(AndroidStudioJbr))
      return AndroidStudioJbr;
    return JavaHomeUtility() ?? WellKnownMacJdk();
  }

  private static string? JavaHomeUtility()
  {
    try
    {
      using var process = Process.Start(
        new ProcessStartInfo
        {
          FileName = "/usr/libexec/java_home",
          RedirectStandardOutput = true,
          UseShellExecute = false,
          CreateNoWindow = true,
        }
      );
      if (process == null)
        return null;
      // Waits at most ProcessExitWait milliseconds; a hung java_home is killed with its children
      // and treated as no answer.
      if (!process.WaitForExit(ProcessExitWait))
      {
        try
        {
          process.Kill(true);
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
          // It exited meanwhile.
        }
        return null;
      }
      // Output is read only after exit, so a very large output could fill the pipe first;
      // java_home prints a single path.
      var javaHome = process.StandardOutput.ReadToEnd().Trim();
      return IsJavaHome(javaHome) ? javaHome : null;
    }
    catch (Exception e) when (e is InvalidOperationException or Win32Exception)
    {
      return null;
    }
  }

  private static string? WellKnownMacJdk()
  {
    string[] places =
    [
      "/Library/Java/JavaVirtualMachines",
      "/opt/homebrew/opt/openjdk/libexec/openjdk.jdk/Contents/Home",
      "/usr/local/opt/openjdk/libexec/openjdk.jdk/Contents/Home",
    ];
    foreach (var place in places)
    {
      if (IsJavaHome(place))
        return place;
      if (!Directory.Exists(place))
        continue;
      // Installed JDK bundles sorted by name, highest first, so for example jdk-21 beats jdk-17;
      // the order is by string, not by version.
      var javaHome = Directory
        .EnumerateDirectories(place)
        .OrderByDescending(d => d)
        .Select(d => Path.Combine(d, "Contents", "Home"))
        .FirstOrDefault(h => File.Exists(Path.Combine(h, "bin", JavaExe)));
      if (javaHome != null)
        return javaHome;
    }
    return null;
  }

  private static string? JavaHomeOnPath()
  {
    foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
    {
      if (string.IsNullOrWhiteSpace(dir) || IsMacJavaStub(dir))
        continue;
      try
      {
        var java = Path.Combine(dir, JavaExe);
        // bin/java's grandparent is taken as JAVA_HOME; a symlinked java on PATH is not followed,
        // so this may be a folder that is not a JDK.
        if (File.Exists(java))
          return Path.GetDirectoryName(Path.GetDirectoryName(java));
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
      {
        // An unreadable PATH entry; try the next.
      }
    }
    return null;
  }

  // macOS's /usr/bin/java is a stub, not a JDK.
  private static bool IsMacJavaStub(string dir) =>
    OperatingSystem.IsMacOS() && Path.TrimEndingDirectorySeparator(dir.Trim()) == "/usr/bin";
}
