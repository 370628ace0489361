namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// One phase's verdict as seen by the phase event bus: which phase ran, its file, and its raw status string.
/// </summary>
/// <param name="Kind">Phase kind.</param>
/// <param name="File">Phase file path (workspace-relative).</param>
/// <param name="Status">Raw status string from the phase's sidecar result.</param>
#pragma warning disable IDE0060
public sealed record PhaseVerdict(string Kind, string File, string Status);
#pragma warning restore IDE0060
