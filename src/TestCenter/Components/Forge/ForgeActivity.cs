using BridaVan.Shared;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// Tracks the one long-running action in progress, so the button that started it can show a spinner.
/// </summary>
public sealed class ForgeActivity<TStep> where TStep : struct, Enum
{
    private const string SpinnerIcon = "loader-circle";

    public TStep? Running { get; private set; }

    public bool Busy => Running is not null;

    /// <summary>
    /// Only one step is tracked, so a second RunAsync started before the first ends overwrites
    /// Running.
    /// </summary>
    public bool IsRunning(TStep step) => Running is { } running && EqualityComparer<TStep>.Default.Equals(running, step);

    /// <summary>The icon for <paramref name="step"/>'s button: a spinner while it's the one running.</summary>
    public string Icon(TStep step, string idleIcon) => IsRunning(step) ? SpinnerIcon : idleIcon;

    /// <summary>
    /// Runs one action. A tolerated failure is returned as its message instead of being thrown; <c>null</c>
    /// means the action succeeded.
    /// </summary>
    public async Task<string?> RunAsync(TStep step, Func<Task> action)
    {
        // Set before awaiting so the spinner appears while the action is pending.
        Running = step;
        try
        {
            await action();
            return null;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Failures Boundary does not tolerate propagate to the caller, with Running still
            // cleared by finally.
            return ex.Message;
        }
        finally
        {
            // Cleared on success, tolerated failure and rethrown exception alike, so no button
            // stays spinning.
            Running = null;
        }
    }
}
