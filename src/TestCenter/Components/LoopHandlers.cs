using System.Reflection;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Per-item event-handler delegates for loop-rendered components. Each delegate is created once per
/// item and handler method and cached here, so every render hands out the same instance.
/// </summary>
public sealed class LoopHandlers
{
    /// <summary>
    /// Keyed on the item and the handler's MethodInfo, not the handler instance, so a new lambda
    /// each render still hits the cache. Entries are never evicted, so the cache grows with every
    /// distinct item for the life of this instance.
    /// </summary>
    private readonly Dictionary<(object Item, MethodInfo Method), Delegate> _cache = new();

    public Func<Task> For<TItem>(TItem item, Func<TItem, Task> handler) =>
        (Func<Task>)Get((item!, handler.Method), () => new Func<Task>(() => handler(item)));

    public Action For<TItem>(TItem item, Action<TItem> handler) =>
        (Action)Get((item!, handler.Method), () => new Action(() => handler(item)));

    public Func<TArgs, Task> For<TItem, TArgs>(TItem item, Func<TItem, TArgs, Task> handler) =>
        (Func<TArgs, Task>)Get((item!, handler.Method), () => new Func<TArgs, Task>(e => handler(item, e)));

    public Action<TArgs> For<TItem, TArgs>(TItem item, Action<TItem, TArgs> handler) =>
        (Action<TArgs>)Get((item!, handler.Method), () => new Action<TArgs>(e => handler(item, e)));

    private Delegate Get((object Item, MethodInfo Method) key, Func<Delegate> create)
    {
        if (!_cache.TryGetValue(key, out var delegateInstance))
        {
            delegateInstance = create();
            _cache[key] = delegateInstance;
        }

        return delegateInstance;
    }
}
