using System;
using System.Linq;

namespace BridaVan.Configuration;

/// <summary>
/// Where a resolved configuration value came from, in ascending order of priority.
/// </summary>
public enum ConfigSource
{
    /// <summary>A built-in default, used when nothing else is set.</summary>
    Default = 0,
    None = Default,
    Defaults = Default,

    /// <summary>A value from <c>appsettings.json</c>.</summary>
    AppSettings = 1,
    File = AppSettings,

    /// <summary>A stored value.</summary>
    Stored = 2,
    Store = Stored,
    StoredValue = Stored,

    /// <summary>A value imported from a file.</summary>
    Imported = 3,
    ConfigArgument = Imported,

    /// <summary>A value from a <c>.env</c> file.</summary>
    DotEnv = 4,
    ManagedEnvironmentFile = DotEnv,

    /// <summary>A value from the process environment.</summary>
    Environment = 5,
    ProcessEnvironment = Environment,
    Env = Environment,

    /// <summary>A value from a startup argument.</summary>
    Flag = 6,
    Argument = Flag,
    Arguments = Flag,

    // Further sources the code names.
    Memory = 7,
    InProcess = 8,
    Profile = 9,
    Document = 10,
    CliProfile = 11,
    UserEnvironment = 12,
    SystemEnvironment = 13,
    User = 14,
    Remote = 15,
}
