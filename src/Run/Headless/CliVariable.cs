using System.Reflection;
using BridaVan.Configuration;
using BridaVan.Projects;
using BridaVan.Tools.BridaVanController;

namespace BridaVan.Run.Headless;

/// <summary>
/// One variable the CLI interprets, with the help text the command prints.
/// </summary>
/// <param name="Name">The variable name, as it appears in the environment.</param>
/// <param name="Help">What the CLI does with it.</param>
internal sealed record CliVariable(string Name, string Help);

/// <summary>
/// The environment variables the headless CLI interprets. They are discovered by reflection
/// in the CLI's own assembly and the libraries it references, then completed from the
/// configuration catalog and the proxy variables.
/// </summary>
internal static class CliVariables
{
    /// <summary>
    /// The workspace to run against.
    /// </summary>
    public const string WorkspaceId = "BRIDAVAN_WORKSPACE_ID";

    /// <summary>
    /// The API token.
    /// </summary>
    public const string Token = "BRIDAVAN_TOKEN";

    /// <summary>
    /// Disables appsettings.json loading for the process.
    /// </summary>
    public const string IgnoreAppSettings = "BRIDAVAN_IGNORE_APP_SETTINGS";

    /// <summary>
    /// The VLM model, overriding agent settings.
    /// </summary>
    public const string ModelId = "VLM_PROVIDER_MODEL_ID";

    /// <summary>
    /// The standard continuous-integration marker.
    /// </summary>
    public const string Ci = "CI";

    /// <summary>
    /// The standard plain-output marker.
    /// </summary>
    public const string NoColor = "NO_COLOR";

    /// <summary>
    /// The .NET environment.
    /// </summary>
    public const string DotnetEnvironment = "DOTNET_ENVIRONMENT";

    /// <summary>
    /// Every variable reaching the CLI's runtime: the variables declared by reflection in the
    /// CLI's own assembly, the controller and project libraries and the catalog's assemblies,
    /// then the catalog's selection variables, then the proxy variables.
    /// </summary>
    public static IReadOnlyList<CliVariable> All { get; } = WithCatalog(
        EnvironmentVariables.In([
            typeof(CliVariables).Assembly,
            typeof(BridaVanControllerOptions).Assembly,
            typeof(ProjectServiceCollectionExtensions).Assembly,
            .. CliConfig.Catalog.Assemblies
        ]).Select(v => new CliVariable(v.Name, v.Help)).ToList());

    /// <summary>
    /// This appends to the list it is given and returns that same list.
    /// </summary>
    private static List<CliVariable> WithCatalog(List<CliVariable> own)
    {
        // The comparison is ordinal, so names that differ only in case are treated as distinct
        // variables.
        var taken = own.Select(v => v.Name).ToHashSet(StringComparer.Ordinal);

        foreach (var field in CliConfig.Catalog.Fields)
        {
            // A field with a pattern is listed by its pattern alone, since the concrete names it
            // matches cannot be enumerated, and its own variable list is then left out.
            IReadOnlyList<string> names = field.VariablePattern is null
                ? field.EnvironmentVariables
                : [field.VariablePattern];

            // Where adds only names that are not in the set yet, so a name declared by reflection
            // keeps its own help text, and a field repeating an earlier field's variable is listed
            // once.
            foreach (var name in names.Where(taken.Add))
            {
                own.Add(new CliVariable(name, $"Sets {field.DisplayPath} for this run: {field.Description}"));
            }
        }

        // The proxy variables come last and are skipped when a library or a field has already
        // declared them, so they keep that earlier help.
        foreach (var name in new[] { "HTTPS_PROXY", "HTTP_PROXY", "NO_PROXY" }.Where(taken.Add))
        {
            own.Add(new CliVariable(name, "Sets network.proxy.mode to system for this run; .NET applies the variable."));
        }

        return own;
    }

    /// <summary>
    /// The names of <see cref="All"/> in declaration order, for shell completion.
    /// </summary>
    public static IEnumerable<string> Names => All.Select(v => v.Name);

    /// <summary>
    /// The fixed environment section for the CLI's own help: every variable in
    /// <see cref="All"/> with its help text.
    /// </summary>
    /// <returns>The help section text.</returns>
    public static string HelpSection()
    {
        // The widest name plus two spaces sets the column, so every help text starts at the same
        // position; with no variables Max would throw, and the list is never empty because the
        // proxy names are always added.
        var width = All.Max(v => v.Name.Length) + 2;
        var lines = All.Select(v => $"  {v.Name.PadRight(width)}{v.Help}");

        return "Environment:\n" + string.Join("\n", lines) +
               "\n  A .env file in the project root is loaded first; the real environment wins.";
    }

    /// <summary>
    /// Whether a marker variable is on: present and equal to 1 or true, ignoring case.
    /// </summary>
    /// <param name="value">The variable's value, or null when it is unset.</param>
    /// <returns>True when the marker is on.</returns>
    public static bool IsOn(string? value) =>
        value is not null && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
}
