using BridaVan.Operations.Run.Models;

namespace BridaVan.Operations.Run.Services;

/// <summary>Which act of a conversation is the one in flight, the one the log lights up.</summary>
public static class ActiveActResolver
{
    /// <summary>
    /// None once the run is over. While it runs: the act the page names when it is one of the shown
    /// acts (an id that matches none lights nothing); without one, the latest act.
    /// </summary>
    public static int? Resolve(IReadOnlyList<GroupedAct> acts, int? activeActId, bool isRunning)
    {
        if (!isRunning || acts.Count == 0)
        {
            return null;
        }

        if (activeActId is { } id)
        {
            return acts.Any(a => a.Id == id) ? id : null;
        }

        return acts[^1].Id;
    }
}
