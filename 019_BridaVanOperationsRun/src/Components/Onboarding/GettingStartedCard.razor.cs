using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Operations.Run.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// First-test success checklist, also used as an anchor of the guided tour. <br/>
/// Fed by <see cref="GettingStartedProgress"/>;
/// <see cref="OnDismiss"/> and the open/watch callbacks are bridges supplied by the page.
/// </summary>
public class GettingStartedCard : ComponentBase
{
    /// <summary>
    /// Supplies the step list this card reads. Next is the step waiting on the user, and null once
    /// every step is done.
    /// </summary>
    [Parameter, EditorRequired]
    public GettingStartedProgress Progress { get; set; } = default!;

    /// <summary>A test is currently running; "Run the test" is then already in progress.</summary>
    [Parameter]
    public bool IsRunning { get; set; }

    /// <summary>Enables the buttons that open the test.</summary>
    [Parameter]
    public bool CanOpenTest { get; set; }

    /// <summary>
    /// Opens the test itself. It is wired to three buttons ("Open the test", "Go to the test",
    /// "Back to the test"), and CanOpenTest gates all three.
    /// </summary>
    [Parameter]
    public EventCallback OnOpenTest { get; set; }

    /// <summary>Offered only while the welcome video is available.</summary>
    [Parameter]
    public EventCallback OnWatchVideo { get; set; }

    /// <summary>Opens the running test's test editor (while a run is in progress).</summary>
    [Parameter]
    public EventCallback OnWatchRun { get; set; }

    /// <summary>Opens the test editor on the report of the test's most recent completed run.</summary>
    [Parameter]
    public EventCallback OnOpenLatestReport { get; set; }

    /// <summary>Navigates to Results. Kept separate from <see cref="OnWatchRun"/>, which opens the run's editor instead.</summary>
    [Parameter]
    public EventCallback OnViewResults { get; set; }

    /// <summary>
    /// Always rendered, whichever step is current, so the card can be closed at any point.
    /// </summary>
    [Parameter]
    public EventCallback OnDismiss { get; set; }

    [Inject]
    private WelcomeVideo WelcomeVideo { get; set; } = default!;

    /// <summary>
    /// <para>Segments completed in order.</para>
    /// </summary>
    private IReadOnlyList<bool> SegmentsDone
    {
        // Builds a fresh list on each read, so the ring is handed a new instance on every render.
        get
        {
            var done = new List<bool>();
            // There is one entry per step, in the fixed order of GettingStartedProgress.Steps and
            // not the order the user finished them. The ring paints segment i from entry i, so the
            // two must stay aligned.
            done.AddRange(GettingStartedProgress.Steps.Select(s => Progress.Done.Contains(s)));
            return done;
        }
    }

    /// <summary>1-based number of the step currently waiting on the user.</summary>
    private int StepNumber
    {
        // Shows the last step's number once everything is done, so the header never reads "step
        // 0".
        get
        {
            // Null Next means all steps are complete. The header then shows "step N of N",
            // matching the final count.
            if (Progress.Next is not { } next)
                return GettingStartedProgress.Steps.Count;
            // IndexOf is zero-based, hence the +1. A Next missing from Steps would give -1 + 1 =
            // 0.
            return GettingStartedProgress.Steps.ToList().IndexOf(next) + 1;
        }
    }

    /// <summary>
    /// Layout: ring, then a title block (step counter, title, hint), then the action buttons.
    /// Sequence numbers are fixed per source position so the diffing can match frames across
    /// renders. Keep them unique and increasing rather than renumbering per branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "rounded-lg border border-border bg-card px-5 py-4");
        builder.AddAttribute(2, "aria-labelledby", "getting-started-title");
        // Anchor the guided tour looks up. Renaming it detaches the tour from this card.
        builder.AddAttribute(3, "data-tour", "getting-started");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex items-center gap-4");

        builder.OpenComponent<GettingStartedRing>(6);
        builder.AddComponentParameter(7, "Done", SegmentsDone);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\n        ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex-1 min-w-0");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "text-xs font-medium text-muted-foreground");
        builder.AddMarkupContent(13, "Getting started · step ");
        builder.AddContent(14, StepNumber);
        builder.AddContent(15, " of ");
        builder.AddContent(16, GettingStartedProgress.Steps.Count);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n            ");

        builder.OpenElement(18, "h2");
        // Referenced by the section's aria-labelledby, so the two ids must match.
        builder.AddAttribute(19, "id", "getting-started-title");
        builder.AddAttribute(20, "class", "text-base font-semibold mt-0.5");
        builder.AddContent(21, GettingStartedCopy.Title(Progress.Next, IsRunning));
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n            ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "text-xs text-muted-foreground mt-1");
        builder.AddContent(25, GettingStartedCopy.Hint(Progress.Next, IsRunning));
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(26, "\n        ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "flex items-center gap-2 shrink-0");

        builder.OpenComponent<BbButton>(29);
        builder.AddComponentParameter(30, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(31, "Size", ButtonSize.Small);
        builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismiss));
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(content => content.AddContent(34, "Dismiss")));
        builder.CloseComponent();

        // Only the four listed steps add a primary action. A null Next, or any other value, leaves
        // Dismiss as the only button.
        switch (Progress.Next)
        {
            case GettingStartedStep.OpenTest:
                if (WelcomeVideo.IsOffered)
                {
                    builder.OpenComponent<BbButton>(35);
                    builder.AddComponentParameter(36, "Variant", ButtonVariant.Outline);
                    builder.AddComponentParameter(37, "Size", ButtonSize.Small);
                    builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnWatchVideo));
                    builder.AddAttribute(39, "ChildContent", (RenderFragment)(content =>
                    {
                        // AddIcon uses four sequence numbers (40–43 here), which is why the
                        // following text starts at 44. Each later icon call leaves the same
                        // four-number gap.
                        AddIcon(content, 40, "monitor-play", "mr-1.5");
                        content.AddMarkupContent(44, "\n                            Watch the video\n                        ");
                    }));
                    builder.CloseComponent();
                }

                builder.OpenComponent<BbButton>(45);
                builder.AddComponentParameter(46, "Variant", ButtonVariant.Default);
                builder.AddComponentParameter(47, "Size", ButtonSize.Small);
                builder.AddComponentParameter(48, "Disabled", !CanOpenTest);
                builder.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenTest));
                builder.AddAttribute(50, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(51, "\n                        Open the test\n                        ");
                    AddIcon(content, 52, "arrow-right", "ml-1.5");
                }));
                builder.CloseComponent();
                break;

            case GettingStartedStep.RunTest:
                // While a run is in progress, the only action is to follow it. The break skips the
                // "Go to the test" button below.
                if (IsRunning)
                {
                    builder.OpenComponent<BbButton>(56);
                    builder.AddComponentParameter(57, "Variant", ButtonVariant.Default);
                    builder.AddComponentParameter(58, "Size", ButtonSize.Small);
                    builder.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnWatchRun));
                    builder.AddAttribute(60, "ChildContent", (RenderFragment)(content =>
                    {
                        content.AddMarkupContent(61, "\n                        Watch the run\n                        ");
                        AddIcon(content, 62, "arrow-right", "ml-1.5");
                    }));
                    builder.CloseComponent();
                    break;
                }

                builder.OpenComponent<BbButton>(66);
                builder.AddComponentParameter(67, "Variant", ButtonVariant.Default);
                builder.AddComponentParameter(68, "Size", ButtonSize.Small);
                builder.AddComponentParameter(69, "Disabled", !CanOpenTest);
                builder.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenTest));
                builder.AddAttribute(71, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(72, "\n                        Go to the test\n                        ");
                    AddIcon(content, 73, "arrow-right", "ml-1.5");
                }));
                builder.CloseComponent();
                break;

            case GettingStartedStep.PassTest:
                builder.OpenComponent<BbButton>(77);
                builder.AddComponentParameter(78, "Variant", ButtonVariant.Outline);
                builder.AddComponentParameter(79, "Size", ButtonSize.Small);
                // "Back to the test" stays gated on CanOpenTest, but "Open the report" below takes
                // no Disabled parameter and is always clickable.
                builder.AddComponentParameter(80, "Disabled", !CanOpenTest);
                builder.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenTest));
                builder.AddAttribute(82, "ChildContent", (RenderFragment)(content =>
                    content.AddMarkupContent(83, "\n                        Back to the test\n                    ")));
                builder.CloseComponent();
                builder.AddMarkupContent(84, "\n                    ");

                builder.OpenComponent<BbButton>(85);
                builder.AddComponentParameter(86, "Variant", ButtonVariant.Default);
                builder.AddComponentParameter(87, "Size", ButtonSize.Small);
                builder.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenLatestReport));
                builder.AddAttribute(89, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(90, "\n                        Open the report\n                        ");
                    AddIcon(content, 91, "arrow-right", "ml-1.5");
                }));
                builder.CloseComponent();
                break;

            case GettingStartedStep.ViewResults:
                builder.OpenComponent<BbButton>(95);
                builder.AddComponentParameter(96, "Variant", ButtonVariant.Default);
                builder.AddComponentParameter(97, "Size", ButtonSize.Small);
                builder.AddComponentParameter(98, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnViewResults));
                builder.AddAttribute(99, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(100, "\n                        View results\n                        ");
                    AddIcon(content, 101, "arrow-right", "ml-1.5");
                }));
                builder.CloseComponent();
                break;
        }

        // Closes, in order, the button row, the flex row and the outer section.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Adds a 13px Lucide icon; uses four sequence numbers starting at <paramref name="sequence"/>.</summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, string cssClass)
    {
        // Uses sequence through sequence + 3. Callers must leave those numbers free.
        builder.OpenComponent<LucideIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", 13);
        builder.AddComponentParameter(sequence + 3, "Class", cssClass);
        builder.CloseComponent();
    }
}
