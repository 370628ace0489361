using BridaVan.AppData.Models;

namespace BridaVan.Run.Headless;

/// <summary>What the guided flow needs besides the settings: the stored login, a sign-in, the entitlement as it then stands, and the clock.</summary>
/// <param name="Logins">The stored login; <c>null</c> where the system keeps none.</param>
/// <param name="Login">Signs in (<c>bridavan login</c>), answering its exit code.</param>
/// <param name="Entitlement">Reads the entitlement again, after a sign-in may have changed it.</param>
/// <param name="Clock">Tells whether the stored sign-in has ended.</param>
internal sealed record CliConfigureContext(
    CliLoginStore? Logins,
    Func<CancellationToken, Task<int>> Login,
    Func<Task<ModelEntitlement>> Entitlement,
    TimeProvider Clock);

/// <summary>
/// <c>bridavan configure</c>: the guided flow over the settings a first run needs, one question after another: the
/// account, the model, the proxy and the AgentOS controller. Enter keeps what is set; what was answered is written
/// together, through the config verbs, at the end.
/// </summary>
internal sealed class CliConfigure(CliConfig config, ConfigVerbs verbs, CliConsole console, CliConfigIo io, CliConfigureContext context)
{
    private static readonly string[] OwnProviders = ["anthropic", "openai", "openai-compatible"];
    private static readonly string[] ProxyModes = ["system", "manual", "direct"];

    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        if (!io.Interactive)
        {
            console.Error("bridavan configure asks its questions at a terminal. Elsewhere, set the settings with 'bridavan config set'.");
            return 2;
        }

        if (await AccountAsync(cancellationToken).ConfigureAwait(false) is { } failed)
            return failed;

        List<KeyValuePair<string, string>> assignments = [];
        return await verbs.RunAsync(async () =>
        {
            await ModelAsync(assignments, cancellationToken).ConfigureAwait(false);
            await ProxyAsync(assignments, cancellationToken).ConfigureAwait(false);
            if (await AskAsync("AgentOS Controller to start for a computer device", "agentOs.controllerPath", cancellationToken).ConfigureAwait(false) is { } path)
                assignments.Add(new("agentOs.controllerPath", path));

            if (assignments.Count == 0)
            {
                console.Info("Nothing changed.");
                return 0;
            }
            return await verbs.ApplyAsync(assignments, null, cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>Signs in where the CLI is not signed in, or no longer; an exit code when the sign-in failed.</summary>
    private async Task<int?> AccountAsync(CancellationToken cancellationToken)
    {
        if (context.Logins is null)
        {
            console.Info("Account: this system keeps no CLI sign-in; set BRIDAVAN_WORKSPACE_ID and BRIDAVAN_TOKEN to run on BridaVan Inference.");
            return null;
        }

        var login = await context.Logins.LoadAsync().ConfigureAwait(false);
        if (login is not null && (login.SignInEndsAt is not { } ends || ends > context.Clock.GetUtcNow()))
        {
            console.Info($"Account: {login.Email ?? "signed in"}, workspace {login.WorkspaceName}. 'bridavan config set workspace <name>' switches it.");
            return null;
        }

        console.Ask("Sign in to BridaVan now? [yes/no]: ", newLine: false);
        var answer = (await io.Input.ReadLineAsync(cancellationToken).ConfigureAwait(false))?.Trim();
        if (answer is null || !(answer.Equals("yes", StringComparison.OrdinalIgnoreCase) || answer.Equals("y", StringComparison.OrdinalIgnoreCase)))
            return null;
        var exit = await context.Login(cancellationToken).ConfigureAwait(false);
        return exit == 0 ? null : exit;
    }

    /// <summary>The model runs use: BridaVan Inference, or an own provider where the entitlement allows one.</summary>
    private async Task ModelAsync(List<KeyValuePair<string, string>> assignments, CancellationToken cancellationToken)
    {
        var entitlement = await context.Entitlement().ConfigureAwait(false);
        if (!RunModelRules.OwnModelAllowed(entitlement))
        {
            console.Info("Model: runs use BridaVan Inference; your own provider needs a licence or an BridaVan employee account.");
            return;
        }

        var current = (await config.ResolveAsync("globalModel.provider").ConfigureAwait(false)).Value ?? "bridavan";
        string[] providers = ["bridavan", .. OwnProviders];
        var (picked, answer, _) = await CliPrompt.PickAsync(
            new CliPrompt.Choices<string>(providers, $"Model provider (now {current}):", "Provider",
                p => p == "bridavan" ? "bridavan (BridaVan Inference)" : p, p => p),
            console, io.Input, cancellationToken).ConfigureAwait(false);
        if (answer != CliPrompt.Answer.Picked || picked is null)
            return;

        if (picked != "bridavan")
        {
            var section = "providers." + picked;
            assignments.Add(new(section + ".kind", picked));
            if (picked == "openai-compatible" && await AskAsync("Endpoint URL", section + ".endpoint", cancellationToken).ConfigureAwait(false) is { } endpoint)
                assignments.Add(new(section + ".endpoint", endpoint));
            var key = (await io.ReadSecret($"API key ({section}.apiKey, Enter keeps it): ", cancellationToken).ConfigureAwait(false))?.Trim();
            if (key is { Length: > 0 })
                assignments.Add(new(section + ".apiKey", key));
        }
        assignments.Add(new("globalModel.provider", picked));
        if (await AskAsync("Model id (Enter: the provider's default)", "globalModel.modelId", cancellationToken).ConfigureAwait(false) is { } modelId)
            assignments.Add(new("globalModel.modelId", modelId));
    }

    /// <summary>How this machine reaches the network.</summary>
    private async Task ProxyAsync(List<KeyValuePair<string, string>> assignments, CancellationToken cancellationToken)
    {
        var current = (await config.ResolveAsync("network.proxy.mode").ConfigureAwait(false)).Value ?? "system";
        var (mode, answer, _) = await CliPrompt.PickAsync(
            new CliPrompt.Choices<string>(ProxyModes, $"Proxy (now {current}):", "Proxy", m => m, m => m),
            console, io.Input, cancellationToken).ConfigureAwait(false);
        if (answer != CliPrompt.Answer.Picked || mode is null || mode == current)
            return;
        assignments.Add(new("network.proxy.mode", mode));
        if (mode == "manual" && await AskAsync("Proxy address, such as http://proxy:3128", "network.proxy.address", cancellationToken).ConfigureAwait(false) is { } address)
            assignments.Add(new("network.proxy.address", address));
    }

    /// <summary>Asks for one setting, showing what it holds now; <c>null</c> when the answer keeps it.</summary>
    private async Task<string?> AskAsync(string question, string key, CancellationToken cancellationToken)
    {
        var now = (await config.ResolveAsync(key).ConfigureAwait(false)).Shown;
        console.Ask($"{question}{(now is null ? "" : $" [{now}]")}: ", newLine: false);
        var answer = (await io.Input.ReadLineAsync(cancellationToken).ConfigureAwait(false))?.Trim();
        return answer is { Length: > 0 } && answer != now ? answer : null;
    }
}
