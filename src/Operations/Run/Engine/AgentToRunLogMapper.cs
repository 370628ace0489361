using BridaVan.Messages;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Turns agent conversation events into log rows with origin "agent".
/// </summary>
public sealed class AgentToRunLogMapper : IAgentHooks
{
    private RunLogger _log;

    public AgentToRunLogMapper(RunLogger log) => _log = log;

    public void OnActStart(string goal, string? systemPrompt)
    {
        // The act row always comes before the system prompt row, even when the prompt is null.
        _log.Buffer.AddUserAct(goal);
        _log.Buffer.AddSystemPrompt(systemPrompt);
    }

    public void OnMessage(Message message) => _log.Buffer.AddAgentMessage(message);

    public void OnTruncationSummary(Message summary) => _log.Buffer.AddTruncationSummary(summary);
}
