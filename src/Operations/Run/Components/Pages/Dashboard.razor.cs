using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.TestCenter.Components;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Services;
using BridaVan.DesignSystem;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services.Onboarding;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BB = BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;

namespace BridaVan.Operations.Run.Components.Pages;

/// <summary>
/// The project's orientation page: status of the suite and recent activity, at a
/// glance. The numbers and their trends are the product's result summaries
/// (<see cref="RunStats"/>); the per-test detail of a run lives on the Runs page.
/// </summary>
[Route("/dashboard")]
public class Dashboard : ComponentBase, IDisposable
{
    [Inject] GettingStartedService GettingStarted { get; set; } = default!;
    [Inject] IntegrationConnectService Integrations { get; set; } = default!;
    [Inject] DeviceStateResolver DeviceStates { get; set; } = default!;
    [Inject] DriverService Drivers { get; set; } = default!;
    [Inject] DeviceProfileService Devices { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] BridaVan.Operations.Run.Services.Dreaming.DreamingService Dreaming { get; set; } = default!;
    [Inject] ProjectTriggers Triggers { get; set; } = default!;
    [Inject] IRunQueue RunsSvc { get; set; } = default!;
    [Inject] RunReportStore Reports { get; set; } = default!;
    [Inject] ProjectManager Project { get; set; } = default!;

    List<RunStats> _runs = new();
    IReadOnlyList<SubfolderStat> _folderStats = Array.Empty<SubfolderStat>();
    IReadOnlyList<RunCostPoint> _costs = Array.Empty<RunCostPoint>();
    IReadOnlyList<Integration> _reconnectAccounts = Array.Empty<Integration>();

    readonly LoopHandlers _loop = new();
    bool _refreshing;

    const string NoTime = "—";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) => { __builder2.AddContent(2, "Dashboard"); }));
        __builder.CloseComponent();
        // Without a project only the page title renders. Everything below dereferences
        // Project.Current.
        if (Project.Current is null)
        {
            return;
        }

        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "h-full overflow-auto");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "w-full px-6 py-6 space-y-6");
        // Resolved once per render rather than once per query per loop iteration.
        var planStems = BridaVan.Operations.Run.Engine.TestPlan.AvailableStems(Path.Combine(Project.Current.FullPath, "plans"));
        // Runs that have not ended, in the order they began.
        var liveRuns = RunsSvc.GetRuns()
            .Where(r => !r.IsEnded)
            .OrderBy(r => r.StartedAt)
            .ToList();
        // The four most imminent clock-trigger occurrences, soonest first.
        var upcoming = Triggers.Triggers.OfType<ClockTrigger>()
            .Select(t => (t, due: t.NextDue(DateTimeOffset.Now)))
            .Where(t => t.due is not null)
            .OrderBy(t => t.due!.Value)
            .Take(4)
            .ToList();
        __builder.OpenComponent<BridaVan.DesignSystem.Components.PageHeader>(7);
        __builder.AddComponentParameter(8, "Title", (Project.Current!).Name);
        __builder.AddComponentParameter(9, "Description", "How this project's tests are doing.");
        __builder.AddAttribute(10, "Actions", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<BB.BbButton>(11);
            __builder2.AddComponentParameter(12, "Variant", BlazorBlueprint.Components.ButtonVariant.Ghost);
            __builder2.AddComponentParameter(13, "Size", BlazorBlueprint.Components.ButtonSize.Icon);
            __builder2.AddComponentParameter(14, "AriaLabel", "Refresh");
            __builder2.AddComponentParameter(15, "title", "Refresh");
            __builder2.AddComponentParameter(16, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ReloadAndRenderAsync));
            __builder2.AddAttribute(17, "ChildContent", (RenderFragment)((__builder3) => {
                if (_refreshing)
                {
                    __builder3.OpenComponent<BB.BbSpinner>(18);
                    __builder3.AddComponentParameter(19, "Size", BlazorBlueprint.Components.SpinnerSize.Small);
                    __builder3.CloseComponent();
                }
                else
                {
                    __builder3.OpenComponent<LucideIcon>(20);
                    __builder3.AddComponentParameter(21, "Name", "refresh-cw");
                    __builder3.AddComponentParameter(22, "Size", 15);
                    __builder3.CloseComponent();
                }
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();

        // Onboarding and setup cards, then connection trouble and the update banner.
        __builder.OpenComponent<BridaVan.Operations.Run.Components.Onboarding.OnboardingDashboardCards>(24);
        __builder.CloseComponent();
        __builder.OpenComponent<BridaVan.Operations.Run.Components.Onboarding.DeviceSetupTile>(26);
        __builder.CloseComponent();
        // The warning appears only while the background check has reported at least one
        // integration. It starts hidden and shows up after the first reconnect check completes.
        if (_reconnectAccounts.Count > 0)
        {
            __builder.OpenComponent<BB.BbAlert>(27);
            __builder.AddComponentParameter(28, "Variant", BlazorBlueprint.Components.AlertVariant.Warning);
            __builder.AddComponentParameter(29, "Class", "w-full");
            __builder.AddAttribute(30, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<BB.BbAlertTitle>(31);
                __builder2.AddAttribute(32, "ChildContent", (RenderFragment)((__builder3) => {
                    // Pluralises both noun and verb: one account reads "1 integration needs", two
                    // read "2 integrations need".
                    __builder3.AddContent(33, _reconnectAccounts.Count);
                    __builder3.AddContent(34, " integration");
                    __builder3.AddContent(35, _reconnectAccounts.Count == 1 ? "" : "s");
                    __builder3.AddContent(36, " need");
                    __builder3.AddContent(37, _reconnectAccounts.Count == 1 ? "s" : "");
                    __builder3.AddContent(38, " reconnecting on this machine");
                }));
                __builder2.CloseComponent();
                __builder2.OpenComponent<BB.BbAlertDescription>(40);
                __builder2.AddAttribute(41, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(42, string.Join(", ", _reconnectAccounts.Select(a => "E-Mail (" + a.Account.Email + ")")));
                    __builder3.AddContent(43, " — the credential isn't stored here.");
                }));
                __builder2.CloseComponent();
            }));
            __builder.AddAttribute(44, "Actions", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<BB.BbButton>(45);
                __builder2.AddComponentParameter(46, "Variant", BlazorBlueprint.Components.ButtonVariant.Outline);
                __builder2.AddComponentParameter(47, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                __builder2.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/utils/integrations")));
                __builder2.AddAttribute(49, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(50, "Open Integrations");
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        __builder.OpenComponent<BridaVan.Operations.Run.Components.Updates.UpdateBanner>(51);
        __builder.CloseComponent();

        // The dreaming banner stays hidden once snoozed on this visit.
        if (!_dreamSnoozed)
        {
            __builder.OpenComponent<BridaVan.Operations.Run.Components.Dreaming.DreamingBanner>(52);
            __builder.AddComponentParameter(53, "State", Dreaming.State);
            __builder.AddComponentParameter(54, "RunsToAnalyze", Dreaming.RunsToAnalyze);
            __builder.AddComponentParameter(55, "CanStart", Dreaming.Readiness.IsReady);
            __builder.AddComponentParameter(56, "Progress", Dreaming.Progress);
            __builder.AddComponentParameter(57, "Pending", Dreaming.Pending);
            __builder.AddComponentParameter(58, "AdvisoryCount", Dreaming.PendingAdvisories.Count);
            __builder.AddComponentParameter(59, "LastSession", Dreaming.LastSession);
            __builder.AddComponentParameter(60, "LastError", Dreaming.LastError);
            __builder.AddComponentParameter(61, "LastNotice", Dreaming.LastNotice);
            __builder.AddComponentParameter(62, "OnAnalyze", EventCallback.Factory.Create(this, StartDreamingAsync));
            __builder.AddComponentParameter(63, "OnReview", EventCallback.Factory.Create(this, OpenReview));
            __builder.AddComponentParameter(64, "OnRemind", EventCallback.Factory.Create(this, SnoozeDreaming));
            __builder.CloseComponent();
        }

        var deviceProfiles = Devices.Profiles;
        var (weekSuccess, prevSuccess) = WeeklySuccess();
        // Counts how many of the plan and device tiles are present, in a three-column grid. With
        // none present the weekly tile spans 3 columns, with one it spans 2, and with both it
        // takes its single column.
        var topRowCols = ((planStems.Count > 0 ? 1 : 0) + (deviceProfiles.Count > 0 ? 1 : 0)) switch { 0 => "lg:col-span-3", 1 => "lg:col-span-2", _ => "" };
        // The whole top row is skipped only when there are no plans, no devices and no run
        // history. Otherwise the weekly tile always renders, even with zero counts.
        if (planStems.Count > 0 || deviceProfiles.Count > 0 || _runs.Count > 0)
        {
            __builder.OpenElement(65, "div");
            __builder.AddAttribute(66, "class", "grid gap-4 lg:grid-cols-3");
            // Test plans: this project's plans, each with a Run control.
            if (planStems.Count > 0)
            {
                __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(67);
                __builder.AddComponentParameter(68, "Title", "Test plans");
                __builder.AddAttribute(69, "Actions", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.TextLink>(70);
                    __builder2.AddComponentParameter(71, "Href", "/plans");
                    __builder2.AddAttribute(72, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(73, "Manage →");
                    }));
                    __builder2.CloseComponent();
                }));
                __builder.AddAttribute(74, "ChildContent", (RenderFragment)((__builder2) => {
                    // Shows at most three rows. Three plans show all three, but four or more show
                    // two plus a "Show all N plans" link, so the link never replaces just one
                    // hidden row.
                    var morePlans = planStems.Count > 3;
                    var shownPlans = morePlans ? planStems.Take(2) : planStems.Take(3);
                    __builder2.OpenElement(75, "div");
                    foreach (var stem in shownPlans)
                    {
                        var s = stem; // the loop's own copy lives in the row closures
                        __builder2.OpenComponent<BridaVan.DesignSystem.Components.TileRow>(76);
                        __builder2.AddComponentParameter(77, "Label", s);
                        __builder2.AddAttribute(78, "Leading", (RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<LucideIcon>(79);
                            __builder3.AddComponentParameter(80, "Name", "list-todo");
                            __builder3.AddComponentParameter(81, "Size", 15);
                            __builder3.CloseComponent();
                        }));
                        __builder2.AddAttribute(82, "Trailing", (RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<BB.BbButton>(83);
                            __builder3.AddComponentParameter(84, "Variant", BlazorBlueprint.Components.ButtonVariant.Default);
                            __builder3.AddComponentParameter(85, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                            __builder3.AddComponentParameter(86, "title", "Run the " + s + " plan");
                            // The stem passed is the per-iteration copy, so each Run button
                            // navigates to its own plan.
                            __builder3.AddComponentParameter(87, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(s, RunPlan)));
                            __builder3.AddAttribute(88, "ChildContent", (RenderFragment)((__builder4) => {
                                __builder4.OpenComponent<LucideIcon>(89);
                                __builder4.AddComponentParameter(90, "Name", "play");
                                __builder4.AddComponentParameter(91, "Size", 12);
                                __builder4.AddComponentParameter(92, "Class", "mr-1.5");
                                __builder4.CloseComponent();
                                __builder4.AddContent(93, " Run");
                            }));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                    }
                    __builder2.CloseElement();
                    if (morePlans)
                    {
                        __builder2.OpenComponent<BridaVan.DesignSystem.Components.TextLink>(94);
                        __builder2.AddComponentParameter(95, "Href", "/plans");
                        __builder2.AddComponentParameter(96, "title", "Show all plans on the Plans page");
                        __builder2.AddComponentParameter(97, "Class", "self-start");
                        __builder2.AddAttribute(98, "ChildContent", (RenderFragment)((__builder3) => {
                            __builder3.AddContent(99, "Show all ");
                            __builder3.AddContent(100, planStems.Count);
                            __builder3.AddMarkupContent(101, " plans →");
                        }));
                        __builder2.CloseComponent();
                    }
                }));
                __builder.CloseComponent();
            }

            // Devices: compute targets with a one-click Connect or Disconnect.
            if (deviceProfiles.Count > 0)
            {
                __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(102);
                __builder.AddComponentParameter(103, "Title", "Devices");
                __builder.AddAttribute(104, "Actions", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.TextLink>(105);
                    __builder2.AddComponentParameter(106, "Href", "/devices");
                    __builder2.AddAttribute(107, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(108, "Manage →");
                    }));
                    __builder2.CloseComponent();
                }));
                __builder.AddAttribute(109, "ChildContent", (RenderFragment)((__builder2) => {
                    // Same row rule as the plans tile: three or fewer devices are listed in full,
                    // more show two plus a link to the full count.
                    var moreDevices = deviceProfiles.Count > 3;
                    var shownDevices = moreDevices ? deviceProfiles.Take(2) : deviceProfiles.Take(3);
                    __builder2.OpenElement(110, "div");
                    foreach (var d in shownDevices)
                    {
                        var state = DeviceStates.Resolve(d);
                        var canLaunch = DeviceDisplay.LaunchesDevice(d);
                        var label = DeviceDisplay.PrimaryLabel(state, canLaunch);
                        __builder2.OpenComponent<BridaVan.DesignSystem.Components.TileRow>(111);
                        __builder2.AddComponentParameter(112, "Label", d.Name);
                        // The last connect error is shown only while the state reports a failure,
                        // so a stale message from an earlier attempt is hidden once the device
                        // connects or is idle.
                        __builder2.AddComponentParameter(113, "Error", state.HasFailed ? Drivers.LastConnectError(d.Id)?.Message : null);
                        __builder2.AddAttribute(114, "Leading", (RenderFragment)((__builder3) => {
                            // The connection state leads the row.
                            __builder3.OpenElement(115, "span");
                            // Only connected and not connected are distinguished by the dot. Busy
                            // and failed states show through the button and the error text
                            // instead.
                            __builder3.AddAttribute(116, "class", "h-2 w-2 " + StatusTones.DotClass(state.IsConnected ? DesignSystem.StatusTone.OnTrack : DesignSystem.StatusTone.Muted));
                            __builder3.AddAttribute(117, "role", "img");
                            __builder3.AddAttribute(118, "aria-label", state.IsConnected ? "connected" : "available");
                            __builder3.CloseElement();
                            __builder3.OpenComponent<LucideIcon>(120);
                            __builder3.AddComponentParameter(121, "Name", d.Icon ?? "monitor");
                            __builder3.AddComponentParameter(122, "Size", 14);
                            __builder3.CloseComponent();
                        }));
                        __builder2.AddAttribute(123, "Trailing", (RenderFragment)((__builder3) => {
                            // Busy is checked first, so a device that is connected and busy shows
                            // a disabled spinner button rather than Disconnect.
                            if (state.Busy)
                            {
                                __builder3.OpenComponent<BB.BbButton>(124);
                                __builder3.AddComponentParameter(125, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                                __builder3.AddComponentParameter(126, "Variant", BlazorBlueprint.Components.ButtonVariant.Outline);
                                __builder3.AddComponentParameter(127, "Disabled", true);
                                __builder3.AddComponentParameter(128, "title", label);
                                __builder3.AddComponentParameter(129, "aria-label", label);
                                __builder3.AddAttribute(130, "ChildContent", (RenderFragment)((__builder4) => {
                                    __builder4.OpenComponent<BB.BbSpinner>(131);
                                    __builder4.AddComponentParameter(132, "Size", BlazorBlueprint.Components.SpinnerSize.Small);
                                    __builder4.AddComponentParameter(133, "Class", "mr-1.5");
                                    __builder4.CloseComponent();
                                    __builder4.AddContent(134, label);
                                }));
                                __builder3.CloseComponent();
                            }
                            else if (state.IsConnected)
                            {
                                __builder3.OpenComponent<BB.BbButton>(135);
                                __builder3.AddComponentParameter(136, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                                __builder3.AddComponentParameter(137, "Variant", BlazorBlueprint.Components.ButtonVariant.Outline);
                                __builder3.AddComponentParameter(138, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(d, DisconnectDeviceAsync)));
                                __builder3.AddAttribute(139, "ChildContent", (RenderFragment)((__builder4) => {
                                    __builder4.AddContent(140, label);
                                }));
                                __builder3.CloseComponent();
                            }
                            else
                            {
                                __builder3.OpenComponent<BB.BbButton>(141);
                                __builder3.AddComponentParameter(142, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                                __builder3.AddComponentParameter(143, "Variant", BlazorBlueprint.Components.ButtonVariant.Default);
                                __builder3.AddComponentParameter(144, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(d, ConnectDeviceAsync)));
                                __builder3.AddAttribute(145, "ChildContent", (RenderFragment)((__builder4) => {
                                    __builder4.AddContent(146, label);
                                }));
                                __builder3.CloseComponent();
                            }
                        }));
                        __builder2.CloseComponent();
                    }
                    __builder2.CloseElement();
                    if (moreDevices)
                    {
                        __builder2.OpenComponent<BridaVan.DesignSystem.Components.TextLink>(147);
                        __builder2.AddComponentParameter(148, "Href", "/devices");
                        __builder2.AddComponentParameter(149, "title", "Show all devices on the Devices page");
                        __builder2.AddComponentParameter(150, "Class", "self-start");
                        __builder2.AddAttribute(151, "ChildContent", (RenderFragment)((__builder3) => {
                            __builder3.AddContent(152, "Show all ");
                            __builder3.AddContent(153, deviceProfiles.Count);
                            __builder3.AddMarkupContent(154, " devices →");
                        }));
                        __builder2.CloseComponent();
                    }
                }));
                __builder.CloseComponent();
            }

            // Weekly results; the tile widens to fill the row when plans or devices are absent.
            __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(155);
            __builder.AddComponentParameter(156, "Title", "Tests successfully completed · last 7 days");
            __builder.AddComponentParameter(157, "Class", topRowCols);
            __builder.AddAttribute(158, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<BridaVan.DesignSystem.Components.Trend>(159);
                __builder2.AddComponentParameter(160, "Value", weekSuccess);
                __builder2.AddComponentParameter(161, "Previous", prevSuccess);
                __builder2.AddComponentParameter(162, "PreviousPeriod", "the previous 7 days");
                __builder2.AddComponentParameter(163, "Class", "flex-1");
                __builder2.CloseComponent();
                __builder2.OpenElement(165, "div");
                __builder2.AddAttribute(166, "class", "text-xs text-muted-foreground");
                __builder2.AddContent(167, "vs ");
                __builder2.AddContent(168, prevSuccess);
                __builder2.AddContent(169, " in the previous week");
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        // The empty state needs both no history and nothing in flight. A first run that is still
        // going already switches to the tile layout.
        if (_runs.Count == 0 && liveRuns.Count == 0)
        {
            // While getting-started is active the empty-state card is left out, so the onboarding
            // cards above are the only guidance shown.
            if (!GettingStarted.IsActive)
            {
                __builder.OpenComponent<BB.BbEmpty>(170);
                __builder.AddComponentParameter(171, "Title", "Run your first test");
                __builder.AddComponentParameter(172, "Description", $"You have {TotalTests} test{(TotalTests == 1 ? "" : "s")} in this project. Open one under Tests and press Run — results and per-folder health will appear here.");
                __builder.AddAttribute(173, "Icon", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<LucideIcon>(174);
                    __builder2.AddComponentParameter(175, "Name", "play");
                    __builder2.AddComponentParameter(176, "Size", 26);
                    __builder2.CloseComponent();
                }));
                __builder.AddAttribute(177, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<BB.BbButton>(178);
                    __builder2.AddComponentParameter(179, "Href", "/tests");
                    __builder2.AddAttribute(180, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.AddContent(181, "Open Tests");
                    }));
                    __builder2.CloseComponent();
                    if (upcoming.Count > 0)
                    {
                        __builder2.OpenElement(182, "p");
                        __builder2.AddAttribute(183, "class", "text-xs text-muted-foreground");
                        __builder2.AddContent(184, "Next scheduled run ");
                        // upcoming is soonest first and non-empty here, so element 0 is the
                        // nearest occurrence and its due value is non-null by the filter that
                        // built the list.
                        __builder2.AddContent(185, NextDueLabel(upcoming[0].due!.Value));
                        __builder2.AddContent(186, ".");
                        __builder2.CloseElement();
                    }
                }));
                __builder.CloseComponent();
            }
        }
        else
        {
            __builder.OpenElement(187, "div");
            __builder.AddAttribute(188, "class", "grid gap-4 sm:grid-cols-2 xl:grid-cols-4");
            if (_runs.Count > 0)
            {
                __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(189);
                __builder.AddComponentParameter(190, "Title", "Latest run");
                __builder.AddAttribute(191, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenElement(192, "div");
                    __builder2.AddAttribute(193, "class", "flex items-center gap-4");
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.Donut>(194);
                    __builder2.AddComponentParameter(195, "Percent", Latest.PassRate);
                    __builder2.AddComponentParameter(196, "AriaLabel", Latest.PassRate is { } p ? $"{p}% passed" : "no pass rate");
                    __builder2.CloseComponent();
                    __builder2.OpenElement(198, "div");
                    __builder2.AddAttribute(199, "class", "min-w-0");
                    __builder2.OpenElement(200, "div");
                    __builder2.AddAttribute(201, "class", "text-sm font-semibold leading-snug");
                    __builder2.AddContent(202, VerdictHeadline);
                    __builder2.CloseElement();
                    if (Latest.Total > 0)
                    {
                        __builder2.OpenElement(203, "div");
                        __builder2.AddAttribute(204, "class", "text-xs text-muted-foreground mt-0.5 tabular-nums");
                        __builder2.AddContent(205, "Conclusive ");
                        __builder2.AddContent(206, ConclusiveLabel(Latest));
                        __builder2.CloseElement();
                    }
                    __builder2.OpenElement(207, "div");
                    __builder2.AddAttribute(208, "class", "text-xs text-muted-foreground mt-0.5");
                    __builder2.AddContent(209, RelativeTime(Latest));
                    __builder2.CloseElement();
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.TextLink>(211);
                    __builder2.AddComponentParameter(212, "Class", "mt-1.5 text-xs");
                    __builder2.AddComponentParameter(213, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(Latest, OpenRun)));
                    __builder2.AddAttribute(214, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(215, "Open run →");
                    }));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }));
                __builder.CloseComponent();

                __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(216);
                __builder.AddComponentParameter(217, "Title", "Test suite");
                __builder.AddAttribute(218, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.Stat>(219);
                    __builder2.AddComponentParameter(220, "Value", TotalTests.ToString(Invariant));
                    __builder2.AddComponentParameter(221, "Unit", TotalTests == 1 ? "test" : "tests");
                    __builder2.CloseComponent();
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.ProportionBar>(223);
                    __builder2.AddComponentParameter(224, "Segments", (IReadOnlyList<BarSegment>)GetSuiteSegments());
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();

                __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(225);
                __builder.AddComponentParameter(226, "Title", "Pass rate over time");
                __builder.AddAttribute(227, "ChildContent", (RenderFragment)((__builder2) => {
                    // A sparkline needs at least two points. Runs without a pass rate do not count
                    // toward the two, so two runs where one wrote no report still show the
                    // placeholder.
                    if (GetRated().Count >= 2)
                    {
                        __builder2.OpenElement(228, "div");
                        __builder2.AddAttribute(229, "class", "flex items-baseline gap-2");
                        __builder2.OpenComponent<BridaVan.DesignSystem.Components.Stat>(230);
                        __builder2.AddComponentParameter(231, "Value", AvgPassRate.ToString("0", Invariant));
                        __builder2.AddComponentParameter(232, "Unit", "% avg");
                        __builder2.CloseComponent();
                        __builder2.OpenElement(234, "span");
                        __builder2.AddAttribute(235, "class", "text-xs text-muted-foreground ml-auto tabular-nums");
                        __builder2.AddContent(236, _runs.Count);
                        __builder2.AddContent(237, " runs");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.OpenComponent<BridaVan.DesignSystem.Components.Sparkline>(239);
                        __builder2.AddComponentParameter(240, "Values", (IReadOnlyList<double>)GetChartedRates());
                        __builder2.AddComponentParameter(241, "Max", (double?)100);
                        // Charted.Count is 30 or less, while the runs label above uses
                        // _runs.Count, so the two numbers can differ when some runs are unrated or
                        // there are more than 30.
                        __builder2.AddComponentParameter(242, "AriaLabel", $"Pass rate across the last {Charted.Count} runs, {AvgPassRate:0}% average");
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        __builder2.AddMarkupContent(243, "<div class=\"flex-1 flex items-center text-sm text-muted-foreground\">Appears after a second run.</div>");
                    }
                }));
                __builder.CloseComponent();
            }

            __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(244);
            // With no run history the activity tile is the only tile in the grid, so it spans the
            // full two-column and four-column widths.
            __builder.AddComponentParameter(245, "Class", _runs.Count == 0 ? "sm:col-span-2 xl:col-span-4" : "");
            __builder.AddAttribute(246, "ChildContent", (RenderFragment)((__builder2) => {
                if (liveRuns.Count > 0)
                {
                    // A live run with no queued reason counts as running. The waiting count is
                    // whatever remains of the live runs, so every live run is either running or
                    // waiting.
                    var running = liveRuns.Where(r => RunsSvc.QueuedReason(r) is null).ToList();
                    // Queued runs are invisible otherwise: toasts carry the reasons
                    // only while they are open, and the history excludes these runs.
                    var waiting = liveRuns.Count - running.Count;
                    var limit = RunsSvc.ParallelLimit;
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.GroupHeading>(247);
                    __builder2.AddComponentParameter(248, "Text", "Running now");
                    __builder2.CloseComponent();
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.CapacityMeter>(250);
                    __builder2.AddComponentParameter(251, "InUse", running.Count);
                    __builder2.AddComponentParameter(252, "Limit", limit);
                    __builder2.AddComponentParameter(253, "Waiting", waiting);
                    __builder2.AddComponentParameter(254, "Noun", "agents");
                    __builder2.CloseComponent();
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.TextLink>(256);
                    __builder2.AddComponentParameter(257, "Href", "/runs");
                    __builder2.AddComponentParameter(258, "Class", "mt-auto self-start text-xs");
                    __builder2.AddAttribute(259, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(260, "Open Runs →");
                    }));
                    __builder2.CloseComponent();
                }
                else if (upcoming.Count > 0)
                {
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.GroupHeading>(261);
                    __builder2.AddComponentParameter(262, "Text", "Next scheduled");
                    __builder2.CloseComponent();
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.Stat>(264);
                    __builder2.AddComponentParameter(265, "Value", NextDueLabel(upcoming[0].due!.Value));
                    __builder2.AddComponentParameter(266, "Size", BridaVan.DesignSystem.StatSize.Prominent);
                    __builder2.CloseComponent();
                    // The target that will run, in its own line.
                    __builder2.OpenElement(268, "div");
                    __builder2.AddAttribute(269, "class", "flex items-center gap-1.5 text-xs text-muted-foreground min-w-0");
                    __builder2.OpenComponent<LucideIcon>(270);
                    // Only the kind "plan" gets the plan icon; every other trigger kind is shown
                    // as a file.
                    __builder2.AddComponentParameter(271, "Name", upcoming[0].t.Kind == "plan" ? "list-todo" : "file-text");
                    __builder2.AddComponentParameter(272, "Size", 12);
                    __builder2.AddComponentParameter(273, "Class", "shrink-0");
                    __builder2.CloseComponent();
                    __builder2.OpenElement(275, "span");
                    __builder2.AddAttribute(276, "class", "font-mono truncate");
                    __builder2.AddContent(277, upcoming[0].t.TargetPath);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    // How many upcoming occurrences were gathered.
                    __builder2.OpenElement(279, "div");
                    __builder2.AddAttribute(280, "class", "text-xs text-muted-foreground mt-auto");
                    // This count is capped at 4 by the query, so it reads "4 scheduled" even when
                    // more triggers are due later.
                    __builder2.AddContent(281, upcoming.Count);
                    __builder2.AddContent(282, " scheduled");
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.GroupHeading>(283);
                    __builder2.AddComponentParameter(284, "Text", "Activity");
                    __builder2.CloseComponent();
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.Stat>(286);
                    __builder2.AddComponentParameter(287, "Value", _runs.Count.ToString(Invariant));
                    __builder2.AddComponentParameter(288, "Unit", _runs.Count == 1 ? "run" : "runs");
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(290, "<div class=\"text-xs text-muted-foreground mt-auto\">No runs in flight, none scheduled.</div>");
                }
            }));
            __builder.CloseComponent();
            __builder.CloseElement();

            // What the runs cost per test, over the newest 30 days with recorded costs.
            if (HasCostData)
            {
                // GetDailyCosts is oldest first, so TakeLast keeps the newest 30 days that have
                // any recorded cost. These are not necessarily 30 consecutive calendar days.
                var days = GetDailyCosts().TakeLast(30).ToList();
                // A day with recorded cost but zero tests plots as 0.0 instead of dividing by
                // zero. The division is done in decimal before the cast to double.
                var costSeries = days.Select(day => day.tests > 0 ? (double)(day.cost / day.tests) : 0.0).ToList();
                var testCount = days.Sum(day => day.tests);
                // Weighted by tests, not a mean of the daily rates. For example, days of (2.00
                // USD, 10 tests) and (1.00 USD, 40 tests) give 3.00 / 50 = 0.06. Averaging the
                // daily rates 0.20 and 0.025 would give 0.1125. With no tests in the window the
                // label is zero rather than a division by zero.
                var avg30Label = CostFormat.Usd(testCount > 0
                    ? days.Sum(day => day.cost) / testCount
                    : decimal.Zero);
                var lastRunLabel = CostFormat.Usd(LastRunAvgCostPerTest);
                __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(291);
                __builder.AddComponentParameter(292, "Title", "Cost per test");
                __builder.AddAttribute(293, "Actions", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.Stat>(294);
                    __builder2.AddComponentParameter(295, "Value", avg30Label);
                    __builder2.AddComponentParameter(296, "Unit", "30-day avg / test");
                    __builder2.AddComponentParameter(297, "title", "Estimated — your individually negotiated rate may vary.");
                    __builder2.CloseComponent();
                }));
                __builder.AddAttribute(298, "ChildContent", (RenderFragment)((__builder2) => {
                    // Two entries mean two distinct local days, because costs are grouped per day.
                    // Several runs on one day still show the single-day text.
                    if (costSeries.Count >= 2)
                    {
                        __builder2.OpenComponent<BridaVan.DesignSystem.Components.Sparkline>(299);
                        __builder2.AddComponentParameter(300, "Values", (IReadOnlyList<double>)costSeries);
                        __builder2.AddComponentParameter(301, "AriaLabel", $"Cost per test — {avg30Label} average over the last {days.Count} days, {lastRunLabel} on the latest run");
                        __builder2.CloseComponent();
                        __builder2.OpenElement(303, "div");
                        __builder2.AddAttribute(304, "class", "text-xs text-muted-foreground text-right");
                        __builder2.AddMarkupContent(305, "last run · ");
                        __builder2.AddContent(306, lastRunLabel);
                        __builder2.AddContent(307, " / test");
                        __builder2.CloseElement();
                    }
                    else
                    {
                        __builder2.OpenElement(308, "div");
                        __builder2.AddAttribute(309, "class", "text-sm text-muted-foreground");
                        __builder2.AddContent(310, "Last run ");
                        __builder2.AddContent(311, lastRunLabel);
                        __builder2.AddMarkupContent(312, " / test — a 30-day trend appears once runs span a second day.");
                        __builder2.CloseElement();
                    }
                    __builder2.AddMarkupContent(313, "<div class=\"text-xs text-muted-foreground italic mt-1\">Estimated — your individually negotiated rate may vary.</div>");
                }));
                __builder.CloseComponent();
            }

            // The per-run list appears only with two or more live runs. A single live run is
            // represented by the capacity meter alone.
            if (liveRuns.Count > 1)
            {
                __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(314);
                __builder.AddAttribute(315, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenElement(316, "div");
                    foreach (var run in liveRuns)
                    {
                        var queued = RunsSvc.QueuedReason(run);
                        var isRunning = queued is null;
                        __builder2.OpenComponent<BridaVan.DesignSystem.Components.TileRow>(317);
                        __builder2.AddComponentParameter(318, "Label", BridaVan.Operations.Run.Components.Runs.RunDisplay.Name(run));
                        __builder2.AddComponentParameter(319, "Detail", isRunning ? run.ProfileName : queued);
                        __builder2.AddAttribute(320, "Leading", (RenderFragment)((__builder3) => {
                            __builder3.OpenElement(321, "span");
                            __builder3.AddAttribute(322, "class", "h-2 w-2 " + StatusTones.DotClass(isRunning ? DesignSystem.StatusTone.Running : DesignSystem.StatusTone.Queued));
                            __builder3.AddAttribute(323, "role", "img");
                            __builder3.AddAttribute(324, "aria-label", isRunning ? "running" : "queued");
                            __builder3.CloseElement();
                        }));
                        __builder2.AddAttribute(325, "Trailing", (RenderFragment)((__builder3) => {
                            __builder3.AddContent(326, isRunning ? "Running" : "Queued");
                        }));
                        __builder2.CloseComponent();
                    }
                    __builder2.CloseElement();
                }));
                __builder.CloseComponent();
            }

            // The _runs.Count check must stay first: the && short-circuits before GetAttention
            // reads Latest, which would throw on an empty history.
            if (_runs.Count > 0 && GetAttention().Count > 0)
            {
                __builder.OpenComponent<BridaVan.DesignSystem.Components.Section>(327);
                __builder.AddComponentParameter(328, "Title", "Needs attention");
                __builder.AddComponentParameter(329, "Description", "The tests that did not pass in the latest run.");
                __builder.AddAttribute(330, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.ItemList>(331);
                    __builder2.AddComponentParameter(332, "AriaLabel", "Needs attention");
                    __builder2.AddAttribute(333, "ChildContent", (RenderFragment)((__builder3) => {
                        foreach (var row in GetAttention())
                        {
                            __builder3.OpenComponent<BridaVan.DesignSystem.Components.ItemRow>(334);
                            // Falls back from an empty name to the id, then to an empty string, so
                            // the title is never null.
                            __builder3.AddComponentParameter(335, "Title", row.Name.Length > 0 ? row.Name : row.Id ?? "");
                            __builder3.AddComponentParameter(336, "Subtitle", row.Duration);
                            __builder3.AddComponentParameter(337, "MonoSubtitle", true);
                            // Every row opens the latest run, not the individual test, because the
                            // Needs-attention rows all come from that one run.
                            __builder3.AddComponentParameter(338, "OnSelect", EventCallback.Factory.Create(this, _loop.For(Latest, OpenRun)));
                            __builder3.AddAttribute(339, "Status", (RenderFragment)((__builder4) => {
                                __builder4.OpenComponent<BridaVan.DesignSystem.Components.StatusMarker>(340);
                                __builder4.AddComponentParameter(341, "Tone", RowTone(row.Status));
                                __builder4.AddComponentParameter(342, "Label", RowLabel(row.Status));
                                __builder4.CloseComponent();
                            }));
                            __builder3.CloseComponent();
                        }
                    }));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
            }

            __builder.OpenElement(343, "div");
            __builder.AddAttribute(344, "class", "grid gap-4 lg:grid-cols-2");
            if (FolderStats.Count > 0)
            {
                __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(345);
                __builder.AddComponentParameter(346, "Title", "Tests by folder");
                __builder.AddAttribute(347, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenElement(348, "div");
                    foreach (var f in FolderStats)
                    {
                        __builder2.OpenComponent<BridaVan.DesignSystem.Components.BreakdownRow>(349);
                        __builder2.AddComponentParameter(350, "Label", f.Folder);
                        __builder2.AddComponentParameter(351, "Icon", "folder");
                        __builder2.AddComponentParameter(352, "Segments", (IReadOnlyList<BarSegment>)FolderSegments(f));
                        __builder2.CloseComponent();
                    }
                    __builder2.CloseElement();
                }));
                __builder.CloseComponent();
            }

            if (_runs.Count > 0)
            {
                __builder.OpenComponent<BridaVan.DesignSystem.Components.Tile>(353);
                __builder.AddComponentParameter(354, "Title", "Recent runs");
                __builder.AddAttribute(355, "Actions", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<BridaVan.DesignSystem.Components.TextLink>(356);
                    __builder2.AddComponentParameter(357, "Href", "/runs");
                    __builder2.AddAttribute(358, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(359, "All runs →");
                    }));
                    __builder2.CloseComponent();
                }));
                __builder.AddAttribute(360, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenElement(361, "div");
                    foreach (var run in GetRecentRuns())
                    {
                        __builder2.OpenComponent<BridaVan.DesignSystem.Components.NavRow>(362);
                        __builder2.AddComponentParameter(363, "Label", RelativeTime(run));
                        __builder2.AddComponentParameter(364, "title", RunBarTitle(run));
                        __builder2.AddComponentParameter(365, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(run, OpenRun)));
                        __builder2.AddAttribute(366, "Leading", (RenderFragment)((__builder3) => {
                            __builder3.OpenElement(367, "span");
                            __builder3.AddAttribute(368, "class", RunDot(run));
                            __builder3.CloseElement();
                        }));
                        __builder2.AddAttribute(369, "Trailing", (RenderFragment)((__builder3) => {
                            // A run with no report shows "no report" instead of a 0/0 count and a
                            // dash rate.
                            if (run.Total == 0)
                            {
                                __builder3.AddMarkupContent(370, "<span>no report</span>");
                                return;
                            }
                            __builder3.OpenElement(371, "span");
                            __builder3.AddAttribute(372, "class", "tabular-nums");
                            __builder3.AddContent(373, run.Passed);
                            __builder3.AddContent(374, "/");
                            // The denominator is the decided count, not Total, so the shown
                            // fraction can cover fewer tests than the run held.
                            __builder3.AddContent(375, run.Tally.Decided);
                            __builder3.CloseElement();
                            __builder3.OpenElement(377, "span");
                            __builder3.AddAttribute(378, "class", "text-sm font-medium text-foreground tabular-nums w-12 text-right");
                            __builder3.AddContent(379, RateLabel(run));
                            __builder3.CloseElement();
                        }));
                        __builder2.CloseComponent();
                    }
                    __builder2.CloseElement();
                }));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Composition parts from a RunStats summary; each part is rendered as the count in
    /// its status tone, in outcome order. Kept in the test-domain vocabulary.
    /// </summary>
    sealed record CompositionPart(TestOutcome Outcome, int Count)
    {
        /// <summary>Tone-neutral label used by the failed-parts clause of the verdict line.</summary>
        public string Label => TestOutcomeDisplay.TallyLabel(Outcome);
    }

    /// <summary>
    /// Throws when _runs is empty. Every use sits under a _runs.Count &gt; 0 check, either directly
    /// or through the branch that renders it, and any new caller must keep that guard. _runs is
    /// treated as oldest first throughout, so the last element is the newest run.
    /// </summary>
    RunStats Latest => _runs[^1];

    /// <summary>Per-folder pass and fail tallies for the tests-by-folder tile.</summary>
    IReadOnlyList<SubfolderStat> FolderStats => _folderStats;

    /// <summary>Tests of the latest run whose status is a failure.</summary>
    IReadOnlyList<RunTestRow> GetAttention() => Latest.Rows.Where(r => TestResultStatus.IsFailure(r.Status)).ToList();

    /// <summary>Runs that produced a result; ones without a report belong to no statistic.</summary>
    List<RunStats> GetRated() => _runs.Where(r => r.PassRate is not null).ToList();

    double AvgPassRate
    {
        get
        {
            var rated = GetRated();
            // Unrated runs (no report) are excluded from the average. With none rated the result
            // is 0, but the tile only shows the average once at least two runs are rated.
            return rated.Count > 0 ? rated.Average(r => r.PassRate!.Value) : 0;
        }
    }

    /// <summary>The last 30 runs that produced a result, in time order.</summary>
    List<RunStats> Charted
    {
        get
        {
            var rated = GetRated();
            // Keeps only the newest 30 rated runs. For example, 45 rated runs give GetRange(15,
            // 30), which is items 15 to 44. With 30 or fewer, the full list is returned unchanged,
            // still in time order.
            return rated.Count > 30 ? rated.GetRange(rated.Count - 30, 30) : rated;
        }
    }

    /// <summary>
    /// A run without a pass rate shows a dash rather than 0%, so it is not mistaken for a run where
    /// everything failed.
    /// </summary>
    static string RateLabel(RunStats run) => run.PassRate is { } r ? $"{r}%" : "—";

    /// <summary>A run's conclusive tally in words.</summary>
    static string ConclusiveLabel(RunStats run) => TestOutcomes.ConclusiveText(run.Tally);

    /// <summary>Non-zero composition parts of a run, in status order.</summary>
    static IReadOnlyList<CompositionPart> Composition(RunStats run) => new CompositionPart[]
    {
        new(TestOutcome.Passed, run.Passed),
        new(TestOutcome.Failed, run.Failed),
        new(TestOutcome.Skipped, run.Skipped),
        new(TestOutcome.Unclear, run.Unclear),
        new(TestOutcome.Broken, run.Broken),
        new(TestOutcome.Blocked, run.Blocked),
    }.Where(p => p.Count > 0).ToList();

    /// <summary>
    /// The plain-language verdict for the Latest-run card: the rate is
    /// a gauge beside this line, not the headline.
    /// </summary>
    string VerdictHeadline
    {
        get
        {
            // A run with no report is reported as such before any tally is read, so the wording
            // below always has a non-zero total.
            if (Latest.Total == 0) return "That run wrote no test report";
            var failed = Composition(Latest).Where(p => TestOutcomes.IsFailure(p.Outcome)).ToList();
            // Every failure-type outcome with a non-zero count is listed in status order, each as
            // a count followed by its label, ahead of " of N tests". This takes precedence over
            // the skipped wording.
            if (failed.Count > 0) return $"{string.Join(", ", failed.Select(p => $"{p.Count} {p.Label}"))} of {Latest.Total} tests";
            // Reached only when nothing failed. Skipped tests change the wording from "all
            // passed".
            if (Latest.Skipped > 0) return $"{Latest.Passed} passed, {Latest.Skipped} skipped of {Latest.Total} tests";
            return Latest.Total == 1 ? "The test passed" : $"All {Latest.Total} tests passed";
        }
    }

    /// <summary>Segments of the test-suite proportion bar from the latest run's tallies.</summary>
    List<BarSegment> GetSuiteSegments()
    {
        // Only outcomes with a non-zero count become segments, in the fixed status order of
        // Composition.
        var segs = Composition(Latest).Select(p => Segment(p.Outcome, p.Count)).ToList();
        // Clamped at zero so a latest run that covered more tests than the tree now holds adds no
        // segment. For example, 120 tests with 100 in the latest run add a muted segment of 20.
        var notRun = Math.Max(0, TotalTests - Latest.Total);
        if (notRun > 0)
            segs.Add(new BarSegment(DesignSystem.StatusTone.Muted, notRun, $"{notRun} not in the latest run"));
        return segs;
    }

    /// <summary>Builds a bar segment whose title and legend name both come from one outcome.</summary>
    static BarSegment Segment(TestOutcome outcome, int count) =>
        new(TestOutcomeDisplay.Tone(outcome), count, $"{count} {TestOutcomeDisplay.TallyLabel(outcome)}");

    /// <summary>Segments of one folder's health proportion bar: just passed for a clean folder, passed then failed otherwise.</summary>
    static List<BarSegment> FolderSegments(SubfolderStat folder) => folder.Failed <= 0
        ? [Segment(TestOutcome.Passed, folder.Passed)]
        : [Segment(TestOutcome.Passed, folder.Passed), Segment(TestOutcome.Failed, folder.Failed)];

    /// <summary>(this week, previous week) of passed plus failed tests over the last two 7-day windows.</summary>
    (int Current, int Previous) WeeklySuccess()
    {
        // The windows are anchored to the render moment, so a run can move from this week to the
        // previous week between renders without any reload.
        var now = DateTimeOffset.Now;
        var weekAgo = now.AddDays(-7);
        var twoWeeksAgo = now.AddDays(-14);
        int current = 0, previous = 0;
        foreach (var run in _runs)
        {
            if (run.Timestamp is not { } t) continue; // only runs with a known date participate in a window
            // Only passed and failed tests count, so skipped, inconclusive, broken and blocked
            // tests are left out of the weekly numbers.
            var total = run.Passed + run.Failed;
            // Both windows are measured from the same now. A run exactly 7 days old counts toward
            // this week, and one exactly 14 days old toward the previous week. Older runs are
            // ignored.
            if (t >= weekAgo) current += total;
            else if (t >= twoWeeksAgo) previous += total;
        }
        return (current, previous);
    }

    /// <summary>How many tests the project holds — counted, not run-dependent.</summary>
    int TotalTests => _totalTests;
    int _totalTests;

    /// <summary>Recent run summaries, newest first, for the recent-runs list.</summary>
    List<RunStats> GetRecentRuns() => _runs.AsEnumerable().Reverse().Take(6).ToList();

    /// <summary>Status dot class of a recent run.</summary>
    static string RunDot(RunStats r) => TestOutcomeDisplay.RunDot(TestOutcomes.OfRun(r.Tally));

    /// <summary>A recent-runs row's hover and accessible name.</summary>
    static string RunBarTitle(RunStats r) => r.Total == 0 ? $"{TimeLabel(r)} · no report" : $"{TimeLabel(r)} · {r.Passed}/{r.Tally.Decided} passed · {RateLabel(r)} · conclusive {ConclusiveLabel(r)}";

    /// <summary>Opens the Runs page with the given plan staged for starting there.</summary>
    void RunPlan(string stem)
    {
        // Escaped so a plan stem with reserved characters stays one query value.
        Nav.NavigateTo("/runs?plan=" + Uri.EscapeDataString(stem));
    }

    /// <summary>Per-run pass rates, oldest→newest, for the sparkline.</summary>
    List<double> GetChartedRates() => [.. Charted.Select(r => (double)r.PassRate!.Value)];

    /// <summary>
    /// Cost and test count per local day, oldest first. Points without a recorded
    /// cost are left out, so a day with nothing recorded is simply absent.
    /// </summary>
    List<(DateTime day, decimal cost, int tests)> GetDailyCosts() =>
        _costs.Where(c => c.Cost is not null)
              .GroupBy(c => c.When.LocalDateTime.Date)
              .OrderBy(g => g.Key)
              .Select(g => (g.Key, g.Sum(c => c.Cost!.Value), g.Sum(c => c.Tests)))
              .ToList();

    decimal LastRunAvgCostPerTest
    {
        get
        {
            var last = _costs.LastOrDefault(c => c.Cost is not null && c.Tests > 0);
            // Uses the newest cost entry that has both a cost and at least one test. For example,
            // 0.90 over 30 tests gives 0.03. When no entry qualifies the label reads zero.
            return last is null ? decimal.Zero : last.Cost!.Value / last.Tests;
        }
    }

    /// <summary>True when any run has a recorded cost — the gate for the cost-per-test card.</summary>
    bool HasCostData => _costs.Any(c => c.Cost is not null);

    /// <summary>Connects a device, one row per target.</summary>
    async Task ConnectDeviceAsync(Profile device)
    {
        try
        {
            // Connecting can take a while. The row reflects progress through the resolver's state
            // on re-render, not through this task's result.
            await Drivers.ConnectAsync(device);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The driver service's progress events carry every outcome; never rethrow here.
        }
    }

    /// <summary>Disconnects a device.</summary>
    async Task DisconnectDeviceAsync(Profile device)
    {
        try
        {
            // Failures matching the boundary rule are swallowed here. The device row reads its
            // state from the resolver on the next render.
            await Drivers.DisconnectAsync(device.Id);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The service owns error display.
        }
    }

    /// <summary>
    /// Each subscription here must have a matching unsubscribe in Dispose. A handler left attached
    /// keeps this page reachable from the long-lived services after navigation away.
    /// </summary>
    protected override void OnInitialized()
    {
        Project.Changed += OnProjectChanged;
        RunsSvc.RunCompleted += OnRunCompleted;
        RunsSvc.RunStarted += OnRunLifecycle;
        RunsSvc.RunChanged += OnRunLifecycle;
        Triggers.Changed += OnTriggersChanged;
        Devices.Changed += OnTriggersChanged;
        Drivers.Changed += OnTriggersChanged;
        Dreaming.Changed += OnDreamingChanged;
        GettingStarted.Changed += OnTriggersChanged;
        // The synchronous reload fills runs, costs, folders and test count before the first
        // render. Only the reconnect list arrives later.
        Reload();
        // Discarded so the first render does not wait on the integration service. The warning
        // alert appears once this finishes and triggers its own render.
        _ = LoadReconnectAndRenderAsync();
    }

    public void Dispose()
    {
        Project.Changed -= OnProjectChanged;
        RunsSvc.RunCompleted -= OnRunCompleted;
        RunsSvc.RunStarted -= OnRunLifecycle;
        RunsSvc.RunChanged -= OnRunLifecycle;
        Triggers.Changed -= OnTriggersChanged;
        Devices.Changed -= OnTriggersChanged;
        Drivers.Changed -= OnTriggersChanged;
        Dreaming.Changed -= OnDreamingChanged;
        GettingStarted.Changed -= OnTriggersChanged;
    }

    /// <summary>
    /// Services can raise events off the renderer's dispatcher, so re-renders are marshalled
    /// through InvokeAsync.
    /// </summary>
    void OnDreamingChanged() => InvokeAsync(StateHasChanged);

    /// <summary>Starts an analysis and shows the banner again.</summary>
    Task StartDreamingAsync()
    {
        // Clearing the snooze before starting makes the banner visible again to show the analysis
        // progress.
        _dreamSnoozed = false;
        return Dreaming.AnalyzeAsync();
    }

    void OpenReview() => Nav.NavigateTo("/dreaming/review");

    /// <summary>
    /// The snooze lives only in this component instance, so the banner returns the next time the
    /// page is opened.
    /// </summary>
    void SnoozeDreaming() => _dreamSnoozed = true;

    bool _dreamSnoozed;

    void OnRunLifecycle(BridaVan.Operations.Run.Services.Runs.Run _) => InvokeAsync(StateHasChanged);

    void OnTriggersChanged() => InvokeAsync(StateHasChanged);

    /// <summary>When the next trigger next fires, in words at the reading scale.</summary>
    static string NextDueLabel(DateTimeOffset due)
    {
        // Evaluated at render time against the local clock, so the label ages only when the page
        // re-renders.
        var now = DateTimeOffset.Now;
        var within = due - now;
        if (within <= TimeSpan.Zero) return "now";
        // Minutes are truncated but floored at 1. For example, 30 seconds away reads "in 1 min"
        // rather than "in 0 min".
        if (within < TimeSpan.FromHours(1)) return $"in {Math.Max(1, (int)within.TotalMinutes)} min";
        if (due.Date == now.Date) return $"today {due:HH:mm}";
        if (due.Date == now.Date.AddDays(1)) return $"tomorrow {due:HH:mm}";
        // Beyond tomorrow only the weekday and time are shown, using the invariant culture for the
        // day name.
        return due.ToString("ddd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reload and render run together on the dispatcher, so no render sees data from both the old
    /// and the new project. The reconnect list is then refreshed for the new path.
    /// </summary>
    void OnProjectChanged() => InvokeAsync(() =>
    {
        Reload();
        StateHasChanged();
        _ = LoadReconnectAndRenderAsync();
    });

    void OnRunCompleted(BridaVan.Operations.Run.Services.Runs.Run run) { Reload(); InvokeAsync(StateHasChanged); }

    async Task ReloadAndRenderAsync()
    {
        Reload();
        // Discarded on purpose: the reconnect check awaits the integration service and re-renders
        // when it finishes, so the spinner cycle below does not wait for it.
        _ = LoadReconnectAndRenderAsync();
        if (_refreshing)
        {
            StateHasChanged();
            // Runs on every click, including a click made while the spinner shows, so the data is
            // always reloaded. Only the spinner cycle is skipped here, which keeps at most one
            // 1-second pad in flight.
            return; // a refresh is already in flight — piggyback on its feedback
        }
        // The flag is raised before the first render so the button swaps its icon for the spinner
        // at once. It is cleared only after the delay, and clicks made in between take the early
        // return above.
        _refreshing = true;
        StateHasChanged();
        // Deliberate refreshes get visible feedback; the delay only pads the spinner.
        await Task.Delay(1000);
        _refreshing = false;
        StateHasChanged();
    }

    async Task LoadReconnectAndRenderAsync()
    {
        var project = Project.Current;
        // Project.Current is read once so the reconnect query and the listing both use the same
        // project path. When the service reports no ids, the integrations are never listed and the
        // result is an empty array. Otherwise only integrations whose Id is in the reported set
        // are kept, so an id with no matching integration shows nothing.
        _reconnectAccounts = project is null
            ? Array.Empty<Integration>()
            : await Integrations.IntegrationsNeedingReconnectAsync(project.FullPath) is { Count: > 0 } need
                ? [.. BridaVan.TestCenter.Services.IntegrationConnectService.List(project.FullPath).Where(i => need.Contains(i.Id))]
                : [];
        // Goes through InvokeAsync because the continuation after the awaited service call is not
        // guaranteed to resume on the renderer's dispatcher.
        await InvokeAsync(StateHasChanged);
    }

    void Reload()
    {
        var project = Project.Current;
        // With no project, every collection falls back to empty rather than null, so render code
        // can count and enumerate it without null checks.
        _runs = project is not null
            ? BridaVan.Operations.Run.Engine.Runs.RunHistory.Collect(project.FullPath)
            : [];
        _costs = project is not null
            ? BridaVan.Operations.Run.Engine.Runs.RunHistory.CollectCosts(project.FullPath)
            : [];
        // Must run after _runs is reassigned, because the folder tallies are aggregated from the
        // runs just collected. Swapping these steps would show folder health from the previous
        // project or the previous reload.
        _folderStats = project is not null
            ? SubfolderStats.Aggregate(SubfolderStats.NameToFolder(project), _runs)
            : [];
        // Counted, not listed: every test in the tree, nested levels included.
        var testDir = project is { } p ? Path.Combine(p.FullPath, p.TestsPath) : null;
        // A project whose tests directory is missing counts as zero tests rather than failing the
        // reload. Zero also drives the "test"/"tests" wording and the not-run segment.
        _totalTests = testDir is not null && Directory.Exists(testDir) ? TestTree.CollectAllTestFiles(testDir).Count : 0;
    }

    /// <summary>Opens the Runs page on the given run.</summary>
    void OpenRun(RunStats run)
    {
        // The folder is escaped so separators and spaces in it survive as a single query value.
        Nav.NavigateTo("/runs?run=" + Uri.EscapeDataString(run.Folder));
    }

    /// <summary>"5 min ago" style relative time for a run folder.</summary>
    static string RelativeTime(RunStats run)
    {
        // With no usable time the relative label is the dash.
        if (RunTime(run) is not { } t) return NoTime;
        // Subtracting DateTimeOffset values compares instants, so the timestamp's offset does not
        // matter. A future timestamp gives a negative span and reads "just now".
        var span = DateTimeOffset.UtcNow - t;
        if (span < TimeSpan.Zero) return "just now";
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h ago";
        // Under 30 days a whole-day count is shown, truncated; older runs switch to a
        // month-and-day date.
        if (span.TotalDays < 30) return $"{(int)span.TotalDays} d ago";
        return t.ToString("MMM d");
    }

    /// <summary>Tone of a failed/blocked test's reading.</summary>
    static DesignSystem.StatusTone RowTone(string status) => TestOutcomeDisplay.Tone(TestOutcomes.FromReportVerdict(status));

    /// <summary>Conventional label for a failed/blocked test's reading; the raw status when it maps to no outcome.</summary>
    static string RowLabel(string status) => TestOutcomes.FromReportVerdict(status) is { } o ? TestOutcomeDisplay.ConvoLabel(o) : status;

    /// <summary>Run date as "May 20, 03:13".</summary>
    static string TimeLabel(RunStats run) => RunTime(run) is { } t ? t.ToString("MMM d, HH:mm", Invariant) : run.Folder;

    /// <summary>A run's start: its own timestamp, else the folder's creation time.</summary>
    static DateTimeOffset? RunTime(RunStats run)
    {
        if (run.Timestamp is { } ts) return ts;
        try
        {
            // The folder's local creation time stands in when a run has no timestamp. A missing
            // folder or an I/O or permission error gives null, which renders as the dash.
            return Directory.Exists(run.FullPath) ? new DateTimeOffset(Directory.GetCreationTime(run.FullPath)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
