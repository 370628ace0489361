using BridaVan.Operations;
using BridaVan.Operations.Run.Engine;
using BridaVan.Shared.Secrets;

namespace BridaVan.Run.Headless;

/// <summary>
/// The secrets a headless run is built over.
///
/// BridaVan Desktop keeps them in its own store, and a run no desktop started may
/// not reach it. The environment answers instead, and stands in front of the
/// store: CI injects secrets as environment variables and must be able to rely
/// on them even where a desktop is running.
/// </summary>
internal sealed record HeadlessRunSecrets(
    Dictionary<string, string> Values,
    IReadOnlyList<Secret> Agent,
    IReadOnlyDictionary<string, string> Authenticators,
    IReadOnlyList<string> Overridden)
{
    /// <summary>
    /// Names the desktop values the environment replaced for this run.
    /// </summary>
    public string? OverrideNotice => Overridden.Count == 0
        ? null
        : $"The environment replaces {(Overridden.Count == 1 ? "the secret" : "the secrets")} "
          + $"{string.Join(", ", Overridden)} of BridaVan Desktop for this run, "
          + "so the run types another value than a run started in the app.";

    public static async Task<HeadlessRunSecrets> ReadAsync(RunArgs options, CliConsole console)
    {
        // Case-insensitive, so "Token" from the store and "TOKEN" from the environment are one
        // secret, and the environment value wins.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<SecretInfo> infos = Array.Empty<SecretInfo>();
        IReadOnlyDictionary<string, string> authenticators = new Dictionary<string, string>();

        // An unreadable desktop store does not stop the run: it warns and goes on with environment
        // values alone.
        try
        {
            var stored = await options.Configuration.SecretsAsync(options.ProjectRoot).ConfigureAwait(false);
            foreach (var (name, value) in stored.Values)
                values[name] = value;
            infos = stored.Infos;
            authenticators = stored.Authenticators;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            console.Warning($"BridaVan Desktop's secrets could not be read: {ex.Message}");
        }

        var overridden = new List<string>();
        foreach (var (name, value) in Environment())
        {
            // Only a real change of value is reported; an environment variable equal to the stored
            // value is not listed as an override.
            if (values.TryGetValue(name, out var existing) && existing != value)
                overridden.Add(name);
            values[name] = value;
        }

        // A secret reaches the agent only when the store marks it as visible and a non-empty value
        // remains after the environment merge. An empty environment value therefore hides a stored
        // one from the agent.
        var agent = infos.Where(info => info.AgentVisible
                && values.TryGetValue(info.Name, out var value) && value.Length > 0)
                    .Select(info => new Secret(info.Name, values[info.Name], info.Description))
                    .ToList();

        // Sorted so the override notice names the secrets in the same order on every run.
        return new(values, agent, authenticators,
            [.. overridden.Order(StringComparer.OrdinalIgnoreCase)]);
    }

    public static Dictionary<string, string> Environment()
    {
        var secrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in global::System.Environment.GetEnvironmentVariables())
            if (entry.Key is string name && entry.Value is string value)
                secrets.TryAdd(name, value);
        return secrets;
    }
}
