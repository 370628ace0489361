using System.IO;
using BridaVan.App;
using BridaVan.AppData.Storage;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Host;
using BridaVan.Persistence;
using BridaVan.Run.Headless;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;

namespace BridaVan.Run.Host;

/// <summary>
///     The BridaVan run service, headless.
///     One per user; it serves its pipe until it is stopped or the caller ends it.
/// </summary>
internal static class RunHostCommand
{
    private static readonly TimeSpan ShutdownReplyGrace = TimeSpan.FromMilliseconds(250);

    private static readonly TimeSpan IdleEnd = TimeSpan.FromMinutes(30);

    private static readonly TimeSpan IdleCheckInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    ///     The host starts.
    ///     It serves until it &#x2014; or the caller &#x2014; ends it.
    ///     The answer is the process's end code.
    /// </summary>
    /// <param name="idleEnd">
    ///     When the host ends after <see cref="IdleEnd"/> without a run.
    /// </param>
    public static async Task<int> ExecuteAsync(TimeSpan? triggerInterval, bool idleEnd, CancellationToken cancellationToken)
    {
        var (stream, reason) = RunHostLock.Open(AppDataPaths.LocksDir);
        if (stream is null)
        {
            // A lock that is simply held gives no reason, so the message for a running service is
            // the default.
            await Console.Error.WriteLineAsync(reason ?? "The run service of this user runs already. Stop it in BridaVan Desktop, in the settings' run service section, before you start another.").ConfigureAwait(false);
            return 3;
        }

        // The lock stream lives until the method returns, so a second host stays refused while
        // this one serves.
        await using var singleRun = stream.ConfigureAwait(false);
        // Without idle ending the host gets no idle time and the watcher below is never started.
        var parts = Parts(triggerInterval) with { IdleEnd = idleEnd ? IdleEnd : null };

        using var host = new RunHost(parts);
        await host.ReloadProjectsAsync(cancellationToken).ConfigureAwait(false);
        using var pipeExit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // the pipe and the idle watcher end with the service, whatever ends it
        var pipe = RunHostPipe.ServeAsync(host, pipeExit.Token);
        // Both tasks use the linked token, so a caller's cancel and the cancel below end them
        // alike.
        var endWhenIdle = idleEnd ? EndWhenIdleAsync(host, pipeExit.Token) : Task.CompletedTask;
        await Console.Out.WriteLineAsync($"The run service runs (version {AppVersion.Version}).").ConfigureAwait(false);
        // the first one to end ends the wait
        await Task.WhenAny(host.Stopped, pipe, CanceledAsync(cancellationToken)).ConfigureAwait(false);
        // A pipe that failed before anything else ended counts as a failed start, with end code 3
        // like a held lock.
        if (pipe.IsFaulted)
        {
            await Console.Error.WriteLineAsync($"The run service cannot open its pipe and ends: {pipe.Exception!.GetBaseException().Message}").ConfigureAwait(false);
            return 3;
        }

        if (host.Stopped.IsCompleted)
        {
            // a stop from a client gets its reply
            await Task.Delay(ShutdownReplyGrace, CancellationToken.None).ConfigureAwait(false);
        }
        // The pipe and the idle watcher are awaited only after their shared token is cancelled, so
        // neither keeps the process alive.
        await pipeExit.CancelAsync().ConfigureAwait(false);
        await pipe.ConfigureAwait(false);
        await endWhenIdle.ConfigureAwait(false);
        return 0;
    }

    private static RunHostParts Parts(TimeSpan? triggerInterval) => new(
        Version: AppVersion.Version,
        // the worker the host starts is always this process's own program
        WorkerCommand: RunnerCommand.WorkerOfThisProcess(),
        Projects: new WatchedProjectStore(AppDataStores.Local()),
        Devices: new DeviceProfileService(),
        ProfilesOf: ProfilesOf,
        SecretsOf: SecretsOf,
        Configuration: null,
        TriggerInterval: triggerInterval,
        SignInOf: ReadSignInAsync);

    /// <summary>The device profiles of a project &#x2014; none without a devices file.</summary>
    private static IReadOnlyList<Profile> ProfilesOf(string projectRoot)
    {
        var devicesFile = DevicesFile.PathIn(projectRoot);
        // A project without a devices file yields an empty list rather than an error.
        return File.Exists(devicesFile) ? [.. new DevicesFile().Read(devicesFile)] : [];
    }

    /// <summary>
    ///     The secrets a run of a project may use &#x2014; the secure store on Windows and macOS, none elsewhere.
    /// </summary>
    private static ISecretStore? SecretsOf(IProjectScope project) => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? new SecureSecretStore(AppDataStores.Secure(), project)
        : null;

    /// <summary>The account the command line is signed in with, or <c>null</c> when none can be read.</summary>
    private static async Task<RunHostSignIn?> ReadSignInAsync()
    {
        var store = CliAccount.Store();
        if (store is null)
        {
            return null;
        }

        try
        {
            var login = await store.LoadAsync().ConfigureAwait(false);
            // No stored login gives no sign-in, the same as a store that cannot be read.
            return login is null ? null : new RunHostSignIn(login.Email, login.WorkspaceName, login.SignInEndsAt);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Checks every <see cref="IdleCheckInterval"/> whether the host ends for being idle.</summary>
    private static async Task EndWhenIdleAsync(RunHost host, CancellationToken cancellationToken)
    {
        try
        {
            // The first check happens at once, and the loop ends when the host stops or it ends
            // itself for idleness.
            while (!host.Stopped.IsCompleted && !host.EndIfIdle())
            {
                await Task.Delay(IdleCheckInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // the service ends
        }
    }

    /// <summary>Completes when the caller cancels.</summary>
    private static async Task CanceledAsync(CancellationToken cancellationToken)
    {
        try
        {
            // An infinite delay turns the token into a task that Task.WhenAny can wait on.
            await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // the caller ended the wait
        }
    }
}
