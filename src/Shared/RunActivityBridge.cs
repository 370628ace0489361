namespace BridaVan.Shared;

/// <summary>
/// Between the run queue and the window: how many runs this process holds, and whether the window may close — a close
/// with runs under way or unsaved work is held, and <see cref="CloseRequested"/> asks the app to confirm it.
/// </summary>
public sealed class RunActivityBridge
{
    private int _activeRuns;
    private volatile bool _closeAllowed;

    /// <summary>Runs held by this process's queue that have not ended.</summary>
    public int ActiveRuns => Volatile.Read(ref _activeRuns);

    public bool HasActiveRuns => ActiveRuns > 0;

    /// <summary>Says whether there is unsaved work that a close would lose.</summary>
    public Func<bool>? UnsavedWorkProbe { get; set; }

    /// <summary>Raised when a close was held and waits for the person's answer.</summary>
    public event Action? CloseRequested;

    public void RunEnqueued() => Interlocked.Increment(ref _activeRuns);

    public void RunEnded()
    {
        if (Interlocked.Decrement(ref _activeRuns) < 0) Interlocked.Exchange(ref _activeRuns, 0);
    }

    /// <summary>Whether the window may close now; when not, the close is held and <see cref="CloseRequested"/> raised.</summary>
    public bool TryRequestClose()
    {
        if (_closeAllowed) return true;
        if (!HasActiveRuns && !(UnsavedWorkProbe?.Invoke() ?? false)) return true;
        CloseRequested?.Invoke();
        return false;
    }

    /// <summary>The person confirmed: the next close goes ahead.</summary>
    public void AllowClose() => _closeAllowed = true;
}
