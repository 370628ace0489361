#pragma warning disable CA1062, CA1822 // .Invoke callbacks have non-null parameters; localized tool metadata is an instance property.
namespace BridaVan.Operations.Run.Engine.Tools.Store;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using BridaVan.Resources;
using BridaVan.Tools;

/// <summary>
/// The workbook's extra objects: the tables holding its data, the names under which
/// formulas and external applications reach it, the notes beside its cells, and the
/// pictures placed on it.
///
/// A worksheet's charts, pivot tables and VBA macros are not here: ClosedXML cannot write
/// any of them, and a tool that could touch them would have to destroy them to succeed.
/// </summary>
internal static class ObjectsArea
{
    /// <summary>
    /// The Excel spelling of a standard table style with blue header and banding.
    /// </summary>
    public const string DefaultTableStyle = "TableStyleMedium2";

    /// <summary>
    /// The object actions, localized, with the shared files bound.
    /// </summary>
    public static IEnumerable<Tool> Actions(ExcelFiles files) =>
        [
            new ExcelAction<TableArgs>(files, ExcelActionKind.Write, Strings.ExcelTableName, Strings.ExcelTableDescription, ExcelJsonContext.Default.TableArgs, SetTable),
            new ExcelAction<SetNameArgs>(files, ExcelActionKind.Write, Strings.ExcelSetDefinedNameName, Strings.ExcelSetDefinedNameDescription, ExcelJsonContext.Default.SetNameArgs, SetDefinedName),
            new ExcelAction<DeleteNameArgs>(files, ExcelActionKind.Write, Strings.ExcelDeleteDefinedNameName, Strings.ExcelDeleteDefinedNameDescription, ExcelJsonContext.Default.DeleteNameArgs, DeleteDefinedName),
            new ExcelAction<SetNoteArgs>(files, ExcelActionKind.Write, Strings.ExcelSetNoteName, Strings.ExcelSetNoteDescription, ExcelJsonContext.Default.SetNoteArgs, SetNote),
            new ExcelAction<CellArgs>(files, ExcelActionKind.Write, Strings.ExcelDeleteNoteName, Strings.ExcelDeleteNoteDescription, ExcelJsonContext.Default.CellArgs, DeleteNote),
            new ExcelAction<InsertImageArgs>(files, ExcelActionKind.Write, Strings.ExcelInsertImageName, Strings.ExcelInsertImageDescription, ExcelJsonContext.Default.InsertImageArgs, InsertImageAsync),
            new ExcelAction<DeleteImageArgs>(files, ExcelActionKind.Write, Strings.ExcelDeleteImageName, Strings.ExcelDeleteImageDescription, ExcelJsonContext.Default.DeleteImageArgs, DeleteImage),
        ];

    /// <summary>
    /// <c>set_table</c>: makes the range a table, changes its style or totals row, or
    /// removes the table while keeping its cells.
    /// </summary>
    private static JsonObject SetTable(ExcelCall call, TableArgs args)
    {
        IXLWorksheet sheet = call.Sheet(args.Sheet);
        IXLRange range = ExcelCall.Range(sheet, args.Range, "range");
        // Matched without regard to case, and only among this sheet's tables.
        IXLTable? existing = sheet.Tables.FirstOrDefault(t => t.Name.Equals(args.Name, System.StringComparison.OrdinalIgnoreCase));
        if (args.Delete)
        {
            if (existing is null)
            {
                throw new ExcelToolException("Table '" + args.Name + "' not found on sheet '" + sheet.Name + "'. Tables: " + string.Join(", ", sheet.Tables.Select(t => t.Name)));
            }

            // Removes the table object only; the cells of the range keep their values.
            sheet.Tables.Remove(existing.Name);

            // A deletion reports the range argument as given, not the removed table's own range.
            call.Changed(sheet.Name, range.RangeAddress.ToString()!, "removed table " + args.Name);
            return null!;
        }

        if (!args.HasHeader)
        {
            throw new ExcelToolException("A table needs a header row. Write the column names above the data, then call set_table with the range that includes them.");
        }

        // An existing table with this name is reused as it stands, and the range argument does not
        // resize it; only a new table takes the given range.
        existing ??= range.CreateTable(args.Name);
        // A style is applied when one is asked for, or when the table has none, so a new table
        // gets the default and an existing table keeps its own style when none is given.
        if (args.Style is not null || existing.Theme is null)
        {
            existing.Theme = XLTableTheme.FromName(args.Style ?? DefaultTableStyle)
                            ?? throw new ExcelToolException("Table style '" + args.Style + "' is unknown. Use names such as TableStyleLight1 to 21, TableStyleMedium1 to 28, TableStyleDark1 to 11.");
        }

        // Left null, the totals row keeps whatever state the table already has.
        if (args.ShowTotals is { } showTotals)
        {
            existing.ShowTotalsRow = showTotals;
        }

        // Reports the table's own range, which for a reused table can differ from the range
        // argument.
        call.Changed(sheet.Name, existing.RangeAddress.ToString()!, "table " + args.Name);
        return null!;
    }

    /// <summary>
    /// The defined names a scope resolves against: the whole workbook's, or one
    /// worksheet's.
    /// </summary>
    private static IXLDefinedNames Names(ExcelCall call, NameScope scope, string? sheet) =>
        scope switch
        {
            NameScope.Workbook => call.Workbook.DefinedNames,
            _ => call.Sheet(sheet ?? throw new ExcelToolException("Parameter 'sheet' is required when scope is sheet.")).DefinedNames,
        };

    /// <summary>
    /// <c>set_defined_name</c>: creates the name or replaces the one it has, which is what
    /// Excel's Name Manager calls editing a name.
    /// </summary>
    private static JsonObject SetDefinedName(ExcelCall call, SetNameArgs args)
    {
        IXLDefinedNames names = Names(call, args.Scope, args.Sheet);
        // Replacing means deleting first, because the name is added afresh below.
        if (names.Contains(args.Name))
        {
            names.Delete(args.Name);
        }

        names.Add(args.Name, args.RefersTo);

        // Workbook-scoped names have no sheet, so the change is reported with an empty sheet and
        // an empty address.
        call.Changed(args.Sheet ?? "", "", "defined name " + args.Name);
        return null!;
    }

    private static JsonObject DeleteDefinedName(ExcelCall call, DeleteNameArgs args)
    {
        IXLDefinedNames names = Names(call, args.Scope, args.Sheet);
        if (!names.Contains(args.Name))
        {
            throw new ExcelToolException("Defined name '" + args.Name + "' not found. Names: " + string.Join(", ", names.Select(n => n.Name)));
        }

        names.Delete(args.Name);

        call.Changed(args.Sheet ?? "", "", "deleted defined name " + args.Name);
        return null!;
    }

    /// <summary>
    /// <c>set_note</c>: attaches a note to a cell, replacing its note if it has one.
    /// </summary>
    private static JsonObject SetNote(ExcelCall call, SetNoteArgs args)
    {
        IXLWorksheet sheet = call.Sheet(args.Sheet);
        IXLCell cell = ExcelCall.Cell(sheet, args.Cell, "cell");
        // Any existing note is cleared first, so the new text replaces it rather than being
        // appended to it.
        if (cell.HasComment)
        {
            cell.Clear(XLClearOptions.Comments);
        }

        IXLComment comment = cell.CreateComment();
        // Without an author the comment keeps the author it was created with.
        if (args.Author is { } author)
        {
            comment.Author = author;
        }

        comment.AddText(args.Text);

        call.Changed(sheet.Name, cell.Address.ToString(), "note");
        return null!;
    }

    private static JsonObject DeleteNote(ExcelCall call, CellArgs args)
    {
        IXLWorksheet sheet = call.Sheet(args.Sheet);
        IXLCell cell = ExcelCall.Cell(sheet, args.Cell, "cell");
        if (!cell.HasComment)
        {
            throw new ExcelToolException("Cell " + cell.Address + " on sheet '" + sheet.Name + "' has no note.");
        }

        cell.Clear(XLClearOptions.Comments);

        call.Changed(sheet.Name, cell.Address.ToString(), "deleted note");
        return null!;
    }

    /// <summary>
    /// <c>insert_image</c>: places a picture with its top-left corner on the cell, scaled to
    /// the requested size. Width and height is the image's own pixel dimensions unless one or
    /// both are given.
    /// </summary>
    private static async Task<JsonObject> InsertImageAsync(ExcelCall call, InsertImageArgs args, CancellationToken cancellationToken)
    {
        IXLWorksheet sheet = call.Sheet(args.Sheet);
        IXLCell cell = ExcelCall.Cell(sheet, args.Cell, "cell");
        byte[] bytes = await call.Files.Access.ReadAsync(args.ImagePath, cancellationToken).ConfigureAwait(false);

        // The picture is anchored by its top-left corner on the cell; its size is set afterwards
        // from its own pixel dimensions.
        IXLPicture picture = sheet.AddPicture(new MemoryStream(bytes)).MoveTo(cell);
        // An empty name counts as absent and leaves the picture with the name it was given when
        // added.
        if (args.Name is { Length: > 0 } name)
        {
            picture.Name = name;
        }

        (int width, int height) = Size(args, picture.OriginalWidth, picture.OriginalHeight);
        picture.WithSize(width, height);

        call.Changed(sheet.Name, cell.Address.ToString(), "image " + picture.Name);
        return null!;
    }

    /// <summary>
    /// The width and height a picture is drawn at.
    /// </summary>
    private static (int Width, int Height) Size(InsertImageArgs args, int originalWidth, int originalHeight)
    {
        // Only sizes that were given are checked; a zero or negative one is refused before any
        // scaling divides by it.
        if ((args.Width is { } w && w < 1) || (args.Height is { } h && h < 1))
        {
            throw new ExcelToolException("Width and height must be at least 1 pixel.");
        }

        // Without aspect ratio, or when both or neither size is given, each missing side falls
        // back to the picture's own pixel size.
        if (!args.KeepAspectRatio || (args.Width is null) == (args.Height is null))
        {
            return (args.Width ?? originalWidth, args.Height ?? originalHeight);
        }

        if (args.Width is { } width)
        {
            // Scales the other side by the given one's ratio: a 400x300 picture asked for width
            // 200 gets height round(300 * 200 / 400) = 150.
            return (width, (int)System.Math.Round(originalHeight * (double)width / originalWidth));
        }

        int height = args.Height!.Value;
        return ((int)System.Math.Round(originalWidth * (double)height / originalHeight), height);
    }

    /// <summary>
    /// <c>delete_image</c>: removes the named picture, or every picture with its top-left
    /// corner on the given cell.
    /// </summary>
    private static JsonObject DeleteImage(ExcelCall call, DeleteImageArgs args)
    {
        IXLWorksheet sheet = call.Sheet(args.Sheet);
        // The whole match is collected into a list first, so the sheet's picture collection is not
        // changed while it is being enumerated.
        List<IXLPicture> doomed = PicturesToDelete(sheet, args);
        foreach (IXLPicture picture in doomed)
        {
            // Reported before the delete, while the picture's name and top-left cell can still be
            // read from it.
            call.Changed(sheet.Name, picture.TopLeftCell.Address.ToString(), "deleted image " + picture.Name);
            sheet.Pictures.Delete(picture.Name);
        }

        return null!;
    }

    private static List<IXLPicture> PicturesToDelete(IXLWorksheet sheet, DeleteImageArgs args)
    {
        // Exactly one selector must be present; both or neither is refused before the sheet's
        // pictures are searched.
        if ((args.Name is null) == (args.Cell is null))
        {
            throw new ExcelToolException("Give exactly one of 'name' or 'cell'.");
        }

        List<IXLPicture> found = args.Name is { } name
            ? [.. sheet.Pictures.Where(p => p.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase))]
            : [.. sheet.Pictures.Where(p => p.TopLeftCell.Address.ToString() == ExcelCall.Cell(sheet, args.Cell!, "cell").Address.ToString())];
        return found.Count > 0
            ? found
            : throw new ExcelToolException("No picture matches on sheet '" + sheet.Name + "'. Pictures: " + string.Join(", ", sheet.Pictures.Select(p => p.Name + " at " + p.TopLeftCell.Address)));
    }
}
