using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Put a note on a cell.
/// </summary>
internal sealed record SetNoteArgs : WriteArgs
{
    /// <summary>
    /// Worksheet name, exactly as <c>describe_workbook</c> lists it.
    /// </summary>
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    /// <summary>
    /// The cell, e.g. <c>B2</c>.
    /// </summary>
    [Description("The cell, e.g. B2.")]
    public required string Cell { get; init; }

    /// <summary>
    /// The note text.
    /// </summary>
    [Description("The note text.")]
    public required string Text { get; init; }

    /// <summary>
    /// The author shown with the note.
    /// </summary>
    [Description("The author shown with the note.")]
    public string? Author { get; init; }
}
