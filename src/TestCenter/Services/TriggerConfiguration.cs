using BridaVan.Shared;

namespace BridaVan.TestCenter.Services;

/// <summary>What <see cref="TriggerStore.Load"/> reads: the triggers, whether the configuration could be
/// read at all, and whether it was migrated.</summary>
/// <param name="Triggers">The configured triggers — CONFIGURATION only: runtime memories live in the state
/// store and are layered on afterwards (ProjectTriggers).</param>
/// <param name="ReadOnlyReason">Set when the file could not be read; the configuration is then unwritable.</param>
/// <param name="Migrated">Set when the read migrated an older file, so the memories are saved back once.</param>
public sealed record TriggerConfiguration(IReadOnlyList<Trigger> Triggers, TriggerStoreState State, string? ReadOnlyReason,
    bool Migrated = false)
{
    /// <summary>
    /// With no project open, the empty configuration counts as writable and not migrated.
    /// </summary>
    public static TriggerConfiguration None { get; } = new([], TriggerStoreState.Writable, null);
}
