using System.Text.Json.Nodes;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine.Tools.Store;
using BridaVan.Tools;
using ClosedXML.Excel;
using Xunit;

namespace BridaVan.Tests.Engine;

public sealed class ExcelToolTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("bv-excel-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Folders limits which paths the actions accept. AllowChanges decides whether Expand includes
    /// the write actions.
    /// </summary>
    private static IReadOnlyList<Tool> Actions(string folder, bool allowChanges)
    {
        var tool = new ExcelTool();
        tool.Configure(new Dictionary<string, string> { ["Folders"] = folder, ["AllowChanges"] = allowChanges ? "true" : "false" });
        return tool.Expand();
    }

    private static async Task<(bool IsError, string Text)> CallAsync(IReadOnlyList<Tool> actions, string name, JsonObject input)
    {
        var result = await actions.Single(a => a.Name == name).InvokeAsync(input);
        return (result.IsError, string.Concat(result.Content.OfType<TextBlock>().Select(t => t.Text)));
    }

    [Fact]
    public async Task Workbook_is_written_saved_and_read_back()
    {
        var actions = Actions(_folder, allowChanges: true);
        var path = Path.Combine(_folder, "orders.xlsx");

        Assert.False((await CallAsync(actions, "create_workbook", new JsonObject { ["path"] = path, ["sheets"] = new JsonArray("Orders") })).IsError);
        // Writing starts at A1, one JSON array per row: the header is in row 1, B2 gets the number
        // 12.5 and B3 gets the text "late".
        var written = await CallAsync(actions, "write_range", new JsonObject
        {
            ["path"] = path, ["sheet"] = "Orders", ["start_cell"] = "A1",
            ["values"] = new JsonArray(new JsonArray("id", "total"), new JsonArray(7, 12.5), new JsonArray(8, "late")),
        });
        Assert.False(written.IsError, written.Text);

        // The workbook is disposed before read_range opens the same file again.
        using (var workbook = new XLWorkbook(path))
        {
            var sheet = workbook.Worksheet("Orders");
            Assert.Equal(12.5, sheet.Cell("B2").GetDouble());
            Assert.Equal("late", sheet.Cell("B3").GetString());
        }

        // With has_header, A1:B2 returns the "total" header together with the 12.5 below it.
        var read = await CallAsync(actions, "read_range", new JsonObject
        {
            ["path"] = path, ["sheet"] = "Orders", ["range"] = "A1:B2", ["mode"] = "values", ["has_header"] = true,
        });
        Assert.False(read.IsError, read.Text);
        Assert.Contains("12.5", read.Text);
        Assert.Contains("total", read.Text);
    }

    [Fact]
    public async Task Values_copied_onto_an_overlapping_range_keep_the_source_values()
    {
        var actions = Actions(_folder, allowChanges: true);
        var path = Path.Combine(_folder, "shift.xlsx");

        Assert.False((await CallAsync(actions, "create_workbook", new JsonObject { ["path"] = path, ["sheets"] = new JsonArray("Data") })).IsError);
        Assert.False((await CallAsync(actions, "write_range", new JsonObject
        {
            ["path"] = path, ["sheet"] = "Data", ["start_cell"] = "A1",
            ["values"] = new JsonArray(new JsonArray(1), new JsonArray(2), new JsonArray(3)),
        })).IsError);
        // The source A1:A3 overlaps the target that starts at A2. Only reading the values before
        // writing gives 1,1,2,3 instead of 1,1,1,1.
        var copied = await CallAsync(actions, "copy_range", new JsonObject
        {
            ["path"] = path, ["sheet"] = "Data", ["source_range"] = "A1:A3", ["target_cell"] = "A2", ["paste"] = "values",
        });
        Assert.False(copied.IsError, copied.Text);

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet("Data");
        Assert.Equal(new double[] { 1, 1, 2, 3 }, Enumerable.Range(1, 4).Select(row => sheet.Cell(row, 1).GetDouble()).ToArray());
    }

    [Fact]
    public async Task Read_only_tool_hands_out_no_write_action_and_stays_in_its_folders()
    {
        // In read-only mode, read actions are still handed out.
        var actions = Actions(_folder, allowChanges: false);

        Assert.DoesNotContain(actions, a => a.Name == "write_range");
        Assert.Contains(actions, a => a.Name == "read_range");

        // The temp root lies outside _folder, which is a subfolder of it. The file does not exist,
        // so the refusal has to come from the folder check.
        var outside = Path.Combine(Path.GetTempPath(), "elsewhere.xlsx");
        var refused = await CallAsync(actions, "describe_workbook", new JsonObject { ["path"] = outside });
        Assert.True(refused.IsError);
        Assert.Contains("outside the allowed folders", refused.Text);
    }
}
