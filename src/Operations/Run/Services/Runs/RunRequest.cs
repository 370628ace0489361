using BridaVan.Operations.Run.Engine;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// What a run is asked to do: which tests (<see cref="Tests"/>), on which device (<see cref="Surface"/>), where the ask
/// came from (<see cref="Origin"/>) and under which label; the agent's settings and the reports it writes are filled in
/// by whoever drives the run.
/// </summary>
public sealed record RunRequest(TestSpec Tests, SurfaceSpec Surface, RunOrigin Origin, string? Label = null)
{
    public TestSpec Tests { get; set; } = Tests;
    public SurfaceSpec Surface { get; set; } = Surface;
    public AgentSpec Agent { get; set; } = new();
    public ReportSpec Report { get; set; } = new();
}
