namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// One credential the operator must supply before this instance can start: a named field,
/// a current value the instance already knows (never shown masked — armada's secret-fields
/// doctrine), and what supplying it changes.
/// </summary>
/// <remarks>
/// A secret's <see cref="Value"/> is already known, but it rides the listing so the
/// host's answer reads as state crossing a boundary — carried by a name, a value and the
/// <see cref="Description"/> of what it changes, even when the value it carries is
/// unchanged. Exposure is the device plugin's to decide: its local media may already
/// carry it, so that every client gets it, derived clients included, is the plugin's own
/// choice. Whatever it decides, this carrier never renders masked.
/// </remarks>
public sealed record InstanceSecret(string Name, string Value, string? Description);
