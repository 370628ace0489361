using BridaVan.Configuration;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// Turns integration forms into durable configuration and secrets.
/// </summary>
public sealed class IntegrationConnectService
{
    private readonly ISecretStore _secretStore;

    public IntegrationConnectService(ISecretStore secretStore)
    {
        _secretStore = secretStore;
    }

    public static IReadOnlyList<Integration> List(string projectRoot)
    {
        return IntegrationsConfig.Load(projectRoot).Integrations;
    }

    /// <summary>
    /// Connects an IMAP+SMTP mailbox. Passwords go to the secret store and
    /// are referenced from configuration, never stored in plain text.
    /// </summary>
    public async Task<(bool Ok, string Message)> ConnectImapAsync(
        string projectRoot,
        ImapConnectForm form,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(form.Email) ||
            string.IsNullOrWhiteSpace(form.ImapHost) ||
            string.IsNullOrWhiteSpace(form.Username) ||
            string.IsNullOrWhiteSpace(form.Password))
        {
            return (false, "Email, IMAP host, username and password are required.");
        }

        // Reconnecting an address that is already configured reuses its id, so the integration and
        // its secret names are overwritten rather than duplicated. The match ignores case and
        // trims the stored form of the address, but the form's Email is saved untrimmed.
        string id = ExistingIdFor(projectRoot, form.Email) ?? NewIntegrationId();
        string imapSecret = PasswordSecretName(IntegrationType.Email, "imap", id);
        string smtpSecret = PasswordSecretName(IntegrationType.Email, "smtp", id);
        // A blank SMTP host falls back to the IMAP host, for providers that serve both protocols
        // on one name.
        string smtpHost = string.IsNullOrWhiteSpace(form.SmtpHost) ? form.ImapHost : form.SmtpHost;

        Integration integration = new()
        {
            Id = id,
            Type = IntegrationType.Email,
            DisplayName = form.DisplayName,
            Enabled = true,
            Account = new ImapSmtpEmailAccount
            {
                Email = form.Email,
                Imap = new MailServer
                {
                    Host = form.ImapHost,
                    Port = form.ImapPort,
                    Auth = new UsernamePasswordMailServerAuth
                    {
                        Username = form.Username,
                        Password = SecretRef.ToOsKeychainRef(imapSecret),
                    },
                },
                Smtp = new MailServer
                {
                    Host = smtpHost,
                    Port = form.SmtpPort,
                    Auth = new UsernamePasswordMailServerAuth
                    {
                        Username = form.Username,
                        Password = SecretRef.ToOsKeychainRef(smtpSecret),
                    },
                },
            },
        };

        // Probe before persisting so a bad form leaves nothing behind.
        EmailConnection connection = new(integration, _ => form.Password);
        // The probe reads the password straight from the form through the lambda, because the
        // keychain entries do not exist yet.
        EmailProbeResult probe = await EmailConnectionProbe
            .TestConnectionAsync(connection, checkSend: true, cancellationToken)
            .ConfigureAwait(false);
        if (!probe.Ok)
        {
            return (false, probe.Message);
        }

        // Both protocols get their own secret even though they hold the same password, so each
        // MailServer keeps its own reference. Secrets are written before the config, so a saved
        // integration never points at a missing entry unless Save throws afterwards.
        await _secretStore.SetAsync(imapSecret, form.Password, $"IMAP password for {form.Email}").ConfigureAwait(false);
        await _secretStore.SetAsync(smtpSecret, form.Password, $"SMTP password for {form.Email}").ConfigureAwait(false);
        Save(projectRoot, integration);
        return (true, probe.Message);
    }

    public void SetEnabled(string projectRoot, string id, bool enabled)
    {
        IntegrationsConfig config = IntegrationsConfig.Load(projectRoot);
        Integration? integration = config.Integrations.FirstOrDefault(i => i.Id == id);
        if (integration is null)
        {
            // An unknown id is ignored, with no error and no write.
            return;
        }

        config.With(id, integration with { Enabled = enabled }).Save(projectRoot);
    }

    /// <summary>
    /// Removes an integration and its secrets, returning the tools that no
    /// longer have any connected integration to act through.
    /// </summary>
    public async Task<IReadOnlyList<string>> RemoveAsync(string projectRoot, string id)
    {
        // Broken tools must be computed before the integration is removed, because afterwards the
        // removed id no longer counts as connected and the check changes.
        IReadOnlyList<string> brokenToolIds = BrokenToolIds(projectRoot, id);
        Integration? integration = IntegrationsConfig.Load(projectRoot).Integrations
            .FirstOrDefault(i => i.Id == id);
        if (integration is not null)
        {
            foreach (string secret in integration.GetPasswordSecretNames())
            {
                // A failure to delete one secret, when Boundary tolerates it, is skipped so that
                // removal still clears the config and the tools.
                try
                {
                    await _secretStore.RemoveAsync(secret).ConfigureAwait(false);
                }
                catch (Exception exception) when (Boundary.Tolerates(exception))
                {
                }
            }
        }

        // Config is reloaded instead of reusing the earlier snapshot, so the write starts from the
        // file as it is now.
        IntegrationsConfig.Load(projectRoot).With(id, null).Save(projectRoot);
        DisableTools(projectRoot, brokenToolIds);
        return brokenToolIds
            .Select(toolId => ToolCatalog.Find(toolId)?.Name ?? toolId)
            .ToArray();
    }

    /// <summary>Tools that would be disabled along with the integration if it were removed.</summary>
    public static IReadOnlyList<string> ToolsBrokenByDisabling(string projectRoot, string integrationId)
    {
        return BrokenToolIds(projectRoot, integrationId)
            .Select(toolId => ToolCatalog.Find(toolId)?.Name ?? toolId)
            .ToArray();
    }

    /// <summary>
    /// Disables an integration and every enabled tool that only the
    /// integration backs.
    /// </summary>
    public void DisableIntegrationAndDependents(string projectRoot, string integrationId)
    {
        // Dependents are found while the integration is still enabled, then it is switched off,
        // then they are disabled.
        IReadOnlyList<string> brokenToolIds = BrokenToolIds(projectRoot, integrationId);
        SetEnabled(projectRoot, integrationId, false);
        DisableTools(projectRoot, brokenToolIds);
    }

    /// <summary>
    /// Enabled integrations that have no keychain entries or whose keychain
    /// entries are missing from the secret store.
    /// </summary>
    public async Task<IReadOnlySet<string>> IntegrationsNeedingReconnectAsync(string projectRoot)
    {
        // Without a usable secret store nothing is reported, rather than flagging every
        // integration.
        if (!_secretStore.IsAvailable)
        {
            return new HashSet<string>();
        }

        IReadOnlyDictionary<string, string> stored = await _secretStore.GetAllAsync().ConfigureAwait(false);
        HashSet<string> storedNames = new(stored.Keys, StringComparer.OrdinalIgnoreCase);
        return IntegrationsConfig.Load(projectRoot).Integrations
            .Where(i => i.Enabled)
            .Where(i => i.GetPasswordSecretNames().Count == 0
                        || i.GetPasswordSecretNames().Any(name => !storedNames.Contains(name)))
            .Select(i => i.Id)
            .ToHashSet(StringComparer.Ordinal);
    }

    private static void DisableTools(string projectRoot, IReadOnlyList<string> toolIds)
    {
        if (toolIds.Count == 0)
        {
            return;
        }

        // Each tool keeps its existing config and only its Enabled flag becomes false; the file is
        // saved once after all changes.
        ToolsConfig tools = ToolsConfig.Load(projectRoot);
        foreach (string toolId in toolIds)
        {
            tools = tools.With(toolId, new ToolSetting(false, tools.ConfigOf(toolId)));
        }

        tools.Save(projectRoot);
    }

    private static IReadOnlyList<string> BrokenToolIds(string projectRoot, string integrationId)
    {
        ToolsConfig tools = ToolsConfig.Load(projectRoot);
        IReadOnlyList<Integration> integrations = IntegrationsConfig.Load(projectRoot).Integrations;
        List<string> broken = new();
        foreach ((string toolId, ToolSetting setting) in tools.Tools)
        {
            if (!setting.Enabled)
            {
                continue;
            }

            IReadOnlyList<string> ids = SplitIds(tools.ConfigOf(toolId));
            // A tool is broken only if it is enabled, lists this id, and lists no other
            // integration that exists and is enabled. For example, with "a\nb" and b enabled,
            // removing a breaks nothing; with b disabled, it does.
            if (!ids.Contains(integrationId, StringComparer.Ordinal)
                || ids.Any(id => id != integrationId && integrations.Any(i => i.Id == id && i.Enabled)))
            {
                continue;
            }

            broken.Add(toolId);
        }

        return broken;
    }

    private static IReadOnlyList<string> SplitIds(IReadOnlyDictionary<string, string> toolConfig)
    {
        // The "integrations" value holds one id per line; blank lines are dropped and spaces are
        // trimmed.
        return toolConfig.TryGetValue("integrations", out string? value)
            ? value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : Array.Empty<string>();
    }

    private static void Save(string projectRoot, Integration integration)
    {
        IntegrationsConfig.Load(projectRoot)
            .With(integration.Id, integration)
            .Save(projectRoot);
    }

    private static string PasswordSecretName(IntegrationType type, string protocol, string id)
    {
        // For example, Email, "imap" and id "x" give "integration_email_imap_x".
        return $"integration_{type.ToString().ToLowerInvariant()}_{protocol}_{id}";
    }

    private static string NewIntegrationId()
    {
        // Format "n" gives 32 hex digits with no hyphens.
        return Guid.NewGuid().ToString("n");
    }

    private static string? ExistingIdFor(string projectRoot, string email)
    {
        return IntegrationsConfig.Load(projectRoot).Integrations
            .FirstOrDefault(i => i.Type == IntegrationType.Email
                && string.Equals(i.Account.Email, email.Trim(), StringComparison.OrdinalIgnoreCase))
            ?.Id;
    }
}
