namespace BridaVan.Devices.Materialization.Idp;

/// <summary>An IDP job as polled (GET Jobs/{id}): done once completed, failed when it carries an error.</summary>
public sealed record JobResponse
{
    public string? Id { get; init; }

    /// <summary>The VM the job acts on (a create job names the new VM).</summary>
    public string? VmInstanceId { get; init; }

    public DateTimeOffset? CompletedAt { get; init; }

    public string? ErrorMessage { get; init; }
}
