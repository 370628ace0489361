using BridaVan.Interop.Controller.V1;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Switches the controller to a named automation target and waits until it is active.
///
/// The controller owns every piece of lifecycle this needs: a companion target lazily creates its EDID display,
/// establishes the USB tunnel and connects the companion, so "activate target N" is the whole story.
/// </summary>
internal static class ControllerDisplaySelector
{
    /// <summary>The polling interval used while waiting for a new target to become active.</summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Looks the target up by exact, case-sensitive name, activates it unless it is already active,
    /// then polls every PollInterval until the controller reports it active or the timeout passes.
    /// An unknown name throws before any switch is attempted.
    /// </summary>
    public static async Task SelectAsync(
        ControllerAPI.ControllerAPIClient stub,
        string name,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var target = Find(await ListAsync(stub, cancellationToken).ConfigureAwait(false), name);
        // Skipping the set call here means an already-active target costs one list RPC and never
        // triggers a switch.
        if (target.Active)
        {
            return;
        }

        try
        {
            await stub.SetActiveAutomationTargetAsync(
                new Request_SetActiveAutomationTarget { ID = target.ID },
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);
        }
        catch (Grpc.Core.RpcException rpc) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation is excluded by the filter, so a cancelled call surfaces as the RPC's
            // own exception rather than being reported as a refusal.
            throw new BridaVanControllerException(
                $"The controller refused to switch to automation target '{name}': {rpc.Status.Detail}",
                rpc
            );
        }

        // The deadline is taken after the switch request returns, so time spent in that call does
        // not count against the timeout.
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (true)
        {
            // The list is re-read on every pass, so a target renamed or removed mid-wait throws
            // from Find instead of timing out.
            if (Find(await ListAsync(stub, cancellationToken).ConfigureAwait(false), name).Active)
            {
                return;
            }

            // The check comes after a poll, so at least one status read happens even with a zero
            // timeout.
            if (DateTimeOffset.UtcNow >= deadline)
            {
                throw new BridaVanControllerException(
                    $"The controller did not activate automation target '{name}' within {timeout.TotalSeconds:0} seconds. " +
                    "For a companion target, check that the companion controller is reachable and its capture device is connected."
                );
            }

            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task<IReadOnlyList<AutomationTarget>> ListAsync(
        ControllerAPI.ControllerAPIClient stub,
        CancellationToken cancellationToken)
    {
        try
        {
            var response = await stub.GetAutomationTargetListAsync(new Request_Void(), cancellationToken: cancellationToken).ConfigureAwait(false);
            return response.Targets;
        }
        // A controller that predates automation targets answers "unimplemented", which reads far better as such.
        catch (Grpc.Core.RpcException rpc) when (
            rpc.StatusCode == Grpc.Core.StatusCode.Unimplemented &&
            !cancellationToken.IsCancellationRequested
        )
        {
            throw new BridaVanControllerException(
                "The controller does not offer automation targets. Update BridaVan AgentOS to a version that supports companion automation.",
                rpc
            );
        }
    }

    private static AutomationTarget Find(IReadOnlyList<AutomationTarget> targets, string name)
    {
        // Ordinal comparison: names differing only in case are treated as different targets.
        var target = targets.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.Ordinal));
        if (target is null)
        {
            // With an empty target list this yields an empty "Available targets:" part.
            var available = string.Join(", ", targets.Select(t => $"'{t.Name}'"));
            throw new BridaVanControllerException(
                $"The controller has no automation target named '{name}'. Available targets: {available}. " +
                "Start the controller with a configuration that defines it."
            );
        }

        return target;
    }
}
