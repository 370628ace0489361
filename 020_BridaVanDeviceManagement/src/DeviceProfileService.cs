using BridaVan.Drivers;
using BridaVan.Drivers.AgentOS.Profiles;

namespace BridaVan.DeviceManagement;

/// <summary>
/// Holds the known device profiles (saved registry profiles plus built-ins) and notifies on change.
/// There's no file persistence here.
/// </summary>
public sealed class DeviceProfileService
{
    /// <summary>
    /// Copy-on-write: every change builds a new list and swaps this reference, and no published
    /// list is changed afterwards. Readers of Profiles and FindById therefore see a whole snapshot.
    /// </summary>
    private volatile List<DeviceProfile> _profiles = new(DefaultProfiles());

    /// <summary>All known device profiles.</summary>
    public IReadOnlyList<DeviceProfile> Profiles => _profiles;

    /// <summary>Fires when the profile list changes. Unsubscribe (<c>-=</c>) when a view goes away — closures capture the view.</summary>
    public event Action? Changed;

    /// <summary>The profile with this id, or <c>null</c>.</summary>
    public DeviceProfile? FindById(string id) => _profiles.FirstOrDefault(p => p.Id == id);

    /// <summary>Add a new profile. Throws if the id already exists.</summary>
    public void Add(DeviceProfile profile)
    {
        var current = _profiles;
        // A duplicate id throws before the list changes or Changed fires.
        if (current.Any(p => p.Id == profile.Id))
            throw new ArgumentException($"A profile with id '{profile.Id}' already exists.");
        var updated = new List<DeviceProfile>(current) { profile };
        _profiles = updated;
        Changed?.Invoke();
    }

    /// <summary>Replace the profile with this id (no-op if absent).</summary>
    public void Update(string id, DeviceProfile profile)
    {
        var current = _profiles;
        var idx = current.FindIndex(p => p.Id == id);
        if (idx < 0)
            return;
        var updated = new List<DeviceProfile>(current);
        updated[idx] = profile;
        _profiles = updated;
        Changed?.Invoke();
    }

    /// <summary>Remove the profile with this id (no-op if absent). Disconnecting any live device is the caller's job.</summary>
    public void Remove(string id)
    {
        var current = _profiles;
        var updated = current.Where(p => p.Id != id).ToList();
        // An unchanged count means the id was absent, so this returns without firing Changed.
        // Every profile carrying the id is removed.
        if (updated.Count == current.Count)
            return;
        _profiles = updated;
        Changed?.Invoke();
    }

    /// <summary>Replace all profiles with an externally-loaded set (e.g. from disk on startup).</summary>
    public void ReplaceAll(IEnumerable<DeviceProfile> profiles)
    {
        // Copies the sequence, so later changes to the source don't reach the list. There is no
        // duplicate-id check here, and Changed fires even when the set is identical.
        _profiles = new List<DeviceProfile>(profiles);
        Changed?.Invoke();
    }

    /// <summary>The built-in pre-seeded into the registry: "This computer", the local standalone agent on port 23000.</summary>
    public static IEnumerable<DeviceProfile> DefaultProfiles() =>
    [
        new AgentOSStandaloneProfile { Id = "local", Name = "This computer", Description = "The machine you're using right now.", Icon = "laptop", Host = "localhost", Port = 23000, Display = new DisplayConfig { Id = 1 }, UserSession = new UserSessionConfig { Acquire = new CurrentConfig(), Mode = new ForegroundConfig() } },
    ];
}
