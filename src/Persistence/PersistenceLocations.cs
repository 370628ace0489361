namespace BridaVan.Persistence;

/// <summary>
/// Maps each <see cref="PersistenceScope"/> to the folder that holds its documents.
/// </summary>
public static class PersistenceLocations
{
    /// <summary>The folder for <paramref name="scope"/>, given the project's folder and/or a run id where the scope needs them.</summary>
    public static string? Of(PersistenceScope scope, string? projectRoot = null, string? runId = null)
    {
        // Only the scopes that need them check projectRoot and runId; for App, User and Machine
        // they are ignored even when given.
        return scope switch
        {
            PersistenceScope.Project => ProjectLocation.Of(Required(projectRoot, nameof(projectRoot), scope)),
            PersistenceScope.ProjectLocal => ProjectLocalLocation.Of(Required(projectRoot, nameof(projectRoot), scope)),
            PersistenceScope.Run => RunLocation.Of(Required(projectRoot, nameof(projectRoot), scope), Required(runId, nameof(runId), scope)),
            PersistenceScope.App => AppLocation.Path,
            PersistenceScope.User => UserLocation.Current,
            PersistenceScope.Machine => MachineLocation.Path,
            _ => null // Account, Workspace and Org have no folder here
        };
    }

    /// <summary>
    /// Only null is rejected; an empty string passes through into the path.
    /// </summary>
    private static string Required(string? value, string name, PersistenceScope scope) =>
        value ?? throw new ArgumentException($"The location of {scope} needs {name}.", name);
}

/// <summary>The <see cref="PersistenceScope.Project"/> location: the project's own folder.</summary>
public static class ProjectLocation
{
    /// <summary>
    /// The project folder itself is the location, with no subfolder.
    /// </summary>
    public static string Of(string projectRoot) => projectRoot;
}

/// <summary>
/// The <see cref="PersistenceScope.ProjectLocal"/> location: the <c>.bridavan</c> folder inside the project;
/// <see cref="ReportsFolderName"/> names the reports folder within it.
/// </summary>
public static class ProjectLocalLocation
{
    public const string FolderName = ".bridavan";
    public const string ReportsFolderName = "reports";

    public static string Of(string projectRoot) => Path.Combine(projectRoot, FolderName);
}

/// <summary>
/// The <see cref="PersistenceScope.Run"/> location: one run's folder, under <see cref="RunsFolderName"/> inside the project.
/// </summary>
public static class RunLocation
{
    public const string RunsFolderName = "agent_workspace";

    /// <summary>
    /// runId becomes a path segment as given, so a rooted runId would replace the whole combined
    /// path under Path.Combine.
    /// </summary>
    public static string Of(string projectRoot, string runId) => Path.Combine(projectRoot, RunsFolderName, runId);
}

/// <summary>
/// The <see cref="PersistenceScope.App"/> location — the app's base folder, wherever it's installed.
/// </summary>
public static class AppLocation
{
    /// <summary>
    /// Follows the running process's base folder, so it varies with where the app is launched from.
    /// </summary>
    public static string Path => AppContext.BaseDirectory;
}

/// <summary>
/// The <see cref="PersistenceScope.User"/> location: a folder under the user's local application data on Windows, or
/// under the user's application data elsewhere.
/// </summary>
/// <remarks>
/// Setting <see cref="OverrideVariable"/> to a folder wins. Otherwise the folder named <see cref="FolderName"/> is used;
/// when it doesn't exist but the old <see cref="LegacyFolderName"/> folder does, the old one is used instead.
/// </remarks>
public static class UserLocation
{
    /// <summary>The folder's name.</summary>
    public const string FolderName = "BridaVan";

    /// <summary>The folder's former name: still used while the current one doesn't exist.</summary>
    public const string LegacyFolderName = "BridaVanDesktop";

    /// <summary>
    /// When this environment variable is set and non-empty, its value is used as is, with no
    /// legacy-folder fallback.
    /// </summary>
    public const string OverrideVariable = "BRIDAVAN_USER_DATA_DIR";

    /// <summary>The platform folder the name is appended to.</summary>
    public static Environment.SpecialFolder Base =>
        OperatingSystem.IsWindows() ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.ApplicationData;

    /// <summary>
    /// <see cref="FolderName"/> under the base folder.
    /// </summary>
    public static string Path => System.IO.Path.Combine(Environment.GetFolderPath(Base, Environment.SpecialFolderOption.DoNotVerify), FolderName);

    /// <summary>
    /// The folder to use, with the <see cref="OverrideVariable"/> override applied: the variable wins when set, otherwise
    /// <see cref="In(Environment.SpecialFolder)"/> the base folder.
    /// </summary>
    public static string Current
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable(OverrideVariable);

            // Each read checks the variable and the disk again, so the answer can change between
            // calls once the current folder gets created.
            return string.IsNullOrEmpty(overridden) ? In(Base) : overridden;
        }
    }

    /// <summary>
    /// The folder under another platform folder: the current one where it exists, the old one when only that exists,
    /// the current one otherwise.
    /// </summary>
    public static string In(Environment.SpecialFolder system) => In(Environment.GetFolderPath(system, Environment.SpecialFolderOption.DoNotVerify));

    public static string In(string parent)
    {
        var folder = System.IO.Path.Combine(parent, FolderName);
        var legacy = System.IO.Path.Combine(parent, LegacyFolderName);

        // The legacy folder wins only while the current one is absent; as soon as the current
        // folder exists, the legacy one is ignored.
        return !Directory.Exists(folder) && Directory.Exists(legacy) ? legacy : folder;
    }
}

/// <summary>
/// The <see cref="PersistenceScope.Machine"/> location, under the platform's shared folder: <c>/etc/bridavan</c> on Linux,
/// <c>/Library/Application Support/BridaVan</c> on macOS, <c>%ProgramData%\BridaVan</c> on Windows.
/// </summary>
public static class MachineLocation
{
    public const string FolderName = "BridaVan";
    private const string MacSystemFolder = "/Library/Application Support";
    private const string LinuxPath = "/etc/bridavan";

    /// <summary>The location — computed on every use.</summary>
    public static string Path
    {
        get
        {
            // macOS is checked before Linux; any other platform falls through to the common
            // application data folder.
            if (OperatingSystem.IsMacOS())
            {
                return System.IO.Path.Combine(MacSystemFolder, FolderName);
            }

            if (OperatingSystem.IsLinux())
            {
                // This fixed path does not use FolderName.
                return LinuxPath;
            }

            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FolderName);
        }
    }
}
