using System.Text.Json.Nodes;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// The Store's Excel tool: a placeholder that expands into the workbook actions (read, write, sheets, formatting,
/// rules, data and objects), all bound to the folders its settings allow. Without "Allow changes" only the read
/// actions are handed out.
/// </summary>
[StoreTool(
    Id = "excel",
    Kind = ToolKind.Optional,
    Name = "Excel",
    Icon = "sheet",
    Blurb = "Read and edit Excel workbooks in folders you allow.",
    Details = "Lets the agent open .xlsx workbooks to check what an application exported, or prepare and change " +
        "workbooks a test needs: read ranges, find cells, write values and formulas, manage sheets, format, sort, " +
        "import and export CSV, add tables, names, notes and images. It works only inside the folders you set, and " +
        "changes files only when you allow changes.",
    ConfigType = typeof(Config))]
public sealed class ExcelTool : Tool, IConfigurableTool, IExpandingTool
{
    private Config _config = new();

    public ExcelTool() : base("excel", "Work with Excel workbooks.")
    {
    }

    public void Configure(IReadOnlyDictionary<string, string> config) => _config = StoreToolConfigBinder.Bind<Config>(config);

    public IReadOnlyList<Tool> Expand()
    {
        var files = new ExcelFiles(new FolderFileAccess(ToolPathValidation.SplitList(_config.Folders)));
        IEnumerable<Tool> actions =
        [
            .. ReadArea.Actions(files), .. WriteArea.Actions(files), .. SheetsArea.Actions(files),
            .. FormattingArea.Actions(files), .. RulesArea.Actions(files), .. DataArea.Actions(files),
            .. ObjectsArea.Actions(files),
        ];
        return [.. actions.Where(a => _config.AllowChanges || a is IExcelAction { Kind: ExcelActionKind.Read })];
    }

    /// <summary>Only its actions are called; the placeholder itself never reaches the agent.</summary>
    public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(ToolResult.Error("Call one of the Excel actions instead."));

    private sealed class Config
    {
        [StoreToolConfigField(Label = "Folders", Required = true, Kind = StoreToolConfigFieldKind.PathList, ProjectRelative = true,
            Hint = "Folders on this computer the agent may open workbooks in; relative ones are inside the project.")]
        public string Folders { get; set; } = "";

        [StoreToolConfigField(Label = "Allow changes", Kind = StoreToolConfigFieldKind.Toggle,
            Hint = "Let the agent create, change and save workbooks, not only read them.")]
        public bool AllowChanges { get; set; }
    }
}
