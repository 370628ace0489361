using BridaVan.Tools;

namespace BridaVan.Extending;

/// <summary>
/// What an <see cref="IToolSource"/> loaded: the tools of each requested target (by index), the tools for every
/// target, and anything the tools need kept alive for the run (disposed with the surface).
/// </summary>
public sealed record LoadedTools(IReadOnlyList<IReadOnlyList<Tool>> PerTarget, IReadOnlyList<Tool> ForEveryTarget)
{
    public IAsyncDisposable? Owned { get; init; }
}
