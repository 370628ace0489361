using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
///     Which subset of a project's triggers a firing surface serves.
/// </summary>
public sealed class TriggerSelection(Func<Trigger, bool> serves)
{
    public static TriggerSelection All { get; } = new(_ => true);

    public bool Serves(Trigger trigger) => serves(trigger);

    /// <summary>
    /// Materialised as a list so callers iterate a fixed set while triggers are replaced during the
    /// tick.
    /// </summary>
    public IReadOnlyList<T> Of<T>(ProjectTriggers binder) where T : Trigger =>
        [.. binder.Triggers.OfType<T>().Where(Serves)];
}
