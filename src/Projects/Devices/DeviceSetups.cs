using System.Collections.Concurrent;
using System.Linq;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Projects.Devices;

/// <summary>
/// Runs the setup operations of this machine's devices: reports each setup's state and starts
/// the operations it offers, asking the user first where an operation needs it.
/// </summary>
public sealed class DeviceSetups(IEnumerable<ISetup> setups)
{
    /// <summary>
    /// Copied once so that enumerating a lazy source cannot yield different setups on later calls.
    /// </summary>
    private readonly IReadOnlyList<ISetup> _setups = new List<ISetup>(setups);
    /// <summary>
    /// One progress tap per setup id, reused across operations and reset at each start.
    /// </summary>
    private readonly ConcurrentDictionary<string, SetupRun> _runs = new(StringComparer.Ordinal);

    /// <summary>
    /// What each setup says now. A check that has not run yet runs here; anything already
    /// known is answered without touching the operating system again.
    /// </summary>
    public async Task<IReadOnlyList<DeviceSetupState>> ReadAsync(
        bool recheck = false,
        CancellationToken cancellationToken = default
    )
    {
        // Checks run one after another, not in parallel; without recheck only setups never checked
        // are touched.
        foreach (var setup in _setups.Where(s => recheck || s.Status is SetupStatus.Unchecked))
            await setup.RecheckAsync(cancellationToken).ConfigureAwait(false);

        var states = new List<DeviceSetupState>();
        states.AddRange(_setups.Select(StateOf));
        return states;
    }

    /// <summary>
    /// Starts the operation the client named and answers for it at once — the progress the
    /// operation reports afterwards is what <see cref="StateOf"/> carries back later.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The setup offers no such operation now.
    /// </exception>
    /// <exception cref="ProjectOperationException">
    /// The setup is unknown, or the operation needs the user's consent and the client cannot
    /// ask the user (<see cref="UserApproval"/>).
    /// </exception>
    public async Task<DeviceSetupState> StartAsync(
        string setupId,
        string operationId,
        UserApproval approval,
        CancellationToken cancellationToken = default
    )
    {
        var setup = await FindAsync(setupId, cancellationToken).ConfigureAwait(false);
        var operation = Offered(setup, operationId);
        // Stopping needs no consent and no progress tap, and it is awaited rather than left
        // running.
        if (operation.Id == "stop")
        {
            await setup.InvokeOperationAsync(operation, null, cancellationToken).ConfigureAwait(false);
            return StateOf(setup);
        }

        var question = QuestionOf(operation);
        if (operation.RequiresConsent && !approval.CanAskTheUser)
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.ConfirmationRequired,
                $"{operation.Label} accepts a licence on the user's behalf, which only the user"
                    + " can do, and confirm=true does not count for it. The user does it in"
                    + " BridaVan Desktop → Settings → AgentOS, or through a client that can ask"
                    + " the user."
            );
        }

        // Returns only if the approval confirms; otherwise it is expected to end the call before
        // the operation starts.
        await approval.ConfirmAsync(question, cancellationToken).ConfigureAwait(false);

        // The user agreed; everything after it is the setup's own lifecycle.
        _ = ObserveAsync(
            setup.InvokeOperationAsync(
                operation,
                Run(setup.SetupId),
                CancellationToken.None
            )
        );
        return StateOf(setup);
    }

    /// <summary>
    /// Starts <paramref name="operationId"/> and waits for it to be done, cancelling when
    /// <paramref name="cancellationToken"/> does.
    /// </summary>
    public async Task RunAsync(
        string setupId,
        string operationId,
        CancellationToken cancellationToken = default
    )
    {
        var setup = await FindAsync(setupId, cancellationToken).ConfigureAwait(false);
        await setup.InvokeOperationAsync(
                Offered(setup, operationId),
                Run(setup.SetupId),
                cancellationToken
            )
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The question the user is asked before <paramref name="operation"/> runs; for an
    /// operation that needs consent it says the licence is accepted on their behalf.
    /// </summary>
    public static string QuestionOf(SetupOperation operation)
    {
        var question = operation.Label + " on this computer? " + operation.Blurb;
        return operation.RequiresConsent
            ? question + " Saying yes accepts the licence on your behalf."
            : question;
    }

    /// <summary>The progress tap for <paramref name="setupId"/>, reset for the operation now running.</summary>
    private SetupRun Run(string setupId)
    {
        // Restart clears the previous operation's last report so StateOf shows none until this one
        // reports.
        var run = _runs.GetOrAdd(setupId, static _ => new SetupRun());
        run.Restart();
        return run;
    }

    /// <summary>
    /// The setup as the client is told: the progress it reports while busy
    /// (<see cref="ISetup.Status"/>), otherwise the last progress its operation reported.
    /// </summary>
    private DeviceSetupState StateOf(ISetup setup) =>
        new(
            setup.SetupId,
            setup.Label,
            setup.Purpose,
            setup.Status,
            setup.Operations,
            (setup.Status as SetupStatus.Busy)?.Progress
                ?? (_runs.TryGetValue(setup.SetupId, out var run) ? run.Last : null)
        );

    private async Task<ISetup> FindAsync(string setupId, CancellationToken cancellationToken)
    {
        // Ids are compared ordinally after trimming the request, so " usb " finds "usb" but "USB"
        // does not.
        var setup =
            _setups.FirstOrDefault(s => s.SetupId == setupId.Trim())
            ?? throw ProjectOperationException.Refused(
                ProjectRefusal.SetupUnavailable,
                _setups.Count is 0
                    ? $"This computer has no setup '{setupId}'; it has none."
                    : $"This computer has no setup '{setupId}'."
                        + $" It has {string.Join(", ", _setups.Select(static s => s.SetupId))}."
            );
        // An unchecked setup offers no reliable operation list, so it is checked before the
        // operation is looked up.
        if (setup.Status is SetupStatus.Unchecked)
            await setup.RecheckAsync(cancellationToken).ConfigureAwait(false);
        return setup;
    }

    /// <summary>
    /// The named operation; never one not currently offered.
    /// </summary>
    private static SetupOperation Offered(ISetup setup, string operationId)
    {
        // Operations offered depend on the current status, so an id valid earlier may be refused
        // now.
        var operation = setup.Operations.FirstOrDefault(o => o.Id == operationId.Trim());
        if (operation is null)
        {
            throw new ArgumentException(
                setup.Operations.Count is 0
                    ? $"{setup.Label} offers no operation while it is {setup.Status}."
                    : $"{setup.Label} offers {string.Join(", ", setup.Operations.Select(static o => o.Id))}"
                        + $" while it is {setup.Status}, not '{operationId}'."
            );
        }

        return operation;
    }

    private static async Task ObserveAsync(System.Threading.Tasks.Task operation)
    {
        try
        {
            await operation.ConfigureAwait(false);
        }
        // Cancellation is how a setup's work is ordered to stop; every other failure is the
        // setup's own story to report — this runs on no one's request, so there is nothing to
        // re-throw it to.
        catch (OperationCanceledException) { }
        catch (Exception e) when (BridaVan.Shared.Boundary.Tolerates(e)) { }
    }

    /// <summary>The progress an operation last reported on this machine, read by <see cref="StateOf"/>.</summary>
    private sealed class SetupRun : IProgress<SetupProgress>
    {
        public SetupProgress? Last { get; private set; }

        public void Report(SetupProgress value) =>
            // One operation of a setup runs at a time, so the last report is the run's.
            Last = value;

        public void Restart() => Last = null;
    }
}
