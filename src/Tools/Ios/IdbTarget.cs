namespace BridaVan.Tools.Ios;

/// <summary>
/// A target (simulator or device) the on-Mac idb_companion can reach. Modeled from
/// <c>idb_companion --list 1</c> output minus anything the Agent-OS model does not need.
/// </summary>
public sealed record IdbTarget(
    string Udid,
    string Name,
    string State,
    string OsVersion,
    string TargetType,
    string Architecture)
{
    /// <summary>
    /// Both checks ignore case, so "simulator" or "BOOTED" in the listing still match.
    /// </summary>
    public bool IsSimulator =>
        string.Equals(TargetType, "Simulator", StringComparison.OrdinalIgnoreCase);

    public bool IsBooted => string.Equals(State, "Booted", StringComparison.OrdinalIgnoreCase);
}
