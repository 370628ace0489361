using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using BridaVan.Devices.Declarations.Drafts;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.TestCenter.Domain;

namespace BridaVan.McpServer.Tools;

/// <summary>What a trigger saves: its id and the workflows it fires.</summary>
public sealed record TriggerSaved(string Id, string Fires);

/// <summary>
/// One per-setting option the platform offers for a device.
/// </summary>
public sealed record DeviceOption(string Name, string Label, IReadOnlyList<string> Values, string Default, bool Required)
{
    /// <summary>
    /// Maps a choice group to an option, keeping each choice's stored value.
    /// </summary>
    public static DeviceOption Of(OptionGroup group) =>
        new(group.Key, group.Label, [.. group.Choices.Select(v => v.Value)], group.Default, group.Required);
}

/// <summary>
/// A device as staged on disk: its identity, kind, and settings. Revision is the
/// entity revision hash, null when there is no revision.
/// </summary>
public sealed record DeviceRead(string Id, string Name, string Kind, IReadOnlyList<DeviceSetting> Settings, string? Revision)
{
    /// <summary>
    /// Revision is null when no revision is passed.
    /// </summary>
    public static DeviceRead Of(BridaVan.Projects.Devices.DeviceEntry device, Revision? revision) =>
        new(device.Id, device.Name, device.Kind, device.Settings, revision?.ContentHash);
}

/// <summary>One setup operation as the pane lists it, and whether it needs the user's consent.</summary>
public sealed record SetupOperationRead(string Id, string Label, string Description, bool OnlyTheUser)
{
    /// <summary>
    /// OnlyTheUser is true when the operation requires consent.
    /// </summary>
    public static SetupOperationRead Of(SetupOperation operation) =>
        new(operation.Id, operation.Label, operation.Blurb, operation.RequiresConsent);
}

/// <summary>
/// A device's setup as the pane reads it: its identity, status, the operations a run
/// would perform, and the unmet prerequisites the user can still do. <see cref="Reason"/>
/// is the reason of a missing setup, or for an unsupported one the detail of its first
/// unmet prerequisite, falling back to its reason.
/// </summary>
public sealed record DeviceSetupRead(
    string Id,
    string Label,
    string Purpose,
    string Status,
    string? Reason,
    IReadOnlyList<SetupOperationRead> Operations,
    string? Progress,
    IReadOnlyList<string> Steps)
{
    /// <summary>
    /// Status is the status's type name in lower case. Steps keep every unmet prerequisite except
    /// checks, so only the ones the user can act on are listed.
    /// </summary>
    public static DeviceSetupRead Of(BridaVan.Projects.Devices.DeviceSetupState state) =>
        new(
            state.Id,
            state.Label,
            state.Purpose,
            state.Status.ToString()!.ToLowerInvariant(),
            ReasonOf(state.Status),
            [.. state.Operations.Select(SetupOperationRead.Of)],
            ProgressOf(state.Progress),
            [.. state.Status.Unmet.Where(p => p.Kind != PrerequisiteKind.Check).Select(StepOf)]);

    /// <summary>
    /// Only missing and unsupported setups carry a reason; every other status gives null.
    /// </summary>
    private static string? ReasonOf(SetupStatus status) => status switch
    {
        SetupStatus.Missing missing => missing.Reason,
        SetupStatus.Unsupported unsupported => unsupported.Unmet.FirstOrDefault()?.Detail ?? unsupported.Reason,
        _ => null,
    };

    /// <summary>
    /// Progress is the phase alone when no percent is set, or the phase then the percent, formatted
    /// invariantly: phase "Copying" with 40 gives "Copying 40%". With no progress the result is
    /// null.
    /// </summary>
    private static string? ProgressOf(SetupProgress? progress) => progress?.Percent is { } percent
        ? string.Create(CultureInfo.InvariantCulture, $"{progress.Phase} {percent}%")
        : progress?.Phase;

    /// <summary>
    /// Joins the label (with a period added) to whichever of detail, command and url are non-empty,
    /// one space apart; a step with only a label reads "Label.".
    /// </summary>
    private static string StepOf(Prerequisite step) =>
        string.Join(" ", new[] { step.Label + ".", step.Detail, step.Command, step.Url }
            .Where(part => !string.IsNullOrEmpty(part)));
}
