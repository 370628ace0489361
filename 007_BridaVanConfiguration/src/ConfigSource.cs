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

    /// <summary>A value from <c>appsettings.json</c>.</summary>
    AppSettings = 1,

    /// <summary>A stored value.</summary>
    Stored = 2,

    /// <summary>A value imported from a file.</summary>
    Imported = 3,

    /// <summary>A value from a <c>.env</c> file.</summary>
    DotEnv = 4,

    /// <summary>A value from the process environment.</summary>
    Environment = 5,

    /// <summary>A value from a startup argument.</summary>
    Flag = 6,

    // The names the rest of the code gives its sources.
    Defaults, Memory, InProcess, Profile, Document, Env, CliProfile, ProcessEnvironment, ManagedEnvironmentFile,
    UserEnvironment, SystemEnvironment, User, Store, StoredValue, File, ConfigArgument, Argument, Arguments, Remote, None,
}
