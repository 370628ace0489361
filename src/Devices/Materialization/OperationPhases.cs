using BridaVan.Devices.Declarations.Provisioning;

namespace BridaVan.Devices.Materialization;

/// <summary>
/// One run of an <see cref="InstanceOperation"/> as its caller sees it: the phase it is in, its
/// detail and heartbeat lines (as <see cref="ProvisionProgress"/>), and each phase's time limit —
/// the spec's declared budget for (operation, phase), else the phase's default.
/// </summary>
/// <param name="provider">The provisioner running it, named in a timeout.</param>
/// <param name="subject">What it runs on ("'Pixel_9'"), named in a timeout.</param>
/// <param name="operation">The operation being run.</param>
/// <param name="timeouts">The spec's declared budgets, if any.</param>
/// <param name="progress">Where the progress goes.</param>
public sealed class OperationPhases(
    string provider,
    string subject,
    InstanceOperation operation,
    PhaseTimeouts? timeouts,
    IProgress<ProvisionProgress>? progress = null)
{
    /// <summary>The operation being run.</summary>
    public InstanceOperation Operation => operation;

    /// <summary>The phase entered last; null before the first.</summary>
    public InstancePhase? Current { get; private set; }

    /// <summary>How long <paramref name="phase"/> may take in this operation.</summary>
    public TimeSpan Limit(InstancePhase phase)
        => timeouts?.Ms(operation.Id, phase.Id) is { } ms ? TimeSpan.FromMilliseconds(ms) : phase.DefaultTimeout;

    /// <summary>Moves to <paramref name="phase"/> and reports its label.</summary>
    public void Enter(InstancePhase phase, string? detail = null)
    {
        Current = phase;
        progress?.Report(new ProvisionProgress(phase.Label, detail));
    }

    /// <summary>Reports a detail line of the current phase, with a percentage when known.</summary>
    public void Detail(string detail, int? percent = null)
        => progress?.Report(new ProvisionProgress(Current?.Label ?? operation.Label, detail, percent));

    /// <summary>Reports that the current phase is still alive (elapsed time, what it waits for).</summary>
    public void Heartbeat(string detail) => Detail(detail);

    /// <summary>Passes a progress report through as it is.</summary>
    public void Report(ProvisionProgress report) => progress?.Report(report);

    /// <summary>The failure of a phase that ran past its limit, with the phase's hint.</summary>
    public TimeoutException TimedOut(InstancePhase phase)
        => new($"{phase.Label.TrimEnd('…')} {subject} did not finish within {Describe(Limit(phase))} ({provider}, {operation.Id}/{phase.Id})."
               + (phase.Hint is { } hint ? " " + hint : ""));

    /// <summary>
    /// Enters <paramref name="phase"/> and runs <paramref name="work"/> within the phase's limit;
    /// its result is returned as it is. Running past the limit throws <see cref="TimedOut"/>.
    /// </summary>
    public async Task<T> RunAsync<T>(InstancePhase phase, string? detail, Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken)
    {
        Enter(phase, detail);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(Limit(phase));
        try
        {
            return await work(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw TimedOut(phase);
        }
    }

    /// <inheritdoc cref="RunAsync{T}"/>
    public Task RunAsync(InstancePhase phase, string? detail, Func<CancellationToken, Task> work, CancellationToken cancellationToken)
        => RunAsync<bool>(phase, detail, async token =>
        {
            await work(token).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    private static string Describe(TimeSpan span)
        => span.TotalMinutes >= 1 ? $"{span.TotalMinutes:0.#} min" : $"{span.TotalSeconds:0.#} s";
}
