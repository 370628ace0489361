namespace BridaVan.Cli;

using BridaVan.Persistence;
using BridaVan.Run.Headless;

/// <summary><c>bridavan config</c>'s command line: the verb, its operands, the global options, and the flags
/// the verbs take; the project root is the working directory unless given.</summary>
internal sealed record ConfigArgs(ConfigVerb Verb, IReadOnlyList<string> Arguments, GlobalArgs Global)
{
    public bool Json { get; init; }

    public bool Stdin { get; init; }

    public bool Yes { get; init; }

    /// <summary>
    /// Evaluated when the args are built, so a later change of working directory does not move the
    /// root.
    /// </summary>
    public string ProjectRoot { get; init; } = Directory.GetCurrentDirectory();

    /// <summary>
    /// Null leaves the scope for the verbs to decide.
    /// </summary>
    public PersistenceScope? Scope { get; init; }

    public string? ConfigFile { get; init; }
}
