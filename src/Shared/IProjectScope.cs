namespace BridaVan.Shared;

/// <summary>
/// The current project path is null when no project is open.
/// </summary>
public interface IProjectScope
{
	string? CurrentProjectPath { get; }

	event Action? Changed;
}
