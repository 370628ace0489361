#pragma warning disable SA1623

using System.Collections.ObjectModel;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Registry of target computers available to the agent, with exactly one <b>active</b> target at a time.
/// </summary>
public sealed class ComputerTargetPool
{
    /// <summary>
    /// _byComputerId gives lookup by id and _ordered keeps registration order. Every add and remove
    /// must update both.
    /// </summary>
    private readonly Dictionary<string, ComputerTarget> _byComputerId = new();
    private readonly List<ComputerTarget> _ordered = new();
    /// <summary>
    /// This is null only while no target is registered. Register sets it for the first target and
    /// RemoveAsync moves it on.
    /// </summary>
    private string? _activeComputerId;

    /// <param name="targetComputers">
    /// Initial set of target computers, in registration order. The first
    /// becomes the active target. Each one is registered without connecting;
    /// call <see cref="ConnectAsync(CancellationToken)"/> to establish them.
    /// </param>
    public ComputerTargetPool(IReadOnlyList<ComputerTarget>? targetComputers = null)
    {
        foreach (var target in targetComputers ?? [])
        {
            Register(target);
        }
    }

    /// <summary>Whether any target currently has an open connection.</summary>
    public bool IsConnected
    {
        get
        {
            // The pool counts as connected when any one target is, not all of them.
            return _ordered.Any(target => target.IsConnected);
        }
    }

    /// <summary>Number of registered target computers.</summary>
    public int Count
    {
        get
        {
            return _ordered.Count;
        }
    }

    /// <summary>The active target, or <see langword="null"/> if none is registered.</summary>
    public ComputerTarget? Active
    {
        get
        {
            // GetValueOrDefault keeps this null-safe if the active id was ever missing from the
            // dictionary.
            return _activeComputerId == null
                ? null
                : _byComputerId.GetValueOrDefault(_activeComputerId);
        }
    }

    /// <summary>Whether a target with the given <paramref name="computerId"/> is registered.</summary>
    /// <param name="computerId">The computer ID to check for registration.</param>
    /// <returns>True if a target with the given <paramref name="computerId"/> is registered, false otherwise.</returns>
    public bool Contains(string computerId) => _byComputerId.ContainsKey(computerId);

    /// <summary>
    /// Register a target computer. If <see cref="IsConnected"/> already holds, the
    /// new target connects immediately; otherwise it is registered unconnected
    /// until the next <see cref="ConnectAsync(CancellationToken)"/>.
    /// </summary>
    public async Task<ComputerTarget> AddAsync(
        ComputerTarget target,
        CancellationToken cancellationToken = default
    )
    {
        // The connected state is read before registering, because the new target itself is not yet
        // connected.
        var connectNow = IsConnected;
        Register(target);
        if (connectNow)
        {
            // If this connect throws, the target stays registered but unconnected.
            await target.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }

        return target;
    }

    /// <summary>
    /// Reset the target pool, disconnecting and removing all target computers.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to cancel the operation.</param>
    /// <returns>Task that completes when the pool has been reset.</returns>
    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        // Targets are disconnected before the collections are cleared. A failed disconnect throws
        // first and leaves the registry untouched.
        await DisconnectAsync(cancellationToken).ConfigureAwait(false);
        _byComputerId.Clear();
        _ordered.Clear();
        _activeComputerId = null;
    }

    /// <summary>
    /// Remove a target computer (disconnecting it first if connected). If it was active,
    /// the next remaining target becomes active.
    /// </summary>
    /// <param name="computerId">The ID of the computer to remove.</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation.</param>
    /// <returns>Task that completes when the target has been removed.</returns>
    /// <exception cref="KeyNotFoundException">
    /// Thrown when no target computer with the specified <paramref name="computerId"/> is registered.
    /// </exception>
    public async Task RemoveAsync(string computerId, CancellationToken cancellationToken = default)
    {
        // Require throws for an unknown id before anything is disconnected.
        var target = Require(computerId);
        await DisconnectTargetAsync(computerId, cancellationToken).ConfigureAwait(false);

        _byComputerId.Remove(computerId);
        _ordered.Remove(target);
        if (_activeComputerId == computerId)
        {
            // The first remaining target in registration order becomes active, or null when the
            // pool is now empty.
            _activeComputerId = _ordered.FirstOrDefault()?.ComputerId;
        }
    }

    /// <summary>
    /// Describe all registered target computers as one line each. You can use this to print something like:
    /// <code>
    /// IEnumerable&lt;string&gt; targets = myPool.Describe();
    /// Console.WriteLine(String.Join("\n", targets));
    /// </code>
    /// </summary>
    /// <returns>List of descriptions of all registered computers, ordered by registration order.</returns>
    public IReadOnlyList<string> Describe()
    {
        var response = new List<string>();
        response.AddRange(_ordered.Select(target => target.ToString()));
        return new ReadOnlyCollection<string>(response);
    }

    /// <summary>
    /// Get details about a specific target computer.
    /// </summary>
    /// <param name="computerId">GUID of the target computer.</param>
    /// <returns>The <see cref="ComputerTarget"/> for the registered target computer.</returns>
    /// <exception cref="KeyNotFoundException">
    /// Thrown when no target computer with the specified <paramref name="computerId"/> is registered.
    /// </exception>
    public ComputerTarget Get(string computerId)
    {
        return Require(computerId);
    }

    /// <summary>
    /// Make a registered target active and open its connection if the pool is connected (already open ones stay open).
    /// </summary>
    /// <param name="computerId">GUID of the target computer to switch to.</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation.</param>
    /// <returns>The target computer that is now active.</returns>
    /// <exception cref="KeyNotFoundException">
    /// Thrown when no target computer with the specified <paramref name="computerId"/> is registered.
    /// </exception>
    public async Task<ComputerTarget> SwitchAsync(
        string computerId,
        CancellationToken cancellationToken = default
    )
    {
        var target = Require(computerId);
        // The target is connected only when the pool is already connected. The active id changes
        // only after that connect succeeds, so a failed switch keeps the old active target.
        if (IsConnected && !target.IsConnected)
        {
            await target.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }

        _activeComputerId = computerId;
        return target;
    }

    /// <summary>Get the active target computer.</summary>
    /// <returns>The active target computer.</returns>
    /// <exception cref="BridaVanControllerException">
    /// Thrown when no target computer is registered.
    /// </exception>
    public ComputerTarget RequireActive()
    {
        return Active ??
               throw new BridaVanControllerException(
                   "No active Agent OS target computer. Register one via " +
                   "`MultiComputerTargetAgentOs.AddAgentOsTargetComputerAsync()`, or pass " +
                   "`targetComputers` to the `MultiComputerTargetAgentOs` constructor."
               )
            ;
    }

    /// <summary>
    /// The connection for the active target computer.
    /// </summary>
    /// <returns>Connection for the active target computer.</returns>
    /// <exception cref="BridaVanControllerException">Thrown when no target computer is registered or the active target is not connected.</exception>
    public ComputerTargetConnection ActiveConnection()
    {
        return RequireActive().Connection;
    }

    /// <summary>
    /// Connect every registered target computer. Safe to call on an already
    /// connected pool.
    /// </summary>
    /// <exception cref="BridaVanControllerException">Thrown when no targets are registered.</exception>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // An empty pool throws here rather than succeeding quietly.
        if (_ordered.Count == 0)
        {
            throw new BridaVanControllerException(
                "Cannot connect: no Agent OS target computers registered. Provide " +
                "at least one via the `MultiComputerTargetAgentOs` constructor's " +
                "`targetComputers` argument, or call `AddAgentOsTargetComputerAsync()` before " +
                "`ConnectAsync()`."
            );
        }

        try
        {
            // Targets connect one after another in registration order. Each ConnectAsync is a
            // no-op when already connected, which makes a repeat call on a connected pool
            // harmless.
            foreach (var target in _ordered)
            {
                await target.ConnectAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // On any failure every target is disconnected, including ones that were connected
            // before this call. CancellationToken.None keeps a cancelled token from stopping the
            // cleanup.
            await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Disconnect all registered target computers.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to cancel the disconnection.</param>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Disconnects run one at a time, and an exception stops the loop, leaving later targets
        // connected.
        foreach (var target in _ordered)
        {
            await target.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Disconnect a single registered target computer.
    /// </summary>
    /// <param name="computerId">The ID of the target computer to disconnect from.</param>
    /// <param name="cancellationToken">Cancellation token to cancel the disconnection.</param>
    public async Task DisconnectTargetAsync(
        string computerId,
        CancellationToken cancellationToken = default
    )
    {
        // An unknown id is ignored here, unlike Require, which throws.
        if (_byComputerId.TryGetValue(computerId, out var target))
        {
            await target.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Start execution on all registered target computers.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to cancel the execution start.</param>
    public async Task StartExecutionAsync(CancellationToken cancellationToken = default)
    {
        // Unconnected targets are skipped by ComputerTarget.StartExecutionAsync, so this only
        // reaches connected ones.
        foreach (var target in _ordered)
        {
            await target.StartExecutionAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Stop execution on all registered target computers.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to cancel the execution stop.</param>
    public async Task StopExecutionAsync(CancellationToken cancellationToken = default)
    {
        foreach (var target in _ordered)
        {
            await target.StopExecutionAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Add a target computer.
    /// </summary>
    /// <param name="target">The target computer to add.</param>
    /// <exception cref="ArgumentException">
    /// Thrown when attempting to register a second local target or when a remote target with the same address is already registered.
    /// </exception>
    private void Register(ComputerTarget target)
    {
        // Validation runs first, so a rejected target leaves both collections and the active id
        // unchanged.
        ValidateAddable(target);
        _byComputerId[target.ComputerId] = target;
        _ordered.Add(target);
        // Only the first registered target becomes active. Later registrations never change the
        // active target.
        _activeComputerId ??= target.ComputerId;
    }

    /// <inheritdoc cref="Register(ComputerTarget)" />
    /// <exception cref="ArgumentException">
    /// Thrown when attempting to register a second local target or when a remote target with the same address is already registered.
    /// </exception>
    private void ValidateAddable(ComputerTarget target)
    {
        if (target.IsLocal)
        {
            // At most one local target is allowed, regardless of its address.
            var existing = _ordered.FirstOrDefault(t => t.IsLocal);
            if (existing != null)
            {
                throw new ArgumentException(
                    "Cannot register a second local Agent OS target computer. " +
                    "At most one local target is supported. " +
                    $"Existing local target: '{existing.Description}' " +
                    $"(computer_id='{existing.ComputerId}'). " +
                    "Remove it first via `RemoveAsync(computerId)`.",
                    nameof(target)
                );
            }
        }

        if (_byComputerId.ContainsKey(target.ComputerId))
        {
            throw new ArgumentException(
                $"An Agent OS target computer with computer_id='{target.ComputerId}' " +
                "is already registered. Each target must have a unique computer_id.",
                nameof(target)
            );
        }

        // Remote addresses are compared as exact ordinal strings, so "Host:50051" and "host:50051"
        // both register. Local targets are not checked by address.
        if (!target.IsLocal && _ordered.Any(t => !t.IsLocal && t.Address == target.Address))
        {
            throw new ArgumentException(
                $"A remote Agent OS target computer with address '{target.Address}' " +
                "is already registered. Each remote target must have a unique address.",
                nameof(target)
            );
        }
    }

    private ComputerTarget Require(string computerId)
    {
        if (_byComputerId.TryGetValue(computerId, out var target))
        {
            return target;
        }

        // The message lists every registered id, or "none" when the pool is empty.
        var registered = _ordered.Count > 0
            ? string.Join(", ", _ordered.Select(t => $"'{t.ComputerId}'"))
            : "none";
        throw new KeyNotFoundException(
            $"No Agent OS target computer with computer_id='{computerId}' is " +
            $"registered. Registered computer ids: {registered}. Use " +
            "`DescribeAgentOsTargetComputers()` to inspect the registered targets."
        );
    }
}
