namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>Finished runs of one stretch of time under their heading, newest first.</summary>
public sealed record RunHistoryGroup(string Label, IReadOnlyList<RunSummary> Runs);
