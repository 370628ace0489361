namespace BridaVan.Devices.Declarations;

/// <summary>
/// An environment: names the devices acting together.
/// </summary>
public sealed record EnvironmentProfile : Profile
{
    /// <summary>The devices it composes, by name — plain strings, so the shape
    /// survives serialization untouched.</summary>
    public required IReadOnlyList<string> Members { get; init; }

    /// <summary>
    /// Everything wrong with this environment, against a lookup by name.
    /// Empty when it is sound; every problem otherwise, all at once.
    /// </summary>
    /// <param name="find">Looks a member up by id.</param>
    /// <param name="discardStalePrompt">Validate as if the environment's device prompt were gone; the checks here read no prompt, so the answer is the same.</param>
    public IReadOnlyList<string> Validate(Func<string, Profile?> find, bool discardStalePrompt = false)
    {
        var fault = new List<string>();

        if (Members.Count == 0)
        {
            fault.Add("An environment needs at least one device.");
            // Returning early here is what keeps an empty group from reporting nothing else, since
            // every later check works over Members.
            return fault;
        }

        var duplicates = Members.GroupBy(m => m, StringComparer.Ordinal)
                                .Where(g => g.Count() > 1)
                                .Select(g => g.Key).ToList();
        if (duplicates.Count > 0)
        {
            fault.Add("A device can be in an environment only once: "
                    + string.Join(", ", duplicates) + ".");
        }

        var missing = Members.Where(m => find(m) is null)
                             .Distinct(StringComparer.Ordinal).ToList();
        if (missing.Count > 0)
        {
            fault.Add("These devices do not exist: " + string.Join(", ", missing) + ".");
        }

        // Resolving distinct names means a repeated or missing member is reported once above and
        // never counted twice in the checks below.
        var resolved = Members.Distinct(StringComparer.Ordinal)
                              .Select(find).OfType<Profile>().ToList();
        var nested = resolved.OfType<EnvironmentProfile>().Select(e => e.Id).ToList();
        var devices = resolved.OfType<DeviceProfile>().ToList();

        if (nested.Count > 0)
        {
            fault.Add("An environment cannot contain an environment: "
                    + string.Join(", ", nested) + ".");
        }

        var noMode = devices.Where(m => m.Client is Specs.CompanionClientSpec)
                            .Select(m => m.Id).ToList();
        if (noMode.Count > 0)
        {
            fault.Add("A companion device cannot be part of an environment: "
                    + string.Join(", ", noMode) + ".");
        }

        // The pool checks run only when every resolved device is an AgentOS client and there are
        // at least two; a single device or any mixed group skips them.
        if (devices.Count > 1 && devices.All(m => m.Client is Specs.AgentOSClientSpec))
        {
            fault.AddRange(ComputerPoolViolations(devices));
        }

        return fault;
    }

    /// <summary>What makes a pool of computers impossible — every one of them.</summary>
    /// <param name="members">The member profiles, exclusively AgentOS clients.</param>
    private static IEnumerable<string> ComputerPoolViolations(List<DeviceProfile> members)
    {
        // The cast holds only because the caller has already checked that every member is an
        // AgentOS client.
        var endpoints = members.Select(m =>
                                        (m.Name, Client: (Specs.AgentOSClientSpec)m.Client!))
                               .ToList();

        // The SDK's local surface is one computer by definition — it drives a single
        // OS. Two local members would both act on that same OS, which a pool cannot mean.
        if (endpoints.Count(e => e.Client.Host.Length > 0 && e.Client.IsLoopback) > 1)
        {
            yield return "At most one device may be this computer (localhost): "
                         + "the SDK drives a single local computer.";
        }

        // The agent switches computers by name, so a name must never be able to
        // mean two of them.
        var names = endpoints.GroupBy(e => e.Item1.Trim(), StringComparer.OrdinalIgnoreCase)
                             .Where(g => g.Count() > 1)
                             .Select(g => g.Key).ToList();
        if (names.Count > 0)
        {
            yield return "The agent switches computers by name, so the device names must "
                         + "differ: " + string.Join(", ", names) + ".";
        }

        // Two members at one endpoint would share that controller.
        var endpointsTaken = endpoints.Where(e => e.Client.Host.Length > 0)
                                      .Select(e => $"{(e.Client.IsLoopback ? "localhost" : e.Client.Host)}:{e.Client.Port}");
        // Loopback hosts all collapse to "localhost", so two loopback members on the same port
        // collide even when spelled differently.
        var collisions = endpointsTaken.GroupBy(e => e, StringComparer.OrdinalIgnoreCase)
                                       .Where(g => g.Count() > 1)
                                       .Select(g => g.Key).ToList();
        if (collisions.Count > 0)
        {
            yield return "Two devices reach the same controller: "
                         + string.Join(", ", collisions) + ".";
        }
    }
}
