using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BridaVan.Operations.Run.Services;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// Onboarding card showing a ring of step progress, the title and hint for the next step, and only
/// the actions that fit that step. Dismiss is offered in every state.
/// </summary>
public class GettingStartedCard : ComponentBase
{
    /// <summary>
    /// Sequence numbers must stay unique and unchanged between renders, because Blazor's diffing
    /// uses them to match frames. Renumbering or reusing one can make buttons swap state or
    /// remount.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Tile>(0);
        // This id must match the Id given to the CardTitle below, so the tile's accessible name
        // comes from the title.
        __builder.AddComponentParameter(1, "aria-labelledby", "getting-started-title");
        __builder.AddComponentParameter(2, "data-tour", "getting-started");
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(4, "div");
            __builder2.AddAttribute(5, "class", "flex items-center gap-4");
            __builder2.OpenComponent<BridaVan.Operations.Run.Components.Onboarding.GettingStartedRing>(6);
            // The list is built in the order of GettingStartedProgress.Steps, so segment i of the
            // ring is step i.
            __builder2.AddComponentParameter(7, "Done", this.SegmentsDone);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(8, "\n        ");
            __builder2.OpenComponent<CardTitle>(9);
            __builder2.AddComponentParameter(10, "Class", "flex-1");
            __builder2.AddComponentParameter(11, "Id", "getting-started-title");
            // The total is taken from Steps.Count, the same list the ring is sized from, so the
            // eyebrow and the ring always agree on the number of steps.
            __builder2.AddComponentParameter(12, "Eyebrow", $"Getting started · step {this.StepNumber} of {BridaVan.Operations.Run.Components.Onboarding.GettingStartedProgress.Steps.Count}");
            // Title and hint both depend on the running flag as well as the step, so changing
            // IsRunning alone re-renders the text.
            __builder2.AddComponentParameter(13, "Text", BridaVan.Operations.Run.Components.Onboarding.GettingStartedCopy.Title(this.Progress.Next, this.IsRunning));
            __builder2.AddComponentParameter(14, "Sentence", BridaVan.Operations.Run.Components.Onboarding.GettingStartedCopy.Hint(this.Progress.Next, this.IsRunning));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(15, "\n        ");
            __builder2.OpenElement(16, "div");
            __builder2.AddAttribute(17, "class", "flex items-center gap-2 shrink-0");
            // Dismiss is rendered before the switch and outside it, so it stays available even
            // when Next matches no case (for example when all steps are done).
            __builder2.OpenComponent<BbButton>(18);
            __builder2.AddComponentParameter(19, "Variant", BlazorBlueprint.Components.ButtonVariant.Ghost);
            __builder2.AddComponentParameter(20, "Size", BlazorBlueprint.Components.ButtonSize.Small);
            __builder2.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.OnDismiss));
            __builder2.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(23, "Dismiss");
            }));
            __builder2.CloseComponent();
            // Any value of Next not listed here, including null, adds no action button beyond
            // Dismiss.
            switch (this.Progress.Next)
            {
                case BridaVan.Operations.Run.Components.Onboarding.GettingStartedStep.OpenTest:
                    // The video button appears only on the first step and only when WelcomeVideo
                    // offers it. It is placed before the primary button so the primary action
                    // stays rightmost.
                    if (this.WelcomeVideo.IsOffered)
                    {
                        __builder2.OpenComponent<BbButton>(24);
                        __builder2.AddComponentParameter(25, "Variant", BlazorBlueprint.Components.ButtonVariant.Outline);
                        __builder2.AddComponentParameter(26, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                        __builder2.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.OnWatchVideo));
                        __builder2.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<LucideIcon>(29);
                            __builder3.AddComponentParameter(30, "Name", "monitor-play");
                            __builder3.AddComponentParameter(31, "Size", 13);
                            __builder3.AddComponentParameter(32, "Class", "mr-1.5");
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(33, "\n                            Watch the video\n                        ");
                        }));
                        __builder2.CloseComponent();
                    }
                    __builder2.OpenComponent<BbButton>(34);
                    __builder2.AddComponentParameter(35, "Variant", BlazorBlueprint.Components.ButtonVariant.Default);
                    __builder2.AddComponentParameter(36, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                    // The button stays visible but disabled when the test cannot be opened, so the
                    // next step is still shown.
                    __builder2.AddComponentParameter(37, "Disabled", !this.CanOpenTest);
                    __builder2.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.OnOpenTest));
                    __builder2.AddAttribute(39, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(40, "\n                        Open the test\n                        ");
                        __builder3.OpenComponent<LucideIcon>(41);
                        __builder3.AddComponentParameter(42, "Name", "arrow-right");
                        __builder3.AddComponentParameter(43, "Size", 13);
                        __builder3.AddComponentParameter(44, "Class", "ml-1.5");
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                    break;
                case BridaVan.Operations.Run.Components.Onboarding.GettingStartedStep.RunTest:
                    // While a run is in progress the card offers to watch it rather than reopen
                    // the test. This branch ignores CanOpenTest, since watching needs no open
                    // test.
                    if (this.IsRunning)
                    {
                        __builder2.OpenComponent<BbButton>(45);
                        __builder2.AddComponentParameter(46, "Variant", BlazorBlueprint.Components.ButtonVariant.Default);
                        __builder2.AddComponentParameter(47, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                        __builder2.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.OnWatchRun));
                        __builder2.AddAttribute(49, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.AddMarkupContent(50, "\n                        Watch the run\n                        ");
                            __builder3.OpenComponent<LucideIcon>(51);
                            __builder3.AddComponentParameter(52, "Name", "arrow-right");
                            __builder3.AddComponentParameter(53, "Size", 13);
                            __builder3.AddComponentParameter(54, "Class", "ml-1.5");
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        __builder2.OpenComponent<BbButton>(55);
                        __builder2.AddComponentParameter(56, "Variant", BlazorBlueprint.Components.ButtonVariant.Default);
                        __builder2.AddComponentParameter(57, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                        // Same guard as on the first step: navigating to the test requires
                        // CanOpenTest.
                        __builder2.AddComponentParameter(58, "Disabled", !this.CanOpenTest);
                        __builder2.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.OnOpenTest));
                        __builder2.AddAttribute(60, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.AddMarkupContent(61, "\n                        Go to the test\n                        ");
                            __builder3.OpenComponent<LucideIcon>(62);
                            __builder3.AddComponentParameter(63, "Name", "arrow-right");
                            __builder3.AddComponentParameter(64, "Size", 13);
                            __builder3.AddComponentParameter(65, "Class", "ml-1.5");
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                    }
                    break;
                case BridaVan.Operations.Run.Components.Onboarding.GettingStartedStep.PassTest:
                    // On the pass step the test link is a secondary outline button, and the report
                    // is the primary action placed rightmost.
                    __builder2.OpenComponent<BbButton>(66);
                    __builder2.AddComponentParameter(67, "Variant", BlazorBlueprint.Components.ButtonVariant.Outline);
                    __builder2.AddComponentParameter(68, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                    __builder2.AddComponentParameter(69, "Disabled", !this.CanOpenTest);
                    __builder2.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.OnOpenTest));
                    __builder2.AddAttribute(71, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(72, "\n                        Back to the test\n                    ");
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(73, "\n                    ");
                    __builder2.OpenComponent<BbButton>(74);
                    __builder2.AddComponentParameter(75, "Variant", BlazorBlueprint.Components.ButtonVariant.Default);
                    __builder2.AddComponentParameter(76, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                    // Opening the report is never disabled here. Whether a latest report exists is
                    // left to the handler.
                    __builder2.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.OnOpenLatestReport));
                    __builder2.AddAttribute(78, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(79, "\n                        Open the report\n                        ");
                        __builder3.OpenComponent<LucideIcon>(80);
                        __builder3.AddComponentParameter(81, "Name", "arrow-right");
                        __builder3.AddComponentParameter(82, "Size", 13);
                        __builder3.AddComponentParameter(83, "Class", "ml-1.5");
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                    break;
                case BridaVan.Operations.Run.Components.Onboarding.GettingStartedStep.ViewResults:
                    __builder2.OpenComponent<BbButton>(84);
                    __builder2.AddComponentParameter(85, "Variant", BlazorBlueprint.Components.ButtonVariant.Default);
                    __builder2.AddComponentParameter(86, "Size", BlazorBlueprint.Components.ButtonSize.Small);
                    __builder2.AddComponentParameter(87, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.OnViewResults));
                    __builder2.AddAttribute(88, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(89, "\n                        View results\n                        ");
                        __builder3.OpenComponent<LucideIcon>(90);
                        __builder3.AddComponentParameter(91, "Name", "arrow-right");
                        __builder3.AddComponentParameter(92, "Size", 13);
                        __builder3.AddComponentParameter(93, "Class", "ml-1.5");
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                    break;
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Required. Progress is dereferenced on every render (Next, Done), so rendering without it
    /// throws.
    /// </summary>
    [Parameter, EditorRequired]
    public GettingStartedProgress Progress { get; set; } = default!;

    [Parameter] public bool IsRunning { get; set; }

    [Parameter] public bool CanOpenTest { get; set; }

    [Parameter] public EventCallback OnOpenTest { get; set; }

    [Parameter] public EventCallback OnWatchVideo { get; set; }

    [Parameter] public EventCallback OnWatchRun { get; set; }

    [Parameter] public EventCallback OnOpenLatestReport { get; set; }

    [Parameter] public EventCallback OnViewResults { get; set; }

    [Parameter] public EventCallback OnDismiss { get; set; }

    /// <summary>
    /// One flag per step in Steps order, true when that step is in Progress.Done. The list length
    /// always equals Steps.Count, which becomes the ring's segment count. Entries in Done that are
    /// not in Steps are ignored.
    /// </summary>
    private IReadOnlyList<bool> SegmentsDone
    {
        get
        {
            var segments = new List<bool>();
            segments.AddRange(GettingStartedProgress.Steps.Select(s => Progress.Done.Contains(s)));
            return segments.AsReadOnly();
        }
    }

    /// <summary>
    /// With no next step (everything done) this reports the last step, for example "step 4 of 4"
    /// when there are four steps. A Next value missing from Steps gives IndexOf -1, so the eyebrow
    /// shows step 0.
    /// </summary>
    private int StepNumber => Progress.Next is { } step
        ? GettingStartedProgress.Steps.ToList().IndexOf(step) + 1
        : GettingStartedProgress.Steps.Count;

    /// <summary>
    /// Consulted only on the first step, to decide whether the video button is shown.
    /// </summary>
    [Inject] private WelcomeVideo WelcomeVideo { get; set; } = default!;
}
