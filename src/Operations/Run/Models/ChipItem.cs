namespace BridaVan.Operations.Run.Models;

/// <summary>
/// A tool call as a chip: whether it went well (<c>null</c> while its answer is pending), its icon, verb and pill, what it
/// was aimed at, its result line and body, the tool's name, where it ran, its error, whether it was replayed, its
/// images and its arguments.
/// </summary>
public sealed record ChipItem(bool? Ok, string Icon, string? VerbArg, string Verb, string Target, string Result, string OutputText,
    string ToolName, string Host, ToolError? Error, bool Predicted, IReadOnlyList<string>? Images, IReadOnlyList<ChipArg>? Args) : IBlockItem;
