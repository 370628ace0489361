using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.DeviceCenter.Services.Onboarding;
using BridaVan.Shared.Onboarding;
using BridaVan.Operations.Run.Components.Onboarding;
using BridaVan.TestCenter.Components;
using BridaVan.UI.Components.Settings;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>
/// Wizard step 1: which devices does the agent drive? Any combination — and what each choice needs
/// (download sizes, license agreements) shows up under it, not after. The Android license agreement
/// is an explicit checkbox.
/// </summary>
public class OnboardingDevicesStep : ComponentBase
{
    /// <summary>
    /// The order here is the order the cards show in. The Android and iOS texts are kept in step
    /// with the content OptionContent adds under those cards.
    /// </summary>
    private static readonly Option[] Options =
    [
        new(TestTarget.Web, "Web",
            "Websites and web apps in a browser on this computer. Downloads Chromium (about 170 MB).",
            "globe"),
        new(TestTarget.Android, "Android",
            "Android apps in an emulator on this computer. Downloads the Android SDK and an emulator.",
            "smartphone"),
        new(TestTarget.Desktop, "Desktop",
            "Desktop applications on this computer. Downloads and sets up AgentOS, which moves the mouse and types for the agent.",
            "monitor"),
        new(TestTarget.Ios, "iOS",
            "iOS apps in a simulator on this computer. Needs Xcode and idb_companion, which you install yourself — the steps show here.",
            "tablet-smartphone"),
    ];

    private readonly LoopHandlers _loop = new();

    /// <summary>
    /// Owned by the parent; this step only reports a new list through SelectedChanged and never
    /// changes it itself.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<TestTarget> Selected { get; set; } = [];

    [Parameter]
    public EventCallback<IReadOnlyList<TestTarget>> SelectedChanged { get; set; }

    /// <summary>
    /// Whether the user accepted the Android SDK license agreement.
    /// </summary>
    [Parameter]
    public bool AndroidLicensesAccepted { get; set; }

    [Parameter]
    public EventCallback<bool> AndroidLicensesAcceptedChanged { get; set; }

    [Inject]
    private DeviceSetupService Setup { get; set; } = null!;

    private bool _checked;

    /// <summary>
    /// iOS stays hidden until the first refresh has run, so a first render never offers iOS on a
    /// machine where it then turns out to be unsupported; "&amp;&amp;" binds tighter than "||", so
    /// this reads "not iOS, or checked and supported".
    /// </summary>
    private IEnumerable<Option> Shown => Options.Where(
        o => o.Target != TestTarget.Ios || _checked && Setup.StatusOf(TestTarget.Ios).State != DeviceSetupState.Unsupported);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full flex flex-col gap-6");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-center flex flex-col gap-2");
        builder.OpenComponent<CardTitle>(4);
        builder.AddComponentParameter(5, "Level", 1);
        builder.AddComponentParameter(6, "Size", CardTitleSize.Large);
        builder.AddComponentParameter(7, "Text", "Where do you want to test?");
        builder.AddComponentParameter(8, "Sentence", "Pick one or more. We set up what each needs on this computer.");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "w-full flex flex-col gap-2.5");
        foreach (var option in Shown)
        {
            var selected = Selected.Contains(option.Target);
            // An unsupported target can still be unticked while it is in the selection, so a
            // carried-over choice is never stuck; it just can't be newly picked.
            var disabled = Setup.StatusOf(option.Target).State == DeviceSetupState.Unsupported && !selected;

            builder.OpenComponent<ChoiceCard>(12);
            builder.AddComponentParameter(13, "Kind", ChoiceKind.Checkbox);
            builder.AddComponentParameter(14, "Id", $"target-{option.Target}");
            builder.AddComponentParameter(15, "Icon", option.Icon);
            builder.AddComponentParameter(16, "Title", option.Title);
            builder.AddComponentParameter(17, "Hint", option.Detail);
            builder.AddComponentParameter(18, "Checked", selected);
            builder.AddComponentParameter(19, "Disabled", disabled);
            builder.AddComponentParameter(20, "OnChange",
                EventCallback.Factory.Create<bool>(this, _loop.For<TestTarget, bool>(option.Target, ToggleAsync)));
            builder.AddAttribute(21, "ChildContent", OptionContent(option, selected));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private RenderFragment OptionContent(Option option, bool selected) => content =>
    {
        content.OpenComponent<DeviceSetupStatusLine>(22);
        content.AddComponentParameter(23, "Target", option.Target);
        content.AddComponentParameter(24, "BackgroundHint", true);
        content.CloseComponent();

        // The licence checkbox shows only while Android is ticked and not yet Ready; once the SDK
        // is set up there is nothing left to accept.
        if (option.Target == TestTarget.Android & selected
            && Setup.StatusOf(TestTarget.Android).State != DeviceSetupState.Ready)
        {
            content.OpenElement(25, "div");
            content.AddAttribute(26, "class", "flex items-start gap-2 text-xs");
            content.OpenComponent<BbCheckbox>(27);
            content.AddComponentParameter(28, "Id", "android-licenses");
            content.AddComponentParameter(29, "Class", "mt-0.5");
            content.AddComponentParameter(30, "Checked", AndroidLicensesAccepted);
            content.AddComponentParameter(31, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, OnLicensesChangedAsync));
            content.CloseComponent();
            content.OpenComponent<BbLabel>(33);
            content.AddComponentParameter(34, "For", "android-licenses");
            content.AddComponentParameter(35, "Class", "text-xs font-normal leading-snug");
            content.AddAttribute(36, "ChildContent", LicenseLabel);
            content.CloseComponent();
            content.CloseElement();
        }

        // The iOS prerequisite rows and the re-check button show only while iOS is ticked and not
        // yet Ready, since those steps are done by hand outside this app.
        if (option.Target == TestTarget.Ios & selected
            && Setup.StatusOf(TestTarget.Ios).State != DeviceSetupState.Ready)
        {
            content.OpenComponent<SetupRows>(45);
            content.AddComponentParameter(46, "Ids", IosNeeds);
            content.AddComponentParameter(47, "Steps", true);
            content.CloseComponent();
            content.OpenElement(49, "div");
            content.OpenComponent<BusyButton>(50);
            content.AddComponentParameter(51, "Variant", ButtonVariant.Outline);
            content.AddComponentParameter(52, "Size", ButtonSize.Default);
            content.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create(this, RecheckAsync));
            content.AddComponentParameter(54, "BusyText", "Checking…");
            content.AddAttribute(55, "ChildContent", RecheckLabel);
            content.CloseComponent();
            content.CloseElement();
        }
    };

    /// <summary>
    /// Static because it reads no instance state, so one fragment serves every render.
    /// </summary>
    private static readonly RenderFragment LicenseLabel = label =>
    {
        label.AddMarkupContent(37, "\n                            I accept the\n                            ");
        label.OpenComponent<TextLink>(38);
        label.AddComponentParameter(39, "Href", "https://developer.android.com/studio/terms");
        label.AddComponentParameter(40, "External", true);
        label.AddComponentParameter(41, "Tone", TextLinkTone.Muted);
        label.AddAttribute(42, "ChildContent", LicenseLinkText);
        label.CloseComponent();
        label.AddMarkupContent(44, "\n                            and the licenses of the SDK packages. The download (about 1–1.5 GB) comes from Google.\n                        ");
    };

    private static readonly RenderFragment LicenseLinkText = link =>
        link.AddContent(43, "Android SDK License Agreement");

    private static readonly RenderFragment RecheckLabel = label =>
    {
        label.OpenComponent<LucideIcon>(56);
        label.AddComponentParameter(57, "Name", "refresh-cw");
        label.AddComponentParameter(58, "Size", 13);
        label.CloseComponent();
        label.AddMarkupContent(59, "\n                            Check again\n                        ");
    };

    protected override async Task OnInitializedAsync()
    {
        // The refresh has to finish before _checked is set and the already-installed scan runs, or
        // every status would be read before it is known.
        await Setup.RefreshAsync();
        _checked = true;

        // Anything that is already installed belongs in the selection from the start —
        // otherwise a setup the person never asked for sits under a target they never chose.
        var already = Shown.Select(o => o.Target)
            .Where(t => !Selected.Contains(t) && Setup.StatusOf(t).State == DeviceSetupState.Ready)
            .ToList();
        // No callback when nothing is new, so an unchanged selection raises no change for the
        // parent.
        if (already.Count > 0)
            await SelectedChanged.InvokeAsync([.. Selected, .. already]);
    }

    private async Task ToggleAsync(TestTarget target, bool on)
    {
        // Dropping the target before appending keeps each target at most once, even if the card
        // reports "on" twice.
        var next = on
            ? Selected.Where(t => t != target).Append(target).ToList()
            : Selected.Where(t => t != target).ToList();
        // Selected is not changed here; the new list goes to the parent, and the cards show it
        // only once the parent passes it back.
        await SelectedChanged.InvokeAsync(next);
    }

    private Task OnLicensesChangedAsync(bool accepted) =>
        AndroidLicensesAcceptedChanged.InvokeAsync(accepted);

    /// <summary>
    /// Looks at the device setup again and redraws the step.
    /// </summary>
    private async Task RecheckAsync()
    {
        await Setup.RefreshAsync();
        // The refresh does not come from a UI event the renderer tracks, so a redraw is asked for
        // so the new statuses show.
        StateHasChanged();
    }

    private sealed record Option(TestTarget Target, string Title, string Detail, string Icon);

    /// <summary>
    /// Ids of the rows SetupRows shows as iOS prerequisites.
    /// </summary>
    private static readonly IReadOnlyList<string> IosNeeds = ["xcode", "idb-companion"];
}
