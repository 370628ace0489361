using System.Text.Json.Nodes;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Operations.Run.Engine.Tools.Store;
using BridaVan.Tools;
using Xunit;

namespace BridaVan.Tests.Engine;

public sealed class ScriptAndSqlToolTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("bv-tools-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static async Task<(bool IsError, string Text)> CallAsync(Tool tool, JsonObject input)
    {
        var result = await tool.InvokeAsync(input);
        return (result.IsError, string.Concat(result.Content.OfType<TextBlock>().Select(t => t.Text)));
    }

    [Fact]
    public async Task Each_configured_script_becomes_an_action_that_runs_it()
    {
        var greet = Path.Combine(_folder, "greet.sh");
        // Writes to both streams. The result shows stdout, then a "[stderr]" section, and the
        // trailing newline after "oops" is not kept.
        File.WriteAllText(greet, "echo \"hello $1\"\necho oops >&2\n");
        var count = Path.Combine(_folder, "count.sh");
        // Prints the argument count: "a b c" arrives as three arguments.
        File.WriteAllText(count, "echo $#\n");
        var tool = new ShellScriptTool();
        tool.Configure(new Dictionary<string, string>
        {
            ["Scripts"] = ShellScriptEntries.Serialize([new("greet", greet, "Says hello."), new("count_args", count, null)]),
        });

        var actions = tool.Expand();

        Assert.Equal(["greet", "count_args"], actions.Select(a => a.Name));
        Assert.Equal("Says hello.", actions[0].Description);
        Assert.Equal((false, "hello world\n[stderr]\noops"), await CallAsync(actions[0], new JsonObject { ["args"] = "world" }));
        Assert.Equal((false, "3"), await CallAsync(actions[1], new JsonObject { ["args"] = "a b c" }));
    }

    [Fact]
    public void Script_list_with_a_bad_name_or_no_path_is_refused()
    {
        // Validate returns an error text, or null when the list is valid. Refused here: a name
        // with a space, an empty path and a duplicate name. The third tab-separated field is the
        // description.
        Assert.NotNull(ShellScriptEntries.Validate("re set\t/x.sh"));
        Assert.NotNull(ShellScriptEntries.Validate("reset\t"));
        Assert.NotNull(ShellScriptEntries.Validate("reset\t/a.sh\nreset\t/b.sh"));
        Assert.Null(ShellScriptEntries.Validate("reset\t/a.sh\tResets the demo data."));
    }

    [Fact]
    public async Task Sql_statements_run_through_odbc_against_sqlite()
    {
        // Needs the SQLite3 ODBC driver installed on the machine.
        Assert.Contains("SQLite3", OdbcDrivers.Installed());
        var database = Path.Combine(_folder, "shop.db");
        var tool = new SqlDatabaseTool();
        tool.Configure(new Dictionary<string, string>
        {
            ["ConnectionString"] = $"Driver={{SQLite3}};Database={database};",
            ["Statements"] = "order_total: SELECT total FROM orders WHERE id = ?",
            ["AllowRawSql"] = "true",
        });

        Assert.False((await CallAsync(tool, new JsonObject { ["sql"] = "CREATE TABLE orders (id INTEGER, total REAL)" })).IsError);
        Assert.False((await CallAsync(tool, new JsonObject { ["sql"] = "INSERT INTO orders VALUES (7, 12.5), (8, 99)" })).IsError);
        var total = await CallAsync(tool, new JsonObject { ["statement"] = "order_total", ["parameters"] = new JsonArray("8") });

        Assert.False(total.IsError, total.Text);
        Assert.Contains("99", total.Text);
        Assert.DoesNotContain("12.5", total.Text);
        // A statement name that is not configured is refused with an error.
        Assert.True((await CallAsync(tool, new JsonObject { ["statement"] = "drop_all" })).IsError);
    }
}
