namespace BridaVan.TestCenter.Services;

/// <summary>Who runs this project's triggers: this process, or hands over to the BridaVan Run Process.</summary>
public sealed class TriggerLease
{
    // Read from more than one thread.
    private readonly Lock _gate = new();
    private TriggerHolder _holder;
    private Func<TriggerEdit, CancellationToken, Task>? _saveRoute;

    /// <summary>
    /// The lease starts held here, with no save route, so saves go straight to disk until a
    /// hand-over.
    /// </summary>
    public TriggerLease(TriggerHolder thisProcess)
    {
        _holder = thisProcess;
        ThisProcess = thisProcess;
    }

    /// <summary>The holder that stands for this process.</summary>
    public TriggerHolder ThisProcess { get; }

    /// <summary>Who holds the triggers now.</summary>
    public TriggerHolder Holder
    {
        // A holder and a save route are always set together under the lock, so readers never see a
        // new holder with the old route.
        get { lock (_gate) return _holder; }
    }

    /// <summary>Whether this process is the one writing the schedule and watching the folders.</summary>
    public bool HeldHere => Holder == ThisProcess;

    /// <summary>The route saves go through while the Run Process holds the triggers; <see langword="null"/>
    /// when they are held here.</summary>
    public Func<TriggerEdit, CancellationToken, Task>? SaveRoute
    {
        get { lock (_gate) return _saveRoute; }
    }

    /// <summary>Fires when the holder changes, on the thread that changed it.</summary>
    public event Action? Changed;

    /// <summary>Hands the triggers to the Run Process, and routes saves through <paramref name="saveRoute"/>.</summary>
    public void HandOverToRunHost(Func<TriggerEdit, CancellationToken, Task> saveRoute) => Set(TriggerHolder.RunHost, saveRoute);

    /// <summary>Takes the triggers back to this process.</summary>
    public void TakeBack() => Set(ThisProcess, null);

    private void Set(TriggerHolder holder, Func<TriggerEdit, CancellationToken, Task>? saveRoute)
    {
        bool moved;
        lock (_gate)
        {
            // Changed is only raised when the holder really moves. A repeated hand-over still
            // replaces the save route, but it fires nothing.
            moved = _holder != holder;
            _holder = holder;
            _saveRoute = saveRoute;
        }

        // The event fires outside the lock, so a handler can read Holder or SaveRoute without
        // deadlocking on _gate.
        if (moved)
            Changed?.Invoke();
    }
}
