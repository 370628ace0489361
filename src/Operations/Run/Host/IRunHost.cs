using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Host;

/// <summary>
/// What a place that may keep running tests offers besides their answer.
///
/// The host answers from its own queue, so a run that may wait there is no
/// longer given up by closing the window that started it.
/// </summary>
public interface IRunHost
{
    /// <summary>
    /// Rows of a run's conversation per reading request at most; a full page
    /// means more may follow.
    /// </summary>
    public const int MaxConversationRows = 100;

    // ------------------------------------------------------------------ reading

    Task<RunHostStatus> GetStatusAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Every run the host knows, started ones and waiting ones alike, in no
    /// particular order.
    /// </summary>
    Task<IReadOnlyList<HostedRun>> ListRunsAsync(CancellationToken cancellationToken);

    // ------------------------------------------------------------------ issuing

    /// <summary>
    /// Files a run at the host. It may start at once or wait behind its own
    /// queue. Returns the run's id.
    /// </summary>
    Task<string> EnqueueAsync(RunOrder order, CancellationToken cancellationToken);

    // ------------------------------------------------------------------ observing

    /// <summary>
    /// A run's conversation from its <paramref name="from"/>-th row, one line
    /// per row in its serialized form.
    /// </summary>
    Task<IReadOnlyList<string>> ReadConversationAsync(string runId, int from, CancellationToken cancellationToken);

    Task CancelRunAsync(string runId, CancellationToken cancellationToken);

    // ------------------------------------------------------------------ projects

    /// <summary>
    /// Makes the projects just configured usable without the host's restart.
    /// </summary>
    Task ReloadProjectsAsync(CancellationToken cancellationToken);

    // ------------------------------------------------------------------ maintenance

    /// <summary>
    /// Writes the Watch tab's edit in the host's name, or reports that it has
    /// changed since it was read (see <see cref="TriggerSave.ChangedSinceRead"/>).
    /// </summary>
    Task<TriggerSave> SaveTriggersAsync(
        string projectRoot,
        TriggerEdit edit,
        CancellationToken cancellationToken);

    /// <summary>
    /// Says the window this host served is shutting and that its runs go on
    /// without it.
    /// </summary>
    Task KeepRunningAsync(CancellationToken cancellationToken);

    // ------------------------------------------------------------------ management

    Task ShutdownAsync(CancellationToken cancellationToken);
}

/// <summary>
/// What a save through the host came to.
/// </summary>
public enum TriggerSave
{
    /// <summary>
    /// The save went through.
    /// </summary>
    Watched,

    /// <summary>
    /// The triggers were written.
    /// </summary>
    Written,

    /// <summary>
    /// Rejected: the edit saw older triggers than the host's copy now holds.
    /// The host's copy stands.
    /// </summary>
    ChangedSinceRead,
}

/// <summary>
/// What the run host has to tell its clients, beyond their answers: the
/// notifications that let a window follow a run that may outlive it.
///
/// They are notifications rather than messages with answers: a lost window
/// owes the host no acknowledgement and must not stall the runs behind it.
/// </summary>
public interface IRunHostEvents
{
    /// <summary>
    /// A run was filed, started or ended.
    /// </summary>
    void RunsChanged();

    /// <summary>
    /// A run's conversation grew. The notification carries no messages: the
    /// client asks for the new rows and appends them to the conversation the
    /// run holds.
    /// </summary>
    void ConversationChanged(string runId);

    /// <summary>
    /// The host's status changed.
    /// </summary>
    void StatusChanged();
}
