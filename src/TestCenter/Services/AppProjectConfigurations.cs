using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.Shared;
using BridaVan.TestCenter.Domain;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// The settings of the one Project BridaVan Desktop has open.
/// <para>
/// Desktop opens one Project at a time, so only the settings of that Project can be changed here.
/// </para>
/// </summary>
public sealed class AppProjectConfigurations : IProjectConfigurations
{
    IConfigService? config;

    IProjectScope scope;

    public AppProjectConfigurations(IConfigService? config, IProjectScope scope)
    {
        this.config = config;
        this.scope = scope;
    }

    public IConfigService For(ProjectRoot root)
    {
        // Only the project that is open here may answer.
        var current = scope.CurrentProjectPath;
        // Null means no project is open, and that is refused too; roots compare by ProjectRoot
        // equality, not by the raw string.
        if (current is null || !ProjectRoot.Of(current).Equals(root))
        {
            throw new ProjectOperationException($"BridaVan Desktop changes the settings of the project it has open only, not of {root.Path}.");
        }

        // The config may be missing on a host that wires none.
        return config
            ?? throw new ProjectOperationException("This host keeps no project settings.");
    }
}

/// <summary>
/// The triggers of the one Project BridaVan Desktop has open.
/// <para>
/// An edit is applied as a difference: triggers the change dropped are removed, changed ones
/// are updated, new ones are added, and the result is saved.
/// </para>
/// </summary>
public sealed class AppTriggerEdits : ITriggerEdits
{
    ProjectTriggers binder;

    IProjectScope scope;

    public AppTriggerEdits(ProjectTriggers binder, IProjectScope scope)
    {
        this.binder = binder;
        this.scope = scope;
    }

    public async Task<TriggerPlacement> EditAsync(
        ProjectRoot root,
        Func<IReadOnlyList<Trigger>, IReadOnlyList<Trigger>> change,
        CancellationToken cancellationToken = default)
    {
        var current = scope.CurrentProjectPath;
        if (current is null || !ProjectRoot.Of(current).Equals(root))
        {
            throw new ProjectOperationException($"BridaVan Desktop changes the triggers of the project it has open only, not of {root.Path}.");
        }

        var before = binder.Triggers;
        var after = change(before);
        // Equality here is Trigger equality in order; an edit that changes nothing returns without
        // saving.
        if (before.SequenceEqual(after))
        {
            return Placement;
        }

        var kept = after.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        var existed = before.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        // Triggers are removed first, then updated, then added; a trigger counts as changed when
        // its Id existed but it equals no earlier trigger.
        binder.RemoveAll(t => !kept.Contains(t.Id));
        foreach (var changed in after.Where(t => existed.Contains(t.Id) && !before.Contains(t)))
        {
            binder.Update(changed.Id, _ => changed);
        }

        foreach (var created in after.Where(t => !existed.Contains(t.Id)))
        {
            binder.Add(created);
        }

        await binder.SaveAsync(cancellationToken);
        return Placement;
    }

    /// <summary>
    /// The result depends on whether the lease is held here, both when something was saved and when
    /// nothing changed.
    /// </summary>
    TriggerPlacement Placement
        => binder.Lease.HeldHere ? TriggerPlacement.App : TriggerPlacement.RunService;
}
