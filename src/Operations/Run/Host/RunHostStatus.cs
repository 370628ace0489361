namespace BridaVan.Operations.Run.Host;

/// <summary>What the run service says of itself.</summary>
/// <param name="Version">The version of BridaVan the service runs.</param>
/// <param name="Projects">The projects whose triggers it watches.</param>
/// <param name="SignIn">The account it runs under, or <c>null</c> when it is not signed in.</param>
/// <param name="ActiveRuns">How many of its runs have not ended.</param>
/// <param name="StartedAt">When the service started.</param>
public sealed record RunHostStatus(
    string Version,
    IReadOnlyList<WatchedProjectStatus> Projects,
    RunHostSignIn? SignIn,
    int ActiveRuns,
    DateTimeOffset StartedAt);

/// <summary>A project the run service watches.</summary>
/// <param name="Root">The project's root folder.</param>
/// <param name="TriggersRevision">Counts the changes of the triggers the service holds for it, so a window knows when to
/// read them again.</param>
/// <param name="Problem">Why the service cannot save the project's triggers, in a sentence the settings show, or <c>null</c>.</param>
public sealed record WatchedProjectStatus(string Root, int TriggersRevision, string? Problem);
