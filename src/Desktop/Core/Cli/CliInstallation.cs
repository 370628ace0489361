using System.Runtime.Versioning;
using BridaVan.AppData.Processes;
using BridaVan.Shared.Cli;
using Microsoft.Win32;

namespace BridaVan.Desktop.Core.Cli;

/// <summary>One command, both platforms: `bridavan`. The PATH entry is the bundled binary itself —
/// `..\BridaVan\bin` on Windows, `BridaVan.app/Contents/MacOS` on the Mac. `Add to PATH` is a
/// one-click ~/.local/bin/bridavan shortcut there.</summary>
public sealed class CliInstallation : ICliInstallation
{
    private const string CommandName = "bridavan";

    /// <summary>The profile block that puts ~/.local/bin on PATH (the one the shortcut lives in).</summary>
    internal const string ProfileBlockStart = "# >>> BridaVan Desktop: bridavan command >>>";

    internal const string ProfileBlockEnd = "# <<< BridaVan Desktop: bridavan command <<<";

    private static readonly string[] ZshProfiles = [".zprofile", ".zshrc"];
    private static readonly string[] BashProfiles = [".bash_profile", ".bashrc"];

    private readonly string? _bundledCli;
    private readonly bool _managedByInstaller;
    private readonly bool _installerPathPresent;
    private readonly string _home;
    private readonly string[] _profiles;

    public CliInstallation(
        string? bundledCli,
        bool managedByInstaller,
        string homeDirectory,
        bool installerPathPresent = true,
        string? loginShell = null)
    {
        _bundledCli = bundledCli;
        _managedByInstaller = managedByInstaller;
        _installerPathPresent = installerPathPresent;
        _home = homeDirectory;
        // Only a login shell whose path ends in "/bash" gets the bash profiles; null, zsh or any
        // other shell gets the zsh pair, so "/usr/local/bin/bash" counts but "bash" alone does
        // not.
        _profiles = loginShell?.EndsWith("/bash", StringComparison.Ordinal) == true ? BashProfiles : ZshProfiles;
    }

    /// <summary>What the running app carries, and where the user's shell finds commands.</summary>
    public static CliInstallation ForThisProcess()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            var bin = Path.Combine(AppContext.BaseDirectory, "bin");
            var bundled = Path.Combine(bin, "bridavan.exe");
            // Windows is always managed by the installer when the binary exists; without it there
            // is nothing to put on PATH, and installerPathPresent stays true only as a placeholder
            // for the NoTarget state.
            return File.Exists(bundled)
                // No symlink on Windows — the directory is either on the PATH or not, and state
                // is exactly that.
                ? new CliInstallation(bundled, managedByInstaller: true, home, installerPathPresent: OnUserPath(bin))
                : new CliInstallation(null, managedByInstaller: false, home, installerPathPresent: true);
        }

        var bundle = AppBundle.Find(AppContext.BaseDirectory);
        // Outside an app bundle the command is looked for beside the running assembly, so a
        // development build still finds its launcher.
        var path = bundle == null ? Path.Combine(AppContext.BaseDirectory, CommandName) : Path.Combine(bundle, "Contents", "MacOS", CommandName);
        return new CliInstallation(File.Exists(path) ? path : null, managedByInstaller: false, home, loginShell: Environment.GetEnvironmentVariable("SHELL"));
    }

    /// <summary>True when <paramref name="directory"/> is an entry of the user's PATH (registry,
    /// Environment.SetEnvironmentVariable's target of record).</summary>
    public static bool OnUserPath(string directory, string? userPath = null)
    {
        // Reads the user-scope PATH rather than the process one, so a PATH changed by the
        // installer after this process started is still seen. A missing value reads as empty, so
        // the check is false.
        userPath ??= Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? "";
        // Trailing separators are ignored on both sides and the match is case-insensitive:
        // "C:\App\bin\" matches "c:\app\bin".
        var wanted = directory.TrimEnd('\\', '/');
        return userPath.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Any(entry => string.Equals(entry.Trim().TrimEnd('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase));
    }

    public string? BundledCli => _bundledCli;

    private string LinkPath => Path.Combine(_home, ".local", "bin", CommandName);

    /// <summary>
    /// On the Mac the command users run is the ~/.local/bin link, not the bundled binary; on
    /// Windows it is the binary itself.
    /// </summary>
    public string? CommandPath => _bundledCli == null ? null : !_managedByInstaller ? LinkPath : _bundledCli;

    public CliPathState State
    {
        get
        {
            if (_bundledCli == null)
                return CliPathState.NoTarget;
            if (_managedByInstaller)
                // The installer decides PATH on Windows (no symlink).
                return _installerPathPresent ? CliPathState.OnPath : CliPathState.OffPath;
            var state = LinkState();
            // A link that is missing or points at an older app counts as Temporary while this app
            // runs from a mounted disk image or a translocated copy, since linking there would
            // point at a path that goes away.
            return state is CliPathState.ProfileMissing or CliPathState.Stale && IsTemporary(_bundledCli)
                ? CliPathState.Temporary
                : state;
        }
    }

    private CliPathState LinkState()
    {
        var info = new FileInfo(LinkPath);
        var target = info.LinkTarget;
        // A plain file or directory at the link path, not a link, is someone else's and is never
        // touched.
        if (target == null)
            return !info.Exists ? CliPathState.ProfileMissing : CliPathState.Foreign;
        // A relative link target resolves against the link's own directory, not the working
        // directory.
        var resolved = Path.GetFullPath(target, Path.GetDirectoryName(LinkPath)!);
        if (resolved == _bundledCli)
            return CliPathState.Backed;
        // A link to some other app bundle's command is Stale and may be replaced; a link to
        // anything else is Foreign.
        return IsAppCli(resolved) ? CliPathState.Stale : CliPathState.Foreign;
    }

    public string AddToPath()
    {
        var state = State;
        // Only these two states are writable; Backed needs nothing, and Foreign or Temporary must
        // not be overwritten.
        if (state is not (CliPathState.ProfileMissing or CliPathState.Stale))
            throw new InvalidOperationException($"The `bridavan` command cannot be added in state {state}.");
        Directory.CreateDirectory(Path.GetDirectoryName(LinkPath)!);
        // CreateSymbolicLink fails when the path exists, so the old link goes first.
        if (state == CliPathState.Stale)
            File.Delete(LinkPath); // an old app bundle's link
        File.CreateSymbolicLink(LinkPath, _bundledCli!);

        // A profile that already mentions ".local/bin" anywhere, including a block written
        // earlier, is left alone, so repeated calls append nothing twice.
        var missing = _profiles.Where(p => !ProfileMentionsLocalBin(Path.Combine(_home, p))).ToList();
        foreach (var profile in missing)
            File.AppendAllText(
                Path.Combine(_home, profile),
                $"\n{ProfileBlockStart}\nexport PATH=\"$HOME/.local/bin:$PATH\"\n{ProfileBlockEnd}\n");
        return missing.Count == 0
            ? "Open a new terminal and run `bridavan --version`."
            : $"Added `~/.local/bin` to your PATH in {string.Join(" and ", missing.Select(p => $"`~/{p}`"))}. "
              + "Open a new terminal and run `bridavan --version`.";
    }

    public void RemoveFromPath()
    {
        var state = State;
        // Only a link this class recognises as an app's is deleted; a Foreign file stays.
        if (state != CliPathState.Backed && state != CliPathState.Stale)
            throw new InvalidOperationException($"The `bridavan` command cannot be removed in state {state}.");
        File.Delete(LinkPath);
    }

    /// <summary>An app bundle's command: ends in the bundle's MacOS launcher path, or is our own
    /// launcher beside the Mac app's assembly.</summary>
    private static bool IsAppCli(string path) =>
        path.EndsWith(Path.Combine(".app", "Contents", "MacOS", CommandName), StringComparison.Ordinal)
        || (Path.GetFileName(path) == CommandName
            // Our launcher beside the Mac app's assembly belongs to an app; the current one is BundledCli.
            && File.Exists(Path.Combine(Path.GetDirectoryName(path)!, "BridaVan.Desktop.Mac.dll")));

    /// <summary>
    /// "/Volumes/" covers a mounted disk image and "/AppTranslocation/" the read-only copy the Mac
    /// runs a quarantined app from.
    /// </summary>
    private static bool IsTemporary(string cli) =>
        cli.StartsWith("/Volumes/", StringComparison.Ordinal)
        || cli.Contains("/AppTranslocation/", StringComparison.Ordinal);

    private static bool ProfileMentionsLocalBin(string profile) =>
        File.Exists(profile) && File.ReadAllText(profile).Contains(".local/bin", StringComparison.Ordinal);
}

/// <summary>Starting the run service: detached, and the Windows sign-in entry that outlives this
/// app.</summary>
public sealed class RunHostInstallation : IRunHostInstallation
{
    public const string ProgramName = "BridaVan.Run.Host";

    /// <summary>The argument that asks the run service to sign in: registering a device is work
    /// only the person can start.</summary>
    public const string LoginArgument = "--login";

    internal const string RunValueName = "BridaVan Run Service";

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly string? _program;

    public RunHostInstallation(string? program) => _program = program;

    /// <summary>The run service beside the bundled command, if this build has one.</summary>
    public static RunHostInstallation ForThisProcess()
    {
        var bundled = CliInstallation.ForThisProcess().BundledCli;
        if (bundled == null)
            return new RunHostInstallation(null);
        var exe = OperatingSystem.IsWindows() ? ".exe" : "";
        var program = Path.Combine(Path.GetDirectoryName(bundled)!, ProgramName + exe);
        return new RunHostInstallation(File.Exists(program) ? program : null);
    }

    /// <summary>This build carries the run service. Code paths ask where it is, not which platform.</summary>
    public bool Available => _program != null;

    /// <summary>Starts with the user on its own, as this platform has such a thing: Windows only.
    /// Any other platform reports false.</summary>
    public bool CanRegister => Available && OperatingSystem.IsWindows();

    public bool IsRegistered => OperatingSystem.IsWindows() && ReadRunValue() != null;

    /// <summary>The sign-in entry's command: the program, quoted.</summary>
    internal static string StartupCommand(string program) => "\"" + program + "\"";

    public void Register()
    {
        // The second platform check repeats what CanRegister holds so the Windows-only Registry
        // calls below compile without a platform warning.
        if (!CanRegister || !OperatingSystem.IsWindows())
            throw new NotSupportedException("The run service starts at sign-in on Windows only, from an installed BridaVan Desktop.");
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
        // The path is quoted so a program under a directory with spaces still starts at sign-in.
        key.SetValue(RunValueName, StartupCommand(_program!));
    }

    public void Unregister()
    {
        if (!OperatingSystem.IsWindows())
            return;
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
        // A missing key or value is not an error, so Unregister can be called when nothing was
        // registered.
        key?.DeleteValue(RunValueName, throwOnMissingValue: false);
    }

    public void Start() => StartProgram();

    /// <summary>This one's on the person's terms: registering a device opens a browser.</summary>
    public void SignIn() => StartProgram(LoginArgument);

    private void StartProgram(params string[] arguments)
    {
        if (_program == null)
            throw new NotSupportedException("This build carries no run service. Installed versions of BridaVan Desktop do.");
        DetachedProcess.Start(_program, arguments);
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadRunValue()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(RunValueName) as string;
    }
}
