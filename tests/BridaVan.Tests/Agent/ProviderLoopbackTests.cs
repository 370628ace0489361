using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Models.Anthropic;
using BridaVan.Models.BridaVan;
using BridaVan.Models.Google;
using BridaVan.Models.OpenAI;
using BridaVan.Tools;
using Xunit;

namespace BridaVan.Tests.Agent;

public class ProviderLoopbackTests
{
    /// <summary>
    /// Shared by all tests. Tests that need changes derive a copy with `with`.
    /// </summary>
    private static readonly CreateMessageRequest Request = new()
    {
        Messages = [Message.User("open the menu")],
        System = new SystemPrompt { Prompt = "you test apps" },
        Tools = [new ToolDefinition { Name = "click", Description = "clicks", InputSchema = new JsonObject { ["type"] = "object" } }],
        MaxTokens = 100,
    };

    [Fact]
    public async Task The_openai_compatible_provider_posts_chat_completions_and_reads_tool_calls()
    {
        // 120 prompt tokens, of which 100 were cached.
        using var server = new LoopbackServer("""
            {"choices":[{"message":{"content":"ok","tool_calls":[{"id":"c1","type":"function",
              "function":{"name":"click","arguments":"{\"x\":4}"}}]},"finish_reason":"tool_calls"}],
             "usage":{"prompt_tokens":120,"completion_tokens":8,"prompt_tokens_details":{"cached_tokens":100}}}
            """);
        var provider = new OpenAICompatibleVlmProvider(new OpenAICompatibleVlmProviderOptions
        {
            EndpointUrl = server.Url + "v1/chat/completions",
            ModelId = "qwen-vl",
        });

        var answer = await provider.CreateMessageAsync(Request);

        Assert.Equal("/v1/chat/completions", server.Path);
        // No key is configured, so no Authorization header is sent at all.
        Assert.Null(server.Headers["Authorization"]);
        Assert.Equal("qwen-vl", (string?)server.Body!["model"]);
        Assert.Equal("system", (string?)server.Body["messages"]![0]!["role"]);
        // Only the start is checked, so the provider may append text to the system content.
        Assert.StartsWith("you test apps", (string?)server.Body["messages"]![0]!["content"]);
        Assert.Equal("click", (string?)server.Body["tools"]![0]!["function"]!["name"]);
        // MaxTokens goes out as max_completion_tokens.
        Assert.Equal(100, (int)server.Body["max_completion_tokens"]!);
        Assert.Equal("ok", Assert.IsType<TextBlock>(answer.Content[0]).Text);
        var call = Assert.IsType<ToolUseBlock>(answer.Content[1]);
        // The arguments arrive as a JSON string and are parsed into the Input object.
        Assert.Equal(("c1", "click", 4), (call.Id, call.Name, (int)call.Input["x"]!));
        Assert.Equal(StopReason.ToolUse, answer.StopReason);
        // The 100 cached tokens are taken out of the 120 prompt tokens: 120 - 100 = 20 input, with
        // 100 counted as cache reads.
        Assert.Equal(new Usage(20, 8, 0, 100), answer.Usage);
    }

    [Fact]
    public async Task The_anthropic_provider_posts_messages_with_its_key_and_version_and_reads_the_answer()
    {
        using var server = new LoopbackServer("""
            {"id":"m","type":"message","role":"assistant","content":[{"type":"tool_use","id":"t","name":"click","input":{}}],
             "stop_reason":"tool_use","usage":{"input_tokens":9,"output_tokens":3}}
            """);
        var provider = new AnthropicVlmProvider(new AnthropicVlmProviderOptions
        {
            ApiKey = "k",
            BaseUrl = server.Url,
            ModelId = "claude-x",
        });
        // An earlier assistant turn that carries Usage. The check at 390 makes sure only role and
        // content of that turn are sent back.
        var assistantTurn = ScriptedProvider.ToolCall("t0", "click", "{}") with { Usage = new Usage(1, 1) };
        var request = Request with
        {
            Messages = [Message.User("open the menu"), assistantTurn, Message.User(new ToolResultBlock { ToolUseId = "t0", Content = [new TextBlock { Text = "done" }] })],
            Thinking = ThinkingConfig.Enabled(1024),
        };

        var answer = await provider.CreateMessageAsync(request);

        Assert.Equal("/v1/messages", server.Path);
        Assert.Equal("k", server.Headers["x-api-key"]);
        Assert.Equal("2023-06-01", server.Headers["anthropic-version"]);
        Assert.Equal("claude-x", (string?)server.Body!["model"]);
        Assert.Equal("you test apps", (string?)server.Body["system"]);
        // The order of keys in a tool definition is asserted: input_schema comes last.
        Assert.Equal("input_schema", server.Body["tools"]![0]!.AsObject().Select(p => p.Key).Last());
        // ThinkingConfig.Enabled(1024) is sent as thinking.budget_tokens.
        Assert.Equal(1024, (int)server.Body["thinking"]!["budget_tokens"]!);
        var turn = server.Body["messages"]![1]!.AsObject();
        Assert.Equal(new[] { "role", "content" }, turn.Select(p => p.Key));
        Assert.Equal("tool_use", (string?)turn["content"]![0]!["type"]);
        Assert.Equal("tool_result", (string?)server.Body["messages"]![2]!["content"]![0]!["type"]);
        Assert.Equal("click", Assert.IsType<ToolUseBlock>(Assert.Single(answer.Content)).Name);
        Assert.Equal(new Usage(9, 3), answer.Usage);
    }

    [Fact]
    public async Task The_bridavan_gateway_routes_claude_through_the_workspace_anthropic_proxy_with_the_token()
    {
        using var server = new LoopbackServer("""{"role":"assistant","content":[{"type":"text","text":"hi"}],"stop_reason":"end_turn"}""");
        var provider = new BridaVanVlmProvider(new BridaVanProviderOptions
        {
            InferenceEndpoint = server.Url, WorkspaceId = "ws1", Token = "tok", ModelId = "claude-sonnet-5-5",
        });

        var answer = await provider.CreateMessageAsync(Request);

        Assert.Equal("/api/v1/workspaces/ws1/proxy/anthropic/v1/messages", server.Path);
        // The gateway sends the token as Basic credentials, not as a Bearer token.
        Assert.Equal("Basic dG9r", server.Headers["Authorization"]);
        Assert.Equal("claude-sonnet-5-5", (string?)server.Body!["model"]);
        Assert.Equal("hi", Assert.IsType<TextBlock>(Assert.Single(answer.Content)).Text);
    }

    [Fact]
    public async Task A_service_account_trades_a_signed_jwt_for_a_bearer_token_and_keeps_it()
    {
        // The loopback server answers one request only. The second GetHeadersAsync can only
        // succeed from the kept token.
        using var server = new LoopbackServer("""{"access_token":"ya29.t","expires_in":3600}""");
        // A fresh key, so the test can check the JWT signature with it.
        using var key = RSA.Create(2048);
        var credentials = new JsonObject
        {
            ["type"] = "service_account",
            ["client_email"] = "sa@p.iam.example",
            ["private_key"] = key.ExportPkcs8PrivateKeyPem(),
            ["token_uri"] = server.Url + "token",
        };
        var authentication = GoogleCloudAuthentication.FromCredentialsJson(credentials.ToJsonString());

        var first = await authentication.GetHeadersAsync();
        var second = await authentication.GetHeadersAsync();

        Assert.Equal("Bearer ya29.t", first["Authorization"]);
        Assert.Equal(first, second);
        var form = System.Web.HttpUtility.ParseQueryString(server.RawBody);
        Assert.Equal("urn:ietf:params:oauth:grant-type:jwt-bearer", form["grant_type"]);
        var parts = form["assertion"]!.Split('.');
        // Base64url back to base64: '-' and '_' become '+' and '/', then '=' pads to a multiple of
        // 4. For example, 10 characters pad to 12.
        static byte[] FromBase64Url(string text) => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight((text.Length + 3) / 4 * 4, '='));
        // The signature covers "header.payload" in ASCII. It is RS256: SHA-256 with PKCS#1 v1.5
        // padding.
        Assert.True(key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var claims = JsonNode.Parse(FromBase64Url(parts[1]))!;
        Assert.Equal("sa@p.iam.example", (string?)claims["iss"]);
        // The audience must be the token_uri from the credentials.
        Assert.Equal(server.Url + "token", (string?)claims["aud"]);
    }

    [Fact]
    public async Task A_refused_key_becomes_an_authentication_error()
    {
        using var server = new LoopbackServer("""{"error":{"message":"bad key"}}""", HttpStatusCode.Unauthorized);
        // The BaseUrl already ends in "v1", yet the path is still /v1/messages, the same as
        // without it at 382.
        var provider = new AnthropicVlmProvider(new AnthropicVlmProviderOptions { ApiKey = "wrong", BaseUrl = server.Url + "v1" });

        await Assert.ThrowsAsync<AuthenticationException>(() => provider.CreateMessageAsync(Request));
        Assert.Equal("/v1/messages", server.Path);
    }

    /// <summary>Answers one request on 127.0.0.1 with a fixed body and keeps what it received.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackServer(string responseBody, HttpStatusCode status = HttpStatusCode.OK)
        {
            // HttpListener needs a concrete port in its prefix. A TcpListener on port 0 borrows a
            // free one and releases it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serves exactly one request. Any later request gets no answer.
            _ = Task.Run(async () =>
            {
                var context = await _listener.GetContextAsync();
                // Everything is recorded before the response is written at 479. By the time the
                // client has its answer, the test can read these values.
                Path = context.Request.Url!.AbsolutePath;
                Headers = context.Request.Headers;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    RawBody = await reader.ReadToEndAsync();
                // Only JSON bodies are parsed. A form body, like the token request, is kept in
                // RawBody alone.
                Body = RawBody.StartsWith('{') ? JsonNode.Parse(RawBody)!.AsObject() : null;
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(responseBody);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            });
        }

        public string Url { get; }

        public string? Path { get; private set; }

        public System.Collections.Specialized.NameValueCollection Headers { get; private set; } = new();

        public JsonObject? Body { get; private set; }

        public string RawBody { get; private set; } = "";

        /// <summary>
        /// If no request came, the pending GetContextAsync fails only inside the discarded task.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
