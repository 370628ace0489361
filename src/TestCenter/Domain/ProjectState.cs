namespace BridaVan.TestCenter.Domain;

/// <summary>Where the project in focus stands.</summary>
public enum ProjectState
{
    /// <summary>No project is open.</summary>
    Closed,

    /// <summary>A project is being opened.</summary>
    Opening,

    /// <summary>The project is open.</summary>
    Opened,

    /// <summary>Opening the project failed.</summary>
    Failed,

    /// <summary>The project is being closed.</summary>
    Closing,

    /// <summary>The project is busy with work that keeps it from being switched.</summary>
    Busy,
}
