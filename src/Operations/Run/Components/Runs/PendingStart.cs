namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>A run that cannot start right now, as the queue dialog lists it: its label and why it has to wait.</summary>
public sealed record PendingStart(string Label, string Reason);
