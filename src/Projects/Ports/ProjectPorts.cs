namespace BridaVan.Projects.Ports;

/// <summary>What one configured device offers, and why it is busy where it is.</summary>
public sealed record DeviceAvailability(string Id, string Name, string? Kind, string? BusyReason);

/// <summary>
/// What a start knows beyond its target: the plan, a device the request pinned for this start,
/// where the file came from (SourceDetail), and a label beside the run's own context name.
/// All but the target are optional.
/// </summary>
public sealed record ProjectRunOrder(
    string Target,
    string? Plan,
    string? DeviceId,
    string? SourceDetail = null,
    string? Label = null);
/// <summary>
/// RunFolder is the name the run-report export takes to find the run again.
/// </summary>
public sealed record RunHandle(string RunId, string RunFolder);
