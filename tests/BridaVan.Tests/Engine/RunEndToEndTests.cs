using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Models;
using BridaVan.Models.Anthropic;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Surface;
using BridaVan.Tools;
using Xunit;

namespace BridaVan.Tests.Engine;

/// <summary>A test folder run through RunSession and RunEngine, the agent talking to a scripted model on loopback.</summary>
public sealed class RunEndToEndTests : IDisposable
{
    private readonly string _project = Directory.CreateTempSubdirectory("bv-run-").FullName;

    public void Dispose() => Directory.Delete(_project, true);

    private void Write(string relative, string text)
    {
        var path = Path.Combine(_project, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public async Task A_test_folder_runs_with_its_setup_and_leaves_results_summary_report_and_junit()
    {
        Write("tests/shop/setup.md", "Open the shop.");
        Write("tests/shop/sign_in.md", "Sign in as the demo user. Expect the dashboard.");
        // The scripted model records FAILED for any conversation that contains EXPECT_FAIL.
        Write("tests/shop/cart.md", "Add an apple to the cart. Expect a total of 12. EXPECT_FAIL");
        var workspace = Path.Combine(_project, "runs", "run1");
        using var model = new ScriptedModelServer();
        // BaseUrl points the provider at the loopback server. The key and model id only need to be
        // non-empty for it.
        var provider = new AnthropicVlmProvider(new AnthropicVlmProviderOptions { ApiKey = "k", BaseUrl = model.Url, ModelId = "claude-test" });
        var context = new RunnerContext { ProjectRoot = _project, AgentWorkspace = workspace };
        // Taken before the run because the RunRecord below needs the start time.
        var startedAt = DateTimeOffset.UtcNow;

        using var session = await RunSession.BeginAsync(new RunSessionRequest { Context = context, Target = Path.Combine(_project, "tests", "shop") });
        var agent = new BridaVan.Agent(new EmptySurface(), new AgentOptions { VlmProvider = provider });
        var result = await session.WalkAsync(agent);

        Assert.Equal(RunEnd.Completed, result.End);
        Assert.Equal("PASSED", TestResultStore.TryRead(workspace, "sign_in")?.Status);
        Assert.Equal("FAILED", TestResultStore.TryRead(workspace, "cart")?.Status);
        Assert.Equal("The total was 0, expected 12.", TestResultStore.TryRead(workspace, "cart")?.Reason);
        // setup.md is not a test: the tally and the pass rate of 50% (1/2) cover only sign_in and
        // cart.
        Assert.Equal(new TestTally(1, 0, 1, 0, 0, 0, 0), result.Collector.ComputeStats());
        var summary = File.ReadAllText(Path.Combine(workspace, "summary_report.md"));
        Assert.Contains("| sign_in | sign_in | ✅ Passed |", summary);
        Assert.Contains("| cart | cart | ❌ Failed |", summary);
        Assert.Contains("**Pass rate:** 50% (1/2)", summary);
        Assert.Contains("The total was 0, expected 12.", summary);

        // `--reporter junit`: the JUnit reporter writes junit.xml from the run folder.
        new JUnitReporter().OnRecordWritten(new ReportContext(_project, workspace, new Dictionary<string, string>(), () => [], () => null!));
        var junit = File.ReadAllText(Path.Combine(workspace, "junit.xml"));
        Assert.Contains("tests=\"2\"", junit);
        Assert.Contains("failures=\"1\"", junit);
        Assert.Contains("<failure message=\"The total was 0, expected 12.\" type=\"FAILED\">", junit);

        var stats = RunFolder.ParseRun(workspace)!;
        // report.html is read right after this write, so writing the record is expected to produce
        // it.
        RunPersistence.Write(new RunRecord("run1", _project, workspace, Path.Combine(_project, "tests/shop"), "local", "This computer",
            "", "Shop", RunSource.Cli, "", startedAt, startedAt, DateTimeOffset.UtcNow, false, stats, session.Hooks.Log.Buffer.Snapshot(),
            ["sign_in", "cart"], ["tests/shop/sign_in.md", "tests/shop/cart.md"],
            new RunProvenance("claude-test", "anthropic", "", "", "", null), new RunGuidanceProvenance("", null)));
        var html = File.ReadAllText(Path.Combine(workspace, "report.html"));
        // Spaces are stripped so the match does not depend on how the embedded JSON is formatted.
        Assert.Contains("\"name\":\"cart\"", html.Replace(" ", ""));
        // Each test needs at least a tool_use turn and an end_turn after its tool result, which
        // makes at least 4 requests for two tests.
        Assert.True(model.Requests >= 4);

        // The failed test's execution report, written by a model from that test's slice of the conversation.
        var job = ExecutionReportJob.TryCreate(_project, workspace, "cart", session.Hooks.Log.Buffer.Snapshot(), "claude-test")!;
        var writer = new ReportWriterModel();
        // Cost is output tokens / 1000. The writer reports Usage(100, 7), which gives 7 / 1000 =
        // 0.007.
        using var queue = new ExecutionReportQueue(new ExecutionReportWriter((_, usage, _) => Task.FromResult<decimal?>(usage.OutputTokens / 1000m)),
            (_, _) => Task.FromResult<IVlmProvider>(writer));
        var sidecar = await queue.EnqueueAsync(job);
        Assert.Equal(ExecutionReportState.Ready, sidecar!.State);
        Assert.Equal(0.007m, sidecar.Cost);
        // The file holds the model's text with a trailing newline added.
        Assert.Equal("# cart\nFAILED: the total stayed 0.\n", File.ReadAllText(ExecutionReportSidecar.ReportPathFor(workspace, "cart")));
        Assert.Contains("The total was 0, expected 12.", writer.Prompt);
    }

    /// <summary>A report-writing model: keeps the prompt it was given and answers with a fixed report.</summary>
    private sealed class ReportWriterModel : IVlmProvider
    {
        public string Prompt { get; private set; } = "";

        public string ModelId => "writer";

        public Task<BridaVan.Messages.Message> CreateMessageAsync(CreateMessageRequest request, CancellationToken cancellationToken = default)
        {
            // Only the text blocks of the first message are kept, and that is where the report
            // prompt is expected.
            Prompt = string.Concat(request.Messages[0].Content.OfType<BridaVan.Messages.TextBlock>().Select(t => t.Text));
            return Task.FromResult(new BridaVan.Messages.Message
            {
                Role = BridaVan.Messages.MessageRole.Assistant,
                Content = [new BridaVan.Messages.TextBlock { Text = "# cart\nFAILED: the total stayed 0." }],
                Usage = new BridaVan.Messages.Usage(100, 7),
            });
        }
    }

    /// <summary>A device with no tools of its own: the agent only has record_test_result.</summary>
    private sealed class EmptySurface : ISurface
    {
        public string Description => "a test device";
        public IReadOnlyList<ITarget> Targets => [];
        public IReadOnlyList<Tool> Tools => [];
        public IReadOnlyList<Secret> Secrets => [];
        /// <summary>
        /// Any IDisposable will do, since this surface has no hooks to remove.
        /// </summary>
        public IDisposable AddHooks(ISurfaceHooks hooks) => new MemoryStream();
        public void RemoveHooks(ISurfaceHooks hooks) { }
        public Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// An Anthropic messages endpoint on 127.0.0.1 that plays a tester: for a test it records PASSED, or FAILED when
    /// the test says EXPECT_FAIL; a setup it just finishes; after a tool result it ends its turn.
    /// </summary>
    private sealed class ScriptedModelServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private int _requests;

        public ScriptedModelServer()
        {
            // An HttpListener prefix needs a concrete port, so a free one is found by binding port
            // 0 and then releasing it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }

        public int Requests => _requests;

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Interlocked, because the test thread reads Requests while this loop runs on
                // another thread.
                Interlocked.Increment(ref _requests);
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    var body = JsonNode.Parse(await reader.ReadToEndAsync())!;
                    var bytes = Encoding.UTF8.GetBytes(Answer(body["messages"]!.AsArray()).ToJsonString());
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                context.Response.Close();
            }
        }

        private static JsonObject Answer(JsonArray messages)
        {
            var all = messages.ToJsonString();
            // This check has to come first. After a tool result, the history still contains
            // EXPECT_FAIL and the setup text, so later checks would match again.
            if (messages[^1]!.ToJsonString().Contains("\"tool_result\""))
                return Reply("end_turn", new JsonObject { ["type"] = "text", ["text"] = "Recorded." });
            // A setup is recognised by this phrase in its prompt, and it ends without recording a
            // result.
            if (all.Contains("following setup"))
                return Reply("end_turn", new JsonObject { ["type"] = "text", ["text"] = "The shop is open." });
            var failed = all.Contains("EXPECT_FAIL");
            return Reply("tool_use", new JsonObject
            {
                ["type"] = "tool_use", ["id"] = "call1", ["name"] = "record_test_result",
                ["input"] = new JsonObject
                {
                    ["status"] = failed ? "FAILED" : "PASSED",
                    ["reason"] = failed ? "The total was 0, expected 12." : "The dashboard showed.",
                },
            });
        }

        /// <summary>
        /// The minimal shape of an Anthropic Messages response, with a fixed usage of 10 input and
        /// 5 output tokens.
        /// </summary>
        private static JsonObject Reply(string stop, JsonObject block) => new()
        {
            ["id"] = "m", ["type"] = "message", ["role"] = "assistant", ["content"] = new JsonArray(block),
            ["stop_reason"] = stop, ["usage"] = new JsonObject { ["input_tokens"] = 10, ["output_tokens"] = 5 },
        };

        public void Dispose() => _listener.Close();
    }
}
