namespace BridaVan.Devices.Profiles;

using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Materialization.Idp;
using BridaVan.Devices.Materialization.IosSimulator;

/// <summary>
/// Rewrites a schema-2 <c>devices.json</c> into schema 3, which replaced the flat
/// <c>provision.bootTimeout</c> with the operation-keyed <c>provision.timeoutMs</c>. The
/// old value became the boot phase's per-phase budget, so it still bounds the whole boot.
/// </summary>
internal static class BootTimeoutMigration
{
    /// <summary>The schema this rewrite produces.</summary>
    public const int SchemaVersion = 3;

    private const string ProfilesKey = "profiles";
    private const string ProvisionKey = "provision";
    private const string ProvisionerKey = "provisioner";
    private const string BootTimeoutKey = "bootTimeout";
    private const string TimeoutMsKey = "timeoutMs";

    /// <summary>
    /// The boot phase tracked for each provisioner type, as (operation, phase) — null for
    /// a type with no provisioning to bound. Phase ids come straight from the
    /// materialization modules, so a renamed phase cannot drift away from this table.
    /// </summary>
    private static (string Operation, string Phase)? BootPhaseOf(string provisioner) => provisioner switch
    {
        "idp" => ("start", IdpPhases.AgentOs.Id),
        "android" => ("start", AndroidEmulatorPhases.BootCompleted.Id),
        "ios" => ("start", IosSimulatorPhases.Boot.Id),
        _ => null,
    };

    /// <summary>
    /// Converts a boot budget to the schema-3 shape: just that boot phase's
    /// per-phase budget, null otherwise.
    /// </summary>
    public static PhaseTimeouts? TimeoutsFor(string? provisioner, int? bootTimeoutMs)
    {
        // A null provisioner matches none of the listed types and takes the discard arm, so it
        // yields null instead of throwing.
        if (bootTimeoutMs is not { } ms || BootPhaseOf(provisioner!) is not { } boot)
        {
            return null;
        }

        return new PhaseTimeouts([(boot.Operation, boot.Phase, ms)]);
    }

    /// <summary>
    /// Rewrites the raw JSON, touching only what changed: <c>bootTimeout</c> on a
    /// provision block whose type has a boot phase, re-homed as <c>timeoutMs</c>. Profile
    /// objects are rewritten in place so unknown properties survive. Timeouts land under
    /// the key of the operation that bounds each boot.
    /// </summary>
    public static string Upgrade(string json)
    {
        // Parse returns null only for the JSON literal null, and malformed text throws
        // JsonException instead.
        var root = JsonNode.Parse(json)
                   ?? throw new InvalidDataException("devices.json is empty or null.");
        // A file without profiles passes through with the same content, and OfType skips null
        // profiles and provision values that are not objects.
        var profiles = root[ProfilesKey]?.AsArray() ?? [];
        foreach (var provision in profiles
                     .Select(p => p?[ProvisionKey])
                     .OfType<JsonObject>())
        {
            if (provision[BootTimeoutKey] is not { } boot)
            {
                continue;
            }

            // Removed before the provisioner is checked, so bootTimeout is dropped even when no
            // timeoutMs replaces it.
            provision.Remove(BootTimeoutKey);
            if (provision[ProvisionerKey]?.GetValue<string>() is not { } provisioner)
            {
                continue;
            }

            if (TimeoutsFor(provisioner, MillisecondsOf(boot)) is not { } timeouts)
            {
                continue;
            }

            // Groups phases under their operation. For example, android with bootTimeout
            // "00:02:00" becomes { "start": { <boot-completed phase id>: 120000 } }.
            provision[TimeoutMsKey] = new JsonObject(timeouts.GetEntries()
                .GroupBy(e => e.Operation)
                .Select(o => KeyValuePair.Create<string, JsonNode?>(
                    o.Key,
                    new JsonObject(o.Select(e => KeyValuePair.Create<string, JsonNode?>(e.Phase, e.TimeoutMs))))));
        }

        // Serialized without indentation, whatever the input's formatting was.
        return root.ToJsonString();
    }

    /// <summary>
    /// Reads a stored duration as its milliseconds.
    /// </summary>
    private static int MillisecondsOf(JsonNode boot)
    {
        // Only string durations in TimeSpan's invariant forms are read, and a bare "2" parses as
        // two days, not seconds.
        var shorthand = boot.GetValue<string>();
        if (!TimeSpan.TryParse(shorthand, CultureInfo.InvariantCulture, out var span))
        {
            throw new InvalidDataException(
                $"devices.json has a bootTimeout of '{shorthand}', which is not a duration.");
        }

        // The cast truncates fractional milliseconds.
        return (int)span.TotalMilliseconds;
    }
}
