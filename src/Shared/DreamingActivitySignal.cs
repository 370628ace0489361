namespace BridaVan.Shared;

/// <summary>
/// Raises Changed only on actual transitions of HasAction; listeners run synchronously on the
/// setter's thread.
/// </summary>
public sealed class DreamingActivitySignal
{
    private bool _hasAction;

    public bool HasAction {
        get => _hasAction;
        set {
            // Repeated sets with the same value raise no event.
            if (_hasAction == value) return;
            _hasAction = value;
            Changed?.Invoke();
        }
    }

    public event Action? Changed;
}
