namespace BridaVan.Operations.Run.Models;

/// <summary>The in-flight reviewer's word at a step.</summary>
public sealed record GuidanceNoticeItem(int Step, bool? OnTrack, string? Message, string Rationale, string? Error) : IBlockItem;
