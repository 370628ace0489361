using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BridaVan.Analytics;
using BridaVan.AppData.Models;
using BridaVan.AppData.Settings;
using BridaVan.AppData.Storage;
using BridaVan.Configuration;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Shared;
using BridaVan.Shared.Analytics;

using TextReaderLib = System.IO.TextReader;

namespace BridaVan.Run.Headless;

/// <summary>
/// One CLI invocation's view of product analytics: one client, built for the mode it ran as.
///
/// <para>
/// The client is created on first use, not when the command starts.
/// </para>
/// </summary>
internal sealed class CliAnalytics : IAsyncDisposable
{
    /// <summary>
    /// The most a finishing command spends delivering its final events.
    ///
    /// <para>
    /// The <c>cli_command_finished</c> event is sent last and waits here, in front of the exit code.
    /// </para>
    /// </summary>
    public static readonly TimeSpan FlushLimit = TimeSpan.FromSeconds(2);

    /// <summary>Used where analytics was switched off before the CLI started - nothing captured.</summary>
    public static CliAnalytics None
    {
        // Shared by every caller; its factory ignores the mode, so it captures nothing whatever
        // mode asks.
        get;
    } = new(static _ => NoAnalytics.Instance);

    /// <summary>
    /// Called at most once per instance, by the first call to For; later modes are ignored.
    /// </summary>
    private readonly Func<CliMode, IDesktopAnalytics> _create;

    /// <summary>
    /// Null until the first For call; DisposeAsync leaves it alone if never created.
    /// </summary>
    private IDesktopAnalytics? _client;

    /// <summary>
    /// The machine's consent and installation id, for the first-run prompt to work in.
    ///
    /// <para>
    /// Opened on demand rather than at start-up.
    /// </para>
    /// </summary>
    public Func<AnalyticsConsentStore?> OpenConsent
    {
        get;
        init;
    } = static () => null;

    /// <summary>
    /// The factory is not called here, so a command that never reports opens nothing.
    /// </summary>
    public CliAnalytics(Func<CliMode, IDesktopAnalytics> create)
    {
        _create = create;
    }

    /// <summary>The client for this invocation, created on first use.</summary>
    public IDesktopAnalytics For(CliMode mode) => _client ??= _create(mode);

    /// <summary>
    /// Analytics for this machine, built from the CLI's own settings - on Windows and macOS only.
    ///
    /// <para>
    /// Created lazily: a command that is refused or asks for help must not open the file.
    /// </para>
    /// </summary>
    public static CliAnalytics ForMachine(CliAppSettings settings, Func<BridaVan.Shared.Storage.ILocalStorage, IConfigService> configOver)
    {
        // Other systems get None, and with it a consent opener that always returns null.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            return None;
        }

        AnalyticsConsentStore? consent = null;
        AnalyticsInstallationStore? installation = null;

        // Builds both stores on the first call and reuses them; consent being set means
        // installation is set too.
        void Stores()
        {
            if (consent != null)
            {
                return;
            }

            // Consent and installation share one local storage instance.
            var storage = AppDataStores.Local();
            consent = new AnalyticsConsentStore(configOver(storage), settings.AnalyticsConsentPromptEnabled);
            installation = new AnalyticsInstallationStore(storage);
        }

        IDesktopAnalytics For(CliMode mode)
        {
            // Without the app data folder no client is built and no store is opened.
            if (!AppDataPaths.Exists)
            {
                return NoAnalytics.Instance;
            }

            // Runs before Create so the null-forgiving uses below always see stores.
            Stores();

            return AnalyticsComposition.Create(
                settings.Analytics,
                consent!,
                installation!,
                new AnalyticsSource(
                    AnalyticsClient.Cli,
                    VersionInfo.App(),
                    AnalyticsComposition.SdkVersion(),
                    ModeOf(mode)));
        }

        // Both local functions close over the same consent and installation, so the prompt and the
        // client see one store.
        return new CliAnalytics(For) { OpenConsent = Open };

        AnalyticsConsentStore? Open()
        {
            // The prompt may open the stores even when no analytics client was ever built.
            Stores();
            return consent;
        }
    }

    /// <summary>
    /// The mode a command ran as, keeping interactive sessions apart from one-shot runs so failure
    /// rates compare like for like.
    /// </summary>
    public static AnalyticsCliMode ModeOf(CliMode mode) =>
        mode == CliMode.Ci ? AnalyticsCliMode.Ci : AnalyticsCliMode.Interactive;

    /// <summary>The first word of the command line - never its arguments, which may name projects or triggers.</summary>
    public static CliCommand CommandOf(IReadOnlyList<string> args) => args.FirstOrDefault(static a => !a.StartsWith('-')) switch
    {
        "run" => CliCommand.Run,
        "login" => CliCommand.Login,
        "logout" => CliCommand.Logout,
        "status" => CliCommand.Status,
        "configure" => CliCommand.Configure,
        "config" => CliCommand.Config,
        _ => CliCommand.Other,
    };

    /// <summary>
    /// <paramref name="code"/>, classified. Anything outside the documented codes counts as a crash.
    /// </summary>
    public static CliExit ExitOf(int code) => code switch
    {
        0 => CliExit.Ok,
        1 => CliExit.TestFailures,
        2 => CliExit.Usage,
        3 => CliExit.Config,
        4 => CliExit.NoVerdict,
        5 => CliExit.NotConclusive,
        130 => CliExit.Canceled,
        _ => CliExit.Other,
    };

    /// <summary>Learn who this machine belongs to, once.</summary>
    public static void Identify(IDesktopAnalytics analytics, CliConfiguration configuration) =>
        analytics.Identify(
            configuration.Hub?.Session?.Login.UserId,
            configuration.Hub?.WorkspaceId is { Length: > 0 } workspace ? workspace : null,
            configuration.Entitlement switch
            {
                ModelEntitlement.License => EntitlementKind.License,
                ModelEntitlement.Workspace => EntitlementKind.Hub,
                _ => EntitlementKind.None,
            });

    /// <summary>
    /// Everything a command owes before it returns with <paramref name="exitCode"/>.
    ///
    /// Refreshes the client first, then captures <c>cli_command_finished</c> and flushes within
    /// <see cref="FlushLimit"/>.
    /// </summary>
    public async Task FinishAsync(IReadOnlyList<string> args, CliMode mode, int exitCode, TimeSpan duration)
    {
        // Creates the client if the command never did, so every exit is reported.
        var client = For(mode);
        // Refreshes before capturing so the event goes out under current consent and identity.
        await client.RefreshAsync().ConfigureAwait(false);

        // Duration is rounded to whole seconds: 2.5 s becomes 2 (banker's rounding), 2.6 s becomes
        // 3.
        client.Capture(new CliCommandFinished(CommandOf(args), ExitOf(exitCode), ModeOf(mode), (int)Math.Round(duration.TotalSeconds)));

        // Waits at most FlushLimit, so a slow network delays the exit by two seconds at most.
        await client.FlushAsync(FlushLimit).ConfigureAwait(false);
    }

    /// <summary>
    /// The one question analytics asks: once, of a person, in an interactive shell.
    ///
    /// <para>
    /// Returns whether the question was asked.
    /// </para>
    /// </summary>
    public static async Task<bool> AskOnFirstRunAsync(
        AnalyticsConsentStore consent,
        CliMode mode,
        CliConsole console,
        TextReaderLib input,
        CancellationToken cancellationToken)
    {
        // Never asks in CI, when asking is off, when a newer version wrote the setting, or once an
        // answer is stored.
        if (consent is null || mode != CliMode.Interactive || !consent.MayAsk || consent.StoredByNewerVersion || await consent.GetAsync().ConfigureAwait(false) is not null)
        {
            return false;
        }

        console.Ask(AnalyticsConsentText.AsPlainText());
        console.Ask("Share usage data with BridaVan? [yes/no]: ", newLine: false);

        // End of input (null) counts as a refusal, as does any answer other than yes or y.
        var answer = (await input.ReadLineAsync(cancellationToken).ConfigureAwait(false))?.Trim();
        // Only "yes" and "y", in any case and after trimming, grant consent; empty input denies
        // it.
        var granted = answer is not null
            && (answer.Equals("yes", StringComparison.OrdinalIgnoreCase) || answer.Equals("y", StringComparison.OrdinalIgnoreCase));

        // A save failure still returns true, because the question was asked even though the answer
        // was lost.
        try
        {
            await consent.SetAsync(granted).ConfigureAwait(false);
        }
        catch (MachineSettingException error)
        {
            console.Warning($"Your answer could not be saved: {error.Message}");
            return true;
        }

        console.Info(granted
            ? "Thank you. Change it anytime with 'bridavan config set analytics.consent denied'."
            : "Nothing is shared. Change it anytime with 'bridavan config set analytics.consent granted'.");
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // Only a client that was actually created, and that is async-disposable, is disposed.
        if (_client is IAsyncDisposable disposable)
        {
            await disposable.DisposeAsync().ConfigureAwait(false);
        }
    }
}
