using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Run.Headless;

/// <summary>A value shown next to its origin.</summary>
/// <param name="Name">The source by its name on the ladder – <c>user</c>, <c>project-local</c>, …</param>
/// <param name="Location">What the source resolves to – a directory, a file, a command.</param>
internal sealed record SettingSource(string Name, string? Location = null)
{
    /// <summary>The source as a person reads it.</summary>
    public string Label => Location is null ? Name : $"{Name} ({Location})";

    /// <summary>
    /// Shared instances; being a record, equality is by Name and Location, so a new("user")
    /// compares equal to User.
    /// </summary>
    public static SettingSource User { get; } = new("user");
    public static SettingSource Login { get; } = new("bridavan login");
    public static SettingSource Default { get; } = new("default");
    public static SettingSource NotSet { get; } = new("not set");
    public static SettingSource Project { get; } = new("project");
    public static SettingSource ProjectLocal { get; } = new("project-local");

    /// <summary>
    /// Any scope other than Project or ProjectLocal reads as user.
    /// </summary>
    public static SettingSource Of(PersistenceScope scope) =>
        scope switch
        {
            PersistenceScope.Project => Project,
            PersistenceScope.ProjectLocal => ProjectLocal,
            _ => User,
        };

    /// <summary>
    /// A store origin with no scope is reported as user; every other origin is named by its layer.
    /// </summary>
    public static SettingSource Of(ConfigOrigin origin) =>
        origin.Source == ConfigSource.Store ? Of(origin.Scope ?? PersistenceScope.User)
        : OfLayer(origin);

    private static SettingSource OfLayer(ConfigOrigin origin) =>
        origin.Source switch
        {
            ConfigSource.File => Named("appsettings", origin),
            ConfigSource.DotEnv => Named("dotenv", origin),
            ConfigSource.Environment => Named("environment", origin),
            ConfigSource.ConfigArgument => Named("config-flag", origin),
            ConfigSource.Argument => Named("flag", origin),
            _ => Default,
        };

    /// <summary>
    /// An empty or null From leaves the label as the bare source name.
    /// </summary>
    private static SettingSource Named(string source, ConfigOrigin origin) =>
        new(source, origin.From is { Length: > 0 } from ? from : null);
}
