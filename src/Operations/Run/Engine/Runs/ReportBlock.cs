using System.Text.Json.Nodes;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// One replayable event for the Run report.
/// kind + who + text cover most of it,
/// plus optional tool-call / shot / error / guidance extras.
/// </summary>
/// <param name="Kind">system | narr | truncation | notice | error | step | guidance</param>
public sealed record ReportBlock(
    string Kind,
    string? Who = null,
    string? Text = null,
    bool? Think = null,
    bool? Strong = null,
    object? Tok = null,
    string? Verb = null,
    string? Arg = null,
    string? Target = null,
    int? Ms = null,
    JsonNode? Params = null,
    string? Cap = null,
    string? Result = null,
    bool? ResultBad = null,
    string? Shot = null,
    string? ShotCap = null,
    string? Type = null,
    string? Meta = null,
    string? Message = null,
    string? Stack = null,
    bool? OnTrack = null,
    string? Rationale = null,
    int? Step = null)
{
    public static ReportBlock System(string text) => new("system", Text: text);
    /// <summary>
    /// Narration maps false flags to null rather than false, so Think and Strong are set only when true;
    /// a consumer that omits nulls sees the flag only on strong or thinking narration.
    /// </summary>
    public static ReportBlock Narration(string who, string text, bool strong = false, bool think = false, string? tok = null) =>
        new("narr", who, text, think ? true : null, strong ? true : null, Tok: tok);
    public static ReportBlock Truncation(string text, string? tok = null) => new("truncation", Text: text, Tok: tok);
    public static ReportBlock Notice(string text) => new("notice", Text: text);
    /// <summary>
    /// Type and message are required; meta and stack stay null when not given.
    /// </summary>
    public static ReportBlock Error(string type, string message, string? meta = null, string? stack = null) =>
        new("error", Type: type, Meta: meta, Message: message, Stack: stack);
    /// <summary>
    /// The error argument goes into Text, not Message; Message holds the guidance itself. OnTrack
    /// stays nullable so an unknown verdict is kept apart from false.
    /// </summary>
    public static ReportBlock Guidance(int step, bool? onTrack, string message, string rationale, string? error, string? tok = null) =>
        new("guidance", Message: message, OnTrack: onTrack, Rationale: rationale, Step: step, Text: error, Tok: tok);
}
