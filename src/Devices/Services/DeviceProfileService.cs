using System.ComponentModel.DataAnnotations;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Services;

/// <summary>
/// The server's editable, user-ordered profile list, held in memory. A <see cref="Changed"/>
/// subscriber is told of every change. The in-memory list starts out the defaults and can be
/// replaced wholesale (<see cref="ReplaceAll"/>). Reads are lock-free: every write swaps in a
/// new list.
/// </summary>
public sealed class DeviceProfileService
{
    /// <summary>
    /// volatile so a reader on another thread sees the latest swapped-in list; the list object
    /// itself is never mutated after publication.
    /// </summary>
    private volatile List<Profile> _profiles;

    public DeviceProfileService()
    {
        _profiles = DefaultProfiles().ToList();
    }

    public IReadOnlyList<Profile> Profiles => _profiles;
    public string PersistenceHint => "Open a project to add or edit devices: they are saved in its devices.json.";

    public Profile? FindById(string id) => _profiles.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// The evaluated validation list over every profile. Empty = valid;
    /// check-and-surface, never rejects a write.
    /// </summary>
    public IReadOnlyList<ValidationResult> GetErrors() => new DeviceList(_profiles).Check();

    /// <summary>
    /// An environment's members, resolved by id in list order; a dangling id is dropped, a plain
    /// device resolves to nothing.
    /// </summary>
    public IReadOnlyList<DeviceProfile> MembersOf(Profile profile)
    {
        if (profile is not EnvironmentProfile environment)
        {
            return Array.Empty<DeviceProfile>();
        }

        var members = new List<DeviceProfile>();
        members.AddRange(environment.Members.Select(FindById).OfType<DeviceProfile>());
        return members.AsReadOnly();
    }

    /// <summary>
    /// Fires (synchronously, on the writing caller's thread) after every mutation.
    /// </summary>
    public event Action? Changed;

    public void Add(Profile profile)
    {
        // Snapshot once so the duplicate check and the copy work on the same list. Two concurrent
        // writers can still both read this and one swap loses the other's change.
        List<Profile> current = _profiles;
        // Ids must stay unique: FindById returns only the first match.
        if (current.Any(p => p.Id == profile.Id))
        {
            throw new ArgumentException($"A profile with id '{profile.Id}' already exists.");
        }

        var updated = new List<Profile>(current);
        updated.Add(profile);
        _profiles = updated;
        Changed?.Invoke();
    }

    public void Update(string id, Profile profile)
    {
        List<Profile> current = _profiles;
        // An unknown id is ignored silently and fires no Changed. The replacement's own Id is not
        // checked, so it can differ from id or collide with another profile.
        int index = current.FindIndex(p => p.Id == id);
        if (index < 0)
        {
            return;
        }

        var updated = new List<Profile>(current);
        updated[index] = profile;
        _profiles = updated;
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes the profile; an unknown id changes nothing.
    /// </summary>
    public void Remove(string id)
    {
        List<Profile> current = _profiles;
        var updated = current.Where(p => p.Id != id).ToList();
        // Equal counts mean nothing matched, so no swap and no Changed event.
        if (updated.Count == current.Count)
        {
            return;
        }

        _profiles = updated;
        Changed?.Invoke();
    }

    /// <summary>Atomically (with respect to readers) replaces the whole list — the reconcile.</summary>
    public void ReplaceAll(IEnumerable<Profile> profiles)
    {
        // Copied into a fresh list so later changes to the caller's collection cannot reach
        // readers. Duplicate ids are not rejected here.
        _profiles = new List<Profile>(profiles);
        Changed?.Invoke();
    }

    /// <summary>Reorders by id; ids not named keep their relative order at the end.</summary>
    public void Reorder(IReadOnlyList<string> orderedIds)
    {
        // Always fires Changed, even when the order comes out unchanged.
        _profiles = ApplyOrder(_profiles, orderedIds).ToList();
        Changed?.Invoke();
    }

    public static IReadOnlyList<Profile> ApplyOrder(
        IReadOnlyList<Profile> profiles,
        IReadOnlyList<string> orderedIds)
    {
        // On duplicate ids in the input, the first profile with that id is the one a named id places.
        var byId = new Dictionary<string, Profile>();
        foreach (Profile profile in profiles)
        {
            byId.TryAdd(profile.Id, profile);
        }

        var ordered = new List<Profile>(profiles.Count);
        foreach (string id in orderedIds)
        {
            // Remove rather than lookup, so an id named twice is placed only once and unknown ids
            // are skipped. Example: profiles a,b,c with ids [c,x,c] gives c,a,b.
            if (byId.Remove(id, out Profile? profile))
            {
                ordered.Add(profile);
            }
        }

        // Whatever has not been placed yet was not named; walking the original list keeps those in
        // their original relative order.
        foreach (Profile profile in profiles.Where(p => !ordered.Any(o => ReferenceEquals(o, p))))
        {
            ordered.Add(profile);
        }

        return ordered;
    }

    /// <summary>
    /// Factory defaults: the local computer, agent on localhost.
    /// </summary>
    public static IEnumerable<Profile> DefaultProfiles() =>
    [
        new DeviceProfile
        {
            // The agent address is fixed at localhost port 23000.
            Kind = "agent-os",
            Id = "local",
            Name = "This computer",
            Description = "The machine you're using right now.",
            Icon = "laptop",
            Client = new AgentOSClientSpec("localhost", AgentOSClientSpec.DefaultControllerPort),
        },
    ];

}
