namespace BridaVan.Operations.Run.Models;

/// <summary>What the in-flight reviewer said at a step: whether the run is on track, its message and reasons, or the error
/// that kept it from judging.</summary>
public sealed record GuidanceContent(int Step, bool? OnTrack, string? Message, string Rationale, string? Error);
