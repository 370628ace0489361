namespace BridaVan.Devices.Declarations.Provisioning;

using BridaVan.Devices.Declarations.Specs;

/// <summary>A specific instance that already exists. Profiles are derived from it.</summary>
public interface IInstance
{
    /// <summary>The device locator.</summary>
    DeviceRef Ref { get; }

    /// <summary>The provider-owned instance handle.</summary>
    string Handle { get; }

    /// <summary>How long control of the instance lasts.</summary>
    Lifecycle Lifecycle { get; }

    /// <summary>Whether this instance was self-created or adopted.</summary>
    CreatedBy CreatedBy { get; }

    /// <summary>The spec this instance was launched with.</summary>
    Spec LaunchedWith { get; }

    /// <summary>Client specs for every client surface declared by the launch request.</summary>
    IReadOnlyList<ClientSpec> ClientSpecs { get; }

    /// <summary>Secrets known for this instance.</summary>
    IReadOnlyList<InstanceSecret> Secrets { get; }

    /// <summary>The current observed state.</summary>
    InstanceState State { get; }

    /// <summary>When State was observed; null until the instance has been observed once.</summary>
    DateTimeOffset? ObservedAt { get; }

    /// <summary>The operation currently running on this instance, if any.</summary>
    InstanceOperation? CurrentOperation { get; }

    /// <summary>Raised when public instance status/current operation changes.</summary>
    event Action? Changed;

    /// <summary>Observes the provider once and updates State.</summary>
    Task RecheckAsync(CancellationToken cancellationToken = default);

    /// <summary>Whatever is known about this instance from the last observation made by <see cref="RecheckAsync"/>.</summary>
    InstanceDetail Detail { get; }

    /// <summary>Ensures the instance's exported content is populated.</summary>
    Task EnsureExportAsync(CancellationToken cancellationToken = default);

    /// <summary>Renames the instance.</summary>
    Task RenameAsync(string newName, CancellationToken cancellationToken = default);

    /// <summary>Every operation this instance supports, as handles to run.</summary>
    IReadOnlyList<InstanceOperation> Operations { get; }

    /// <summary>The operation with this id, or null if the provider doesn't support it on this instance.</summary>
    InstanceOperation? Declared(string operationId);

    /// <summary>How long this operation may run before timing out.</summary>
    TimeSpan LimitOf(InstanceOperation operation);

    /// <summary>Whether <paramref name="operation"/> could start right now.</summary>
    bool CanInvoke(InstanceOperation operation);

    /// <summary>Waits, without starting anything, until <paramref name="operation"/> could start (<see cref="CanInvoke"/>
    /// true) or <paramref name="timeout"/> passes.</summary>
    Task WaitForAsync(InstanceOperation operation, TimeSpan timeout, CancellationToken cancellationToken = default);

    /// <summary>Waits, without starting anything, until the instance is at rest or <paramref name="timeout"/> passes.</summary>
    Task WaitForSettledAsync(TimeSpan timeout, CancellationToken cancellationToken = default);

    /// <summary>Runs one operation on this instance.</summary>
    /// <param name="progress">Optional coarse-status callback for the duration of the run.</param>
    Task InvokeOperationAsync(InstanceOperation operation, IProgress<ProvisionProgress>? progress = null, CancellationToken cancellationToken = default);
}
