using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Services;
using BridaVan.Devices.Setup.Browser;
using BridaVan.Shared;
using BridaVan.Shared.Onboarding;
using BridaVan.Tools.Web;

namespace BridaVan.Devices.DeviceCenter.Services.Onboarding;

/// <summary>
/// Surfaces the one-time device setups a target needs, and runs them.
/// </summary>
public sealed class DeviceSetupService : IDeviceSetup, IDisposable
{
    /// <summary>
    /// Setup ids each target depends on; any target outside Browser, Android and iOS falls to the
    /// desktop entry.
    /// </summary>
    internal static IReadOnlyList<string> NeedsOf(TestTarget target) => target switch
    {
        TestTarget.Web => [BrowserSetup.IdOf(WebBrowserType.Chromium)],
        TestTarget.Android => ["android-platform-tools", "android-sdk"],
        TestTarget.Ios => ["xcode", "idb-companion"],
        _ => ["agentos"]
    };

    /// <summary>
    /// One budget per whole target run, chosen by target in InstallAsync; every target other than
    /// Browser and Android takes the desktop budget.
    /// </summary>
    private static readonly TimeSpan WebTimeout = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan AndroidTimeout = TimeSpan.FromMinutes(90);
    private static readonly TimeSpan DesktopTimeout = TimeSpan.FromMinutes(15);

    private readonly SetupService _setups;
    private readonly TimeProvider _time;
    private readonly System.Threading.Lock _gate = new();
    private readonly HashSet<TestTarget> _interrupted = [];
    private readonly Dictionary<TestTarget, string> _failed = [];
    private readonly Dictionary<TestTarget, ProgressPace> _pace = [];

    // 0 until the first pass of Resume.
    private int _resumeChecked;

    public DeviceSetupService(SetupService setups, TimeProvider? time = null)
    {
        _setups = setups;
        _time = time ?? TimeProvider.System;
        // Unhooked in Dispose; without that the setup service keeps this instance alive and keeps
        // raising its events.
        _setups.Changed += OnSetupChanged;
    }

    public event Action? Changed;

    /// <summary>
    /// Announced once per background run, unless the run was left to the operator.
    /// </summary>
    public event Action<DeviceSetupOutcome>? Finished;

    private void OnSetupChanged()
    {
        // A target whose components all became present drops its interrupted and failed marks, so
        // a stale message never outlives an install done elsewhere.
        using (_gate.EnterScope())
        {
            _interrupted.RemoveWhere(Present);
            // Copied to a list first because removing from the dictionary while enumerating its
            // keys would throw.
            foreach (TestTarget target in _failed.Keys.Where(Present).ToList())
            {
                _failed.Remove(target);
            }
        }

        Changed?.Invoke();

        bool Present(TestTarget target)
        {
            List<ISetup> setups = SetupsOf(target);
            // An empty list counts as not present, so a target unknown to this app never clears
            // its marks.
            return setups.Count > 0 && setups.All(s => s.IsPresent);
        }
    }

    /// <summary>
    /// Ids the setup service doesn't know are dropped, so the list can be shorter than NeedsOf, or
    /// empty.
    /// </summary>
    private List<ISetup> SetupsOf(TestTarget target) => NeedsOf(target).Select(_setups.Find).OfType<ISetup>().ToList();

    /// <summary>
    /// Whether a missing component offers no install operation, so someone has to install it by hand.
    /// </summary>
    public bool NeedsOperator(TestTarget target) => SetupsOf(target).Any(s =>
        s.Status is SetupStatus.Missing && !s.Operations.Any(o => o.Id == "install"));

    /// <summary>
    /// Whether every Android component is known to this app.
    /// </summary>
    public bool AndroidAvailable => SetupsOf(TestTarget.Android).Count == NeedsOf(TestTarget.Android).Count;

    public DeviceSetupStatus StatusOf(TestTarget target)
    {
        List<ISetup> setups = SetupsOf(target);

        // Checked first: with no setups, All below would be true and the target would read as
        // satisfied.
        if (setups.Count == 0)
        {
            return new DeviceSetupStatus(DeviceSetupState.Unsupported, $"{target} is not available in this app.");
        }

        // One sentence wins: the screen has one place to put it.
        if (setups.Select(s => s.Status).OfType<SetupStatus.Unsupported>().FirstOrDefault() is { } unsupported)
        {
            return new DeviceSetupStatus(
                DeviceSetupState.Unsupported,
                unsupported.Unmet.FirstOrDefault()?.Detail ?? unsupported.Reason);
        }

        // Busy outranks present and failed, so a running retry shows progress instead of the last
        // error.
        ISetup? running = setups.FirstOrDefault(s => s.IsBusy());
        if (running is not null)
        {
            return Installing(target, running);
        }

        if (setups.All(s => s.IsPresent))
        {
            return new DeviceSetupStatus(DeviceSetupState.Ready);
        }

        using (_gate.EnterScope())
        {
            // This service's own recorded failure wins over the component's last failure, since it
            // names the latest attempt.
            if (_failed.TryGetValue(target, out string? reason))
            {
                return new DeviceSetupStatus(DeviceSetupState.Failed, reason);
            }

            // The message is this component's own, not the aggregate's unsatisfied list.
            if (setups.Select(s => s.Status).OfType<SetupStatus.Missing>().FirstOrDefault(m => m.LastFailure is not null) is { } failed)
            {
                return new DeviceSetupStatus(DeviceSetupState.Failed, failed.LastFailure);
            }

            // Interrupted is reported only when nothing newer, a failure or a run, says otherwise.
            if (_interrupted.Contains(target))
            {
                return new DeviceSetupStatus(DeviceSetupState.Interrupted, "The download didn't finish.");
            }
        }

        return new DeviceSetupStatus(DeviceSetupState.Needed);
    }

    // The remaining time is estimated from the pace of the reported percentage.
    private DeviceSetupStatus Installing(TestTarget target, ISetup running)
    {
        SetupStatus.Busy? busy = running.Status as SetupStatus.Busy;
        SetupProgress? progress = busy?.Progress;
        DeviceSetupStatus observed = new(
            DeviceSetupState.Installing, progress?.Phase ?? $"{busy?.Operation.Label}…", progress?.Percent);

        using (_gate.EnterScope())
        {
            if (!_pace.TryGetValue(target, out ProgressPace? pace))
            {
                // One pace per target persists across calls, since the estimate needs earlier
                // samples to compare against.
                _pace[target] = pace = new ProgressPace();
            }

            TimeSpan? remaining = pace.Observe(observed.Percent, DateTimeOffset.UtcNow);
            return remaining is null ? observed : observed with { Remaining = remaining };
        }
    }

    /// <summary>
    /// Runs once per service: every later call returns at once, unless the first pass failed.
    /// </summary>
    public async Task ResumeCheckAsync(IReadOnlyList<TestTarget> picked)
    {
        // The exchange lets exactly one caller through; an empty pick never claims the pass, so a
        // later call with targets still runs.
        if (picked.Count == 0 || Interlocked.Exchange(ref _resumeChecked, 1) == 1)
        {
            return;
        }

        // A failed pass counts as no pass performed: resetting lets the next window try again instead of giving up.
        try
        {
            await RefreshAsync();
        }
        catch
        {
            // Reset before rethrowing so a later window can retry the pass.
            Interlocked.Exchange(ref _resumeChecked, 0);
            throw;
        }

        // Launched straight away: the newcomer picked it.
        if (picked.Contains(TestTarget.Web))
        {
            Start([TestTarget.Web], DeviceSetupOrigin.PageLoad);
        }

        // Every other picked target that still needs an install its own installer could run is marked interrupted.
        using (_gate.EnterScope())
        {
            // StatusOf is called under the gate it takes itself; this relies on the lock being
            // re-entrant for the same thread.
            foreach (TestTarget target in picked.Where(t => t != TestTarget.Web && StatusOf(t).State == DeviceSetupState.Needed && !NeedsOperator(t)))
            {
                _interrupted.Add(target);
            }
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Asks every known setup whether its component is installed, so the next <see cref="StatusOf"/> reflects what the machine actually has now.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Distinct so a setup shared by two targets is rechecked only once.
        IEnumerable<ISetup> all = Enum.GetValues<TestTarget>().SelectMany(SetupsOf).Distinct();
        foreach (ISetup setup in all)
        {
            try
            {
                await setup.RecheckAsync();
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // Left as it was: a check that couldn't run is not a component that's missing.
            }
        }
    }

    /// <summary>
    /// Detached: the result is announced through <see cref="Finished"/>, and every tolerated failure is contained here, since a detached
    /// task has nowhere else for one to go.
    /// </summary>
    public void Start(IEnumerable<TestTarget> targets, DeviceSetupOrigin origin)
    {
        foreach (TestTarget target in targets)
        {
            // Not awaited: each target runs on its own and reports through Finished.
            _ = RunInBackgroundAsync(target, origin);
        }
    }

    private async Task RunInBackgroundAsync(TestTarget target, DeviceSetupOrigin origin)
    {
        long started = _time.GetTimestamp();
        DeviceSetupOutcome outcome;
        try
        {
            bool installed = await InstallAsync(target, null, CancellationToken.None);
            // No outcome is announced here, which is why Finished can skip a run.
            if (!installed && NeedsOperator(target))
            {
                // Left to the operator, who retries on their own.
                return;
            }

            // A run that ends not ready without an error is Unsupported if the target is, and
            // Cancelled otherwise.
            outcome = Outcome(installed ? DeviceSetupResult.Ready : NotReadyResult(target));
        }
        catch (OperationCanceledException)
        {
            outcome = Outcome(DeviceSetupResult.Canceled);
        }
        // The outcome carries the error's class rather than its words.
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Integrity covers bad data or a failed cryptographic check; the inner exception is
            // followed only when the outer type matches no class.
            outcome = Outcome(DeviceSetupResult.Failed, ErrorClassOf(ex));
        }

        Finished?.Invoke(outcome);

        DeviceSetupOutcome Outcome(DeviceSetupResult result, DeviceSetupErrorClass error = default) =>
            new(target, result, error, _time.GetElapsedTime(started), origin);
    }

    private DeviceSetupResult NotReadyResult(TestTarget target) => StatusOf(target).State switch
    {
        DeviceSetupState.Unsupported => DeviceSetupResult.Unsupported,
        _ => DeviceSetupResult.Canceled
    };

    /// <summary>
    /// What the background run keeps about what broke — where to look, not the message. Static so the class table is testable.
    /// </summary>
    internal static DeviceSetupErrorClass ErrorClassOf(Exception ex) => ex switch
    {
        TimeoutException => DeviceSetupErrorClass.Timeout,
        System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException => DeviceSetupErrorClass.Network,
        InvalidDataException or System.Security.Cryptography.CryptographicException => DeviceSetupErrorClass.Signature,
        NotSupportedException => DeviceSetupErrorClass.Unsupported,
        { InnerException: { } inner } => ErrorClassOf(inner),
        _ => DeviceSetupErrorClass.Other
    };

    /// <summary>
    /// Installs — or finishes installing — what the target needs and reports whether it's ready to use afterwards.
    /// </summary>
    public async Task<bool> InstallAsync(TestTarget target, IProgress<SetupProgress>? progress, CancellationToken cancellationToken)
    {
        // One deadline per target: splitting by component would let a run that pauses at every step never expire.
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline is linked to the caller's token so either ends the run; the filter below
        // tells them apart.
        deadline.CancelAfter(target switch
        {
            TestTarget.Web => WebTimeout,
            TestTarget.Android => AndroidTimeout,
            _ => DesktopTimeout
        });

        using (_gate.EnterScope())
        {
            // Clears what the last attempt recorded.
            _failed.Remove(target);
            // Cleared before the run so StatusOf shows progress rather than the previous attempt's
            // outcome.
            _interrupted.Remove(target);
        }

        Changed?.Invoke();
        try
        {
            foreach (ISetup setup in SetupsOf(target))
            {
                await SetUpAsync(setup, progress, deadline.Token);
            }
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Ours, not the caller's: a timeout is a failure, not a cancellation.
            Fail(target, "The download stalled or took too long. Check your connection and retry.");
            // The message comes from the failure just recorded, so callers and the screen agree.
            throw new TimeoutException(StatusOf(target).Detail);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Recorded so the failed state names this attempt's error; rethrown unchanged.
            Fail(target, ex.Message);
            throw;
        }

        DeviceSetupStatus status = StatusOf(target);
        // A component can report its own last failure without throwing, so the status is read
        // again after the loop.
        if (status.State == DeviceSetupState.Failed)
        {
            // Throws the reason rather than proceeding toward a launch that would fail on its own.
            throw new InvalidOperationException(status.Detail);
        }

        // False when something remains for the operator or the target is unsupported.
        return status.State == DeviceSetupState.Ready;
    }

    private void Fail(TestTarget target, string reason)
    {
        using (_gate.EnterScope())
        {
            _failed[target] = reason;
        }

        Changed?.Invoke();
    }

    // Waits out an install already running on this setup, so a reinstall never piles a second writer onto it.
    private static async Task SetUpAsync(ISetup setup, IProgress<SetupProgress>? progress, CancellationToken cancellationToken)
    {
        // Only an install in progress is waited out; another busy operation falls through to the
        // busy exception below.
        if (setup.Status is SetupStatus.Busy { Operation.Id: "install" })
        {
            // The caller's cancellation must end the download mid-transfer: just waiting it out would leave a started
            // operation running to completion, and the next attempt would pile onto it.
            using CancellationTokenRegistration stop = cancellationToken.Register(() =>
                _ = setup.InvokeOperationAsync(SetupOperation.Stop, null, CancellationToken.None));
            await setup.WaitUntilIdleAsync(cancellationToken);
        }

        await setup.RecheckAsync(cancellationToken);
        // Unsupported returns quietly here; StatusOf reports it afterwards.
        if (setup.Status is SetupStatus.Present or SetupStatus.Unsupported)
        {
            return;
        }

        // A missing component without an install operation is its owner's to install, not this layer's.
        if (setup.Status is SetupStatus.Missing && !setup.Operations.Any(o => o.Id == "install"))
        {
            return;
        }

        // Reached only when the component is neither present, unsupported nor missing, so it is
        // busy with something other than an install.
        SetupOperation operation = setup.Operations.FirstOrDefault(o => o.Id == "install")
            ?? throw new ProvisionerBusyException(
                setup.SetupId, setup.Label,
                $"{setup.Label} is busy: {(setup.Status as SetupStatus.Busy)?.Operation.Label ?? "another operation"} runs. Wait for it to finish, then try again.");
        await setup.InvokeOperationAsync(operation, progress, cancellationToken);
    }

    /// <summary>
    /// Stops whatever is running for the target's setups, including operations this service didn't start.
    /// </summary>
    public void Stop(TestTarget target)
    {
        // Only busy setups get a stop; idle ones are left alone.
        foreach (ISetup setup in SetupsOf(target).Where(s => s.IsBusy()))
        {
            // No completion to observe from here.
            _ = setup.InvokeOperationAsync(SetupOperation.Stop);
        }
    }

    public void Dispose() => _setups.Changed -= OnSetupChanged;
}
