using System.Text.Json.Nodes;

namespace BridaVan.Tools.Computer;

/// <summary>
/// A tool that runs the wrapped tool, then waits <c>settleDelay</c> so the surface settles (animations,
/// a companion's screen refresh) before control returns to the agent. Name, description, schema,
/// caching and time limit are the wrapped tool's.
/// </summary>
internal sealed class SettlingTool : Tool
{
    private readonly Tool _inner;
    private readonly TimeSpan _settleDelay;

    public SettlingTool(Tool inner, TimeSpan settleDelay)
        : base(inner.Name, inner.Description, (JsonObject)inner.InputSchema.DeepClone())
    {
        _inner = inner;
        _settleDelay = settleDelay;
        IsCacheable = inner.IsCacheable;
        CallTimeout = inner.CallTimeout;
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var result = await _inner.InvokeAsync(input, cancellationToken).ConfigureAwait(false);
        await Task.Delay(_settleDelay, cancellationToken).ConfigureAwait(false);
        return result;
    }
}
