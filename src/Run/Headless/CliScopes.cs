using BridaVan.Persistence;

namespace BridaVan.Run.Headless;

/// <summary>The scopes <c>bridavan-cli config</c> offers, named the way <c>.env</c> already names its layers.</summary>
internal static class CliScopes
{
    /// <summary>
    /// These names are matched exactly and case-sensitively by Parse.
    /// </summary>
    public const string User = "user";
    public const string Project = "project";
    public const string ProjectLocal = "project-local";

    /// <summary>
    /// Listed in the order user, project, project-local.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } = new[] { User, Project, ProjectLocal };

    /// <returns>The scope, or <c>null</c> when the name is not one of <see cref="Names"/>.</returns>
    public static PersistenceScope? Parse(string name) => name switch
    {
            User => PersistenceScope.User,
            Project => PersistenceScope.Project,
            ProjectLocal => PersistenceScope.ProjectLocal,
            _ => null,
    };
}
