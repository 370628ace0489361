using System.Text.Json.Nodes;
using BridaVan.Extending;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Operations.Run.Engine.Tools.Default;
using Xunit;

namespace BridaVan.Tests.Engine;

/// <summary>The built-in and Store tool sources, loading what the project's utils/tools.json turns on.</summary>
public sealed class ToolSourcesTests : IDisposable
{
    private readonly string _project = Directory.CreateTempSubdirectory("bv-store-").FullName;

    public void Dispose() => Directory.Delete(_project, true);

    /// <summary>
    /// Each source gets its own request, and all of them share the notices.
    /// </summary>
    private ToolSourceRequest Request(ExtendingNotices notices) => new(
        new ExtendingContext { ProjectRoot = _project, AgentWorkspace = Path.Combine(_project, "runs", "r1") },
        RunCapabilities.None, [ScriptDeviceContext.None], notices, new NoStages());

    [Fact]
    public async Task The_projects_tools_json_decides_which_store_and_builtin_tools_a_run_gets()
    {
        var script = Path.Combine(_project, "reset.sh");
        File.WriteAllText(script, "echo reset\n");
        Directory.CreateDirectory(Path.Combine(_project, "utils"));
        // In this tools.json, excel is on with a folder relative to the project, and each
        // shell_script line is "name<TAB>path". The bare false turns read_project_file off, which
        // removes the built-in read_from_file_tool* tools.
        File.WriteAllText(Path.Combine(_project, "utils", "tools.json"), new JsonObject
        {
            ["tools"] = new JsonObject
            {
                ["excel"] = new JsonObject { ["enabled"] = true, ["config"] = new JsonObject { ["folders"] = "data" } },
                ["shell_script"] = new JsonObject { ["enabled"] = true, ["config"] = new JsonObject { ["scripts"] = $"reset_db\t{script}" } },
                ["read_project_file"] = false,
            },
        }.ToJsonString());
        var notices = new ExtendingNotices();

        var store = (await new StoreToolsSource().LoadAsync(Request(notices))).PerTarget.Single();
        var builtin = (await new DefaultToolsSource().LoadAsync(Request(notices))).PerTarget.Single();

        Assert.Contains(store, t => t.Name == "read_range");
        // The excel config here yields read_range but not write_range, and no tool is named after
        // the excel entry itself.
        Assert.DoesNotContain(store, t => t.Name == "write_range");
        Assert.DoesNotContain(store, t => t.Name == "excel");
        var reset = Assert.Single(store, t => t.Name == "reset_db");
        // echo prints "reset\n", but the tool's text is "reset", with the trailing newline
        // dropped.
        Assert.Equal("reset", Assert.IsType<TextBlock>(Assert.Single((await reset.InvokeAsync([])).Content)).Text);
        // book.xlsx sits at the project root, outside the configured data folder, so the call
        // fails and its error names the allowed folder.
        var outside = await store.Single(t => t.Name == "describe_workbook").InvokeAsync(new JsonObject { ["path"] = Path.Combine(_project, "book.xlsx") });
        Assert.True(outside.IsError);
        Assert.Contains(Path.Combine(_project, "data"), Assert.IsType<TextBlock>(outside.Content[0]).Text);
        Assert.DoesNotContain(builtin, t => t.Name.StartsWith("read_from_file_tool", StringComparison.Ordinal));
        Assert.Contains(builtin, t => t.Name == "scratchpad_write_tool");
        Assert.Contains(builtin, t => t.Name == "wait");
    }

    [Fact]
    public async Task The_scratchpad_carries_notes_from_one_test_to_the_next()
    {
        var workspace = Path.Combine(_project, "runs", "r1");

        // The two tool instances share only the workspace path, so the note has to pass through
        // storage there; the read returns it with a newline added.
        await new WriteScratchpadTool(workspace).InvokeAsync(new JsonObject { ["content"] = "order number 4711" });
        var read = await new ReadScratchpadTool(workspace).InvokeAsync([]);

        Assert.Equal("order number 4711\n", Assert.IsType<TextBlock>(Assert.Single(read.Content)).Text);
    }

    private sealed class NoStages : ILoadStages
    {
        public void Start(string subject) { }
        public void End(string subject, TimeSpan took, bool succeeded) { }
    }
}
