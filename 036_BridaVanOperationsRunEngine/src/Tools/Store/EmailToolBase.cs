using System.Text.Json.Nodes;
using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Tools;
namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Shared plumbing for store tools that read or send e-mail through the user's configured integrations.
///
/// <para>
/// These tools are configured with the integration ids the user picked, and at run time they look
/// those ids up in the integrations handed in — so an integration that is no longer available stops
/// serving the tool. When more than one integration is configured and the call doesn't say which to
/// use, the call is refused with the list of choices rather than silently picking one.
/// </para>
/// </summary>
public abstract class EmailToolBase : Tool, IConfigurableTool, IEmailIntegrationsConsumer
{
    /// <summary>Config key that holds the selected integration ids.</summary>
    public const string IntegrationsConfigKey = "integrations";
    private readonly string _baseDescription;
    private IReadOnlyList<string> _integrationIds = [];
    private IEmailIntegrations _integrations = EmptyEmailIntegrations.Instance;

    protected EmailToolBase(string name, string description, JsonObject inputSchema) : base(name, description, inputSchema)
    {
        // The original description is kept so each Configure appends the account note to it fresh
        // instead of stacking notes.
        _baseDescription = description;
    }

    /// <summary>
    /// This may arrive after Configure; the note built in Configure reflects whatever integrations
    /// were handed in by then.
    /// </summary>
    public void UseEmailIntegrations(IEmailIntegrations integrations) => _integrations = integrations;

    public void Configure(IReadOnlyDictionary<string, string> config)
    {
        var c = StoreToolConfigBinder.Bind<EmailToolConfig>(config);
        _integrationIds = ParseIds(c.Integrations);
        // Built from the integrations known at this moment; if none have been handed in yet, the
        // note is empty.
        Description = _baseDescription + BuildAccountNote();
    }

    /// <summary>
    /// The config every e-mail tool shares: which connected accounts it may use.
    /// </summary>
    protected sealed class EmailToolConfig
    {
        /// <summary>
        /// The accounts picked from those connected, stored as newline-separated integration ids.
        /// </summary>
        [StoreToolConfigField(
            Label = "E-Mail Accounts",
            Required = true,
            Kind = StoreToolConfigFieldKind.AccountPicker,
            Hint = "Pick one or more e-mail accounts connected under Extending → Integrations. Connect one there first if the list is empty.")]
        public string Integrations { get; set; } = "";
    }

    /// <summary>Stands in until integrations are handed in — "nothing connected" and "nothing handed in yet" are the
    /// same answer, and an empty list is a true statement about both.</summary>
    private sealed class EmptyEmailIntegrations : IEmailIntegrations
    {
        internal static readonly EmptyEmailIntegrations Instance = new();
        public IReadOnlyList<IEmailIntegration> Available => [];
        public IEmailIntegration? Get(string id) => null;
    }


    /// <summary>
    /// Returns null for a missing key or for a non-string value, rather than throwing.
    /// </summary>
    protected static string? ReadString(JsonObject input, string key) => (input[key] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;

    /// <summary>
    /// Ids that no longer resolve drop out, in configured order, so the list can be shorter than
    /// _integrationIds or empty.
    /// </summary>
    private IReadOnlyList<IEmailIntegration> Configured =>
        [
            .._integrationIds.Select(_integrations.Get)
            .OfType<IEmailIntegration>()
        ];

    /// <summary>
    /// The account to act as: the one named, or — when nothing was named and exactly one is configured
    /// — the only one. Anything else is an error naming what's available, because guessing an account is
    /// both the wrong address for an agent to start sending from and the wrong mailbox for it to read.
    /// </summary>
    protected (IEmailIntegration? Integration, string? Error) ResolveIntegration(string? requested)
    {
        // "Nothing selected" is checked before "selected but unavailable" so that each case gets
        // its own message.
        if (_integrationIds.Count == 0)
            return (null, "No e-mail account is selected — configure this tool with one connected under Extending → Integrations.");

        var available = Configured;
        if (available.Count == 0)
            return (null, "The configured e-mail account(s) are not connected or are disabled (check Extending → Integrations).");

        if (!string.IsNullOrWhiteSpace(requested))
        {
            // A request may name an account by id, address or label, ignoring case; if several
            // accounts match, the first configured one wins.
            var match = available.FirstOrDefault(i => Matches(i, requested!));
            return match == null
                ? (null, $"No configured e-mail account matches '{requested}'. Available: {Labels(available)}.")
                : (match, null);
        }

        // With no account named, only a single available account is picked implicitly; two or more
        // are refused.
        return available.Count == 1
            ? (available[0], null)
            : (null, "Several e-mail accounts are configured — set 'account' to one of: " + Labels(available) + ".");
    }

    private static bool Matches(IEmailIntegration integration, string requested) =>
        integration.Id.Equals(requested, StringComparison.OrdinalIgnoreCase)
            || integration.Email.Equals(requested, StringComparison.OrdinalIgnoreCase)
            || integration.Label.Equals(requested, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ids are newline-separated, as stored by the account picker; blank lines and surrounding
    /// spaces are dropped.
    /// </summary>
    private static IReadOnlyList<string> ParseIds(string raw) =>
        [.. raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    private static string Labels(IReadOnlyList<IEmailIntegration> integrations) =>
        string.Join(", ", integrations.Select(i => i.Email));

    /// <summary>
    /// Tells the model which accounts it may pick from.
    /// </summary>
    private string BuildAccountNote()
    {
        var available = Configured;
        // With one account there is nothing to choose, so the note states it without asking for
        // 'account'.
        return available switch
        {
            { Count: 0 } => "",
            [var only] => " The connected e-mail account is " + only.Email + ".",
            _ => " Connected e-mail accounts: " + Labels(available) + ". Set 'account' to the one to use."
        };
    }
}
