using static BridaVan.Devices.Declarations.DeviceRef;
using BridaVan.Persistence;

namespace BridaVan.Devices.Services;

/// <summary>The lock name for one instance. Both parts are URL-escaped, so neither input can spell a name that escapes the root
/// or merges two keys into one.</summary>
internal static class LockKeys {
    public static (string Provisioner, string InstanceId) Of(InstanceRef instance) => (
        Uri.EscapeDataString(instance.Provisioner),
        Uri.EscapeDataString(instance.InstanceId)
    );
}

/// <summary>
/// Cross-process instance locks: one lock file per instance, <c>&lt;root&gt;/&lt;provisioner&gt;/&lt;instance&gt;.lock</c>.
/// The open file is the hold; disposing it releases the lock.
/// </summary>
public sealed class FileInstanceLocks : IInstanceLocks {
    private readonly string _root;

    public FileInstanceLocks(string root) => _root = root;

    public IDisposable? TryAcquire(InstanceRef instance) => Open(LockKeys.Of(instance), _root);

    /// <summary>
    /// Path is root/provisioner/instance.lock; FileLock.TryAcquire returns null when the file is
    /// already held in DenyAll mode.
    /// </summary>
    private static FileStream? Open((string, string) key, string root) => FileLock.TryAcquire(
        Path.Combine(root, key.Item1, $"{key.Item2}.lock"),
        FileLockMode.Exclusive
    );
}

/// <summary>Instance locks that exclude within this process only — for tests, and when there's one hub.</summary>
public sealed class InProcessInstanceLocks : IInstanceLocks {
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);

    public IDisposable? TryAcquire(InstanceRef instance) => Take(LockKeys.Of(instance));

    private Release? Take((string, string) key) {
        // The '/' separator can't collide because both parts are escaped, so ("a/b","c") and
        // ("a","b/c") map to different ids.
        var id = $"{key.Item1}/{key.Item2}";
        lock (_held) {
            // Add returns false when the id is already held, so a second acquirer gets null
            // instead of waiting.
            if (!_held.Add(id)) {
                return null;
            }
        }
        // Removal takes the same lock as Add, so a release and a concurrent acquire of the same id
        // stay ordered.
        return new Release(() => {
            lock (_held) {
                _held.Remove(id);
            }
        });
    }

    private sealed class Release(Action release) : IDisposable {
        private Action? _release = release;
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke(); // a second Dispose can't free the hold again
    }
}
