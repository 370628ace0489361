using BridaVan.Configuration;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Persistence;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// The Android SDK a device uses: where it lives, the tools in it (sdkmanager, avdmanager, the emulator,
/// platform-tools), the JDK those tools need, and installing or removing it.
/// Whole-SDK changes run under a cross-process lock beside the SDK root. A folder we created ourselves
/// carries a marker file, which is deleted last.
/// </summary>
public sealed class AndroidSdk
{
    internal const string Owner = "android-sdk";

    // An SDK package's manifest, <sdk>/<folder>/<this>: its presence marks the package installed;
    // its "Pkg.Revision" is the package's version.
    internal const string SourcePropertiesFile = "source.properties";

    /// <summary>How many output lines <see cref="MeaningfulOutput"/> keeps.</summary>
    public const int MeaningfulOutputLines = 12;

    // Sits at the root of an SDK folder we created ourselves.
    private const string ManagedMarker = ".bridavan-managed";

    private const int StopAttempts = 3;

    private const int LockAttempts = 3;

    private const int ImagePackageParts = 4;

    private readonly IProcessRunner _run;
    private readonly Func<string, string?> _resolveTool;

    // The zip downloads: cmdline-tools always, the JDK when there isn't one.
    private readonly IFileDownloader _downloader;

    // Seam: a fixed SDK root, used instead of detection.
    private readonly string? _sdkRootOverride;

    // Paths of the tools we fetched ourselves, by tool name.
    private readonly Dictionary<string, string> _bootstrappedTools = new();

    public AndroidSdk(IProcessRunner? runner = null, Func<string, string?>? resolveTool = null, IFileDownloader? downloader = null, string? sdkRootOverride = null, Func<string?>? resolveJavaHome = null, Func<Uri, Uri?>? resolveProxy = null, Func<CancellationToken, Task<bool>>? useDownloadedJdk = null)
    {
        _run = runner ?? new RealProcessRunner();
        _resolveTool = resolveTool ?? ToolsOver(null);
        _downloader = downloader ?? new HttpFileDownloader();
        _sdkRootOverride = sdkRootOverride;
        Sdkmanager = new SdkmanagerTool(this, resolveProxy);
        Avdmanager = new AvdmanagerTool(this);
        Emulator = new EmulatorTool(this);
        CmdlineTools = new CmdlineTool(this);
        PlatformTools = new PlatformTools(this);
        Jdk = new Jdk(this, resolveJavaHome, useDownloadedJdk);
    }

    /// <summary>Installs SDK packages and accepts their licences.</summary>
    public SdkmanagerTool Sdkmanager { get; }

    /// <summary>Create / list / delete AVDs.</summary>
    public AvdmanagerTool Avdmanager { get; }

    /// <summary>The emulator package: finding, signing and stopping it.</summary>
    public EmulatorTool Emulator { get; }

    /// <summary>Everything that needs the command line tools to be installed and working.</summary>
    public CmdlineTool CmdlineTools { get; }

    /// <summary>The platform-tools package (adb).</summary>
    public PlatformTools PlatformTools { get; }

    /// <summary>The JDK the command line tools need to run: a system one, the one we downloaded, a bundled one, or installing one of our own.</summary>
    public Jdk Jdk { get; }

    // Never null: defaulted in the ctor. Tests inject a fake.
    public IProcessRunner Runner => _run;

    // The seam the downloads go through.
    internal IFileDownloader Downloader => _downloader;

    public string? TempDirOverride { get; set; }
    internal string TempDir() => TempDirOverride ?? Path.GetTempPath();

    /// <summary>
    /// The SDK root in use: the override, then the environment, then the first conventional location
    /// that exists; null when there is none.
    /// </summary>
    public string? DetectedSdkRootOrNull() => _sdkRootOverride ?? EnvSdkRoot() ?? ResolveSdkRoot();

    /// <summary>What a set up acts on: the detected SDK, or the managed one we'd put in if there is none.</summary>
    public string SdkRootInUse => DetectedSdkRootOrNull() ?? DefaultManagedSdkRoot();

    /// <summary>True when we downloaded the SDK, false when we didn't, null when there is no SDK folder at all.</summary>
    public bool? SdkFolderIsOurs => Directory.Exists(SdkRootInUse) ? File.Exists(Path.Combine(SdkRootInUse, ManagedMarker)) : null;

    /// <summary>
    /// The lock file beside the SDK root, ours or not: a second instance finds the SDK busy through it.
    /// </summary>
    internal static string SdkLockPath(string sdkRoot)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(sdkRoot)) + ".bridavan.lock";

    // Takes the SDK lock, or throws ProvisionerBusyException when another process holds it.
    internal static FileStream LockSdkRoot(string sdkRoot)
    {
        var path = SdkLockPath(sdkRoot);
        // The parent of the lock file is passed on so the access-denied message can name the
        // folder that needs write access. When there is no parent, the SDK root itself is named.
        return OpenLock(path, Path.GetDirectoryName(path) ?? sdkRoot)
            ?? throw new ProvisionerBusyException(Owner, sdkRoot,
                $"The Android SDK in {sdkRoot} is being changed by a set up, a delete or an image download. Wait for it to finish, then try again.");
    }

    /// <summary>Waits for the SDK lock, calling <paramref name="waiting"/> once if it has to wait.</summary>
    public static async Task<FileStream> WaitForSdkLockAsync(
        string sdkRoot, Action waiting, CancellationToken cancellationToken)
    {
        var told = false;
        while (true)
            try { return LockSdkRoot(sdkRoot); }
            catch (ProvisionerBusyException)
            {
                // The callback fires only on the first busy result, not on every one-second retry.
                if (!told) waiting();
                told = true;
                // Cancellation surfaces here as an exception from Task.Delay. The loop has no
                // other exit besides getting the lock.
                await Task.Delay(LockWaitInterval, cancellationToken).ConfigureAwait(false);
            }
    }

    /// <summary>
    /// Tries a few times to acquire the lock; null when it stays taken.
    /// </summary>
    private static FileStream? OpenLock(string path, string folder)
    {
        // With 3 attempts and 200 ms between them, a held lock is reported busy after roughly 400
        // ms.
        try { return FileLock.Acquire(path, LockAttempts, LockRetryDelay); }
        catch (UnauthorizedAccessException ex)
        { // the lock file sits beside the SDK: a mis-owned parent can't be created in, and that is said, not silenced
            throw new UnauthorizedAccessException(
                $"BridaVan cannot create its lock file {path} beside the Android SDK. Give your user write access to {folder}, " +
                "or set ANDROID_HOME to an SDK in a folder you can write, then try again.", ex);
        }
    }

    // The marker goes in only when we create the folder ourselves.
    // An SDK anyone installed from Android Studio stays theirs.
    internal static void MarkManagedIfFresh(string sdkRoot)
    {
        // The check runs before CreateDirectory. A folder that exists but is empty still counts as
        // fresh and gets the marker. Only a non-empty folder is treated as someone else's.
        var existing = Directory.Exists(sdkRoot) && Directory.EnumerateFileSystemEntries(sdkRoot).Any();
        Directory.CreateDirectory(sdkRoot);
        // The marker is written only into a folder that was missing or empty, so an SDK installed
        // elsewhere never gains one.
        if (existing) return;
        try { File.WriteAllText(Path.Combine(sdkRoot, ManagedMarker),
            "Android SDK downloaded and managed by BridaVan Desktop. Safe to remove from Settings."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    // The root in use: whatever it is.
    public Task<long?> ComputeSdkSizeAsync(CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var root = SdkRootInUse;
            if (!Directory.Exists(root))
                return (long?)null;
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A file that vanishes or can't be read while the tree is walked is skipped, so
                // the total can come out a little low.
                try { total += new FileInfo(file).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* size only; don't fail the call */ }
            }
            return (long?)total;
        }, cancellationToken);

    /// <summary>
    /// The properties file alone marks the package present. Passing requiredFile also demands the
    /// main binary, so a package unpacked only partway reads as missing.
    /// </summary>
    internal static bool PackageInstalled(string sdk, string folder, string? requiredFile = null)
        // The properties file is the installed mark.
        => sdk is not null && File.Exists(Path.Combine(sdk, folder, SourcePropertiesFile))
            // a package whose required file is missing counts as not installed
            && (requiredFile is null || File.Exists(Path.Combine(sdk, folder, requiredFile)));

    public static bool SystemImageInstalled(string? sdk, string image)
        => sdk is not null && SystemImagePath(sdk, image) is { } path && File.Exists(Path.Combine(path, SourcePropertiesFile));

    public static string? SystemImagePath(string sdk, string image)
    {
        var parts = image.Split(';', StringSplitOptions.RemoveEmptyEntries);
        // A system image id has at least four ';'-separated parts, for example
        // "system-images;android-34;google_apis;x86_64". They map to nested folders under the SDK,
        // and any parts after the fourth are ignored. Fewer than four parts gives null.
        return parts.Length < 4 ? null : Path.Combine([sdk, .. parts[..4]]);
    }

    private static string? ReadPackageRevision(string packageDir)
        => ReadProperty(Path.Combine(packageDir, SourcePropertiesFile), "Pkg.Revision=");

    // "KEY=" from a best-effort "properties" file: null when it's absent or has no such line.
    internal static string? ReadProperty(string file, string prefix)
    {
        try
        {
            // Only the first line with the prefix counts, and the value after it is trimmed. A
            // file with no such line gives null, while a missing folder or a read failure is
            // caught and also gives null.
            var line = File.ReadLines(file).FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal));
            return line?[prefix.Length..].Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    internal async Task<IReadOnlyList<Prerequisite>> ReadToolchainPrerequisitesAsync(CancellationToken cancellationToken)
    {
        // Decide which JDK counts before reporting on it.
        await Jdk.RefreshChoiceAsync(cancellationToken).ConfigureAwait(false);
        var root = SdkRootInUse;
        var binDir = Path.Combine(CmdlineTool.LatestPath(root), "bin");
        var sdkmanagerFile = Path.GetFileName(CmdlineTool.ToolPath(root, "sdkmanager"));

        // Both checks are needed: the emulator must resolve through the tool lookup, and its
        // package must be complete in the detected root. A null detected root counts as not
        // installed.
        var emulatorInstalled = Emulator.ResolvePath() is not null && EmulatorTool.IsInstalled(DetectedSdkRootOrNull());
        return [
            new("Install the Android command-line tools", CmdlineTools.IsInstalled(root), PrerequisiteKind.Manual,
                $"Download \"Command line tools only\", then unzip it so the tools land at {CmdlineTool.LatestPath(root)} — i.e. {Path.Combine(binDir, sdkmanagerFile)} exists. If the archive gives you a nested " +
                $"cmdline-tools\\cmdline-tools folder, flatten it so there's a single \\latest\\ level.",
                Url: "https://developer.android.com/studio#command-line-tools-only",
                LinkLabel: "download"),
            Jdk.Prerequisite(root),
            new("Install the emulator", emulatorInstalled && Avdmanager.IsAvailable, PrerequisiteKind.Manual,
                $"Open a terminal in {binDir}. First accept the Android SDK licenses " +
                $"(run \"{sdkmanagerFile} --licenses\" and press y for each), then install:",
                Command: "sdkmanager \"emulator\""),
        ];
    }

    // The platform-tools prerequisite on its own.
    internal IReadOnlyList<Prerequisite> ReadPlatformToolsPrerequisites()
        => [PlatformTools.Prerequisite()];

    /// <summary>Downloads whatever a device needs: command-line tools, a JDK (only if the system's can't run it), and the emulator.</summary>
    internal async Task InstallToolchainAsync(IProgress<SetupProgress>? progress, CancellationToken cancellationToken)
    {
        await Jdk.RefreshChoiceAsync(cancellationToken).ConfigureAwait(false);
        // the whole install runs under the SDK lock
        var sdkRoot = SdkRootInUse;
        // The lock is taken before the marker or any download, and it is held until this method
        // returns. A second instance sees ProvisionerBusyException instead of a half-built SDK.
        using var sdkLock = LockSdkRoot(sdkRoot);
        // The marker goes in if we're laying the folder out; a Studio install is theirs
        MarkManagedIfFresh(sdkRoot);
        // The command-line tools first, then the JDK they need to run
        await CmdlineTools.EnsureAsync(sdkRoot, progress, cancellationToken).ConfigureAwait(false);
        // The JDK comes after the command-line tools because the tools' presence decides which
        // Java they need. Licence acceptance needs both.
        await Jdk.EnsureAsync(sdkRoot, progress, cancellationToken).ConfigureAwait(false);
        // Accept the licences before the first install
        await Sdkmanager.AcceptLicencesAsync(sdkRoot, progress, cancellationToken).ConfigureAwait(false);
        // Half-installed platform-tools or emulator folders are removed here. Otherwise sdkmanager
        // could unpack beside them into numbered copies such as "emulator-2".
        await RepairHalfInstalledPackagesAsync(sdkRoot, progress, cancellationToken).ConfigureAwait(false);    // before the first install
        await Sdkmanager.InstallAsync(sdkRoot, "emulator", "the emulator", () => EmulatorTool.IsInstalled(sdkRoot),
            TimeSpan.FromMinutes(30), progress, cancellationToken).ConfigureAwait(false);
        await Emulator.SignForAppleSiliconAsync(sdkRoot, progress, cancellationToken).ConfigureAwait(false);
        Report(progress, "Finishing…");
    }

    // Every dependency in order: the SDK location first, then the tools in it.
    public async Task<IReadOnlyList<AndroidDependency>> DescribeDependenciesAsync(CancellationToken cancellationToken = default)
    {
        await Jdk.RefreshChoiceAsync(cancellationToken).ConfigureAwait(false);
        var root = DetectedSdkRootOrNull();
        var sdkFound = root is not null && Directory.Exists(root);
        // The root is "Downloaded" only when it carries our marker. Every other root, including a
        // null one, reads as "Installed", and that value is shown only when the SDK was found.
        var rootSource = SourceOfRoot(root);
        var baseRoot = root ?? DefaultManagedSdkRoot();
        var toolsDir = CmdlineTool.LatestPath(baseRoot);
        // This lookup goes through tools we fetched first, so it can be non-null even when the
        // shown root holds no sdkmanager.
        var sdkmanager = ResolveToolPath("sdkmanager");
        return [
            new AndroidDependency("sdk-location", "SDK location", sdkFound, null, baseRoot, sdkFound ? rootSource : null),
            new AndroidDependency("cmdline-tools", "Command-line tools", sdkmanager is not null, ReadPackageRevision(toolsDir), sdkmanager ?? Path.Combine(toolsDir, "bin"),
                SourceOfTools(sdkmanager, toolsDir, rootSource)),
            Jdk.Describe(baseRoot),
            Package("emulator", "Emulator", "emulator", EmulatorTool.Exe),
            Package("platform-tools", "platform-tools", "platform-tools", Android.PlatformTools.AdbExe),
        ];

        static ToolchainSource SourceOfRoot(string? root)
            => root is not null && File.Exists(Path.Combine(root, ManagedMarker)) ? ToolchainSource.Downloaded : ToolchainSource.Installed;

        // A tool's own marker is ours; anything else there belongs to what the SDK itself came through
        static ToolchainSource? SourceOfTools(string? sdkmanager, string toolsDir, ToolchainSource rootSource)
            => sdkmanager is not null
                ? File.Exists(Path.Combine(toolsDir, ManagedMarker)) ? ToolchainSource.Downloaded : rootSource
                : null;

        // A package-manifest row, "installed" meaning its properties file sits in the package's folder
        AndroidDependency Package(string id, string label, string folder, string? requiredFile = null)
        {
            var packageDir = Path.Combine(baseRoot, folder);
            var installed = PackageInstalled(baseRoot, folder, requiredFile);
            return new AndroidDependency(id, label, installed, ReadPackageRevision(packageDir),
                requiredFile is null ? packageDir : Path.Combine(packageDir, requiredFile), installed ? rootSource : null);
        }
    }

    /// <summary>
    /// Removes the SDK, calling <paramref name="whileLocked"/> once the SDK lock is held and before the
    /// folder goes.
    /// </summary>
    internal async Task RemoveSdkCoreAsync(IProgress<SetupProgress>? progress, Func<Task>? whileLocked, Action? afterDelete, CancellationToken cancellationToken)
    {
        var root = SdkRootInUse;
        // The lock is held through the whole delete. Emulators are stopped first so that their
        // files are not open when the folder goes.
        using var sdkLock = LockSdkRoot(root);
        if (whileLocked is not null) await whileLocked().ConfigureAwait(false);
        Report(progress, "Stopping emulators…");
        await Emulator.StopAllAsync(cancellationToken).ConfigureAwait(false);
        if (Directory.Exists(root))
        {
            Report(progress, "Deleting SDK…", root);
            // Subfolders and files go first and the marker goes last. If deletion is cut off
            // partway, the folder still reads as ours and can be removed again.
            await DeleteWithRetryAsync(root, DeleteKeepingMarkerLast, $"The Android SDK at '{root}'", cancellationToken).ConfigureAwait(false);
        }
        // This runs only after a successful delete. A DeleteWithRetryAsync failure throws past it
        // and past the cleanup below.
        afterDelete?.Invoke();
        PurgeTempDownloads();
        // The remembered tool paths and the JDK choice point into the deleted SDK, so they are
        // cleared.
        _bootstrappedTools.Clear();
        Jdk.Forget();
    }

    /// <summary>
    /// Runs <paramref name="delete"/> until it succeeds; a folder that is already gone counts as done.
    /// While something else holds the folder it waits and tries again, then gives up with an error
    /// naming <paramref name="what"/>.
    /// </summary>
    internal static async Task DeleteWithRetryAsync(string path, Action<string> delete, string what, CancellationToken cancellationToken)
    {
        // The pauses grow from 100 ms to 3 s and then hold there, for about 23 seconds in all
        // before giving up.
        var waits = new[] { 100, 300, 800, 1500, 3000, 3000, 3000, 3000, 3000, 3000 };
        for (var attempt = 0; ; attempt++)
            try
            {
                delete(path);
                return;
            }
            catch (DirectoryNotFoundException) { return; }    // already gone is done
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // After the last wait (ten waits, about 23 seconds in all) the next failure throws
                // instead of waiting, so the index never runs past the array.
                if (attempt == waits.Length) throw new IOException($"{what} exists but could not be deleted: it is in use by another program.", ex);
                await Task.Delay(waits[attempt], cancellationToken).ConfigureAwait(false);
            }
    }

    private static (string Folder, string Needs)[] ToolchainPackages() => [("platform-tools", Android.PlatformTools.AdbExe), ("emulator", EmulatorTool.Exe)];

    // Removes toolchain packages left half-installed, and numbered copies of their folders
    internal async Task RepairHalfInstalledPackagesAsync(string sdkRoot, IProgress<SetupProgress>? progress, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(sdkRoot)) return;        // nothing there to repair
        foreach (var (folder, needs) in ToolchainPackages())
        {
            var path = Path.Combine(sdkRoot, folder);
            // A package counts as half-installed when its folder exists but its manifest or its
            // main executable is missing.
            var half = Directory.Exists(path) && !PackageInstalled(sdkRoot, folder, needs);
            var copies = Directory.EnumerateDirectories(sdkRoot, $"{folder}-*").Where(d => IsNumberedCopy(d, folder)).ToList();
            if (!half && copies.Count == 0) continue;
            Report(progress, "Removing a half-installed package…", folder);

            // Only platform-tools gets this step: its running adb server keeps files open and
            // would make the delete below fail.
            if (folder == "platform-tools")    // its own adb is what's holding this folder open
                await PlatformTools.StopServerAsync(cancellationToken).ConfigureAwait(false);
            if (half) await DeleteWithRetryAsync(path, DeleteDirectoryForce, $"The half-installed '{path}'", cancellationToken).ConfigureAwait(false);
            foreach (var copy in copies)
                await DeleteWithRetryAsync(copy, DeleteDirectoryForce, $"The misplaced '{copy}'", cancellationToken).ConfigureAwait(false);
        }
    }

    // A folder named <folder>-<digits>
    private static bool IsNumberedCopy(string dir, string folder)
    {
        var name = Path.GetFileName(dir);
        // Needs at least one character after "<folder>-". "emulator-5554" is a numbered copy,
        // while "emulator-" and "emulator-x1" are not. The enumeration pattern already guarantees
        // the dash.
        return name.Length > folder.Length + 1
            && name.AsSpan(folder.Length + 1).IndexOfAnyExceptInRange('0', '9') < 0;
    }

    // Subfolders and other files first, the marker last: a delete cut off halfway leaves the folder still marked as ours
    private static void DeleteKeepingMarkerLast(string root)
    {
        foreach (var dir in Directory.EnumerateDirectories(root))
            DeleteDirectoryForce(dir);
        foreach (var file in Directory.EnumerateFiles(root).Where(f => Path.GetFileName(f) is not ManagedMarker))
            File.Delete(file);
        // The marker is the last file left, so this recursive delete removes it together with the
        // now-empty root.
        Directory.Delete(root, recursive: true);
    }

    // The downloaded archives left in the temp folder
    private void PurgeTempDownloads()
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(TempDir(), "bridavan-cmdline-tools-*.zip"))
                File.Delete(file);
            foreach (var file in Directory.EnumerateFiles(TempDir(), "bridavan-temurin-*"))
                File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { /* in use right now, or temp itself unreadable: the next delete will have another go */ }
    }

    public static void DeleteDirectoryForce(string dir)
    {
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            try
            {
                var attrs = File.GetAttributes(file);
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best effort; the delete below still fires */ }
        }
        Directory.Delete(dir, recursive: true);
    }

    // A fresh, unique temp path for one download.
    internal string TempDownloadPath(string name, string extension)
        => Path.Combine(TempDir(), $"{name}-{Path.GetRandomFileName()}{extension}");

    // Swallowed: a file already gone, or one still locked.
    internal static void DeleteTempDownload(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // Sets the executable bits on every file in binDir, which zip extraction doesn't keep. Nothing to do on Windows.
    internal static void MakeBinExecutable(string binDir)
    {
        if (OperatingSystem.IsWindows() || !Directory.Exists(binDir)) return;
        foreach (var file in Directory.EnumerateFiles(binDir))
        {
            try { File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* nothing to do about a file we can't stat */ }
        }
    }

    internal static void Report(IProgress<SetupProgress>? progress, string phase, string? detail = null)
        => progress?.Report(new SetupProgress(phase, detail));

    public static string MeaningfulOutput(ProcessResult result)
    {
        var lines = (result.Stderr + "\n" + result.Stdout)
            .Split('\n').Select(l => l.TrimEnd()).Where(l => l.Trim().Length > 0 && !IsToolProgressNoise(l.Trim())).ToList();
        // When nothing is left after filtering, the exit code is reported in place of the empty
        // output.
        return lines.Count == 0 ? $"(no output; exit {result.ExitCode})" : string.Join('\n', lines.TakeLast(MeaningfulOutputLines));
    }

    private static readonly string[] ToolProgressPrefixes = ["[=", "Loading local repository", "Loading package information", "Copying files", "Auto-selecting"];

    private static bool IsToolProgressNoise(string line)
        => line == "null" || Array.Exists(ToolProgressPrefixes, prefix => line.StartsWith(prefix, StringComparison.Ordinal));

    public static readonly TimeSpan TeardownSettleDelay = TimeSpan.FromMilliseconds(1500);

    // The pause between attempts at the SDK lock.
    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>Remembers the path of a tool we fetched ourselves.</summary>
    internal void Bootstrapped(string tool, string path) => _bootstrappedTools[tool] = path;

    internal string? ResolveToolPath(string tool)
        => _bootstrappedTools.TryGetValue(tool, out var path) && File.Exists(path) ? path : _resolveTool(tool);

    /// <paramref name="onOutputLine"/> streams stdout instead of buffering it; <paramref name="stdin"/> feeds the process's standard input.
    internal Task<ProcessResult> RunToolAsync(string tool, IReadOnlyList<string> args, string? stdin = null,
        TimeSpan? timeout = null, Action<string>? onOutputLine = null, CancellationToken cancellationToken = default)
    {
        var resolved = ResolveToolPath(tool)
                       ?? throw new ToolMissingException(Owner, $"The Android '{tool}' tool",
                           "Set ANDROID_HOME, or press Set up on the device card.");
        var effectiveTimeout = timeout ?? TimeSpan.FromMinutes(3);
        // Every tool run here is given JAVA_HOME, and with no JDK the call fails before any
        // process starts.
        var javaHome = Jdk.ResolveJavaHome()
                       ?? throw new ToolMissingException(Owner, "A JDK",
                           "The Android '" + tool + "' tool needs one. Click 'Set up' on the device card to install it automatically, or install a JDK 17+ and set JAVA_HOME.");
        var env = new Dictionary<string, string> { ["JAVA_HOME"] = javaHome };
        Task<ProcessResult> Run(string exe, IReadOnlyList<string> argv)
            => onOutputLine is not null && stdin is null
                ? _run.RunStreamingAsync(exe, argv, onOutputLine, effectiveTimeout, env, cancellationToken)
                : _run.RunAsync(exe, argv, stdin, effectiveTimeout, env, cancellationToken);
        // Point the tools at the overridden AVD home, if any
        if (Avdmanager.HomeOverride is { } homeOverride)
            env["ANDROID_AVD_HOME"] = homeOverride;

        // On Windows, .bat and .cmd files can't be started directly as executables, so they run
        // through "cmd.exe /c".
        if (OperatingSystem.IsWindows() &&
            (resolved.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) || resolved.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)))
            return Run("cmd.exe", ["/c", resolved, .. args]);
        return Run(resolved, args);
    }

    /// <summary>
    /// This is the place a new managed SDK goes when none is detected: LocalApplicationData on
    /// Windows, ~/Library/Android/sdk on macOS, and ~/Android/Sdk elsewhere.
    /// </summary>
    private static string DefaultManagedSdkRoot() {
        if (OperatingSystem.IsWindows()) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, OperatingSystem.IsMacOS() ? "Library/Android/sdk" : "Android/Sdk");
    }

    // Picks the value for the host OS.
    internal static string ByHostOs(string windows, string mac, string linux)
        => OperatingSystem.IsWindows() ? windows : OperatingSystem.IsMacOS() ? mac : linux;

    internal static IEnumerable<string> CandidateSdkRoots()
    {
        if (EnvSdkRoot() is { } env) yield return env;
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // On macOS and Linux LocalApplicationData is also a folder in the home directory, so this
        // candidate is tried on every OS, ahead of the OS-specific ones.
        if (!string.IsNullOrEmpty(localApp)) yield return Path.Combine(localApp, "Android", "Sdk");
        if (OperatingSystem.IsWindows()) yield return @"C:\Android\Sdk";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
            yield return Path.Combine(home, "Library", "Android", "sdk");
        // On Linux the managed default is itself a candidate, so an SDK we installed there is
        // found again on the next run.
        if (OperatingSystem.IsLinux()) yield return DefaultManagedSdkRoot();
    }

    // The first candidate root that exists.
    private static string? ResolveSdkRoot()
        => CandidateSdkRoots().FirstOrDefault(Directory.Exists);

    // ANDROID_HOME, then ANDROID_SDK_ROOT.
    private static string? EnvSdkRoot()
    {
        foreach (var variable in new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" })
        {
            var value = Environment.GetEnvironmentVariable(variable);
            // The process environment wins over the Windows user-level value. That lets an app
            // started before the variable was set still find it.
            if (!string.IsNullOrEmpty(value)) return value;
            // On Windows, also the user-level variable.
            if (OperatingSystem.IsWindows())
            {
                value = Environment.GetEnvironmentVariable(variable, EnvironmentVariableTarget.User);
                if (!string.IsNullOrEmpty(value)) return value;
            }
        }
        return null;
    }

    // The roots to look for a JDK in: the override alone, or every candidate.
    internal IEnumerable<string> SdkRootsForJdkScan()
    {
        // With an override, only that root is scanned for a JDK, which keeps it isolated from the
        // machine's other SDKs.
        if (_sdkRootOverride is not null) yield return _sdkRootOverride;
        else foreach (var root in CandidateSdkRoots()) yield return root;
    }

    public static Func<string, string?> ToolsOver(IConfigService? config)
        // "adb" honors the configured path; the other tools are looked up in the SDK folders
        => tool => ResolveAndroidTool(tool, AdbPath.ConfiguredIn(config));

    private static string? ResolveAndroidTool(string tool, string? configuredAdb)
    {
        // adb is resolved on its own path, and the configured location goes ahead of the SDK
        // folders.
        if (tool == "adb") return AdbPath.Resolve(configuredAdb);
        foreach (var sdk in CandidateSdkRoots())
        {
            // Everything that isn't adb lives inside an SDK we found: the Emulator, Android's avd & command-line tools
            var candidate = ToolCandidate(sdk, tool);
            if (candidate is not null && File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Only these three tools live inside the SDK. For any other name the lookup returns null.
    /// </summary>
    private static string? ToolCandidate(string sdk, string tool) => tool switch
    {
        "emulator" => Path.Combine(sdk, "emulator", EmulatorTool.Exe),
        "avdmanager" or "sdkmanager" => CmdlineTool.ToolPath(sdk, tool),
        _ => null
    };

    private static readonly TimeSpan LockWaitInterval = TimeSpan.FromSeconds(1);
}
