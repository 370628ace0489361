using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Shared base for the e-mail tools: binds the deploy-time account picker and resolves it to the configured
/// <see cref="IEmailIntegrations" />, so every mail tool reads the same <see cref="IntegrationsConfigKey"/> the same way —
/// and an unchecked account is genuinely off at deploy time, not merely out of the agent's view.
/// </summary>
public abstract class EmailToolBase : Tool, IConfigurableTool, IEmailIntegrationsConsumer
{
    /// <summary>
    /// The configuration key that every e-mail tool reads to get the account picker's value.
    /// </summary>
    public const string IntegrationsConfigKey = "integrations";

    private readonly string _baseDescription;
    private IReadOnlyList<string> _integrationIds = Array.Empty<string>();
    private IEmailIntegrations _integrations = EmptyEmailIntegrations.Instance;

    protected EmailToolBase(string name, string description, JsonObject inputSchema) : base(name, description, inputSchema)
    {
        _baseDescription = description;
    }

    public void UseEmailIntegrations(IEmailIntegrations integrations)
    {
        _integrations = integrations;
    }

    public void Configure(IReadOnlyDictionary<string, string> config)
    {
        var bound = StoreToolConfigBinder.Bind<EmailToolConfig>(config);
        // Ids arrive one per line; blank lines and surrounding spaces are dropped, so an empty
        // value gives no accounts.
        _integrationIds = ParseIds(bound.Integrations);
        // Which accounts appear in the description depends on the integrations set at this moment,
        // so UseEmailIntegrations has to run before Configure or no accounts are named.
        Description = _baseDescription + BuildAccountNote();
    }

    protected static string? ReadString(JsonObject input, string key)
        => input[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>
    /// The configured accounts that are actually connected and enabled right now — deploy-time only selects by id, so one
    /// can be disabled, or gone, by the next conversation, and a tool must refuse that rather than act on a stale choice.
    /// </summary>
    private IReadOnlyList<IEmailIntegration> Configured
        => _integrationIds.Select(_integrations.Get).OfType<IEmailIntegration>().ToArray();

    /// <summary>
    /// Resolves the account a call should act on: the one requested by id, e-mail or label, and otherwise the only one that's
    /// configured — asked for an account only when that's genuinely ambiguous. Returns the reason a call can't proceed instead
    /// of guessing, so the agent is told what to do rather than acting on a mailbox you never meant it to touch.
    /// </summary>
    protected (IEmailIntegration? integration, string? error) ResolveIntegration(string? requested)
    {
        // No ids configured is reported separately from ids that no longer resolve, so the agent
        // gets the right instruction to pass on.
        if (_integrationIds.Count == 0)
            return (null, "No e-mail account is selected — configure this tool with one connected under Extending → Integrations.");

        var configured = Configured;
        if (configured.Count == 0)
            return (null, "The configured e-mail account(s) are not connected or are disabled (check Extending → Integrations).");

        if (!string.IsNullOrWhiteSpace(requested))
        {
            // Id, e-mail and label are all compared without case, and when two accounts share a
            // value the first in configuration order is used.
            var match = configured.FirstOrDefault(i => Matches(i, requested));
            return match is not null
                ? (match, null)
                : (null, $"No configured e-mail account matches '{requested}'. Available: {Labels(configured)}.");
        }

        // An account is picked without being asked for only when exactly one resolves; with
        // several, the call is refused instead of guessing.
        if (configured.Count == 1)
            return (configured[0], null);

        return (null, "Several e-mail accounts are configured — set 'account' to one of: " + Labels(configured) + ".");
    }

    private static bool Matches(IEmailIntegration integration, string requested)
        => integration.Id.Equals(requested, StringComparison.OrdinalIgnoreCase)
           || integration.Email.Equals(requested, StringComparison.OrdinalIgnoreCase)
           || integration.Label.Equals(requested, StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<string> ParseIds(string raw)
        => raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToArray();

    /// <summary>
    /// Only e-mail addresses are listed, so they are what the agent sees to choose from, even
    /// though ids and labels also match.
    /// </summary>
    private static string Labels(IReadOnlyList<IEmailIntegration> integrations)
        => string.Join(", ", integrations.Select(i => i.Email));

    /// <summary>
    /// Names the account(s) in the tool description, so the agent avoids asking "which one?" for a choice the deployment has
    /// already made — while still getting the ids it needs to pick when there are several.
    /// </summary>
    private string BuildAccountNote()
    {
        var configured = Configured;
        return configured switch
        {
            { Count: 0 } => "",
            { Count: 1 } => $" The connected e-mail account is {configured[0].Email}.",
            _ => $" Connected e-mail accounts: {Labels(configured)}. Set 'account' to the one to use."
        };
    }

    protected sealed class EmailToolConfig
    {
        [StoreToolConfigField(
            Label = "E-Mail Accounts",
            Required = true,
            Kind = StoreToolConfigFieldKind.AccountPicker,
            Hint = "Pick one or more e-mail accounts connected under Extending → Integrations. Connect one there first if the list is empty.")]
        public string Integrations { get; set; } = "";
    }

    private sealed class EmptyEmailIntegrations : IEmailIntegrations
    {
        public static readonly EmptyEmailIntegrations Instance = new();

        public IReadOnlyList<IEmailIntegration> Available => Array.Empty<IEmailIntegration>();

        public IEmailIntegration? Get(string id) => null;
    }
}
