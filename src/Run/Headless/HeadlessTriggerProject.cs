using BridaVan.Shared;

namespace BridaVan.Run.Headless;

/// <summary>
/// The fixed project scope the triggers of one trigger-mode session are bound to: the headless command serves exactly one project and never switches it.
/// </summary>
internal sealed class HeadlessTriggerProject(string projectRoot) : IProjectScope
{
    /// <summary>The project root. Never null: the mode rejects a missing root before the binder is built.</summary>
    public string CurrentProjectPath { get; } = projectRoot;

    /// <summary>Never raised: the served project does not change while the session runs.</summary>
    public event Action? Changed
    {
        // Empty accessors: handlers are neither stored nor called, since the project never
        // changes.
        add { }

        remove { }
    }
}
