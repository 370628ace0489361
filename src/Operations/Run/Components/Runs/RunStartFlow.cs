using BridaVan.Devices.Declarations;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// How the Runs page starts runs — from its query string, a plan, or a rerun — and the questions a
/// start may have to ask first: integrations without a credential on this machine, a device to
/// pick, runs that would have to wait in the queue.
/// </summary>
public sealed class RunStartFlow(
    ProjectManager project,
    IRunQueue queue,
    PlanRunStarter plans,
    IntegrationConnectService integrations,
    ToastService toast,
    NavigationManager nav,
    DeviceProfileService profiles)
{
    /// <summary>A start held back until the user answers: what it is called, and how to make it.</summary>
    private sealed record HeldStart(PendingStart Shown, Func<Services.Runs.Run> Start);

    private readonly List<HeldStart> _held = [];
    private Func<Task>? _afterReconnect;

    /// <summary>Shows a started run on the page.</summary>
    public required Func<Services.Runs.Run, Task> Show { get; init; }

    /// <summary>Re-renders the page.</summary>
    public required Func<Task> Render { get; init; }

    /// <summary>Runs that cannot start right now, waiting for "queue all" or "discard all".</summary>
    public IReadOnlyList<PendingStart> Pending => [.. _held.Select(h => h.Shown)];

    /// <summary>A rerun whose device must be picked first; null when no pick is asked.</summary>
    public RerunRoute.PickDevice? RerunPick { get; private set; }

    /// <summary>The integrations a start would use without their credential; null when nothing is asked.</summary>
    public IReadOnlyList<Integration>? ReconnectAffected { get; private set; }

    /// <summary>Whether the query names a run to start: a plan, or a device with a target.</summary>
    public static bool IsQueryStart(string? plan, string? profile, string? target) =>
        !string.IsNullOrEmpty(plan) || (!string.IsNullOrEmpty(profile) && !string.IsNullOrEmpty(target));

    /// <summary>Starts what the query names; a failure is told in a toast.</summary>
    public async Task StartFromQueryReportingAsync(string? plan, string? profile, string? target)
    {
        try
        {
            if (!string.IsNullOrEmpty(plan))
            {
                await AfterReconnectCheckAsync(() => StartPlanAsync(plan));
                return;
            }

            if (profiles.FindById(profile!) is not { } device)
            {
                toast.Error("The device picked for this run no longer exists.", "Couldn't start the run");
                return;
            }

            var name = Path.GetFileName(target!.TrimEnd('/', '\\'));
            await AfterReconnectCheckAsync(() => StartOrHoldAsync(name, device, () => queue.Run(target, device)));
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            toast.Error(ex.Message, "Couldn't start the run");
        }
    }

    /// <summary>Follows a rerun route: starts it, asks for its device, or says why it cannot run.</summary>
    public Task FollowAsync(RerunRoute route)
    {
        switch (route)
        {
            case RerunRoute.Start start:
                return AfterReconnectCheckAsync(() => StartRouteAsync(start));
            case RerunRoute.PickDevice pick:
                RerunPick = pick;
                return Render();
            case RerunRoute.Refused refused:
                toast.Warning(refused.Reason, "Can't rerun");
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>The device for the asked rerun was picked.</summary>
    public Task StartRerunOnAsync(Profile profile)
    {
        if (RerunPick is not { } pick)
        {
            return Task.CompletedTask;
        }

        RerunPick = null;
        return FollowAsync(new RerunRoute.Start(pick.Targets, profile, pick.IsSelection, pick.Label));
    }

    public void CancelRerunPick() => RerunPick = null;

    /// <summary>Queues every held start: each waits in the queue until it can run.</summary>
    public async Task QueueAll()
    {
        var held = _held.ToList();
        _held.Clear();
        Services.Runs.Run? first = null;
        foreach (var start in held)
        {
            var run = start.Start();
            first ??= run;
        }

        if (first is not null)
        {
            await Show(first);
        }
    }

    public void DiscardAll() => _held.Clear();

    public void CancelReconnect()
    {
        ReconnectAffected = null;
        _afterReconnect = null;
    }

    /// <summary>Reconnect the integrations instead: the integrations page is opened, nothing starts.</summary>
    public void GoReconnect()
    {
        CancelReconnect();
        nav.NavigateTo("/utils/integrations");
    }

    /// <summary>Deactivates the integrations without a credential (and the tools only they back), then starts.</summary>
    public async Task DeactivateAndRunAsync()
    {
        var affected = ReconnectAffected;
        var then = _afterReconnect;
        CancelReconnect();
        if (affected is null || then is null || project.Current is not { } open)
        {
            return;
        }

        foreach (var integration in affected)
        {
            integrations.DisableIntegrationAndDependents(open.FullPath, integration.Id);
        }

        await then();
    }

    /// <summary>Integrations the project uses without a credential on this machine are asked about before <paramref name="start"/> runs.</summary>
    private async Task AfterReconnectCheckAsync(Func<Task> start)
    {
        if (project.Current is { } open
            && await integrations.IntegrationsNeedingReconnectAsync(open.FullPath) is { Count: > 0 } need
            && IntegrationConnectService.List(open.FullPath).Where(i => need.Contains(i.Id)).ToList() is { Count: > 0 } affected)
        {
            ReconnectAffected = affected;
            _afterReconnect = start;
            await Render();
            return;
        }

        await start();
    }

    private async Task StartPlanAsync(string plan)
    {
        var result = plans.Start(plan);
        if (result.Error is { } error)
        {
            toast.Error(error, "Couldn't start the test plan");
            return;
        }

        foreach (var warning in result.Warnings)
        {
            toast.Warning(warning, plan);
        }

        if (result.Started.FirstOrDefault() is { } first)
        {
            await Show(first);
        }
    }

    private Task StartRouteAsync(RerunRoute.Start start)
    {
        var subject = start.Label ?? string.Join(", ", start.Targets.Select(t => Path.GetFileName(t.TrimEnd('/', '\\'))));
        return StartOrHoldAsync(subject, start.Profile, () => start.IsSelection && project.Current is { } open
            ? queue.Run(RunnerContext.TestsDirOf(open.FullPath), start.Profile, label: start.Label, testFiles: start.Targets)
            : queue.Run(start.Targets[0], start.Profile, label: start.Label));
    }

    /// <summary>Starts at once when the device is free; otherwise holds the start and asks whether to queue it.</summary>
    private async Task StartOrHoldAsync(string subject, Profile device, Func<Services.Runs.Run> start)
    {
        if (queue.StartBlockReason(device.Id, device.Name) is { } reason)
        {
            _held.Add(new HeldStart(new PendingStart(subject, reason), start));
            await Render();
            return;
        }

        await Show(start());
    }
}
