using System.ComponentModel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

internal record WorkbookArgs
{
    [Description("Absolute path of the workbook (.xlsx), inside an allowed folder.")]
    public required string Path { get; init; }
}

/// <summary>
/// Arguments shared by every tool that may save; the presence of this type alone decides whether
/// ExcelAction saves.
/// </summary>
internal record WriteArgs : WorkbookArgs
{
    [Description("Check the call and report what would change, without saving. Default false.")]
    public bool DryRun { get; init; }

    [Description("Absolute path to save the result to instead of the original workbook.")]
    public string? SaveAs { get; init; }

    /// <summary>
    /// Ignored for in-place saves, which always replace the original.
    /// </summary>
    [Description("Replace a file that already exists where the result is saved: at save_as, or at path for create_workbook. Default false.")]
    public bool Overwrite { get; init; }
}
