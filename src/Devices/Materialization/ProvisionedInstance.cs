using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using static BridaVan.Devices.Declarations.DeviceRef;

namespace BridaVan.Devices.Materialization;

/// <summary>
/// The shared body of a provider's instance: its observed state, the operation running on it,
/// the legal moves its provider declares (<see cref="DeclaredOperations"/>), and the run of
/// each through the provider's create/start/stop/delete steps. A provider supplies only the
/// steps (the <c>…CoreAsync</c> methods).
/// </summary>
public abstract class ProvisionedInstance : IInstance
{
    private readonly string _provisioner;
    private readonly ProvisionSpec? _spec;
    private readonly TimeProvider _clock;
    /// <summary>
    /// _gate keeps State, CurrentOperation, ObservedAt and Detail consistent with one another;
    /// Changed is always raised outside it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>An instance resolved from a spec; its state is unknown until it is observed.</summary>
    protected ProvisionedInstance(string provisioner, ProvisionSpec spec, DeviceRef declared, CreatedBy createdBy, TimeProvider? clock = null)
    {
        _provisioner = provisioner;
        _spec = spec;
        _clock = clock ?? TimeProvider.System;
        Ref = declared;
        CreatedBy = createdBy;
        Lifecycle = spec.Lifecycle;
    }

    /// <summary>An instance rebuilt from its durable lease, with what it exported then.</summary>
    protected ProvisionedInstance(ProvisionLease lease, TimeProvider? clock = null)
    {
        _provisioner = lease.Provisioner;
        _spec = lease.LaunchedWith;
        _clock = clock ?? TimeProvider.System;
        Ref = lease.Instance;
        CreatedBy = lease.CreatedBy;
        // A lease saved without a launch spec reuses the instance under the lease's policy; Create
        // and Start then throw from SpecOrThrow.
        Lifecycle = lease.LaunchedWith?.Lifecycle ?? new Lifecycle(CreatePolicy.Reuse, lease.Policy);
        // The restored exports let EnsureExportAsync skip starting the instance again.
        ClientSpecs = lease.Exported;
    }

    public DeviceRef Ref { get; private set; }

    /// <summary>The provider's handle (AVD name, simulator name, VM id); null while the ref names no instance yet.</summary>
    public string Handle => (Ref as InstanceRef)?.InstanceId!;

    public Lifecycle Lifecycle { get; }

    public CreatedBy CreatedBy { get; }

    public Spec LaunchedWith => _spec!;

    public IReadOnlyList<ClientSpec> ClientSpecs { get; private set; } = [];

    public IReadOnlyList<InstanceSecret> Secrets { get; private set; } = [];

    public InstanceState State { get; private set; } = InstanceState.Unknown;

    public DateTimeOffset? ObservedAt { get; private set; }

    public InstanceOperation? CurrentOperation { get; private set; }

    public InstanceDetail Detail { get; private set; } = new(null, []);

    public event Action? Changed;

    public IReadOnlyList<InstanceOperation> Operations => DeclaredOperations;

    /// <summary>The operations the provider declares for this kind of instance.</summary>
    protected abstract IReadOnlyList<InstanceOperation> DeclaredOperations { get; }

    /// <summary>Creates the instance; returns its handle.</summary>
    protected abstract Task<string> CreateCoreAsync(ProvisionSpec spec, OperationPhases phases, CancellationToken cancellationToken);

    /// <summary>Starts it; returns what it exports.</summary>
    protected abstract Task<InstanceExport> StartCoreAsync(InstanceRef instance, ProvisionSpec spec, OperationPhases phases, CancellationToken cancellationToken);

    protected abstract Task StopCoreAsync(InstanceRef instance, OperationPhases phases, CancellationToken cancellationToken);

    protected abstract Task DeleteCoreAsync(InstanceRef instance, OperationPhases phases, CancellationToken cancellationToken);

    /// <summary>Reads the state the provider sees now.</summary>
    protected abstract Task<InstanceState> ReadCoreAsync(InstanceRef instance, CancellationToken cancellationToken);

    /// <summary>What is known about it besides its state; nothing unless the provider says more.</summary>
    protected virtual Task<InstanceDetail> InspectCoreAsync(InstanceRef instance, InstanceState state, CancellationToken cancellationToken)
        => Task.FromResult(Detail);

    /// <summary>Renames it; a provider that cannot says so.</summary>
    protected virtual Task RenameCoreAsync(InstanceRef instance, string newName, CancellationToken cancellationToken)
        => throw new NotSupportedException($"{_provisioner} instances cannot be renamed.");

    public async Task RecheckAsync(CancellationToken cancellationToken = default)
    {
        // A ref that names no instance yet (before a create gives it a handle): nothing exists.
        if (Ref is not InstanceRef instance)
        {
            lock (_gate)
            {
                // Even with no instance, an operation in flight (a create) keeps its transition
                // state.
                if (CurrentOperation is null)
                    State = InstanceState.Absent;
                ObservedAt = _clock.GetUtcNow();
            }

            // Raised outside the lock, so handlers such as WaitUntilAsync's CanInvoke check can
            // take the gate.
            Changed?.Invoke();
            return;
        }

        // The provider reads run outside the lock because they may be slow; only the result is
        // applied under it.
        var state = await ReadCoreAsync(instance, cancellationToken).ConfigureAwait(false);
        var detail = await InspectCoreAsync(instance, state, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            // A running operation owns the state; the observation waits for it to end.
            if (CurrentOperation is null)
                State = state;
            // Detail and ObservedAt update even while an operation owns the state.
            Detail = detail;
            ObservedAt = _clock.GetUtcNow();
        }

        Changed?.Invoke();
    }

    public async Task EnsureExportAsync(CancellationToken cancellationToken = default)
    {
        // This runs at most until exports exist, and only for a running or exporting instance; it
        // is not an operation, so CurrentOperation and State stay as they are.
        if (ClientSpecs.Count > 0 || State is not (InstanceState.Running or InstanceState.Exporting))
            return;
        // Start must be declared because its phases give the step its limits.
        var start = Declared(InstanceOperations.Start) ?? throw new InvalidOperationException($"{_provisioner} declares no start.");
        var export = await StartCoreAsync(InstanceRefOrThrow(), SpecOrThrow(), PhasesFor(start, null), cancellationToken).ConfigureAwait(false);
        Export(export);
        Changed?.Invoke();
    }

    public async Task RenameAsync(string newName, CancellationToken cancellationToken = default)
    {
        var instance = InstanceRefOrThrow();
        await RenameCoreAsync(instance, newName, cancellationToken).ConfigureAwait(false);
        // The new name becomes the instance id; the rename runs without the gate or an operation.
        Ref = ForInstance(instance.Profile, instance.Provisioner, newName);
        Changed?.Invoke();
    }

    public InstanceOperation? Declared(string operationId) => DeclaredOperations.FirstOrDefault(o => o.Id == operationId);

    public TimeSpan LimitOf(InstanceOperation operation)
    {
        var phases = PhasesFor(operation, null);
        // The limit is the sum of the phase limits: phases of 30 s and 90 s give 2 minutes.
        return operation.Phases.Aggregate(TimeSpan.Zero, (sum, phase) => sum + phases.Limit(phase));
    }

    public bool CanInvoke(InstanceOperation operation)
    {
        lock (_gate)
            return CurrentOperation is null && operation.From.Contains(State);
    }

    public Task WaitForAsync(InstanceOperation operation, TimeSpan timeout, CancellationToken cancellationToken = default)
        => WaitUntilAsync(() => CanInvoke(operation), timeout, cancellationToken);

    public Task WaitForSettledAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        => WaitUntilAsync(() => CurrentOperation is null, timeout, cancellationToken);

    public async Task InvokeOperationAsync(InstanceOperation operation, IProgress<ProvisionProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The check and the claim happen under one lock, so of two concurrent callers the second
        // gets "busy".
        lock (_gate)
        {
            if (CurrentOperation is { } running)
                throw new InvalidOperationException($"{Ref.Value} is busy: {running.Label} runs.");
            if (!operation.From.Contains(State))
                throw new InvalidOperationException($"{operation.Label} cannot run on {Ref.Value} while it is {State}.");
            CurrentOperation = operation;
            // The state moves to the transition state before any provider step runs.
            State = operation.Transition;
        }

        Changed?.Invoke();
        var phases = PhasesFor(operation, progress);
        try
        {
            switch (operation.Id)
            {
                case InstanceOperations.Create:
                    var handle = await CreateCoreAsync(SpecOrThrow(), phases, cancellationToken).ConfigureAwait(false);
                    // After a create, Ref turns from a profile-only ref into an instance ref
                    // carrying the new handle.
                    Ref = ForInstance(Ref.Profile, _provisioner, handle);
                    break;
                case InstanceOperations.Start:
                    Export(await StartCoreAsync(InstanceRefOrThrow(), SpecOrThrow(), phases, cancellationToken).ConfigureAwait(false));
                    break;
                case InstanceOperations.Stop:
                    await StopCoreAsync(InstanceRefOrThrow(), phases, cancellationToken).ConfigureAwait(false);
                    // A stopped or deleted instance exports nothing, so exports and secrets are
                    // cleared.
                    Export(new InstanceExport([], []));
                    break;
                case InstanceOperations.Delete:
                    await DeleteCoreAsync(InstanceRefOrThrow(), phases, cancellationToken).ConfigureAwait(false);
                    Export(new InstanceExport([], []));
                    break;
                default:
                    throw new NotSupportedException($"{_provisioner} has no step for '{operation.Id}'.");
            }

            // On success the instance settles to the operation's first target state.
            Settle(operation.To[0]);
        }
        catch
        {
            // What the provider sees now is the truth after a failure; unreadable, it is an error.
            InstanceState after;
            // CancellationToken.None lets the state still be read after a cancelled operation;
            // with no instance (a failed create) the state is Error.
            try { after = Ref is InstanceRef instance ? await ReadCoreAsync(instance, CancellationToken.None).ConfigureAwait(false) : InstanceState.Error; }
            catch (Exception ex) when (Boundary.Tolerates(ex)) { after = InstanceState.Error; }
            Settle(after);
            // The original failure is rethrown after the state has settled.
            throw;
        }
    }

    private void Settle(InstanceState state)
    {
        // Clearing CurrentOperation together with State lets waiters see both change at once.
        lock (_gate)
        {
            State = state;
            ObservedAt = _clock.GetUtcNow();
            CurrentOperation = null;
        }

        Changed?.Invoke();
    }

    private void Export(InstanceExport export)
    {
        ClientSpecs = export.ClientSpecs;
        Secrets = export.Secrets;
    }

    private OperationPhases PhasesFor(InstanceOperation operation, IProgress<ProvisionProgress>? progress)
        => new(_provisioner, $"'{Handle ?? Ref.Value}'", operation, _spec?.TimeoutMs, progress);

    private InstanceRef InstanceRefOrThrow()
        => Ref as InstanceRef ?? throw new InvalidOperationException($"{Ref.Value} names no instance yet.");

    private ProvisionSpec SpecOrThrow()
        => _spec ?? throw new InvalidOperationException($"{Ref.Value} has no provision spec to run with.");

    private async Task WaitUntilAsync(Func<bool> done, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so a waiter never resumes inside the Changed invoker
        // (Settle, InvokeOperationAsync).
        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged()
        {
            if (done())
                changed.TrySetResult();
        }

        // The handler subscribes before the first check, so a change between the check and the
        // subscription is not missed.
        Changed += OnChanged;
        try
        {
            if (done())
                return;
            // Timing runs on _clock, so a fake TimeProvider controls the limit; cancellation still
            // throws.
            await changed.Task.WaitAsync(timeout, _clock, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The wait ends at its limit without starting anything; the caller looks again.
        }
        finally
        {
            Changed -= OnChanged;
        }
    }
}
