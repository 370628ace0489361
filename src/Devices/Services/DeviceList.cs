using System.ComponentModel.DataAnnotations;
using BridaVan.Devices.Declarations;

namespace BridaVan.Devices.Services;

/// <summary>
/// Every profile you can connect to, with ids that stay unique.
///
/// Two profiles might share an id, and the id is the only thing the rest of
/// the program can point at. So the first of them keeps the id, and the others
/// are renamed until they don't clash, in a way that stays the same from one
/// start-up to the next.
/// </summary>
public sealed class DeviceList : IValidatableObject
{
    public DeviceList(IReadOnlyList<Profile> profiles) => Profiles = profiles;

    public IReadOnlyList<Profile> Profiles { get; }

    /// Everything wrong with the list.
    public IReadOnlyList<ValidationResult> Check()
    {
        List<ValidationResult> results = [];
        // Validate below supplies the duplicate-id errors; the return value is dropped because the
        // filled list already says whether anything failed.
        _ = Validator.TryValidateObject(this, new ValidationContext(this), results, validateAllProperties: true);
        return results;
    }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Ids compare ordinally, so "Phone" and "phone" count as two ids, not a clash.
        Dictionary<string, Profile> earlier = new(StringComparer.Ordinal);

        for (int index = 0; index < Profiles.Count; index++)
        {
            Profile profile = Profiles[index];
            // Each later copy is reported against the first profile holding that id, so three
            // profiles sharing one id give two errors.
            if (earlier.TryGetValue(profile.Id, out Profile? first)) { yield return new DuplicateProfileIdError(index, profile.Id, profile.Name, first.Name); continue; }

            earlier[profile.Id] = profile;
        }
    }

    /// The list with every profile under an id of its own.
    public IReadOnlyList<Profile> WithUniqueIds()
    {
        // Seeded with every id in the list, later ones too, so a new name never takes an id a
        // later profile already uses.
        HashSet<string> taken = Profiles.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        HashSet<string> assigned = new(StringComparer.Ordinal);
        List<Profile> unique = new(Profiles.Count);

        foreach (Profile profile in Profiles)
        {
            // Only the first profile with an id keeps it; a profile that merely looks renamed,
            // such as "a-2", keeps its own id too.
            if (assigned.Add(profile.Id)) { unique.Add(profile); continue; }

            // With "a", "a", "a-2" listed, the second "a" skips "a-2" and becomes "a-3".
            int suffix = FirstSuffix;
            while (taken.Contains($"{profile.Id}-{suffix}")) suffix++;

            string renamed = $"{profile.Id}-{suffix}"; // kept across start-ups, so something stored remains the same to us
            // Added so the next duplicate of the same id moves on, for example to "a-4".
            _ = taken.Add(renamed);
            unique.Add(profile with { Id = renamed });
        }

        return unique;
    }

    // The first profile keeps the bare id, so the first renamed one is "-2".
    private const int FirstSuffix = 2;
}

/// Two profiles are trying to take the same id.
public sealed class DuplicateProfileIdError(int index, string profileId, string profileName, string firstName)
    : ValidationResult($"Profile #{index + 1} “{profileName}” uses the id “{profileId}”, which the profile “{firstName}” already has."
                     + " Give each profile its own id, because we still use it to tell them apart — to everyone.",
                       new[] { nameof(DeviceList.Profiles) })
{
    public int Index { get; } = index;

    public string ProfileId { get; } = profileId;

    public string ProfileName { get; } = profileName;

    public string FirstName { get; } = firstName;
}
