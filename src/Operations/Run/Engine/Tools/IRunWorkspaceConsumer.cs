namespace BridaVan.Operations.Run.Engine.Tools;

/// Implemented by tools that resolve filesystem paths. The run's working directory is
/// injected so relative paths refer to the current run.
public interface IRunWorkspaceConsumer
{
    /// <summary>
    /// Relative paths resolve against this directory, not against the process's current directory.
    /// </summary>
    void UseRunWorkspace(string workspace);
}
