using System.Diagnostics;
using BridaVan.AppData.Settings;
using BridaVan.Devices.DeviceCenter.Services.Onboarding;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Operations.Run.Services.Onboarding;
using BridaVan.Shared;
using BridaVan.Shared.Analytics;
using BridaVan.Shared.Clients;
using BridaVan.Shared.Entitlements;
using BridaVan.Shared.Models;
using BridaVan.Shared.Onboarding;
using BridaVan.Shared.Updates;
using BridaVan.TestCenter.Components.Layout;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.UI.Components.Onboarding;
using BridaVan.UI.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using BridaVan.DesignSystem.Components;
using BridaVan.DesignSystem;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Icons.Lucide;

namespace BridaVan.UI.Components.Pages;

/// <summary>
///     The welcome-and-setup wizard: choose what you're here to test, grant the two system
///     permissions macOS guards, then try the runner on a demo project you create. Sits outside
///     <see cref="BridaVan.TestCenter.Components.Layout.MainLayout" /> by design: no sidebar, no
///     title bar, no notifications, because nothing here is worth interrupting a first-time user
///     who is still deciding whether to stay. The one step that needs a project hands off to the
///     full-screen runner instead of rendering a second copy of it here.
/// </summary>
[Route("/onboarding")]
[Layout(typeof(WelcomeLayout))]
public partial class Onboarding : ComponentBase, IDisposable
{
    [Inject]
    private IServiceProvider Sp { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private ToastService Toast { get; set; } = null!;

    [Inject]
    private IFolderPicker FolderPicker { get; set; } = null!;

    [Inject]
    private DeviceSetupService DeviceSetup { get; set; } = null!;

    [Inject]
    private TemplateProjectService TemplateProjects { get; set; } = null!;

    [Inject]
    private ProjectManager Project { get; set; } = null!;

    [Inject]
    private ISystemPermissions Permissions { get; set; } = null!;

    [Inject]
    private AnalyticsConsentStore Consent { get; set; } = null!;

    [Inject]
    private OnboardingJourney Journey { get; set; } = null!;

    [Inject]
    private OnboardingState OnboardingService { get; set; } = null!;

    private OnboardingStep _current;
    private IReadOnlyList<TestTarget> _targets = [TestTarget.Web];
    private readonly TeammateInvites _invites = new();
    private readonly WorkspaceChoice _workspaceChoice = new();

    /// <summary>
    ///     Defaults to Haiku. A sign-up who never opens this step lands on a model that works, and
    ///     never gets asked to decide.
    /// </summary>
    private string _modelId = BridaVanModels.Haiku.Id;
    private bool _screenGranted;
    private bool _axGranted;
    private bool? _consentChoice;
    private HeardAboutChannel? _heardAbout;
    private OnboardingRole? _role;
    private UpdateChoice? _updateChoice;
    private bool _busy;
    private string? _accessDenied;
    private Timer? _permissionPoll;
    private bool _androidLicenses;
    private readonly long _wizardStarted = Stopwatch.GetTimestamp();
    private long _stepStarted = Stopwatch.GetTimestamp();
    private OnboardingTrigger _trigger;
    private bool _permissionsRead;

    /// <summary>
    ///     Hidden entirely in the community edition, where there is no BridaVan account and nothing to
    ///     update from: a third of a step that only produces a disabled grey toggle block reads as
    ///     broken, not as a choice.
    /// </summary>
    private IUpdateService? Updates => Sp.GetService<IUpdateService>();

    /// <summary>
    ///     False when no update service is registered, or when the host reports
    ///     <see cref="UpdateState.Unsupported" />: there is nothing to decide and this step has no
    ///     business existing.
    /// </summary>
    private bool UpdatesStepShown => Updates is { State: not UpdateState.Unsupported };

    private bool AllPermissionsGranted => _screenGranted && _axGranted;

    /// <summary>
    ///     Null in an embedder that brings its own model transport and puts no provider picker in
    ///     settings either, so there is nothing coherent to defer to here either.
    /// </summary>
    private ModelProviderConfig? ModelConfig => Sp.GetService<ModelProviderConfig>();

    private EntitlementService? Entitlements => Sp.GetService<EntitlementService>();

    /// <summary>
    ///     Picks the model up front instead of shipping Haiku and hoping nobody ever finds the
    ///     control to change it. A bring-your-own-provider edition has no BridaVan model to pick at
    ///     all, so the step is hidden there rather than asking the same question twice.
    /// </summary>
    private bool ModelStepShown =>
        ModelConfig is not null && Entitlements?.Current is (HubEntitlement or LicenseEntitlement);

    private bool TeammatesStepShown => Entitlements?.Current is HubEntitlement;

    /// <summary>
    ///     Only the sign in page sets this, and only the hub edition signs anyone in, so this is
    ///     present everywhere teammates are skippable and null everywhere they are not.
    /// </summary>
    private WorkspaceDto? SelectedWorkspace =>
        (Sp.GetService(typeof(WorkspaceState)) as WorkspaceState)?.SelectedWorkspace;

    private Task ContinueWorkspaceAsync()
    {
        Analytics.Capture(
            new OnboardingWorkspaceChosen(
                _workspaceChoice.Count,
                _workspaceChoice.Preselected is { } preselected && SelectedWorkspace?.Id != preselected,
                _workspaceChoice.IsTrial is { } trial
                    ? trial ? WorkspacePlan.Trial : WorkspacePlan.Paid
                    : WorkspacePlan.Unknown));
        return NextAsync();
    }

    /// <summary>
    ///     Stats only: this step's address lists leave nothing behind on Done but what it would have
    ///     leaked on Back or a crash, which is nothing either.
    /// </summary>
    private void CaptureInvites(InviteBatch batch) => Analytics.Capture(
        new OnboardingTeammatesInvited(batch.Requested, batch.Invited, batch.Failed, batch.ServerErrors, batch.Retry));

    /// <summary>
    /// Order matters: unsent addresses win over failures, failures over a finished batch. With
    /// nothing entered, the send button is shown but disabled rather than offering Continue.
    /// </summary>
    private (string Label, Func<Task> Action, bool Primary, bool Disabled) TeammatesAction =>
        _invites.HasUnsent
            ? ("Send invites", SendInvitesAsync, true, false)
            : _invites.FailedCount > 0
                ? ("Continue anyway", NextAsync, false, false)
                : _invites.AnyInvited
                    ? ("Continue", NextAsync, false, false)
                    : ("Send invites", SendInvitesAsync, true, true);

    /// <summary>
    /// Skipped whenever nobody was invited, even if sends failed; AllSent needs no unsent address
    /// and no failure; anything else is Partial.
    /// </summary>
    private TeammatesOutcome TeammatesOutcomeNow =>
        !_invites.AnyInvited ? TeammatesOutcome.Skipped
        : !_invites.HasUnsent && _invites.FailedCount <= 0 ? TeammatesOutcome.Invited
        : TeammatesOutcome.Partial;

    private Task SendInvitesAsync() =>
        _invites.SendAsync(InviteAsync, () => InvokeAsync(StateHasChanged));

    private Task<WorkspaceInviteResult> InviteAsync(string address)
    {
        var clients = Sp.GetService(typeof(WorkspacesClient)) as WorkspacesClient;
        var workspace = (Sp.GetService(typeof(WorkspaceState)) as WorkspaceState)?.SelectedWorkspace;
        // Without a workspace client or a selected workspace, every address is refused with a
        // message, so the batch still completes instead of throwing.
        return clients is null || workspace is null
            ? Task.FromResult(
                WorkspaceInviteResult.Refused(0, "Your workspace could not be loaded. Invite teammates later on the BridaVan Hub."))
            : clients.InviteMemberAsync(workspace.Id, address);
    }

    private List<OnboardingStep> Steps
    {
        get
        {
            // The wizard only walks what applies: edition steps the host hides, and a consent
            // question when analytics can never be asked. Two telemetry surveys in the same
            // breath don't read like onboarding: the question comes first and leads into the
            // feedback flow.
            var steps = new List<OnboardingStep> { OnboardingStep.Welcome };
            // Consent is asked before permissions and devices, so the profile survey further down
            // is only reached with an answer already given.
            if (Consent.PromptEnabled)
            {
                steps.Add(OnboardingStep.Consent);
            }

            if (Permissions.IsSupported)
            {
                steps.Add(OnboardingStep.Permissions);
            }

            steps.Add(OnboardingStep.Devices);
            if (ModelStepShown)
            {
                steps.Add(OnboardingStep.Model);
            }

            if (TeammatesStepShown)
            {
                steps.AddRange([OnboardingStep.Workspace, OnboardingStep.Teammates]);
            }

            // These steps exist only where consent can be prompted, and IsWalked further hides
            // them unless consent was granted.
            if (Consent.PromptEnabled)
            {
                steps.AddRange([OnboardingStep.HeardAbout, OnboardingStep.Role]);
            }

            if (UpdatesStepShown)
            {
                steps.Add(OnboardingStep.Updates);
            }

            steps.Add(OnboardingStep.Ready);
            return steps;
        }
    }

    /// <summary>
    ///     Back retraces only where forward went. A step you declined stays invisible in both
    ///     directions: re-entering it to flip a "no" would mean showing a control whose only safe
    ///     answer is the one you already gave.
    /// </summary>
    private bool IsWalked(OnboardingStep step) => step switch
    {
        OnboardingStep.Teammates => SelectedWorkspace is not null,
        OnboardingStep.HeardAbout or OnboardingStep.Role => _consentChoice == true,
        _ => true
    };

    /// <summary>
    /// Recomputed from Steps on every read; if the current step drops out of the list, this is -1
    /// and Next starts again from the first step.
    /// </summary>
    private int CurrentIndex => Steps.IndexOf(_current);

    private IDesktopAnalytics Analytics =>
        Sp.GetService(typeof(IDesktopAnalytics)) is IDesktopAnalytics analytics ? analytics : NoAnalytics.Instance;

    /// <summary>
    /// Rounded to whole seconds, so 2.4 s reports 2 and 2.6 s reports 3.
    /// </summary>
    private static int SecondsSince(long timestamp) =>
        (int) Math.Round(Stopwatch.GetElapsedTime(timestamp).TotalSeconds);

    private void EnterStep(OnboardingStep step)
    {
        _current = step;
        _stepStarted = Stopwatch.GetTimestamp();
    }

    private static OnboardingStepKind? KindOf(OnboardingStep step) => step switch
    {
        OnboardingStep.Permissions => OnboardingStepKind.Permissions,
        OnboardingStep.Devices => OnboardingStepKind.Devices,
        OnboardingStep.Model => OnboardingStepKind.Model,
        OnboardingStep.HeardAbout => OnboardingStepKind.HeardAbout,
        OnboardingStep.Role => OnboardingStepKind.Role,
        OnboardingStep.Updates => OnboardingStepKind.Updates,
        OnboardingStep.Workspace => OnboardingStepKind.Workspace,
        OnboardingStep.Teammates => OnboardingStepKind.Teammates,
        _ => null
    };

    /// <summary>
    ///     Reports the step being left rather than the one being entered, so each event carries the
    ///     time spent on what it describes instead of needing a pairing pass afterwards.
    ///     Welcome, Consent, Ready and the demo project need no answer to remember.
    /// </summary>
    private void CaptureStepCompleted(OnboardingStep step)
    {
        if (KindOf(step) is not { } kind)
        {
            return;
        }

        Analytics.Capture(new OnboardingStepCompleted(
            kind,
            SecondsSince(_stepStarted),
            _trigger,
            kind is OnboardingStepKind.HeardAbout ? OnboardingAnalytics.Of(_heardAbout) : null,
            kind is OnboardingStepKind.Role ? OnboardingAnalytics.Of(_role) : null,
            kind is OnboardingStepKind.Teammates ? TeammatesOutcomeNow : null));
    }

    private string ProgressLabel =>
        $"Setup progress: step {CurrentIndex + 1} of {Steps.Count}";

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the early return below, so Dispose's unsubscribe always has a matching
        // subscription.
        _invites.Sent += CaptureInvites;
        // Everything this page resolves belongs to the hub edition: the bring-your-own-key edition
        // of the same host never registers onboarding, and an invitation there would have no
        // account to land in.
        if (!OnboardingService.IsAvailable)
        {
            // replace: true keeps this page out of history, so Back in the browser cannot return
            // to a wizard this host does not offer.
            Nav.NavigateTo("/", forceLoad: false, replace: true);
            return;
        }

        // DI never constructs an unreferenced singleton, and this recorder's whole job is watching
        // the process rather than any page: resolved here merely to make sure it is running, so a
        // user who opens the runner straight away is counted exactly like one who walks the wizard.
        _ = Sp.GetService(typeof(OnboardingRecorder));

        // A restart is the second visit: it trusts an earlier decision instead of asking again and
        // reports a different event, which is what tells "finished setup" apart from "was sent
        // back into it".
        if (await Journey.GetRestartedAtAsync() is not null)
        {
            _trigger = OnboardingTrigger.SettingsRerun;
        }

        // Restored before permissions are probed: an earlier selection is a better starting point
        // than the default.
        if (await Journey.GetTestTargetsAsync() is { Count: > 0 } chosen)
        {
            _targets = chosen;
        }

        // Only an edition with a provider picker at all has a saved choice to restore: the rest
        // leave the step unreachable (ModelStepShown) and no settings page to change it in.
        if (ModelConfig is { } config && await config.GetBridaVanModelIdAsync() is { } saved)
        {
            _modelId = saved;
        }

        var profile = await Journey.GetProfileAsync();
        _heardAbout = profile.HeardAbout;
        _role = profile.Role;
        // Seeded from the service's current setting so Continue without touching the choice writes
        // back the same value.
        if (Updates is { } updates)
        {
            _updateChoice = updates.AutoUpdateEnabled ? UpdateChoice.Automatic : UpdateChoice.Manual;
        }

        // Without permission support there is no poll, so _permissionPoll stays null and Dispose
        // has nothing to stop.
        if (!Permissions.IsSupported)
        {
            return;
        }

        // Read once here so the first poll compares against the state on arrival, and that
        // baseline raises no grant event.
        RefreshPermissionState();

        // Polled so the status clears on its own once the user returns from System Settings,
        // rather than relying on a re-focus event that Blazor Wry does not reliably expose.
        _permissionPoll = new Timer(_ =>
        {
            PollPermissions();
        }, null, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(1.5));
    }

    public void Dispose()
    {
        // The timer must stop with the page, or a callback after disposal would call InvokeAsync
        // on a component that is gone.
        _permissionPoll?.Dispose();
        _invites.Sent -= CaptureInvites;
    }

    /// <summary>
    ///     Back stops at the first walked step: a declined detour must not eject the user out of
    ///     the wizard entirely while an undone step on screen is still theirs to undo.
    /// </summary>
    private void Back()
    {
        // Take(CurrentIndex) limits the search to steps before the current one; with no walked
        // step before it, LastOrDefault falls back to _current, so Back on the first step stays
        // where it is instead of throwing or leaving the wizard.
        var previous = Steps.Take(CurrentIndex).LastOrDefault(IsWalked, _current);
        EnterStep(previous);
    }

    private async Task NextAsync()
    {
        // Captured before EnterStep resets _stepStarted, so the seconds reported belong to the
        // step being left.
        CaptureStepCompleted(_current);
        // The cast to a nullable step makes "no walked step left" come back as null rather than
        // the enum's default value, which would otherwise land the user back on whatever step that
        // default is; null means the wizard is finished.
        var next = Steps.Skip(CurrentIndex + 1).Where(IsWalked).Cast<OnboardingStep?>().FirstOrDefault();
        if (next is { } step)
        {
            EnterStep(step);
            return;
        }

        await FinishAsync(OnboardingExit.SkipDemo, demoProjectPath: null);
    }

    /// <summary>
    ///     Drops the demo under the default projects directory, where the projects list and this
    ///     wizard's own successor both already look, and opens it immediately after.
    /// </summary>
    private Task StartFromTemplateAsync() => CreateDemoAsync(folder: null);

    /// <summary>
    ///     Asks for a folder first; cancelling the picker leaves the wizard where it was.
    /// </summary>
    private async Task StartInChosenFolderAsync()
    {
        var folder = await FolderPicker.PickFolderAsync("Choose a folder for the demo project", Project.SuggestedInitialDirectory());
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        await CreateDemoAsync(folder);
    }

    private async Task CreateDemoAsync(string? folder)
    {
        string path;
        // _busy is cleared in finally on every path, including the two early returns, so the Ready
        // step never stays locked.
        _busy = true;
        try
        {
            if (folder is null)
            {
                path = await TemplateProjects.CreateDemoAsync();
            }
            else
            {
                await TemplateProjects.CreateAsync(folder);
                // A chosen folder is used as the project path as it stands; only the default
                // location returns a path from the service.
                path = folder;
            }
        }
        catch (ProjectOperationException ex) when (ex.IsAccessDenied)
        {
            // The same explanation dialog the projects list uses: the raw exception carries an
            // internal-transfer hint that only makes sense for an investigation, not to a user
            // staring at a file picker.
            _accessDenied = ex.Folder;
            return;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't create the demo project");
            return;
        }
        finally
        {
            _busy = false;
        }

        // Runs only after a successful create, since both catch blocks return.
        await FinishAsync(folder is null ? OnboardingExit.DemoProject : OnboardingExit.DemoOtherFolder, path);
    }

    /// <summary>
    ///     Saved the moment Continue is pressed rather than elsewhere, so leaving the step any
    ///     other way (Back) cannot accidentally commit a selection the user never agreed to.
    /// </summary>
    private async Task SaveDevicesAsync()
    {
        // An Android target already set up needs no licence confirmation; otherwise the user must
        // accept the licences or untick Android before anything is saved.
        if (_targets.Contains(TestTarget.Android) && !_androidLicenses &&
            DeviceSetup.StatusOf(TestTarget.Android).State != DeviceSetupState.Ready)
        {
            Toast.Warning("Accept the Android SDK licenses to set up Android, or untick Android.");
            return;
        }

        await Journey.SaveTestTargetsAsync(_targets);
        Analytics.Capture(new OnboardingTargetsChosen(
            Web: _targets.Contains(TestTarget.Web),
            Ios: _targets.Contains(TestTarget.Ios),
            Android: _targets.Contains(TestTarget.Android),
            AlreadyReady: _targets.Count(t => DeviceSetup.StatusOf(t).State == DeviceSetupState.Ready),
            Desktop: _targets.Contains(TestTarget.Desktop)));
        // Starts here rather than on the Devices screen itself: Back off that screen must not
        // leave a provisioning pass running that nobody asked for. On the way out rather than in
        // NextAsync: Back re-enters the Devices screen, and a restart there would spend the
        // Android licence confirmation that Continue relies on.
        DeviceSetup.Start(_targets, DeviceSetupOrigin.Onboarding);
        await NextAsync();
    }

    private async Task SaveUpdatesAsync()
    {
        if (Updates is { } updates && _updateChoice is { } choice)
        {
            try
            {
                await updates.SetAutoUpdateEnabledAsync(choice == UpdateChoice.Automatic);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                Toast.Error(ex.Message, "Couldn't save the update choice");
                return;
            }
            // Captured only after the save succeeded; a failed save stops on the step without an
            // event or moving on.
            Analytics.Capture(new OnboardingUpdatesChosen(choice == UpdateChoice.Automatic));
        }

        await NextAsync();
    }

    /// <summary>
    ///     Only a hub grant has a choice to save: a bring-your-own-key edition never registers the
    ///     page's provider picker at all, so there is no id to save and the policy falls back to
    ///     Haiku before any request is made.
    /// </summary>
    private async Task SaveModelAsync()
    {
        // A licence edition can show the step yet saves nothing here; its event below carries only
        // the edition kind.
        if (ModelConfig is { } config && Entitlements?.Current is HubEntitlement)
        {
            try
            {
                await config.SetBridaVanModelIdAsync(_modelId);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                Toast.Error(ex.Message, "Couldn't save the model choice");
                return;
            }
        }

        var kind = OnboardingAnalytics.KindOf(Entitlements?.Current);
        Analytics.Capture(kind == EntitlementKind.Hub
            ? new OnboardingModelChosen(kind, OnboardingAnalytics.FamilyOf(_modelId), _modelId == BridaVanModels.Haiku.Id)
            : new OnboardingModelChosen(kind, null, false));
        await NextAsync();
    }

    private void ModelSaved() => Toast.Success("Model saved.");

    /// <summary>
    ///     Persisted before moving on so the choice survives a restart, not just this wizard run:
    ///     Settings shows the same switch and a user reaching for it should find their answer there.
    ///     A declined consent also clears any earlier onboarding profile, kept in this same group:
    ///     collected while it was granted, it leaves with it, so what the data handling page
    ///     describes keeping is exactly what exists.
    /// </summary>
    private async Task SaveConsentAsync()
    {
        // Continue is disabled until a choice exists; this return is for a call that still arrives
        // with none.
        if (_consentChoice is not { } granted)
        {
            return;
        }

        try
        {
            await Consent.SetAsync(granted);
        }
        catch (MachineSettingException ex)
        {
            Toast.Error(ex.Message, "Couldn't save your choice");
            return;
        }

        // The recorder's own one-time snapshot is from BEFORE this page existed: going into the
        // onboarding during a restart re-prompts straight away, and without this the same visit's
        // own user decision would stay dark until the next full app start.
        await Analytics.RefreshAsync();
        if (granted)
        {
            Analytics.Capture(new AnalyticsConsentGranted(
                ConsentSurface.OnboardingApp,
                _trigger == OnboardingTrigger.SettingsRerun ? ConsentTrigger.OnboardingRestart : ConsentTrigger.OnboardingFirstRun));
        }

        // Clearing both fields as well keeps OnboardingCompleted from reporting answers that were
        // just deleted from storage.
        if (!granted)
        {
            await Journey.ClearProfileAsync();
            _heardAbout = null;
            _role = null;
        }

        await NextAsync();
    }

    private async Task SaveProfileAndNextAsync()
    {
        await Journey.SaveProfileAsync(new OnboardingProfile(_heardAbout, _role));
        await NextAsync();
    }

    private Task FinishAsync(OnboardingExit exit, string? demoProjectPath) =>
        GuardedAsync(async () =>
        {
            Analytics.Capture(new OnboardingCompleted(
                exit,
                SecondsSince(_wizardStarted),
                OnboardingAnalytics.Of(_heardAbout),
                OnboardingAnalytics.Of(_role)));
            // Marked completed before navigation so the root page does not send the user straight
            // back here.
            await OnboardingService.MarkCompletedAsync();
            if (demoProjectPath is not null)
            {
                // Only a demo exit hands a project path on; Done and Explore finish without
                // opening one.
                await Journey.StartAsync(demoProjectPath);
            }

            Nav.NavigateTo("/", forceLoad: false);
        });

    private async Task GuardedAsync(Func<Task> action)
    {
        try
        {
            // Only errors the boundary tolerates become a toast and keep the user on the step;
            // anything else propagates.
            await action();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't save this step");
        }
    }

    private string DotClass(int index)
    {
        // Steps already passed get a small filled dot, the current step a larger filled one, and
        // later steps a small outlined one.
        if (index < CurrentIndex)
        {
            return "h-3 w-3 bg-primary";
        }

        return index == CurrentIndex ? "h-4 w-4 bg-primary" : "h-3 w-3 bg-border";
    }

    private void RefreshPermissionState() => SetPermissions(
        Permissions.IsGranted(SystemPermissionKind.ScreenRecording),
        Permissions.IsGranted(SystemPermissionKind.Accessibility));

    /// <summary>
    ///     One event per collected grant rather than one per screen state: this page polls the
    ///     state every second and a half while it is open, and the first reading is a baseline
    ///     taken when the user arrived (a grant already in place) rather than a click.
    /// </summary>
    private void SetPermissions(bool screen, bool accessibility)
    {
        // Only a change from false to true after the first reading counts as a grant: the baseline
        // read on arrival never fires an event, and a revoked then regranted permission fires
        // again.
        if (_permissionsRead && screen && !_screenGranted)
        {
            Analytics.Capture(new OnboardingPermissionGranted(PermissionKind.ScreenRecording));
        }

        if (_permissionsRead && accessibility && !_axGranted)
        {
            Analytics.Capture(new OnboardingPermissionGranted(PermissionKind.Accessibility));
        }

        _screenGranted = screen;
        _axGranted = accessibility;
        // Set last so the two checks above see the baseline flag as it was before this reading.
        _permissionsRead = true;
    }

    private void PollPermissions()
    {
        // Exceptions here would escape on a timer thread with nothing to catch them; a failed poll
        // is dropped and the next tick tries again.
        try
        {
            var screen = Permissions.IsGranted(SystemPermissionKind.ScreenRecording);
            var accessibility = Permissions.IsGranted(SystemPermissionKind.Accessibility);
            // An unchanged reading skips both SetPermissions and the re-render, so the 1.5 second
            // poll costs two checks and nothing else while the user is away.
            if (screen == _screenGranted && accessibility == _axGranted)
            {
                return;
            }

            SetPermissions(screen, accessibility);
            // The timer callback runs off the renderer's context, so the re-render has to be
            // marshalled through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
        }
    }

    private async Task GrantAsync(SystemPermissionKind kind)
    {
        // .NET alone can neither trigger nor reliably observe the prompt, so the request goes
        // through the permissions service first.
        var helperPrompted = await Task.Run(() => Permissions.Request(kind));
        if (!helperPrompted)
        {
            // Nothing left to trigger from .NET (already prompted earlier, or the driver has not
            // been provisioned yet): open the pane so the button still does something either way.
            Permissions.OpenSettings(kind);
        }

        // Read once more right away so a grant given through the prompt shows without waiting for
        // the next poll.
        RefreshPermissionState();
    }

}
