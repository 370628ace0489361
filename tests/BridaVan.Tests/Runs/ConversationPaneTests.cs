using System.Text.Json.Nodes;
using BlazorBlueprint.Components;
using BridaVan.Messages;
using BridaVan.Operations.Run.Components.Runs;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Xunit;

namespace BridaVan.Tests.Runs;

/// <summary>A finished run's saved conversation, read back and laid out by the Runs page's conversation pane.</summary>
public class ConversationPaneTests
{
    [Fact]
    public async Task A_history_run_shows_its_act_with_the_test_verdict_and_the_tool_call()
    {
        // The rows as the run wrote them: an act, the agent's narration and tool call, the tool's
        // answer, then the end of the test's phase.
        var log = new RunLogBuffer();
        log.AddUserAct("Log in with the demo account");
        log.AddAgentMessage(Message.Assistant(new TextBlock { Text = "Opening the login page" },
            new ToolUseBlock { Id = "t1", Name = "web_navigate", Input = new JsonObject { ["url"] = "https://example.test/login" } }));
        log.AddAgentMessage(Message.User(new ToolResultBlock { ToolUseId = "t1", Content = [new TextBlock { Text = "navigated" }] }));
        log.AddPhaseEnd("test", "tests/login.md", "pass");

        var convo = ReporterMapper.ToConvoLog(log.Snapshot(), file => file == "tests/login.md" ? "fail" : null);
        var run = new RunSummary { Folder = "2026-05-01_10-20-30", FullPath = "/p/runs/2026-05-01_10-20-30", DisplayName = "run", Tests = [], Label = "Login suite" };
        var pane = ConversationPaneBuilder.History(run, convo);

        await using var services = new ServiceCollection().AddBlazorBlueprintComponents().AddSingleton<IJSRuntime, StaticRender.NoJs>().BuildServiceProvider();
        var html = await StaticRender.HtmlAsync<ConversationPane>(services, new Dictionary<string, object?> { ["Pane"] = pane });

        Assert.Contains("Login suite", html);
        Assert.Contains("Log in with the demo account", html);
        // The verdict the run recorded for the act's test file, not the phase's own word; the act
        // failed, so it opens and shows its turns.
        Assert.Contains(">Fail</span>", html);
        Assert.Contains("1 call", html);
        Assert.Contains("aria-expanded=\"true\"", html);
        Assert.Contains("Opening the login page", html);
    }

    [Fact]
    public async Task A_history_run_shows_no_row_for_the_start_of_a_test_phase()
    {
        // A test's phase opens before its act; the row carries its kind and file as a JSON object.
        var log = new RunLogBuffer();
        log.AddPhase("test", "tests/new_test.md");
        log.AddUserAct("Open the start page");
        log.AddAgentMessage(Message.Assistant(new TextBlock { Text = "The start page is open" }));
        log.AddPhaseEnd("test", "tests/new_test.md", "pass");

        var convo = ReporterMapper.ToConvoLog(log.Snapshot(), _ => "pass");
        var run = new RunSummary { Folder = "2026-05-01_10-20-30", FullPath = "/p/runs/2026-05-01_10-20-30", DisplayName = "run", Tests = [], Label = "Start suite" };
        await using var services = new ServiceCollection().AddBlazorBlueprintComponents().AddSingleton<IJSRuntime, StaticRender.NoJs>().BuildServiceProvider();
        var html = await StaticRender.HtmlAsync<ConversationPane>(services,
            new Dictionary<string, object?> { ["Pane"] = ConversationPaneBuilder.History(run, convo) });

        Assert.Contains("Open the start page", html);
        Assert.DoesNotContain("new_test.md", html);
    }

    [Fact]
    public async Task A_history_run_shows_the_surface_rows_as_sentences_and_no_screenshot_row()
    {
        // The surface's rows as the run wrote them: a switch and a screenshot carry JSON objects.
        var log = new RunLogBuffer();
        log.AddSurfaceRow("target_switched", "b", new Dictionary<string, string> { ["from"] = "a", ["to"] = "b" });
        log.AddSurfaceRow("screenshot", "b", new Dictionary<string, int> { ["width"] = 1280, ["height"] = 800 });

        var convo = ReporterMapper.ToConvoLog(log.Snapshot(), _ => "pass");
        var run = new RunSummary { Folder = "2026-05-01_10-20-30", FullPath = "/p/runs/2026-05-01_10-20-30", DisplayName = "run", Tests = [], Label = "Start suite" };
        await using var services = new ServiceCollection().AddBlazorBlueprintComponents().AddSingleton<IJSRuntime, StaticRender.NoJs>().BuildServiceProvider();
        var html = await StaticRender.HtmlAsync<ConversationPane>(services,
            new Dictionary<string, object?> { ["Pane"] = ConversationPaneBuilder.History(run, convo) });

        Assert.Contains("The agent switched from 'a' to 'b'.", html);
        Assert.DoesNotContain("1280", html);
    }
}
