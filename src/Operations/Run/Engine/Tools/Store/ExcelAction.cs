using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using BridaVan.Tools;
using ClosedXML.Excel;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Runs one workbook tool call: open or create, hand the workbook to the handler, then save when
/// the arguments are WriteArgs. Known failures become error results instead of exceptions.
/// </summary>
internal sealed class ExcelAction<TArgs> : Tool<TArgs>, IExcelAction where TArgs : WorkbookArgs
{
    private static readonly TimeSpan ExcelCallTimeout = TimeSpan.FromMinutes(2);

    private readonly ExcelFiles _files;
    private readonly Func<ExcelCall, TArgs, CancellationToken, Task<JsonObject>> _handler;

    public ExcelAction(
        ExcelFiles files,
        ExcelActionKind kind,
        string name,
        string description,
        JsonTypeInfo<TArgs> argsTypeInfo,
        Func<ExcelCall, TArgs, CancellationToken, Task<JsonObject>> handler
    ) : base(name, description, argsTypeInfo)
    {
        _files = files;
        Kind = kind;
        _handler = handler;
        // Excel calls get a longer timeout than the Tool default, since whole workbooks are loaded
        // and saved in memory.
        CallTimeout = ExcelCallTimeout;
    }

    /// <summary>
    /// Wraps a synchronous handler; it ignores the cancellation token.
    /// </summary>
    public ExcelAction(
        ExcelFiles files,
        ExcelActionKind kind,
        string name,
        string description,
        JsonTypeInfo<TArgs> argsTypeInfo,
        Func<ExcelCall, TArgs, JsonObject> handler
    ) : this(files, kind, name, description, argsTypeInfo, (call, args, _) => Task.FromResult(handler(call, args)))
    {
    }

    public override ValueTask<ToolResult> InvokeAsync(TArgs args, CancellationToken cancellationToken = default)
        => InvokeCoreAsync(args, cancellationToken);

    public ExcelActionKind Kind { get; }

    private async ValueTask<ToolResult> InvokeCoreAsync(TArgs args, CancellationToken cancellationToken)
    {
        try
        {
            var resolved = _files.ResolveWorkbook(args.Path);

            IReadOnlyList<string> unkept;
            XLWorkbook workbook;
            if (Kind == ExcelActionKind.Create)
            {
                workbook = new XLWorkbook();
                unkept = [];
            }
            else
            {
                (workbook, unkept) = await _files.OpenAsync(resolved, cancellationToken).ConfigureAwait(false);
            }

            // The workbook is disposed on every path, including when saving throws.
            using (workbook)
            {
                var call = new ExcelCall(_files, resolved, workbook, unkept);
                // A handler returning null still gets a result object, so SaveAsync can add its
                // fields.
                var result = await _handler(call, args, cancellationToken).ConfigureAwait(false) ?? new JsonObject();

                if (args is WriteArgs write)
                {
                    await SaveAsync(call, write, result, cancellationToken).ConfigureAwait(false);
                }

                return ToolResult.FromText(result.ToJsonString());
            }
        }
        catch (ExcelToolException ex)
        {
            return ToolResult.Error(ex.Message);
        }
        catch (FileAccessException ex)
        {
            return ToolResult.Error(ex.Message);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return Failed(ex);
        }
        catch (Exception ex) when (ex is FormatException or System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            return Failed(ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ToolResult.Error(
                Name + " could not access the file: " + ex.Message
                    + " If Excel or the application under test has the file open, close it and try again.");
        }
    }

    private ToolResult Failed(Exception ex)
        => ToolResult.Error(Name + " failed: " + ex.Message);

    private async Task SaveAsync(ExcelCall call, WriteArgs args, JsonObject result, CancellationToken cancellationToken)
    {
        var saveAs = args.SaveAs;
        var target = saveAs is { Length: > 0 } ? _files.ResolveWorkbook(saveAs) : call.Path;
        // A create call never counts as in place, so the existence check below also guards path
        // for create_workbook; a save_as equal to path still counts as in place.
        var inPlace = Kind != ExcelActionKind.Create && target == call.Path;

        // Only in-place saves may replace an existing file without Overwrite, since they rewrite
        // the file that was just read.
        if (!inPlace && !args.Overwrite && await _files.Access.ExistsAsync(target, cancellationToken).ConfigureAwait(false))
        {
            throw ExcelToolException.AlreadyExists(target);
        }

        // Runs before any write, so an in-place save that would drop charts or macros fails with
        // the file untouched.
        CheckUnkept(call, inPlace);

        if (!args.DryRun)
        {
            await _files.SaveAsync(call.Workbook, target, cancellationToken).ConfigureAwait(false);
            // Counted after saving, so a dry run never warns about lost cached values.
            var formulas = call.Workbook.Worksheets.Sum(ws => ws.CellsUsed(c => c.HasFormula).Count());
            if (formulas > 0)
            {
                call.Warnings.Add(
                    $"{formulas} formula cells keep their formulas but lose their saved values"
                    + " until Excel opens and recalculates the file. Until then they read as blank."
                );
            }
        }

        result["ok"] = true;
        result["changed"] = new JsonArray([.. call.GetChanged()]);
        result["warnings"] = new JsonArray([.. call.Warnings.Select(w => (JsonNode)w)]);
        if (args.DryRun)
        {
            result["dry_run"] = true;
        }
        else
        {
            result["saved_to"] = target;
        }
    }

    /// <summary>
    /// With unkept parts, an in-place save is refused; a save elsewhere goes ahead with a warning,
    /// since the original file is left as it was.
    /// </summary>
    private static void CheckUnkept(ExcelCall call, bool inPlace)
    {
        if (call.Unkept.Count == 0)
        {
            return;
        }

        var found = string.Join(", ", call.Unkept);
        var file = Path.GetFileName(call.Path);

        if (inPlace)
        {
            throw new ExcelToolException(
                $"'{file}' holds {found}, which this tool cannot keep: saving it in place "
                + "would delete them. Save the result with save_as to another path."
            );
        }

        call.Warnings.Add($"The copy lacks the {found} of '{file}'. The original keeps them.");
    }
}
