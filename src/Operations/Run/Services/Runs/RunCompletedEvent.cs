namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>A run of this process ended with a verdict.</summary>
/// <param name="Target">The test file or folder it ran.</param>
/// <param name="Success">Whether it passed.</param>
/// <param name="ProjectRoot">The project it ran in.</param>
/// <param name="AgentWorkspace">Its folder, which holds its record.</param>
/// <param name="EndedAt">When it ended.</param>
public sealed record RunCompletedEvent(string Target, bool Success, string ProjectRoot, string AgentWorkspace, DateTimeOffset EndedAt);
