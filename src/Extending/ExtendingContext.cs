using System.IO;

namespace BridaVan.Extending;

/// <summary>
/// Inputs for NuGet-backed custom-tool discovery.
/// </summary>
public sealed record ExtendingContext
{
    /// <summary>Default when <see cref="NugetTimeoutMs"/> is not set (two minutes).</summary>
    public const int DefaultNugetTimeoutMs = 120_000;

    /// <summary>Root directory of the project; <see cref="CustomToolsDir"/> lies beneath it.</summary>
    public required string ProjectRoot { get; init; }

    /// <summary>Workspace directory of the agent.</summary>
    public required string AgentWorkspace { get; init; }

    /// <summary>Fixed path <c>utils/custom_tools</c> under <see cref="ProjectRoot"/>.</summary>
    public string CustomToolsDir => Path.Combine(ProjectRoot, "utils", "custom_tools");

    /// <summary>Wait timeout for NuGet operations (milliseconds).</summary>
    public int NugetTimeoutMs { get; init; } = DefaultNugetTimeoutMs;
}
