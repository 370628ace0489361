namespace BridaVan.Shared;

/// <summary>An <see cref="IProjectScope"/> that is one project for good, for work done on a project that is not the open one.</summary>
public sealed class FixedProjectScope(string? projectPath) : IProjectScope
{
    public string? CurrentProjectPath { get; } = projectPath;

    /// <summary>Never raised: the project does not change.</summary>
    public event Action? Changed { add { } remove { } }
}
