using BridaVan.Conversations;
using BridaVan.Messages;
using BridaVan.Statistics;
using BridaVan.Tools;

namespace BridaVan;

/// <summary>
/// Receives an agent's events as they happen: an act's start and end, the step loop, model
/// traffic, tool calls, conversation additions, truncation summaries, and the usage report. One
/// set of hooks per agent, questions and acts alike. Every member defaults to doing nothing, so
/// an implementation overrides only what it needs; an exception it throws is contained (see
/// <c>AgentHookSet</c>) and never aborts a run.
/// </summary>
public interface IAgentHooks
{
    /// <summary>Raised when an act begins.</summary>
    /// <param name="goal">The goal the act runs.</param>
    /// <param name="systemPrompt">The system prompt the act runs with.</param>
    public void OnActStart(string goal, string systemPrompt)
    {
    }

    /// <summary>Raised when an act ends, with how it ended.</summary>
    /// <param name="result">The act's result.</param>
    public void OnActEnd(ActResult result)
    {
    }

    /// <summary>Raised when a step begins — a model round-trip and the tool calls it triggered.</summary>
    /// <param name="step">The one-based step index.</param>
    public void OnStepStart(int step)
    {
    }

    /// <summary>Raised when a step ends, with its completion signal and the messages it produced.</summary>
    /// <param name="step">The one-based step index.</param>
    /// <param name="result">What the step produced.</param>
    public void OnStepEnd(int step, StepResult result)
    {
    }

    /// <summary>Raised when a step with a changed tool selection is sent: the preset ids before and after.</summary>
    /// <param name="from">The preset ids the previous step ran with.</param>
    /// <param name="to">The preset ids this step runs with.</param>
    public void OnHandlerSwitch(string from, string to)
    {
    }

    /// <summary>Raised when a step is sent to the model, with the model it is sent to.</summary>
    /// <param name="modelId">The model the request targets.</param>
    public void OnModelRequest(string modelId)
    {
    }

    /// <summary>
    /// Raised when the model's full response arrives, with the span the full response took (the
    /// streamed finalization wait included).
    /// </summary>
    /// <param name="modelId">The model that responded.</param>
    /// <param name="usage">The response's token usage. Zero when the response carries none.</param>
    /// <param name="latency">How long the response took.</param>
    /// <param name="stopReason">Why the model stopped.</param>
    public void OnModelResponse(string modelId, Usage usage, TimeSpan latency, string stopReason)
    {
    }

    /// <summary>Raised when a failed model request is retried.</summary>
    /// <param name="attempt">The retry attempt.</param>
    /// <param name="reason">Why the request is retried.</param>
    /// <param name="delay">How long the agent waits before the retry.</param>
    public void OnModelRetry(int attempt, string reason, TimeSpan delay)
    {
    }

    /// <summary>Raised when a transient model error exhausts its budget and the request fails.</summary>
    /// <param name="error">The failure.</param>
    public void OnModelError(Exception error)
    {
    }

    /// <summary>Raised when the model requests a tool run, before the tool runs. Not raised for tool use refused by the cap, the prefilter or a missing tool.</summary>
    /// <param name="call">The requested tool run.</param>
    public void OnToolCallStart(ToolUseBlock call)
    {
    }

    /// <summary>Raised when a requested tool run ends, with its result and the span it ran.</summary>
    /// <param name="call">The requested tool run.</param>
    /// <param name="result">The tool's result.</param>
    /// <param name="duration">How long the run took (zero on replay).</param>
    public void OnToolCallEnd(ToolUseBlock call, ToolResult result, TimeSpan duration)
    {
    }

    /// <summary>
    /// Raised when a message is added to the conversation: the seed messages, the model's
    /// responses, tool results, and a safety-net summary when one is produced (which then arrives
    /// here too, before <see cref="IAgentHooks.OnTruncationSummary"/>).
    /// </summary>
    /// <param name="message">The message.</param>
    public void OnMessage(Message message)
    {
    }

    /// <summary>Raised when the safety-net summary is produced, before its message arrives on <see cref="IAgentHooks.OnMessage"/>.</summary>
    /// <param name="summary">The summary message.</param>
    public void OnTruncationSummary(Message summary)
    {
    }

    /// <summary>Raised before an act's result is returned, with the act's usage and cost.</summary>
    /// <param name="usage">The act's usage summary.</param>
    public void OnUsage(UsageSummary usage)
    {
    }

    /// <summary>Raised when a recorded model response replays at a step.</summary>
    /// <param name="step">The one-based step index.</param>
    public void OnCacheReplay(int step)
    {
    }
}
