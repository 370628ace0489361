// Stand-in for a model server: the Anthropic messages shape (POST /v1/messages, 011 AnthropicVlmProvider) and the OpenAI
// chat-completions shape (POST /v1/chat/completions, 011 OpenAICompatibleVlmProvider / OpenAIVlmProvider), plus /v1/models.
// Each reply is worked out from the request, so an agent's act loop calls its tools and ends: with no tool called yet it
// calls the tool the last user text names in backticks, else a screenshot tool, else record_test_result; after a tool result it calls
// record_test_result with the passing status; after record_test_result it ends its turn with text. With no tools it answers
// with the JSON object the system or user text asks for ("Reply with ONLY a JSON object" and the keys it spells: each the
// first of its listed options, else the user's own words), with the Markdown it lays out after "this structure:" (each <…>
// in the user's own words), or else with text.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BridaVan.Stubs.Hosts;

public static class Model
{
    public const string EndTool = "record_test_result";

    /// <summary>What the model decides: a tool to call with its input, or a closing text.</summary>
    public sealed record Turn(string Text, string? Tool = null, JsonObject? Input = null);

    private sealed record Seen(string Role, string Text, List<string> ToolCalls, bool ToolResult);

    public static void Map(WebApplication app)
    {
        var log = app.Logger;
        app.MapGet("/v1/models", () => Results.Json(new { @object = "list", data = new[] { new { id = "stub-model", @object = "model", type = "model", display_name = "Stand-in model", owned_by = "stub" } } }));

        app.MapPost("/v1/messages", async (HttpRequest r) =>
        {
            var body = (await JsonNode.ParseAsync(r.Body))!.AsObject();
            var seen = body["messages"]!.AsArray().Prepend(new JsonObject { ["role"] = "system", ["content"] = body["system"]?.DeepClone() })
                .Select(m => Read(m!, "tool_use", "tool_result")).ToList();
            var tools = body["tools"]?.AsArray().Select(t => (t!["name"]!.GetValue<string>(), t["input_schema"] as JsonObject)).ToList() ?? [];
            var turn = Decide(seen, tools);
            log.LogInformation("model: anthropic {Choice}", turn.Tool ?? "end_turn");
            var content = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = turn.Text } };
            if (turn.Tool is not null)
                content.Add(new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..20], ["name"] = turn.Tool, ["input"] = turn.Input });
            return Json(new JsonObject
            {
                ["id"] = "msg_" + Guid.NewGuid().ToString("N")[..20], ["type"] = "message", ["role"] = "assistant",
                ["model"] = body["model"]?.GetValue<string>() ?? "stub-model", ["content"] = content,
                ["stop_reason"] = turn.Tool is null ? "end_turn" : "tool_use", ["stop_sequence"] = null,
                ["usage"] = new JsonObject { ["input_tokens"] = body.ToJsonString().Length / 4, ["output_tokens"] = 20 },
            });
        });

        app.MapPost("/v1/chat/completions", async (HttpRequest r) =>
        {
            var body = (await JsonNode.ParseAsync(r.Body))!.AsObject();
            var seen = body["messages"]!.AsArray().Select(m => m!["role"]?.GetValue<string>() == "tool"
                ? new Seen("user", "", [], true)
                : Read(m, "", "") with { ToolCalls = m["tool_calls"]?.AsArray().Select(c => c!["function"]!["name"]!.GetValue<string>()).ToList() ?? [] }).ToList();
            var tools = body["tools"]?.AsArray().Select(t => (t!["function"]!["name"]!.GetValue<string>(), t["function"]!["parameters"] as JsonObject)).ToList() ?? [];
            var turn = Decide(seen, tools);
            log.LogInformation("model: chat-completions {Choice}", turn.Tool ?? "stop");
            var message = new JsonObject { ["role"] = "assistant", ["content"] = turn.Text };
            if (turn.Tool is not null)
                message["tool_calls"] = new JsonArray { new JsonObject
                {
                    ["id"] = "call_" + Guid.NewGuid().ToString("N")[..20], ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = turn.Tool, ["arguments"] = turn.Input!.ToJsonString() },
                } };
            return Json(new JsonObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..20], ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = body["model"]?.GetValue<string>() ?? "stub-model",
                ["choices"] = new JsonArray { new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = turn.Tool is null ? "stop" : "tool_calls" } },
                ["usage"] = new JsonObject { ["prompt_tokens"] = body.ToJsonString().Length / 4, ["completion_tokens"] = 20, ["total_tokens"] = body.ToJsonString().Length / 4 + 20 },
            });
        });
    }

    /// <summary>The next step from the conversation so far and the tools offered.</summary>
    private static Turn Decide(List<Seen> seen, List<(string Name, JsonObject? Schema)> tools)
    {
        // Only this task counts: what follows the last turn that ended without a tool call (a conversation may hold earlier tests).
        var task = seen.FindLastIndex(s => s.Role == "assistant" && s.ToolCalls.Count == 0) + 1;
        var called = seen.Skip(task).Where(s => s.Role == "assistant").SelectMany(s => s.ToolCalls).ToList();
        var end = tools.FirstOrDefault(t => t.Name == EndTool);
        if (tools.Count == 0 || called.LastOrDefault() == EndTool)
            return new Turn(called.Count == 0 ? Reply(seen) : $"Done after {called.Count} tool call(s): {string.Join(", ", called)}.");
        if (called.Count == 0)
        {
            var asked = string.Join("\n", seen.Skip(task).Where(s => s.Role == "user").Select(s => s.Text));
            var first = tools.FirstOrDefault(t => t.Name != EndTool && asked.Contains($"`{t.Name}`", StringComparison.Ordinal));
            if (first.Name is null) first = tools.FirstOrDefault(t => t.Name.Contains("screenshot", StringComparison.OrdinalIgnoreCase));
            if (first.Name is null) first = end.Name is null ? tools[0] : end;
            return first.Name == EndTool ? Verdict(end, "no tool to look with was offered") : new Turn($"I start with {first.Name}.", first.Name, Arguments(first.Schema));
        }
        return end.Name is not null
            ? Verdict(end, $"{called[^1]} answered as expected")
            : new Turn($"Done after {called.Count} tool call(s): {string.Join(", ", called)}.");
    }

    /// <summary>
    /// The JSON object the request spells after "ONLY a JSON object", else the Markdown it lays out after "this structure:"
    /// (its &lt;…&gt; filled in), else "Understood.".
    /// </summary>
    private static string Reply(List<Seen> seen)
    {
        var asked = string.Join("\n", seen.Where(s => s.Role != "assistant").Select(s => s.Text));
        // The user's own words: what follows the first line ending in a colon (as "…description:"), else the first line.
        var user = seen.FirstOrDefault(s => s.Role == "user")?.Text ?? "";
        var words = Regex.Match(user, @":\r?\n(.+(?:\r?\n.+)*)") is { Success: true } told ? told.Groups[1].Value.Trim() : user.Split('\n')[0];
        var template = Regex.Match(asked, @"ONLY a JSON object[^{]*(\{[^{}]*\})");
        if (!template.Success)
            return Regex.Match(asked, @"this structure:\s*\n((?:(?:#|-|\d+\.).*\n|\s*\n)+)") is { Success: true } layout
                ? Regex.Replace(layout.Groups[1].Value, "<[^>]*>", words.ReplaceLineEndings(" ")).Trim() : "Understood.";
        var reply = new JsonObject();
        foreach (Match key in Regex.Matches(template.Groups[1].Value, "\"(\\w+)\"\\s*:\\s*\"([^\"]*)\""))
            reply[key.Groups[1].Value] = key.Groups[2].Value.StartsWith('<') ? words : key.Groups[2].Value;
        return reply.ToJsonString();
    }

    private static Turn Verdict((string Name, JsonObject? Schema) end, string reason)
    {
        var input = Arguments(end.Schema);
        var statuses = end.Schema?["properties"]?["status"]?["enum"]?.AsArray().Select(s => s!.GetValue<string>()).ToList() ?? [];
        input["status"] = statuses.FirstOrDefault(s => s.StartsWith("PASS", StringComparison.OrdinalIgnoreCase)) ?? "PASSED";
        input["reason"] = $"Expected the steps to work; observed: {reason}.";
        return new Turn("The test passed.", end.Name, input);
    }

    /// <summary>A value for every required property, by its schema type.</summary>
    private static JsonObject Arguments(JsonObject? schema)
    {
        var input = new JsonObject();
        var properties = schema?["properties"] as JsonObject;
        foreach (var name in schema?["required"]?.AsArray().Select(n => n!.GetValue<string>()) ?? [])
        {
            var property = properties?[name];
            input[name] = property?["enum"]?.AsArray().FirstOrDefault()?.DeepClone() ?? (property?["type"]?.ToString()) switch
            {
                "integer" or "number" => 0,
                "boolean" => false,
                "array" => new JsonArray(),
                "object" => new JsonObject(),
                _ => "",
            };
        }
        return input;
    }

    /// <summary>A message's role, its text, the tools it calls and whether it carries a tool result.</summary>
    private static Seen Read(JsonNode message, string toolUse, string toolResult)
    {
        var role = message["role"]?.GetValue<string>() ?? "user";
        if (message["content"] is JsonValue text)
            return new Seen(role, text.ToString(), [], false);
        var blocks = message["content"]?.AsArray().Select(b => b!).ToList() ?? [];
        string TypeOf(JsonNode b) => b["type"]?.GetValue<string>() ?? "";
        return new Seen(role,
            string.Join("\n", blocks.Where(b => TypeOf(b) == "text").Select(b => b["text"]?.ToString())),
            [.. blocks.Where(b => toolUse.Length > 0 && TypeOf(b) == toolUse).Select(b => b["name"]!.GetValue<string>())],
            blocks.Any(b => toolResult.Length > 0 && TypeOf(b) == toolResult));
    }

    private static IResult Json(JsonObject body) => Results.Text(body.ToJsonString(), "application/json");
}
