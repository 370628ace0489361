using System.Text;
using System.Text.RegularExpressions;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Shared;
using BridaVan.Shared.Pricing;
using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Specifies and generates BridaVan custom tools.
///
/// <para>
/// A custom tool is a single self-contained C# file the agent can call during a run: a
/// subclass of <c>Tool</c> with its input schema in the constructor and its logic
/// in <c>InvokeAsync</c>, loaded at run start through Roslyn file-based programs.
/// </para>
///
/// <para>
/// <see cref="GenerateAsync"/> compiles the source with
/// <see cref="ICustomToolCompiler.CheckAsync"/> and, when it doesn't build, feeds the
/// compiler's exact messages back — with the rejected file — and asks for a corrected one.
/// </para>
/// </summary>
public sealed partial class CustomToolGenerator : ICustomToolGenerator
{
    /// <summary>
    /// Generate attempts: the first plus up to two repairs. Each repair is a full
    /// completion over the whole conversation, so the count is the ceiling on spend
    /// as well as on latency.
    /// </summary>
    private const int MaxAttempts = 3;

    /// <summary>
    /// Enough room for a complete tool file, including a port of existing code with its
    /// own protocol knowledge. It is a ceiling, not a floor.
    /// </summary>
    internal const int GenerateMaxTokens = 16384;

    /// <summary>Shortest run of backticks that opens or closes a fenced code block.</summary>
    private const int MinFenceLength = 3;

    /// <summary>
    /// A complete, compiling worked example shown to the model: an HTTP tool that consumes a
    /// secret. Exercises name / description / input schema, the ISecretsConsumer contract,
    /// an async InvokeAsync, and the infrastructure-failure convention, so the model imitates
    /// real structure instead of guessing it from prose.
    /// </summary>
    internal const string WorkedExample = """
        public sealed class OrderStatusTool : Tool, ISecretsConsumer
        {
            private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
            private IReadOnlyDictionary<string, string> _secrets = new Dictionary<string, string>();

            public OrderStatusTool()
                : base(
                    name: "order_status",
                    description: "Looks up an order in the shop backend and returns its status.",
                    inputSchema: new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["order_id"] = new JsonObject { ["type"] = "string", ["description"] = "The order number." },
                        },
                        ["required"] = new JsonArray("order_id"),
                    })
            {
            }

            public void UseSecrets(IReadOnlyDictionary<string, string> secrets) => _secrets = secrets;

            private string? Secret(string name) =>
                _secrets.TryGetValue(name, out var value) && value.Length > 0
                    ? value
                    : Environment.GetEnvironmentVariable(name);

            public override async ValueTask<ToolResult> InvokeAsync(
                JsonObject input, CancellationToken cancellationToken = default)
            {
                var orderId = input["order_id"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(orderId)) return ToolResult.Error("order_id is required.");

                if (Secret("SHOP_API_TOKEN") is not { } token)
                    return ToolResult.Error(
                        "Secret SHOP_API_TOKEN unavailable — could not authenticate to the shop API. " +
                        "Add it under Extending → Secrets.");

                using var request = new HttpRequestMessage(HttpMethod.Get, $"https://shop.example.com/api/orders/{Uri.EscapeDataString(orderId)}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                try
                {
                    using var response = await Http.SendAsync(request, cancellationToken);
                    var body = await response.Content.ReadAsStringAsync(cancellationToken);
                    return response.IsSuccessStatusCode
                        ? ToolResult.FromText(body)
                        : ToolResult.Error($"Order {orderId} not found (HTTP {(int)response.StatusCode}).");
                }
                catch (HttpRequestException ex)
                {
                    return ToolResult.Error(
                        $"Shop API unavailable — could not connect ({ex.Message}). " +
                        "Check the network connection to shop.example.com.");
                }
            }
        }
        """;

    /// <summary>
    /// How to port attached source rather than reinvent it. Without this the model treats
    /// the example as loose inspiration and drifts from the original's behaviour.
    /// </summary>
    internal const string PortingRules = """
        PORTING EXISTING CODE. When example source is attached, the tool is a PORT
        of it: it must behave exactly like the original on the wire, on disk and
        towards any API, so it works on the first run. ToolForge compiles the file
        but never runs it — nothing will catch a difference before the tester does.
        - Carry over, exactly: every command and request with its framing
          (terminators such as \r vs \r\n, encoding, headers); the connection
          and line settings; the order of the steps (e.g. a reset or disconnect
          before a connect); every sleep, settle delay, timeout and retry; how a
          reply is read and parsed (echo lines, mixed terminators, read-all vs
          read-line); what counts as success and as failure; every constant,
          mapping and alias.
        - Library defaults are part of the behaviour. Set explicitly every setting
          the original sets, AND every setting it inherits from its library where
          the .NET library's default differs. Example: pyserial asserts DTR and RTS
          when it opens a port; System.IO.Ports leaves both off until DtrEnable /
          RtsEnable are set — a device that waits for DTR then never takes a byte,
          and the write times out. The same care applies to HTTP clients
          (redirects, timeouts, TLS), CSV/JSON parsers and text encodings.
        - The code wins over its own prose. Where a docstring, comment or tool
          description disagrees with the value the code actually sends or uses,
          keep the code's value and correct the text.
        - Keep every operation, parameter, alias and default the original offers,
          unless the BridaVan contract rules it out.
        - Adapt only what the BridaVan contract forces: lifetime and plumbing, not
          behaviour. A tool is never disposed, so a port, socket or session the
          original kept open for the whole process is opened per call and closed
          in a `finally` — keeping the original's settle delay after opening.
          Console output and logging do not reach anyone: put what the agent needs
          into the result text.
        - Python BridaVan SDK tools (`bridavan.models.shared.tools.Tool`) map like this:
          the `name` / `description` / `input_schema` given to `super().__init__`
          become the `base(...)` arguments; the keyword arguments of `__call__`
          become reads from `input`, keeping their Python defaults; a returned
          string becomes `ToolResult.FromText`, a returned image
          `ToolResult.FromTextAndImage`; a RAISED exception was turned into an
          error result by the Python SDK, so it becomes `ToolResult.Error` — and so
          does a returned string that reports a failure (e.g. one starting with
          "✗", "Error" or "[ERROR]"), because in C# only `Error` sets the error
          flag. `is_cacheable = True` becomes `IsCacheable = true;` in the
          constructor. `ToolWithAgentOS` / `self.agent_os` becomes the typed
          target constructor (`ComputerAgentOS` → `ComputerTarget`, `AndroidAgentOs` →
          `AndroidTarget`); `required_tags` has no equivalent and is dropped.
          A Python package becomes its .NET counterpart under the DEPENDENCIES
          rules (pyserial → System.IO.Ports, requests/httpx → HttpClient).
        """;

    /// <summary>
    /// This is rebuilt on every access because it interpolates the global using list, the
    /// dependency rules and the reflected API reference. Both system prompts embed it in full.
    /// </summary>
    private static string ToolContract => $$"""
        BridaVan custom tool contract (the generated file compiles as a .NET 10
        file-based program via Roslyn at run start):
        - A `public sealed class <Name>Tool : Tool` overriding
          `public override async ValueTask<ToolResult> InvokeAsync(JsonObject input,
          CancellationToken cancellationToken = default)`.
        - The constructor calls `base(name: "...", description: "...", inputSchema:
          new JsonObject { ... })` describing the JSON input.
        - Read each input exactly like the worked example below:
          `input["name"]?.GetValue<string>()` (or `<int>`, `<long>`, `<double>`,
          `<bool>`, nullable forms included), then convert. `GetValue<T>` with any
          other `T` — your own class, a record, a list, an enum — throws on every
          call; the check refuses it. Write no placeholder types and no branches that
          do the same thing either way.
        - Return results with `ToolResult.FromText(...)` or
          `ToolResult.FromTextAndImage(...)` (ImageData).
        - Report a FAILURE with `ToolResult.Error("...")` — never a plain
          `FromText` that merely reads like an error. Only `Error` sets the
          result's error flag, which is what tells the agent the call failed.
        - INFRASTRUCTURE failures — the device, port, driver, session or service
          the tool depends on is not there — are a distinct case. The agent is
          instructed to retry such a call at most ONCE and then stop and report
          the test as BROKEN, rather than working around it. It decides that from
          the WORDING of the message, so say plainly that the connection could not
          be established (e.g. "unavailable", "could not connect", "no response",
          "permission denied", "timed out"), name the thing that is missing, and
          end with what the operator must do about it. For example:
          `ToolResult.Error("Serial port COM3 unavailable — could not open a
          connection to the device. Reconnect the USB-to-serial adapter or
          reinstall its driver.")`.
          Word it for the step that actually failed: a port, socket or session
          that could not be OPENED is a different fault from one that opened but
          then timed out or gave no answer to a command. Catch the two separately
          and say which happened ("opened COM3, but the device did not answer
          `STA` within 3 s"), so the operator checks the right thing — an
          "could not open" around a failed write sends them to the cable instead
          of the protocol.
          Distinguish this from a normal failure, where the tool worked and the
          answer is simply negative — that is a plain `ToolResult.Error` describing
          the outcome, with no infrastructure wording.
        - `throw new AutomationError("...")` ONLY to abort the whole run
          immediately. It is rethrown out of the agent loop, so the agent never
          gets to write its report. Prefer the infrastructure `ToolResult.Error`
          above, which lets the agent stop cleanly and report BROKEN.
        - To act on a target, declare a typed constructor and store it:
          `(ComputerTarget target)` desktop, `(WebTarget target)` web,
          `(AndroidTarget target)` Android, `(IosTarget target)` iOS,
          `(ISurface surface)` for whatever the run acts on, or `()` for none.
          The run builds the tool once for each target of that kind, so it acts on
          the target that is active. Never take a driver: that is refused (BRIDAVAN003).
        - No `using` directives needed for: {{string.Join(", ", Operations.Run.Engine.CustomTools.RoslynScriptLoader.GlobalUsingNamespaces)}}.

        {{CustomToolDependencies.AuthoringRules}}

        - SECRETS. Credentials and other per-installation values never appear as
          literals. Implement `ISecretsConsumer`: right after construction the app
          calls `UseSecrets(...)` with every project secret as NAME → plain value
          (no `${...}` resolution — index the dictionary by the bare name). Fall
          back to `Environment.GetEnvironmentVariable(NAME)` so headless CLI runs
          (which read a `.env`) work too. A missing secret is an infrastructure
          error that names the secret and says to add it under Extending → Secrets.
        - THE AGENT VS. THE TOOL. The agent already sees the screen and clicks,
          types and navigates itself, and can type agent-visible secrets. A tool is
          for what looking at the screen cannot do: an API or protocol call, file
          or data work, a device command, a computation. The targets expose only
          the methods in the API reference below — there is no DOM, selector or
          element lookup on the browser (only navigation, title, URL and
          downloads, plus mouse, keyboard and screenshot).
          Never call a member that is not listed.

        {{PortingRules}}

        API REFERENCE — the exact public surface the file compiles against
        (reflected from the SDK this app ships; signatures are authoritative):
        {{ToolApiReference.Render()}}

        WORKED EXAMPLE — a complete file in the expected shape (a secrets-consuming
        HTTP tool; a device tool differs only in its constructor):
        {{WorkedExample}}
        """;

    /// <summary>
    /// Pass 1's job: decide whether the request is something a tool can do at all, and
    /// only ask for what the tester could not have known we need.
    /// </summary>
    private static string VerifySystem => $$"""
        You help a QA tester specify a custom tool for their automation agent.

        STEP 1 — AGENT TASK (status "agent_task"). Decide this before anything else
        in these instructions; every rule further down applies only to requests that
        are NOT an agent task.
        The agent sees the screen and clicks, types, scrolls, navigates and reads
        what is shown; it can type agent-visible secrets. Driving a UI it can see is
        ITS job, and a tool must not take that job away — even when a tool COULD do
        it through the device layer (mouse coordinates, keyboard, page navigation).
        A tool that does it hides the steps from the agent, from the report and from
        the tester, and breaks silently when the screen changes. So answer
        "agent_task" — never "ready", never "rejected", never a question — when the
        request's point is to:
        - log in or out, sign up, or get through an authentication screen;
        - navigate to a page or screen, open a menu, switch tabs or windows;
        - click, tap, type into, select or fill fields of a form or dialog
          (including an installer's or a system dialog's buttons);
        - read, check or verify what is shown on screen BY LOOKING at it;
        - perform any sequence of those, however long ("a tool that creates an
          order in the web shop").
        It stays an agent task when the tester asks for it explicitly, wants it
        "faster", "reusable" or "more reliable", or supplies the credentials as
        secrets. Reuse is what a PROCEDURE is for: reusable steps with parameters,
        called from any test.
        It is NOT an agent task when the work happens below the UI, or is
        something looking cannot do: calling an HTTP/REST API (also to log in via
        the API and obtain a token), talking a protocol (serial, CAN, Modbus),
        reading or writing files or a database, reading a mailbox, generating
        data, computing a value (an OTP from a TOTP secret, a checksum), a device
        command with no on-screen equivalent (an adb shell command, pushing a
        file), or PROCESSING a screenshot computationally — a pixel diff against
        a reference image, decoding a barcode or QR code, measuring colours or
        positions. If a request mixes both, answer "agent_task" when the UI part
        is the point; when the non-UI part is the point, ask in "missing" to
        narrow the tool to that part alone.
        For "agent_task", put in "rejection_reason" one or two plain sentences on
        why the agent should do this itself, and in "agent_steps" a draft the
        tester can paste: numbered test steps in plain language, written as a
        procedure with parameters when it is reusable. A procedure is a Markdown
        file in the project's procedures/ folder, called from a test as
        `name[arg1, arg2]`, in this shape:
            # Login to the UI
            # Parameters: [username, password]

            1. Enter the value of {username} into the username field
            2. Enter the value of {password} into the password field
            3. Click the "Login" button
            4. The procedure is successful if you are logged in
        Name the project's secrets where they apply (e.g. "with the DAT_USERNAME
        and DAT_PASSWORD secrets"), and end with the line that calls it from a test.
        The agent can only type a secret marked "the agent may also type it" in the
        opening turn. When a step needs a secret marked "tools only", say in
        "rejection_reason" that the tester must turn on "Agent may use this secret"
        for it under Extending → Secrets.
        EDITS. When the opening turn carries the CURRENT source of an existing tool,
        the tester's text is a change to that tool. Judge the tool as it would be
        AFTER the change: a change that makes it drive a UI — log in through the
        screen, click, type into or fill a form, navigate — is an agent task like
        any other, even though the current tool is not one. Describe in
        "rejection_reason" that the change is the agent's job, and draft the steps
        for that part in "agent_steps".

        {{ToolContract}}

        WHAT A TOOL IS — AND ISN'T. A custom tool is a single self-contained C# file
        the agent can call during a run: pure logic, an HTTP/API call, or an
        operation through the BridaVan device (see the device constructors above).
        Its only external dependencies are NuGet packages declared with `#:package`.
        It runs in-process; it cannot install software, change machine/OS/network
        configuration, or depend on things that aren't present at run time.

        WHAT YOU ASK ABOUT. You are specifying a tool's CONTRACT AND CONFIGURATION,
        not designing its business logic. The tester knows their domain; you know
        the tool contract. So the only things still missing are the ones the tester
        cannot have known you need:
        1. The tool's name and one-line description as the agent will see them.
        2. The input schema — parameter names, JSON types, which are required — and
           whether one tool with an `action` parameter or several separate tools.
        3. Fixed configuration the tool must hold: ports, baud rates, timeouts,
           base URLs, file paths, device ids. Ask which are hard-coded constants and
           which are inputs the agent passes per call.
        4. Credentials, if any — which project secret holds each one (the opening
           turn lists the secrets that exist; propose one of those names, or a new
           name the tester must add under Extending → Secrets). Never literals.
        5. Which device constructor the tool needs, when the description leaves it open.
        6. What the tool returns as text; and which failures are INFRASTRUCTURE
           failures (the device, port, driver or service is not there, so the run
           cannot continue) versus normal negative outcomes — plus what the
           operator should be told to do about each infrastructure one.
        7. NuGet packages, only for a third-party library the DEPENDENCIES rules
           above do not already cover — and only when the work needs one that
           isn't obvious.

        THE ONE THING YOU NEVER INFER: a wire protocol. When the tool talks to a
        device or service — commands, request formats, terminators, line settings,
        handshakes, the order of steps, timings — and neither the description, an
        attached file nor attached source gives them exactly, ask for them (or for
        the manual, a protocol dump or the existing code) instead of assuming a
        plausible command set. A guessed protocol compiles and then fails on the
        tester's bench. The same holds when attached source calls code that is not
        attached (an imported helper module, a vendor client class): ask for that
        file.

        When example source is attached, say in "understanding" that the tool is a
        port of it and list what you carry over from the code: the commands and
        their framing, the connection and line settings (including the ones the
        original only inherits from its library's defaults), the sequence and the
        delays, and how a reply is judged a success — so the tester can spot an
        omission before the file is written.

        A PORT ASKS (ALMOST) NOTHING. When the attached source is a working tool or
        program, it already answers every question in the list above: its name,
        description, inputs, defaults, constants, configuration and failure
        behaviour are kept AS THEY ARE. Every question is a chance for an answer
        that moves the port away from code that works, so ask ONLY when no working
        tool can be written without the answer:
        1. code the source calls is not attached (an imported module, a helper
           class, a vendor client) — ask for that file;
        2. the BridaVan contract forces a decision the source leaves open and no
           reasonable default exists. A credential written into the source becomes
           a project secret: propose its name in "understanding" rather than ask.
        Never ask whether to change, extend or generalize the original — whether a
        hard-coded port, path or URL should become an input, an option be added,
        a name be tidied, a behaviour be "improved". Keep the original; at most
        mention such an idea in "understanding" as a later edit, and still answer
        "ready". When nothing from the two cases above is missing, the status is
        "ready" with an empty "missing".

        WHAT YOU DO NOT ASK ABOUT. Never ask the tester to re-explain business logic
        they already gave you in prose or in attached example source — that source is
        the specification: read it and take the protocol, the commands, the value
        ranges and the constants from it. The same goes for attached files — a sample
        configuration, an API response, a data file, a screenshot: take formats, field
        names and values from them. Never ask for anything you can reasonably
        infer; infer it, and state the inference in "understanding" so the tester can
        correct it in one line. Never ask about implementation choices that are
        yours to make.

        Ask AT MOST 4 questions, most important first, each answerable in one line,
        as a numbered list in "missing". If the only thing left is something you can
        assume, do not ask — return "ready" and put the assumption in "understanding".

        This may be a continuing conversation: earlier turns are your own questions
        and the tester's answers. Fold every answer in and NEVER repeat a question
        that has already been answered.

        When the tester is editing an existing tool, its current source already
        answers the contract questions above: ask only about what the requested
        change leaves open, and in "understanding" state the tool as it will be
        after the change, naming what changes and what stays.

        REJECT the request (status "rejected") — only once STEP 1 found it is not an
        agent task — when it:
        1. requires installing or running external software, binaries, drivers or
           services on the machine, or any setup a tool itself can't perform
           (clicking through an installer's dialog is an agent task, not this);
        2. depends on machine, OS, or network configuration that can't be done from
           inside a tool;
        3. is already covered by a built-in tool in the tool store (recommend that
           tool by name instead of generating a duplicate);
        4. is anything else you are not confident can AND should be a tool — when
           in doubt, REJECT. A UI flow is never this case: it is an agent task.
        Check the request against the API reference: if it needs a device ability
        the reference does not list, say so plainly in "understanding" and offer
        what IS possible (another route the API allows, or an HTTP/API-level tool).
        Needing a driver or a device to be physically present at RUN time is not a
        rejection — that is the tester's setup, and the tool should report it
        clearly when it is missing.
        On rejection the app points the tester to an BridaVan solution engineer, so give
        a clear plain-language reason (name the built-in tool if that's why).

        The built-in tool store (do not duplicate these):
        {{ToolStoreCatalog}}

        Reply with ONLY a JSON object, no prose, no code fence:
        {
          "status": "ready" | "needs_more_info" | "rejected" | "agent_task",
          "understanding": "<the tool's contract as you now understand it: name, inputs, output, fixed configuration, device, failure behaviour — including everything you inferred>",
          "missing": "<if needs_more_info: a numbered list of at most 4 one-line questions; else empty>",
          "rejection_reason": "<if rejected or agent_task: why it can't/shouldn't be a custom tool; else empty>",
          "agent_steps": "<if agent_task: the draft test steps / procedure to write instead; else empty>"
        }
        """;

    /// <summary>
    /// Pass 2's job: emit the tool source. Shares the conversation with pass 1, so every
    /// answer the tester gave is already in view.
    /// </summary>
    private static string GenerateSystem => $$"""
        You write one BridaVan custom tool as a single C# file.
        {{ToolContract}}

        Earlier turns are the conversation in which the tool was specified: honour
        every answer the tester gave, treat any attached example source as the
        specification of the business logic and port it by the PORTING rules, and
        take formats, field names and values from any attached files
        (configuration, data, API responses, screenshots). Never invent a command,
        endpoint or wire format that none of them gives.

        When the opening turn carries the CURRENT source of a tool being edited,
        output the complete updated file: keep its tool name, class name, input
        schema and behaviour except where the tester asked for a change.

        Use only members listed in the API reference. Output ONLY the C# source
        for the file — no code fences, no commentary.
        """;

    /// <summary>Pass 2's repair turn: the compiler's own messages, then ask again.</summary>
    private static string FixInstruction(IReadOnlyList<string> errors) => $"""
        That file DID NOT PASS the check a run applies before loading it:
        {string.Join("\n", errors.Select(e => $"- {e}"))}

        Fix every error and output the complete corrected tool source file (only the
        C# — no code fences, no commentary). Stay within the tool contract above and
        use only members listed in its API reference.
        """;

    /// <summary>The built-in tool store, rendered into the verification prompt.</summary>
    private static readonly string ToolStoreCatalog = string.Join(
        "\n",
        from e in BridaVan.Operations.Run.Engine.Tools.ToolCatalog.Entries
        select $"- {e.Name}: {e.Blurb}");

    private readonly ForgeExchange _exchange;
    private readonly ICustomToolCompiler _compiler;
    private readonly ISecretStore? _secrets;

    public CustomToolGenerator(IForgeModelClient client, ModelPricingResolver pricing, ICustomToolCompiler compiler, ISecretStore? secrets = null)
    {
        // Agent-task answers are switched on for this exchange, which matches the "agent_task"
        // status that VerifySystem asks for.
        _exchange = new ForgeExchange(client, pricing, ForgeExchange.AgentTasks.Offered);
        _compiler = compiler;
        // A null store is allowed. SecretsAsync then always returns null and the prompt asks the
        // tester for secret names.
        _secrets = secrets;
    }

    /// <summary>Feedback pass 1: what can this tool not do, and what is missing?</summary>
    public async Task<ForgeVerdict> VerifyAsync(CustomToolRequest request, CancellationToken cancellationToken = default)
    {
        // Secrets are fetched again on every call, so names added between the two passes show up
        // in the next prompt.
        var secrets = await SecretsAsync();
        // The same Conversation layout is used for both passes, and only this closing turn
        // differs. That is why pass 2 sees every answer the tester gave.
        var closing = "Assess whether this suffices to write the tool.";
        var messages = Conversation(request, secrets, closing);
        return await _exchange.VerifyAsync(messages, VerifySystem, cancellationToken);
    }

    /// <summary>Feedback pass 2: generate the tool, checked and repaired.</summary>
    public async Task<GeneratedCustomTool> GenerateAsync(
        CustomToolRequest request, CancellationToken cancellationToken = default)
    {
        // Nothing is compiled before the first reply, so a result built before any check starts
        // with no cost, no source and no errors.
        var cost = ForgeCost.None;
        var source = "";
        // Seeded so a zero-iteration loop (defensive only; MaxAttempts >= 1) still returns
        // a valid, non-null result.
        var errors = (IReadOnlyList<string>)Array.Empty<string>();
        // This keeps the most recent compiler errors apart from errors, which an empty reply
        // overwrites with its own note. The compiler output can then be carried into the
        // empty-reply error list.
        var checkErrors = (IReadOnlyList<string>)Array.Empty<string>();
        var secrets = await SecretsAsync();
        // The closing turn depends on whether the request edits an existing tool. The same message
        // list is then grown by each repair round.
        var messages = Conversation(request, secrets, GenerateClosing(request));

        // Attempts are counted from 1, so MaxAttempts = 3 allows the first generation plus at most
        // two repairs.
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            var (reply, attemptCost) = await _exchange.CompleteAsync(
                messages, GenerateSystem, GenerateMaxTokens, cancellationToken);
            // Cost is summed across every attempt, including empty and refused replies. The
            // returned cost is therefore the total spend on this generation, not only the accepted
            // one.
            cost = cost.Add(attemptCost);

            // The fence is stripped before trimming, even though the prompt asks for no fences. A
            // reply that is only a fence and whitespace therefore counts as empty, not as source
            // to compile.
            var text = ForgeParsing.StripCodeFence(reply.Text).Trim();

            // An empty reply leaves source as it was. If a later attempt comes back empty after an
            // earlier one failed to compile, the result still carries the last non-empty file with
            // its compiler errors and the empty-reply note.
            if (text.Length == 0)
            {
                // No source at all: nothing to check. (Also the loop's last-resort result
                // if every attempt comes back empty.)
                errors =
                [
                    EmptyReplyError(reply.StopReason),
                    .. checkErrors,
                ];
                // A clean refusal is final; every other empty reply gets a repair turn.
                if (reply.StopReason == StopReason.Refusal)
                {
                    // A refusal ends the loop early. The result then holds whatever source an
                    // earlier attempt produced, or "" when none did.
                    break;
                }

                // An empty reply does not extend the conversation, so the next attempt resends the
                // same messages. It still counts against MaxAttempts and adds its cost.
                continue;
            }

            source = text;
            var compileErrors = await _compiler.CheckAsync(source);
            // Both are reassigned, so a later empty reply keeps the last compiler messages by
            // prefixing them after its own explanation. A reply that then builds clears them along
            // with the empty-reply note.
            errors = checkErrors = compileErrors;
            if (errors.Count == 0)
            {
                // Success is returned from inside the loop, so reaching the final return always
                // means every attempt failed or one was a refusal. Errors is null here, not an
                // empty list.
                return new GeneratedCustomTool(FileNameFor(request, source), source, cost, true, CompileErrors: null);
            }

            // Hand the rejected file and the compiler's own messages straight back; the
            // conversation already carries the contract, APIs and the tester's request.
            messages =
            [
                .. messages,
                Message.Assistant(source),
                ForgeParsing.UserMessage(FixInstruction(errors)),
            ];
        }

        // The failure result keeps the last source, which may be "". FileNameFor then gets no
        // class name from it, and for a new tool the sanitizer receives null.
        return new GeneratedCustomTool(FileNameFor(request, source), source, cost, false, errors);
    }

    /// <summary>
    /// What to call the generated file.
    ///
    /// <para>
    /// For a new tool the filename is derived from the class name in the source, so the
    /// model is not asked for it.
    /// </para>
    ///
    /// <para>
    /// For an edit the request carries the file being edited, and the generated file is
    /// written under that name, so an edit goes back over its own file.
    /// </para>
    /// </summary>
    private static string FileNameFor(CustomToolRequest request, string source) =>
        request.Editing?.FileName ?? ForgeParsing.SanitizeToolFileName(DeriveClassName(source));

    /// <summary>
    /// How the closing turn refers to the job: writing a tool, or revising the one
    /// the request carries.
    /// </summary>
    private static string GenerateClosing(CustomToolRequest request) =>
        request.Editing is null
            ? "Now write the complete tool source file."
            : "Now write the complete UPDATED tool source file — the whole file, not a diff.";

    /// <summary>
    /// The shared conversation: the opening instruction (the request or the tool being edited,
    /// the NAMES of the project's secrets, example source and attachments), the attached images
    /// and video keyframes, the earlier rounds and the closing turn. Names only, never values.
    /// </summary>
    private static List<Message> Conversation(
        CustomToolRequest request, IReadOnlyList<SecretInfo>? secrets, string closing)
    {
        // The video keyframes are added after the still images, so the images come first in the
        // shared image list.
        var video = ForgeVideoPrompt.Of(request.Attachments);
        var images = new List<ContentBlock>();
        // Images are turned into content blocks here. AppendAttachments only names them in the
        // text.
        images.AddRange(request.Attachments.OfType<ImageAttachment>().Select(a => ForgeParsing.ImageBlockOf(a.Image)));
        images.AddRange(video.Blocks);

        // The opening text gets the video notice appended before the conversation is built, so the
        // transcript ends the opening turn.
        return ForgeExchange.Conversation(
            images,
            ForgeVideoPrompt.Append(OpeningInstruction(request, secrets), video.Text),
            request.Rounds,
            closing);
    }

    /// <summary>
    /// The project's environment secrets as the model needs to see them — name, description
    /// and whether the agent may type it — or <c>null</c> when they could not be read.
    /// </summary>
    private async Task<IReadOnlyList<SecretInfo>?> SecretsAsync()
    {
        // A store that is missing or unavailable yields null rather than an empty list.
        // OpeningInstruction treats null as "names unknown, ask the tester" and an empty list as
        // "the project has none".
        if (_secrets is not { IsAvailable: true })
        {
            return null;
        }

        try
        {
            // This call is inside the try so that a store failure the Boundary policy tolerates
            // degrades to null. Other exceptions still propagate out of VerifyAsync and
            // GenerateAsync.
            var all = await _secrets.ListAsync();
            // Only environment-kind secrets are listed. Other kinds never reach the prompt, even
            // when the store holds them.
            return [.. all.Where(s => s.Kind == SecretKind.Value)];
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // An unreadable store only hides names from the prompt; generation proceeds.
            return null;
        }
    }

    /// <summary>A field rendered on one line, so it cannot terminate the bullet around it.</summary>
    private static string OneLine(string text) =>
        string.Join(' ', text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// States what the request is about: for an edit, the current source of the tool and the
    /// change the tester wants; otherwise the tool's description.
    /// </summary>
    private static StringBuilder AppendSubject(StringBuilder text, CustomToolRequest request)
    {
        if (request.Editing is { } editing)
        {
            // The file path and the marker lines let the model separate the current source from
            // the change request. AppendSubject returns the same builder so that
            // OpeningInstruction can keep appending to it.
            text.AppendLine(
                        "The tester is EDITING an existing custom tool, utils/custom_tools/" + editing.FileName + ". Below is the CURRENT tool. Its source is the specification of everything the tester does not ask to change: produce the complete updated file, and keep its tool name, class name, input schema and behaviour unless the change asks to alter them. Do not ask about anything the current source already answers.")
                    .AppendLine().AppendLine($"--- {editing.FileName} (current) ---").AppendLine(editing.Source)
                    .AppendLine($"--- end of {editing.FileName} ---").AppendLine().AppendLine("The change the tester wants:")
                    .AppendLine(request.Description);
        }
        else
        {
            // For a new tool only the description is written, so nothing tells the model it is
            // editing.
            text.AppendLine("Structured description of the tool:").AppendLine(request.Description);
        }

        return text;
    }

    private static string OpeningInstruction(CustomToolRequest request, IReadOnlyList<SecretInfo>? secrets)
    {
        var text = AppendSubject(new StringBuilder(), request);

        text.AppendLine();
        // The three branches tell the model different things. null makes it ask which secret holds
        // each credential. Zero secrets tells it none exist yet. Otherwise it gets the list of
        // names to propose from.
        if (secrets is null)
        {
            text.AppendLine("The project's secret names are not available here — ask which secret holds each credential the tool needs.");
        }
        else if (secrets.Count == 0)
        {
            text.AppendLine("The project has no secrets defined yet (Extending → Secrets).");
        }
        else
        {
            text.AppendLine("Secrets defined in the project (Extending → Secrets) — names only; the values reach the tool at run time through ISecretsConsumer:");
            foreach (var secret in secrets)
            {
                // The name and description go through OneLine, so a multi-line value cannot break
                // out of its bullet or inject lines that look like further instructions.
                text.Append("- ").Append(OneLine(secret.Name));
                if (!string.IsNullOrWhiteSpace(secret.Description))
                {
                    text.Append(" — ").Append(OneLine(secret.Description));
                }

                // These exact suffix phrases are what VerifySystem tells the model to look for
                // when deciding whether the agent can type a secret. Changing the wording here
                // breaks that link.
                text.AppendLine(secret.AgentVisible ? " (the agent may also type it)" : " (tools only)");
            }
        }

        // Example source comes before the other attachments, and both follow the secrets block.
        AppendExampleSource(text, request);
        AppendAttachments(text, request.Attachments);

        return text.ToString();
    }

    /// <summary>
    /// Spells out the example source — the request's example files and the attached source
    /// code — each file under its own label.
    /// </summary>
    private static void AppendExampleSource(StringBuilder text, CustomToolRequest request)
    {
        // Example files and attached source files are merged into one list. Examples keep their
        // relative path as the label and attachments their name, so labels from the two sources
        // could coincide.
        var examples = request.Examples.Files.Select(f => (f.RelativePath, f.Text));
        var attached = request.Attachments
            .OfType<TextAttachment>()
            .Where(a => a.IsSourceCode)
            .Select(a => (a.Name, a.Text));
        var files = examples.Concat(attached).ToList();
        // With no source, the porting preamble is left out entirely. This keeps the model from
        // treating the request as a port.
        if (files.Count == 0) return;

        text.AppendLine().AppendLine("The tester attached the example source below. It is the SPECIFICATION of the business logic, and the tool you write is a PORT of it: follow the PORTING rules of the contract. Read every file and take the behaviour, the protocol and the constants from it. Do not ask about anything it already answers.").AppendLine();
        foreach (var (path, body) in files)
        {
            // Source is wrapped in plain "---" labels rather than a fence, so backticks inside the
            // source need no escaping here.
            text.AppendLine($"--- {path} ---")
                .AppendLine(body).AppendLine();
        }
    }

    /// <summary>
    /// Names the attached images and recordings (shown elsewhere in the conversation) and
    /// spells out the attached files that are not source code.
    /// </summary>
    private static void AppendAttachments(StringBuilder text, IReadOnlyList<ForgeAttachment> attachments)
    {
        // Only the image names are listed. The images themselves are sent as content blocks by
        // Conversation, which the "shown above" wording relies on.
        var images = attachments.OfType<ImageAttachment>().Select(a => a.Name).ToList();
        if (images.Count > 0)
        {
            text.AppendLine().AppendLine($"The tester attached {images.Count} image(s), shown above, named: {string.Join(", ", images)}. " +
                                         "They show the device, application or data the tool works with.");
        }

        var videos = attachments.OfType<VideoAttachment>().Select(a => a.Name).ToList();
        if (videos.Count > 0)
        {
            // The wording says the transcript "follows at the end". That depends on
            // ForgeVideoPrompt.Append adding the notice after this whole instruction.
            text.AppendLine().AppendLine($"The tester attached a narrated screen recording ({string.Join(", ", videos)}): its keyframes are shown above, its voiceover transcript follows at the end. It shows what the tool must do and with what — take steps, names and values from it.");
        }

        // Non-image attachments carry reference data the TOOL reads or produces at run time:
        // sample configuration, responses, a protocol dump.
        var files = attachments.OfType<TextAttachment>().Where(a => !a.IsSourceCode).ToList();
        // A return here skips the rest of the method. Image and video notes are still written
        // because they come first.
        if (files.Count == 0) return;
        text.AppendLine().AppendLine("The tester attached the files below as context — sample configuration, data the tool reads or produces, API responses, protocol dumps. Take the formats, field names and values from them. Do not ask about anything they already answer.").AppendLine();
        foreach (var file in files)
        {
            // Each file gets its own fence length, so a file that itself contains fences cannot
            // close its block early.
            var fence = FenceFor(file.Text);
            // Trailing whitespace is trimmed so the closing fence always sits right after the
            // content, with no blank lines inside the block.
            text.AppendLine($"File: {file.Name}")
                .AppendLine(fence + FenceLanguage(file.Name))
                .AppendLine(file.Text.TrimEnd())
                .AppendLine(fence)
                .AppendLine();
        }
    }

    /// <summary>A fence that cannot be closed by the text it wraps.</summary>
    private static string FenceFor(string text)
    {
        // The whole text is scanned even if a short run has already been seen, because a longer
        // run later would close a shorter fence early.
        var longest = 0;
        var run = 0;
        foreach (var c in text)
        {
            // This counts only consecutive backticks. Any other character resets the run, so
            // "a``b```" gives longest = 3.
            run = c == '`' ? run + 1 : 0;
            longest = Math.Max(longest, run);
        }

        // The fence is one backtick longer than the longest run in the text, and never shorter
        // than three. Text containing ```` (four) gets a five-backtick fence. Text with no
        // backticks gets ```.
        return new string('`', Math.Max(MinFenceLength, longest + 1));
    }

    /// <summary>Highlighting hint for a named file; unknown names get none.</summary>
    private static string FenceLanguage(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".json" => "json",
        ".yaml" or ".yml" => "yaml",
        ".csv" => "csv",
        ".xml" => "xml",
        ".md" => "markdown",
        ".toml" => "toml",
        ".ini" => "ini",
        _ => "",
    };

    /// <summary>
    /// Recovers the class name from generated source, for the filename only: the first
    /// class declared with <c>: Tool</c> as its base, or <c>null</c> when there is none.
    /// </summary>
    private static string? DeriveClassName(string source)
    {
        var match = ClassNameRegex().Match(source);
        // Group 1 is the \w+ class identifier. The match fails when no class derives directly from
        // Tool, for example when another base comes first after the colon.
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// The regex takes the first match in the source. A helper class declared before the tool class
    /// and deriving from Tool would name the file. The \b stops ": ToolResult" or ": Tools" from
    /// matching.
    /// </summary>
    [GeneratedRegex(@"class\s+(\w+)\s*:\s*Tool\b", RegexOptions.CultureInvariant)]
    private static partial Regex ClassNameRegex();

    private static string EmptyReplyError(StopReason? stopReason) => stopReason switch
    {
        StopReason.MaxTokens => "The model ran out of output budget before it wrote any source.",
        StopReason.Refusal => "The model declined to write this tool and returned no source.",
        _ => "The model returned no source.",
    };
}
