using System.Threading.Tasks;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>One evaluation pass over the trigger store.</summary>
public interface ITriggerPoller
{
    /// <summary>
    /// Each call does one pass for the project under projectRoot. Repeating it is up to the caller.
    /// </summary>
    public Task PollAsync(string projectRoot);
}
