namespace BridaVan.Operations.Run.Host;

/// <summary>What this process knows of the run service.</summary>
public enum RunHostState
{
    /// <summary>This process has no run service to start (no installation was given); the settings hide it.</summary>
    Unsupported,

    /// <summary>No run service answers on the pipe.</summary>
    NotRunning,

    /// <summary>The run service of this version answers.</summary>
    Running,

    /// <summary>A run service of another version answers.</summary>
    OtherVersion,
}
