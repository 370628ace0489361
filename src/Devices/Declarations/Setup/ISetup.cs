namespace BridaVan.Devices.Declarations.Setup;

/// <summary>
/// One prerequisite set as a declared value: it starts <see cref="SetupStatus.Unchecked"/>, is settled by a
/// re-check, and offers the operations that can change it.
/// The surface's affordance is <see cref="Operations"/>.
/// </summary>
public interface ISetup
{
    /// <summary>
    /// The stable identity this setup reports under.
    /// </summary>
    string SetupId { get; }

    /// <summary>
    /// The short label the surface presents.
    /// </summary>
    string Label { get; }

    /// <summary>
    /// What the setup is for, one sentence.
    /// </summary>
    /// <remarks>
    /// Empty means the setup was constructed without one.
    /// </remarks>
    string Purpose { get; }

    /// <summary>
    /// The setup's current reading.
    /// </summary>
    SetupStatus Status { get; }

    /// <summary>
    /// When the setup last settled <see cref="Status"/>, or <see langword="null"/> if it has not done so yet.
    /// </summary>
    DateTimeOffset? ObservedAt { get; }

    /// <summary>
    /// Raised when a settled answer changes, when an operation starts, and once per forwarded progress sample.
    /// A subscriber is expected to read <see cref="Status"/> and <see cref="Operations"/> in the notification.
    /// </summary>
    event Action? Changed;

    /// <summary>
    /// Completes once no operation is running, at once if none is.
    /// </summary>
    Task WaitUntilIdleAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-derives <see cref="Status"/> from the prerequisites the setup is about.
    /// </summary>
    Task RecheckAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The operations that may be offered right now, in the order the surface gives them.
    /// </summary>
    IReadOnlyList<SetupOperation> Operations { get; }

    /// <summary>
    /// Runs <paramref name="operation"/>, reports as it goes, and completes once the work and its settling re-check
    /// have both finished.
    /// The stop operation cancels the running operation instead.
    /// </summary>
    Task InvokeOperationAsync(
        SetupOperation operation,
        IProgress<SetupProgress>? progress = null,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Whether <see cref="Status"/> is <see cref="SetupStatus.Present"/>.
    /// </summary>
    bool IsPresent => Status is SetupStatus.Present;
}
