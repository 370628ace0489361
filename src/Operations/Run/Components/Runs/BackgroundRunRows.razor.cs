using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The runs this console started in the run service, each as a row that can be opened or stopped.
/// </summary>
public class BackgroundRunRows : ComponentBase
{
    [Parameter, EditorRequired]
    public IReadOnlyList<HostedRun> Runs { get; set; } = Array.Empty<HostedRun>();

    [Parameter]
    public EventCallback<HostedRun> OnSelect { get; set; }

    [Parameter]
    public EventCallback<HostedRun> OnCancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // With no runs, nothing renders at all, not even the "Run service" heading, so an empty
        // list leaves no trace on the page.
        if (Runs.Count <= 0)
        {
            return;
        }
        __builder.OpenComponent<GroupHeading>(0);
        __builder.AddComponentParameter(1, "Text", "Run service");
        __builder.CloseComponent();
        foreach (var run in Runs)
        {
            // A run counts as queued if it has a queued reason even when its status says
            // otherwise, so the dot and the subtitle agree with Detail, which also puts
            // QueuedReason first.
            bool queued = run.QueuedReason is not null || run.Status == RunStatus.Queued;
            var kind = RunDisplay.KindBadge(run.Plan);
            var badge = RunDisplay.TriggerBadge(run.Source, run.SourceDetail);
            __builder.OpenComponent<NavRow>(2);
            __builder.AddComponentParameter(3, "Label", Name(run));
            __builder.AddComponentParameter(4, "Subtitle", Detail(run));
            __builder.AddComponentParameter(5, "Class", "group/background");
            __builder.AddComponentParameter(6, "data-run", run.RunId);
            __builder.AddComponentParameter(7, "title", Detail(run));
            // Handlers come from _loop keyed by run, so each row calls back with its own run
            // rather than whichever run the loop variable last held.
            __builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(run, SelectAsync)));
            __builder.AddAttribute(9, "Leading", (RenderFragment)(__builder2 => {
                __builder2.OpenElement(10, "span");
                __builder2.AddAttribute(11, "class", "inline-flex h-2 w-2 shrink-0 " + BridaVan.DesignSystem.StatusTones.DotClass(queued ? StatusTone.Info : StatusTone.Success));
                __builder2.AddAttribute(12, "role", "img");
                __builder2.AddAttribute(13, "aria-label", queued ? "queued" : "running");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(14, "\n                ");
                __builder2.OpenElement(15, "span");
                __builder2.AddAttribute(16, "class", "ml-2 shrink-0 text-muted-foreground");
                __builder2.AddAttribute(17, "title", kind.Text);
                __builder2.OpenComponent<LucideIcon>(18);
                __builder2.AddComponentParameter(19, "Name", kind.Icon);
                __builder2.AddComponentParameter(20, "Size", 13);
                __builder2.AddComponentParameter(21, "AriaLabel", kind.Text);
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }));
            __builder.AddAttribute(22, "Trailing", (RenderFragment)(__builder2 => {
                __builder2.OpenElement(23, "span");
                // Stops the click on the stop button from bubbling up to the row, which would
                // otherwise also open the run.
                __builder2.AddEventStopPropagationAttribute(24, "onclick", true);
                __builder2.OpenComponent<BbButton>(25);
                __builder2.AddComponentParameter(26, "Variant", ButtonVariant.Ghost);
                __builder2.AddComponentParameter(27, "Size", ButtonSize.IconSm);
                // The stop button stays invisible until the row is hovered or the button has
                // keyboard focus, so it can still be reached without a mouse.
                __builder2.AddComponentParameter(28, "Class", "opacity-0 group-hover/background:opacity-100 focus-visible:opacity-100");
                __builder2.AddComponentParameter(29, "title", "Stop this run");
                __builder2.AddComponentParameter(30, "AriaLabel", "Stop the background run " + Name(run));
                __builder2.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(run, CancelAsync)));
                __builder2.AddAttribute(32, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.OpenComponent<LucideIcon>(33);
                    __builder3.AddComponentParameter(34, "Name", "x");
                    __builder3.AddComponentParameter(35, "Size", 12);
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(36, "\n                ");
                __builder2.OpenElement(37, "span");
                __builder2.AddAttribute(38, "class", "shrink-0");
                __builder2.AddAttribute(39, "title", badge.Text);
                __builder2.OpenComponent<LucideIcon>(40);
                __builder2.AddComponentParameter(41, "Name", badge.Icon);
                __builder2.AddComponentParameter(42, "Size", 13);
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
    }

    private Task SelectAsync(HostedRun run) => OnSelect.InvokeAsync(run);

    private Task CancelAsync(HostedRun run) => OnCancel.InvokeAsync(run);

    private readonly LoopHandlers _loop = new();

    /// <summary>
    /// Falls back to the target's file name when there is no plan, with trailing slashes trimmed
    /// first so a folder target still yields its name: "suites/login/" gives "login".
    /// </summary>
    internal static string Name(HostedRun run) => run.Plan ?? Path.GetFileNameWithoutExtension(run.Target.TrimEnd('/', '\\'));

    /// <summary>
    /// A queued reason always wins; otherwise a queued status reads as starting, and any other
    /// status as running on the run's profile.
    /// </summary>
    internal static string Detail(HostedRun run) => run.QueuedReason ??
        (run.Status != RunStatus.Queued ? "running in the run service on " + run.ProfileName : "starting in the run service");
}
