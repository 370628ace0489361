using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Tests.Agent;

/// <summary>A model that answers with the given messages in turn and keeps the requests it got.</summary>
internal sealed class ScriptedProvider(params Message[] replies) : IVlmProvider
{
    private readonly Queue<Message> _replies = new(replies);

    public List<CreateMessageRequest> Requests { get; } = [];

    public string ModelId => "scripted";

    public Task<Message> CreateMessageAsync(CreateMessageRequest request, CancellationToken cancellationToken = default)
    {
        Requests.Add(request);
        // When the script runs out, Dequeue throws InvalidOperationException. An unexpected extra
        // request therefore fails the test instead of hanging.
        return Task.FromResult(_replies.Dequeue());
    }

    /// <summary>
    /// An assistant turn with one tool call, stopped for tool use. inputJson must be a JSON object,
    /// or AsObject throws.
    /// </summary>
    public static Message ToolCall(string id, string name, string inputJson) => new()
    {
        Role = MessageRole.Assistant,
        StopReason = StopReason.ToolUse,
        Content = [new ToolUseBlock { Id = id, Name = name, Input = System.Text.Json.Nodes.JsonNode.Parse(inputJson)!.AsObject() }],
    };
}
