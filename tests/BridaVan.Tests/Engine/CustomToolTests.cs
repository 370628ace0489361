using System.Text.Json.Nodes;
using BridaVan.Extending;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine.CustomTools;
using Xunit;

namespace BridaVan.Tests.Engine;

public sealed class CustomToolTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary project folder, and Dispose deletes it with everything in
    /// it.
    /// </summary>
    private readonly string _project = Directory.CreateTempSubdirectory("bv-custom-").FullName;

    public void Dispose() => Directory.Delete(_project, true);

    private ExtendingContext Context => new() { ProjectRoot = _project, AgentWorkspace = Path.Combine(_project, "runs", "r1") };

    private void WriteTool(string file, string source)
    {
        // The loader looks for tool sources in utils/custom_tools under the project root.
        // CreateDirectory also succeeds when the folder already exists.
        var folder = Directory.CreateDirectory(Path.Combine(_project, "utils", "custom_tools")).FullName;
        File.WriteAllText(Path.Combine(folder, file), source);
    }

    [Fact]
    public async Task A_tool_in_a_cs_file_of_the_project_is_compiled_loaded_and_called()
    {
        // The source uses Tool, ToolResult, ValueTask and CancellationToken without usings for
        // them, so it compiles only if the loader supplies those namespaces.
        WriteTool("greeting.cs", """
            using System.Text.Json.Nodes;

            public sealed class GreetingTool : Tool
            {
                public GreetingTool() : base("greet_customer", "Greets a customer by name.", new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject { ["name"] = new JsonObject { ["type"] = "string" } },
                    ["required"] = new JsonArray("name"),
                })
                {
                }

                public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
                    => ValueTask.FromResult(ToolResult.FromText($"Hello, {input["name"]!.GetValue<string>()}!"));
            }
            """);
        var notices = new ExtendingNotices();

        var tools = await RoslynScriptLoader.LoadAsync(Context, notices);

        var tool = Assert.Single(tools);
        Assert.Equal("greet_customer", tool.Name);
        var result = await tool.InvokeAsync(new JsonObject { ["name"] = "Ada" });
        Assert.Equal("Hello, Ada!", Assert.IsType<TextBlock>(Assert.Single(result.Content)).Text);
    }

    [Fact]
    public async Task A_tool_that_does_not_compile_stops_the_load_with_the_compilers_message()
    {
        // A failed compile must do two things: throw out of LoadAsync, and leave an error notice
        // that names the failing file.
        WriteTool("broken.cs", "public sealed class BrokenTool : Tool { public BrokenTool() : base(\"x\", \"y\") { } }");
        var notices = new ExtendingNotices();

        // Only the notice is pinned down here, so any exception type passes.
        await Assert.ThrowsAnyAsync<Exception>(() => RoslynScriptLoader.LoadAsync(Context, notices));

        Assert.Contains(notices.Items, n => n.IsError && n.Text.Contains("broken.cs"));
    }
}
