using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Put a picture on a sheet, with its top-left corner on a cell.
/// </summary>
internal sealed record InsertImageArgs : WriteArgs
{
    /// <summary>
    /// Worksheet name, exactly as <c>describe_workbook</c> lists it.
    /// </summary>
    [Description("Worksheet name, exactly as describe_workbook lists it.")]
    public required string Sheet { get; init; }

    /// <summary>
    /// The cell of the picture's top-left corner.
    /// </summary>
    [Description("The cell of the picture's top-left corner.")]
    public required string Cell { get; init; }

    /// <summary>
    /// Absolute path of the picture. It must be inside an allowed folder.
    /// </summary>
    [Description("Absolute path of the picture. It must be inside an allowed folder.")]
    public required string ImagePath { get; init; }

    /// <summary>
    /// Picture name, to delete it later. Default: generated.
    /// </summary>
    [Description("Picture name, to delete it later. Default: generated.")]
    public string? Name { get; init; }

    /// <summary>
    /// Width in pixels. Default: the picture's own.
    /// </summary>
    [Description("Width in pixels. Default: the picture's own.")]
    public int? Width { get; init; }

    /// <summary>
    /// Height in pixels. Default: the picture's own.
    /// </summary>
    [Description("Height in pixels. Default: the picture's own.")]
    public int? Height { get; init; }

    /// <summary>
    /// With only width or only height given, scale the other to match.
    /// </summary>
    [Description("With only width or only height given, scale the other to match. Default true.")]
    public bool KeepAspectRatio { get; set; } = true;
}
