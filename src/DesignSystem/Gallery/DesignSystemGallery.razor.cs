/*
 * Builds the design-system gallery page at /design-system. BuildRenderTree writes its render tree
 * directly, one HTML section per kind of part, each with a heading, sometimes a note, and sample
 * instances of that part. If DesignSystemOptions.ShowGallery is false, OnInitialized sends the
 * user to /not-found and the render method stops after writing the page title. Sample data sits in
 * readonly fields and static properties. A few mutable fields hold interactive state, such as the
 * dismissed alert, the open dialog and takeover, the picked values, the uploaded file names and
 * whether a save has run. Event callbacks created with this component as receiver write those
 * fields, Blazor then renders the component again, and the tree reads the new values.
 */
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;

using BlazorBlueprint.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Gallery;

/// <summary>
/// The living design system: one section per kind of part, so that a screen takes its parts from
/// here instead of writing them again.
/// </summary>
[Route("/design-system")]
public class DesignSystemGallery : ComponentBase
{
    /// <summary>Sends a build that does not run the gallery elsewhere.</summary>
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Whether the gallery runs in this build. <see cref="DesignSystemOptions.ShowGallery"/> decides it.
    /// </summary>
    [Inject]
    private DesignSystemOptions Options { get; set; } = null!;

    /// <summary>
    /// Leaves a build that does not run the gallery for the not-found page.
    /// </summary>
    protected override void OnInitialized()
    {
        if (!Options.ShowGallery)
        {
            // With replace: true the gallery's history entry is replaced by the not-found page, so
            // the browser's Back button does not return to a gallery this build hides. forceLoad:
            // false keeps this a navigation inside the running app instead of a full page reload.
            // When ShowGallery is true this method does nothing, and every field keeps its initial
            // value.
            Navigation.NavigateTo("/not-found", forceLoad: false, replace: true);
        }
    }

    /// <summary>
    /// Starts false, so the warning alert in the Feedback section appears on the first render. Its
    /// only writer is that alert's OnDismiss callback, which sets it to true and never back.
    /// </summary>
    private bool _alertDismissed;

    /// <summary>A two-second wait for the busy button sample: nothing blocks while it waits.</summary>
    private static Task WaitAsync() => Task.Delay(TimeSpan.FromSeconds(2));

    /// <summary>
    /// Both actions do nothing; they only fill the header's secondary actions.
    /// </summary>
    private readonly IReadOnlyList<PageAction> _headerActions =
    [
        new("Import", () => Task.CompletedTask, "download"),
        new("Open folder", () => Task.CompletedTask, "folder-open"),
    ];

    /// <summary>
    /// Passed as Items to both AppRail samples in the Navigation section, one expanded and one not,
    /// so an edit here changes both. Each entry pairs a label with an icon name and a link to an
    /// anchor on this page. Only the third entry sets Updating.
    /// </summary>
    private readonly IReadOnlyList<RailItem> _railItems =
    [
        new("Tests", "flask-conical", "/design-system#tests"),
        new("Test Plans", "list-checks", "/design-system#plans"),
        new("Devices", "monitor", "/design-system#devices", Updating: true),
    ];

    /// <summary>
    /// Feeds the SectionNav sample in the Navigation section. It holds three groups: the first has
    /// two links, and only the first of those has a description line. The other two groups hold one
    /// link each, and the last link is marked Beta. Every href is a route under /design-system.
    /// </summary>
    private readonly IReadOnlyList<SectionGroup> _sections =
    [
        new("Tools",
        [
            new SectionLink("Tool Store", "/design-system", "store", "Built-in tools the agent may use."),
            new SectionLink("Custom tools", "/design-system/custom", "code"),
        ]),
        new("Connections", [new SectionLink("Secrets", "/design-system/secrets", "key-round")]),
        new("Agent behaviour", [new SectionLink("Dreaming", "/design-system/dreaming", "sparkles", Beta: true)]),
    ];

    /// <summary>
    /// Options for both OptionSelect samples, the one in the Displays section of the Computer tab
    /// and the one in the Choice section. Each entry pairs a stored value with the label shown for
    /// it. Both selects bind to the same _choice, so a pick in either one shows in the other on the
    /// next render.
    /// </summary>
    private readonly IReadOnlyList<Choice<string>> _choices =
    [
        new("phash", "Perceptual hash (recommended)"),
        new("ahash", "Average hash (faster)"),
        new("none", "Off"),
    ];

    /// <summary>
    /// Must be one of the values in _choices, or the closed select has no label to show.
    /// </summary>
    private string _choice = "ahash";
    /// <summary>
    /// Must be one of the values in RunChoices.
    /// </summary>
    private string _run = "login";
    /// <summary>
    /// Two-way state for the first Disclosure sample: it is passed as Open and written back through
    /// OpenChanged. The second Disclosure gets no Open value, so this page keeps no state for it.
    /// </summary>
    private bool _advancedOpen;
    /// <summary>
    /// Value of the single-pick SegmentedControl. False is the Edit entry and true the Source entry
    /// of EditorModes, so the control starts on Edit.
    /// </summary>
    private bool _source;
    /// <summary>
    /// Must hold only weekdays that Days offers.
    /// </summary>
    private readonly List<DayOfWeek> _days = [DayOfWeek.Monday, DayOfWeek.Wednesday];
    /// <summary>
    /// Five sample points for the Sparkline in the pass-rate tile. The Stat beside it shows a fixed
    /// string, not a value worked out from this list, so changing a point here also means updating
    /// that figure by hand.
    /// </summary>
    private readonly IReadOnlyList<double> _passRates = [60, 75, 70, 90, 86];
    /// <summary>
    /// Passed as the ConfirmDialog's Open. Only the Delete plan button sets it to true, so the
    /// dialog starts closed on every new instance of the page.
    /// </summary>
    private bool _confirmOpen;
    /// <summary>
    /// Starts false, so the takeover sample stays closed until its button is pressed. Its only
    /// writers are that button and the Close action of the editor inside the takeover.
    /// </summary>
    private bool _takeoverOpen;
    /// <summary>
    /// Null until the first upload. Took then stores the joined file names, and the render method
    /// shows the Took note only while this string is neither null nor empty.
    /// </summary>
    private string? _taken;
    /// <summary>
    /// Has three states: null before any pick, true after the Share card reports a change, and
    /// false after the Don't share card does. Each radio card reads it with its own test.
    /// </summary>
    private bool? _answer;
    /// <summary>
    /// Checked state of the Web checkbox card. It starts true, so that card begins checked, and its
    /// OnChange writes the reported bool straight back here.
    /// </summary>
    private bool _web = true;

    /// <summary>
    /// The order of this array is the order of the swatches on the page. It holds thirteen names,
    /// and each one is used twice: as the chip's background through var(--name), and as the caption
    /// text --name.
    /// </summary>
    private static readonly string[] SurfaceTokens =
    [
        "background", "card", "muted", "border", "foreground", "body-foreground", "muted-foreground",
        "primary", "primary-hover", "primary-soft", "destructive", "ring", "scope",
    ];

    /// <summary>
    /// Built again on each access; the value "login" in _run picks the second entry.
    /// </summary>
    private static IReadOnlyList<Choice<string>> RunChoices =>
    [
        new("smoke", "Smoke", StatusTone.Running, "running"),
        new("login", "login_and_greet", StatusTone.Fail, "08:57"),
        new("checkout", "checkout", StatusTone.Pass, "08:41"),
    ];

    /// <summary>
    /// Rebuilt on each access, like RunChoices. The bool is the value the SegmentedControl reports,
    /// so false maps to Edit and true to Source, which is the meaning _source carries.
    /// </summary>
    private static IReadOnlyList<Choice<bool>> EditorModes =>
    [
        new(false, "Edit", Description: "Live editing"),
        new(true, "Source", Description: "Raw Markdown source"),
    ];

    /// <summary>
    /// Built again on each access. The label is the first two letters of the day's name and the
    /// description is the full name, e.g. Monday gives "Mo" and "Monday". Only the five weekdays
    /// are offered.
    /// </summary>
    private static IReadOnlyList<Choice<DayOfWeek>> Days =>
        [.. new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday }
            .Select(d => new Choice<DayOfWeek>(d, d.ToString()[..2], Description: d.ToString()))];

    /// <summary>Takes over the days the control reported.</summary>
    private void SetDays(IReadOnlyList<DayOfWeek> days)
    {
        // The list is cleared and refilled rather than replaced, so the control keeps receiving
        // the same instance. The days end up in whatever order the control reported them, and any
        // repeats in that report are kept as given.
        _days.Clear();
        _days.AddRange(days);
    }

    /// <summary>
    /// Returns an already-completed task holding an empty error list. It is the OnSave of the two
    /// editors whose saving is not part of the sample, the List-Detail editor and the takeover
    /// editor, so nothing waits and no field error is reported.
    /// </summary>
    private static Task<IReadOnlyList<EditorError>> NoSaveAsync() => Task.FromResult<IReadOnlyList<EditorError>>([]);

    /// <summary>
    /// Joins the names of the picked files with ", ". An empty list gives an empty string, and the
    /// "Took:" note below stays hidden.
    /// </summary>
    private void Took(IReadOnlyList<IBrowserFile> files) => _taken = string.Join(", ", files.Select(f => f.Name));

    /// <summary>
    /// False until SaveSampleAsync runs once. No other code reads or writes it.
    /// </summary>
    private bool _savedOnce;

    /// <summary>
    /// The first save returns one error on the "device" field, and every later save returns none.
    /// The EditorFieldError on the Device tab has the Field "device", so that is where the error
    /// shows. _savedOnce is never reset, so only the first save during this component's life fails.
    /// </summary>
    private Task<IReadOnlyList<EditorError>> SaveSampleAsync()
    {
        IReadOnlyList<EditorError> result = _savedOnce ? [] : [new EditorError("device", "device", "Pick a device before saving.")];
        // The flag is set only after the result has been chosen, so the call that flips it still
        // returns the error. With these two steps swapped, even the first save would return no
        // errors.
        _savedOnce = true;
        // Task.FromResult hands back a finished task, so the editor gets the error list with no
        // wait.
        return Task.FromResult(result);
    }

    /// <summary>
    /// Sequence numbers are fixed per source position, and Blazor's diff pairs frames by them. Keep
    /// each number unique and in rising order. Inside a loop the same numbers repeat on purpose,
    /// one set per item. Renumbering by hand can make the diff rebuild parts that would otherwise
    /// be kept.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor's PageTitle component takes the document title from its child content, here the
        // fixed text Design system. Sequence numbers 0 to 2 cover it and its nested fragment, so
        // the numbers of everything below start at 3.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content => content.AddContent(2, "Design system")));
        builder.CloseComponent();
        // This check is still needed although OnInitialized already navigated away: the first
        // render runs before the navigation takes effect. Without it the whole gallery would be
        // built once for a build that hides it. The page title above is still written.
        if (!Options.ShowGallery)
        {
            return;
        }

        // Root wrapper for every section. It is closed by the final CloseElement at the end of the
        // method, so each section's Open and Close calls must stay balanced inside it. Otherwise a
        // later section would close the wrong element.
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bridavan-gallery");

        // The gallery's own header. Title and Description are plain parameters, SecondaryActions
        // comes from _headerActions, and Actions is a render fragment that builds one button.
        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", "Design system");
        builder.AddComponentParameter(7, "Description", "Every part a screen is built from. A screen uses only these; a missing part is added here first.");
        builder.AddComponentParameter(8, "SecondaryActions", _headerActions);
        builder.AddAttribute(9, "Actions", (RenderFragment)(content =>
        {
            // The primary button gets no OnClick, so pressing it changes nothing on this page.
            content.OpenComponent<BbButton>(10);
            content.AddAttribute(11, "ChildContent", (RenderFragment)(inner => inner.AddContent(12, "Primary action")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        // Whitespace-only markup frames like this one keep line breaks and indentation as text
        // nodes between siblings. They affect layout only where neighbouring elements are inline.
        builder.AddMarkupContent(13, "\n\n        ");

        // Tokens
        builder.OpenElement(14, "section");
        builder.AddAttribute(15, "class", "bridavan-gallery__section");
        // AddMarkupContent inserts its string as raw HTML, so the browser parses the heading tag.
        // Values that come from data go through AddContent instead, which encodes them as text.
        builder.AddMarkupContent(16, "<h2 class=\"bridavan-gallery__heading\">Tokens</h2>\n            ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "bridavan-gallery__swatches");
        // SurfaceTokens is static and never changes, and no keys are set. Each render therefore
        // emits the same swatches in the same order, and the diff matches them by position.
        foreach (var token in SurfaceTokens)
        {
            // Each token gives one figure: a colour chip span, a whitespace frame, then a caption.
            builder.OpenElement(19, "figure");
            builder.AddAttribute(20, "class", "bridavan-gallery__swatch");
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "bridavan-gallery__chip");
            // Each swatch reads the CSS custom property of the same name, so an entry in
            // SurfaceTokens needs a matching --name variable in the stylesheet, or the chip shows
            // no colour.
            builder.AddAttribute(23, "style", "background: var(--" + token + ")");
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n                        ");
            builder.OpenElement(25, "figcaption");
            // The prefix and the token are written as two separate text frames that read together
            // as the variable name. For example, the token primary gives the caption --primary.
            builder.AddContent(26, "--");
            builder.AddContent(27, token);
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the swatches div first and then, on the next line, the Tokens section itself.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n\n        ");

        // Status tones
        builder.OpenElement(29, "section");
        builder.AddAttribute(30, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(31, "<h2 class=\"bridavan-gallery__heading\">Status tones</h2>\n            ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "bridavan-gallery__tones");
        // Goes over every StatusTone value, so a tone added to the enum shows up here without a
        // change to this page.
        foreach (var tone in Enum.GetValues<StatusTone>())
        {
            // StatusTones.BadgeClass returns the tone's badge classes. They are appended after the
            // fixed tone class with a single space between, so the result is one class attribute.
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "bridavan-gallery__tone " + StatusTones.BadgeClass(tone));
            // StatusMarker gets the tone and the enum member's name as its label. For example,
            // StatusTone.Pass shows the text Pass.
            builder.OpenComponent<StatusMarker>(36);
            builder.AddComponentParameter(37, "Tone", tone);
            builder.AddComponentParameter(38, "Label", tone.ToString());
            builder.CloseComponent();
            builder.AddMarkupContent(39, "\n                        ");
            builder.OpenElement(40, "span");
            // StatusTones.TextClass gives the tone's text colour. It is applied to a single letter
            // beside each marker, so the text colour of every tone shows next to its badge.
            builder.AddAttribute(41, "class", StatusTones.TextClass(tone));
            builder.AddContent(42, "M");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n            ");
        builder.AddMarkupContent(44, "<p class=\"bridavan-gallery__note\">ExperimentalBadge marks a feature that is still settling, beside its section's title. It is what the feature is, not a state: a state is a StatusMarker.</p>\n            ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "bridavan-gallery__row");
        // ExperimentalBadge takes no parameters here. It stands alone in its row, apart from the
        // tone list above.
        builder.OpenComponent<ExperimentalBadge>(47);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n\n        ");

        // Feedback
        builder.OpenElement(49, "section");
        builder.AddAttribute(50, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(51, "<h2 class=\"bridavan-gallery__heading\">Feedback</h2>\n            ");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "bridavan-gallery__row");
        // BusyButton gets its work as OnClick, the text for its busy state as BusyText, and its
        // normal label as ChildContent.
        builder.OpenComponent<BusyButton>(54);
        // The button stays busy while WaitAsync runs, two seconds here.
        builder.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create(this, WaitAsync));
        builder.AddComponentParameter(56, "BusyText", "Saving…");
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(content => content.AddContent(58, "Save (2 s)")));
        builder.CloseComponent();
        builder.AddMarkupContent(59, "\n                ");
        // A small spinner, a one-space text frame, then a raw span label, all in the same row as
        // the BusyButton.
        builder.OpenComponent<BbSpinner>(60);
        builder.AddComponentParameter(61, "Size", SpinnerSize.Small);
        builder.CloseComponent();
        builder.AddContent(62, " ");
        builder.AddMarkupContent(63, "<span>Loading devices…</span>");
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n            ");
        builder.OpenComponent<BbProgress>(65);
        // Typed as double; Blazor does not convert a boxed int to a double parameter when it
        // assigns parameters.
        builder.AddComponentParameter(66, "Value", 40d);
        builder.AddComponentParameter(67, "Max", 100d);
        builder.AddComponentParameter(68, "ShowLabel", true);
        builder.CloseComponent();
        builder.AddMarkupContent(69, "\n            ");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "bridavan-gallery__row");
        // Two skeleton placeholders of the same height and different widths, set side by side in
        // one row.
        builder.OpenComponent<BbSkeleton>(72);
        builder.AddComponentParameter(73, "Width", "12rem");
        builder.AddComponentParameter(74, "Height", "1rem");
        builder.CloseComponent();
        builder.AddMarkupContent(75, "\n                ");
        builder.OpenComponent<BbSkeleton>(76);
        builder.AddComponentParameter(77, "Width", "8rem");
        builder.AddComponentParameter(78, "Height", "1rem");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n            ");

        // Four alerts follow, one for each of Success, Info, Warning and Destructive. Each has a
        // title and a description as separate child components. Their sequence numbers run in
        // blocks of ten per alert, with the whitespace frame included, and the Destructive block
        // ends one short because no whitespace frame follows it.
        builder.OpenComponent<BbAlert>(80);
        builder.AddComponentParameter(81, "Variant", AlertVariant.Success);
        builder.AddAttribute(82, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbAlertTitle>(83);
            content.AddAttribute(84, "ChildContent", (RenderFragment)(inner => inner.AddContent(85, "Saved")));
            content.CloseComponent();
            content.OpenComponent<BbAlertDescription>(86);
            content.AddAttribute(87, "ChildContent", (RenderFragment)(inner => inner.AddContent(88, "The plan runs every night at 02:00.")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(89, "\n            ");

        builder.OpenComponent<BbAlert>(90);
        builder.AddComponentParameter(91, "Variant", AlertVariant.Info);
        builder.AddAttribute(92, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbAlertTitle>(93);
            content.AddAttribute(94, "ChildContent", (RenderFragment)(inner => inner.AddContent(95, "Info")));
            content.CloseComponent();
            content.OpenComponent<BbAlertDescription>(96);
            content.AddAttribute(97, "ChildContent", (RenderFragment)(inner => inner.AddContent(98, "A fact the user may act on.")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(99, "\n            ");

        builder.OpenComponent<BbAlert>(100);
        builder.AddComponentParameter(101, "Variant", AlertVariant.Warning);
        builder.AddAttribute(102, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbAlertTitle>(103);
            content.AddAttribute(104, "ChildContent", (RenderFragment)(inner => inner.AddContent(105, "Warning")));
            content.CloseComponent();
            content.OpenComponent<BbAlertDescription>(106);
            content.AddAttribute(107, "ChildContent", (RenderFragment)(inner => inner.AddContent(108, "Something needs a look before it fails.")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(109, "\n            ");

        builder.OpenComponent<BbAlert>(110);
        builder.AddComponentParameter(111, "Variant", AlertVariant.Destructive);
        builder.AddAttribute(112, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbAlertTitle>(113);
            content.AddAttribute(114, "ChildContent", (RenderFragment)(inner => inner.AddContent(115, "Could not connect")));
            content.CloseComponent();
            content.OpenComponent<BbAlertDescription>(116);
            content.AddAttribute(117, "ChildContent", (RenderFragment)(inner => inner.AddContent(118, "AgentOS did not answer. Start it and retry.")));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        // Once dismissed, the alert stays gone until the component is created again.
        if (!_alertDismissed)
        {
            // While _alertDismissed is true these frames are missing from the tree, so the diff
            // removes the DismissibleAlert instance. On the next render nothing of that instance's
            // own state is left.
            builder.OpenComponent<DismissibleAlert>(119);
            builder.AddComponentParameter(120, "Variant", AlertVariant.Warning);
            // Creating the callback with this as receiver re-renders the gallery after the handler
            // runs, which is what removes the alert.
            builder.AddComponentParameter(121, "OnDismiss", EventCallback.Factory.Create(this, () => _alertDismissed = true));
            builder.AddAttribute(122, "ChildContent", (RenderFragment)(content =>
            {
                // Both pieces of the alert's body are raw markup. The second carries a span tag,
                // which AddMarkupContent passes through as HTML.
                content.AddMarkupContent(123, "\n                    Tooling not ready — click ");
                content.AddMarkupContent(124, "<span class=\"font-medium\">Set up</span>.\n                ");
            }));
            builder.CloseComponent();
        }

        // Empty-state sample: Title and Description are parameters, and a button goes in as
        // ChildContent. The button has no handler.
        builder.OpenComponent<BbEmpty>(125);
        builder.AddComponentParameter(126, "Title", "No test plans yet");
        builder.AddComponentParameter(127, "Description", "A plan groups tests and runs them on a device.");
        builder.AddAttribute(128, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbButton>(129);
            content.AddAttribute(130, "ChildContent", (RenderFragment)(inner => inner.AddContent(131, "New plan")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(132, "\n\n        ");

        // Evidence
        builder.AddMarkupContent(133, "<section class=\"bridavan-gallery__section\"><h2 class=\"bridavan-gallery__heading\">Evidence</h2>\n            <p class=\"bridavan-gallery__note\">A command or a log excerpt the user copies — the one dark panel the brand allows.</p>\n            <pre class=\"bridavan-evidence text-xs\">sudo xattr -dr com.apple.quarantine \"/Applications/BridaVan Desktop.app\"</pre></section>\n\n        ");

        // Page patterns
        builder.OpenElement(134, "section");
        // Page patterns nests several levels: a PageColumn, a PageTabs with three PageTab
        // children, and Sections and ItemLists inside them. Each level is a RenderFragment lambda,
        // and its parameter (content, tabs, tab, body, slot) is the builder for that level. Frames
        // must be written to the innermost parameter, because the outer builder has moved on by
        // the time a child invokes the fragment.
        builder.AddAttribute(135, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(136, "<h2 class=\"bridavan-gallery__heading\">Page patterns</h2>\n            ");
        builder.AddMarkupContent(137, "<p class=\"bridavan-gallery__note\">A column page: PageColumn, then a page made of parts as PageTabs, groups as Section, every collection as ItemList.</p>\n            ");
        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "bridavan-gallery__frame");
        builder.OpenComponent<PageColumn>(140);
        builder.AddAttribute(141, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<PageTabs>(142);
            content.AddAttribute(143, "ChildContent", (RenderFragment)(tabs =>
            {
                // First tab, Id computer. It holds two Sections: one with a status marker and an
                // outline button, and one with the display select.
                tabs.OpenComponent<PageTab>(144);
                tabs.AddComponentParameter(145, "Id", "computer");
                tabs.AddComponentParameter(146, "Title", "Computer");
                tabs.AddAttribute(147, "ChildContent", (RenderFragment)(tab =>
                {
                    tab.OpenComponent<Section>(148);
                    tab.AddComponentParameter(149, "Title", "AgentOS");
                    tab.AddComponentParameter(150, "Description", "Drives this computer's screen, mouse and keyboard.");
                    tab.AddAttribute(151, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenElement(152, "div");
                        body.AddAttribute(153, "class", "bridavan-gallery__row");
                        // A Pass marker whose label includes a version string, next to an outline
                        // button that has no handler.
                        body.OpenComponent<StatusMarker>(154);
                        body.AddComponentParameter(155, "Tone", StatusTone.Pass);
                        body.AddComponentParameter(156, "Label", "Installed · 0.31.2");
                        body.CloseComponent();
                        body.OpenComponent<BbButton>(157);
                        body.AddComponentParameter(158, "Variant", ButtonVariant.Outline);
                        body.AddAttribute(159, "ChildContent", (RenderFragment)(slot => slot.AddContent(160, "Check for updates")));
                        body.CloseComponent();
                        body.CloseElement();
                    }));
                    tab.CloseComponent();
                    tab.AddMarkupContent(161, "\n                            ");
                    tab.OpenComponent<Section>(162);
                    tab.AddComponentParameter(163, "Title", "Displays");
                    tab.AddComponentParameter(164, "Description", "Which display a test sees first.");
                    tab.AddAttribute(165, "ChildContent", (RenderFragment)(body =>
                    {
                        // Same options, value and callback as the select in the Choice section,
                        // and the same trigger width through TriggerClass w-72. Only AriaLabel
                        // differs.
                        body.OpenComponent<OptionSelect<string>>(166);
                        body.AddComponentParameter(167, "Options", _choices);
                        body.AddComponentParameter(168, "AriaLabel", "Display");
                        body.AddComponentParameter(169, "TriggerClass", "w-72");
                        body.AddComponentParameter(170, "Value", _choice);
                        // EventCallback.Factory.Create with this as receiver makes Blazor render
                        // the gallery again after the assignment. That re-render is how both
                        // selects pick up the new _choice.
                        body.AddComponentParameter(171, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _choice = value));
                        body.CloseComponent();
                    }));
                    tab.CloseComponent();
                }));
                tabs.CloseComponent();
                tabs.AddMarkupContent(172, "\n                        ");

                // Second tab, Id android, with Count 3. It holds three ItemLists: plain rows,
                // reorderable rows and selectable rows, each list preceded by its own note.
                tabs.OpenComponent<PageTab>(173);
                tabs.AddComponentParameter(174, "Id", "android");
                tabs.AddComponentParameter(175, "Title", "Android");
                // Cast to int? so the boxed value has the parameter's nullable type.
                tabs.AddComponentParameter(176, "Count", (int?)3);
                tabs.AddAttribute(177, "ChildContent", (RenderFragment)(tab =>
                {
                    // The three rows differ in what they fill. The first has Status and Actions.
                    // The second adds MonoSubtitle and a ChildContent alert. The third is Muted
                    // and has none of these.
                    tab.OpenComponent<ItemList>(178);
                    tab.AddComponentParameter(179, "AriaLabel", "Sample devices");
                    tab.AddAttribute(180, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<ItemRow>(181);
                        body.AddComponentParameter(182, "Icon", "smartphone");
                        body.AddComponentParameter(183, "Title", "Pixel 8");
                        body.AddComponentParameter(184, "Subtitle", "Android emulator · API 35");
                        // Status and Actions are RenderFragment parameters of ItemRow, so they are
                        // set with AddAttribute and a lambda, the same way as ChildContent.
                        body.AddAttribute(185, "Status", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<StatusMarker>(186);
                            slot.AddComponentParameter(187, "Tone", StatusTone.Pass);
                            slot.AddComponentParameter(188, "Label", "Connected");
                            slot.CloseComponent();
                        }));
                        body.AddAttribute(189, "Actions", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<BbButton>(190);
                            slot.AddComponentParameter(191, "Variant", ButtonVariant.Outline);
                            slot.AddComponentParameter(192, "Size", ButtonSize.Small);
                            slot.AddAttribute(193, "ChildContent", (RenderFragment)(text => text.AddContent(194, "Stop")));
                            slot.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(195, "\n                                ");

                        body.OpenComponent<ItemRow>(196);
                        body.AddComponentParameter(197, "Icon", "smartphone");
                        body.AddComponentParameter(198, "Title", "Galaxy S23");
                        body.AddComponentParameter(199, "Subtitle", "R5CW31ABCDE");
                        // Of the three rows in this list, only this one sets MonoSubtitle and
                        // ChildContent.
                        body.AddComponentParameter(200, "MonoSubtitle", true);
                        body.AddAttribute(201, "Status", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<StatusMarker>(202);
                            slot.AddComponentParameter(203, "Tone", StatusTone.Neutral);
                            slot.AddComponentParameter(204, "Label", "Stopped");
                            slot.CloseComponent();
                        }));
                        body.AddAttribute(205, "Actions", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<BbButton>(206);
                            slot.AddComponentParameter(207, "Size", ButtonSize.Small);
                            slot.AddAttribute(208, "ChildContent", (RenderFragment)(text => text.AddContent(209, "Start")));
                            slot.CloseComponent();
                        }));
                        // ChildContent holds a destructive alert with only a description and no
                        // title.
                        body.AddAttribute(210, "ChildContent", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<BbAlert>(211);
                            slot.AddComponentParameter(212, "Variant", AlertVariant.Destructive);
                            slot.AddAttribute(213, "ChildContent", (RenderFragment)(text =>
                            {
                                text.OpenComponent<BbAlertDescription>(214);
                                text.AddAttribute(215, "ChildContent", (RenderFragment)(line => line.AddContent(216, "The emulator did not boot within 3 min. Turn on virtualization, then start again.")));
                                text.CloseComponent();
                            }));
                            slot.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(217, "\n                                ");

                        // A muted row with only an icon, a title and a subtitle. No Status,
                        // Actions or ChildContent fragments are passed.
                        body.OpenComponent<ItemRow>(218);
                        body.AddComponentParameter(219, "Icon", "smartphone");
                        body.AddComponentParameter(220, "Title", "Old tablet");
                        body.AddComponentParameter(221, "Subtitle", "Android device · not seen for 30 days");
                        body.AddComponentParameter(222, "Muted", true);
                        body.CloseComponent();
                    }));
                    tab.CloseComponent();
                    tab.AddMarkupContent(223, "\n                            ");
                    tab.AddMarkupContent(224, "<p class=\"bridavan-gallery__note\">A list that can be reordered: a DragHandle in each row's Leading column (shown while the pointer is over the row; a row that cannot move keeps the empty slot), the drop line from Drop, and one SplitButton per row — the main action and a menu with the rest. Wide keeps the width of a long state word.</p>\n                            ");

                    // Reorderable sample: every row gets a DragHandle in Leading, and only the
                    // middle row sets Drop.
                    tab.OpenComponent<ItemList>(225);
                    tab.AddComponentParameter(226, "AriaLabel", "Sample reorderable devices");
                    tab.AddAttribute(227, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<ItemRow>(228);
                        body.AddComponentParameter(229, "Icon", "monitor");
                        body.AddComponentParameter(230, "Title", "Desk");
                        body.AddComponentParameter(231, "Subtitle", "localhost:23000 · display 1");
                        body.AddComponentParameter(232, "MonoSubtitle", true);
                        body.AddAttribute(233, "Leading", (RenderFragment)(slot =>
                        {
                            // The handle's Label names the row it moves, so each row repeats its
                            // own title after the word Reorder.
                            slot.OpenComponent<DragHandle>(234);
                            slot.AddComponentParameter(235, "Label", "Reorder Desk");
                            slot.CloseComponent();
                        }));
                        body.AddAttribute(236, "Status", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<StatusMarker>(237);
                            slot.AddComponentParameter(238, "Tone", StatusTone.Neutral);
                            slot.AddComponentParameter(239, "Label", "Not connected");
                            slot.CloseComponent();
                        }));
                        body.AddAttribute(240, "Actions", (RenderFragment)(slot =>
                        {
                            // A wide SplitButton with a primary label and icon, and a single Edit
                            // item in MenuContent. MenuAriaLabel names the row the menu belongs
                            // to.
                            slot.OpenComponent<SplitButton>(241);
                            slot.AddComponentParameter(242, "Wide", true);
                            slot.AddComponentParameter(243, "PrimaryLabel", "Connect");
                            slot.AddComponentParameter(244, "PrimaryIcon", "plug");
                            slot.AddComponentParameter(245, "MenuAriaLabel", "More actions for Desk");
                            slot.AddAttribute(246, "MenuContent", (RenderFragment)(text =>
                            {
                                text.OpenComponent<BbDropdownMenuItem>(247);
                                text.AddAttribute(248, "ChildContent", (RenderFragment)(line => line.AddContent(249, "Edit")));
                                text.CloseComponent();
                            }));
                            slot.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(250, "\n                                ");

                        body.OpenComponent<ItemRow>(251);
                        body.AddComponentParameter(252, "Icon", "globe");
                        body.AddComponentParameter(253, "Title", "Chrome");
                        body.AddComponentParameter(254, "Subtitle", "web-browser · headed");
                        body.AddComponentParameter(255, "MonoSubtitle", true);
                        // DropPosition.Before is set on this row alone, so the sample shows
                        // exactly one drop position, tied to the middle row.
                        body.AddComponentParameter(256, "Drop", DropPosition.Before);
                        body.AddAttribute(257, "Leading", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<DragHandle>(258);
                            slot.AddComponentParameter(259, "Label", "Reorder Chrome");
                            slot.CloseComponent();
                        }));
                        body.AddAttribute(260, "Status", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<StatusMarker>(261);
                            slot.AddComponentParameter(262, "Tone", StatusTone.Running);
                            slot.AddComponentParameter(263, "Label", "Connecting…");
                            slot.CloseComponent();
                        }));
                        body.AddAttribute(264, "Actions", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<SplitButton>(265);
                            slot.AddComponentParameter(266, "Wide", true);
                            slot.AddComponentParameter(267, "PrimaryLabel", "Connecting…");
                            // The primary part is spinning and disabled, and its label repeats the
                            // status marker's Connecting…, so the row's status and its action say
                            // the same thing.
                            slot.AddComponentParameter(268, "PrimarySpinning", true);
                            slot.AddComponentParameter(269, "PrimaryDisabled", true);
                            slot.AddComponentParameter(270, "MenuAriaLabel", "More actions for Chrome");
                            slot.AddAttribute(271, "MenuContent", (RenderFragment)(text =>
                            {
                                text.OpenComponent<BbDropdownMenuItem>(272);
                                text.AddAttribute(273, "ChildContent", (RenderFragment)(line => line.AddContent(274, "Edit")));
                                text.CloseComponent();
                            }));
                            slot.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(275, "\n                                ");

                        body.OpenComponent<ItemRow>(276);
                        body.AddComponentParameter(277, "Icon", "smartphone");
                        body.AddComponentParameter(278, "Title", "Honda");
                        body.AddComponentParameter(279, "Subtitle", "Discovered · cannot be reordered");
                        // A row that cannot move: its handle gets Enabled false and no Label, and
                        // the row passes no Status or Actions.
                        body.AddAttribute(280, "Leading", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<DragHandle>(281);
                            slot.AddComponentParameter(282, "Enabled", false);
                            slot.CloseComponent();
                        }));
                        body.CloseComponent();
                    }));
                    tab.CloseComponent();
                    tab.AddMarkupContent(283, "\n                            ");
                    tab.AddMarkupContent(284, "<p class=\"bridavan-gallery__note\">With OnSelect the whole row is the choice: hover, click, Enter and Space open it; its actions stay their own buttons.</p>\n                            ");

                    // Selectable rows: both set OnSelect, and the second also sets Disabled.
                    tab.OpenComponent<ItemList>(285);
                    tab.AddComponentParameter(286, "AriaLabel", "Sample recent projects");
                    tab.AddAttribute(287, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<ItemRow>(288);
                        body.AddComponentParameter(289, "Icon", "folder");
                        body.AddComponentParameter(290, "Title", "checkout-tests");
                        body.AddComponentParameter(291, "Subtitle", "~/projects/checkout-tests");
                        body.AddComponentParameter(292, "MonoSubtitle", true);
                        // An empty handler is enough to make the row a choice; nothing happens on
                        // select.
                        body.AddComponentParameter(293, "OnSelect", EventCallback.Factory.Create(this, () => { }));
                        body.AddAttribute(294, "Actions", (RenderFragment)(slot =>
                        {
                            // Remove is a separate ghost button in Actions. It has no handler, and
                            // it is set apart from the row's own OnSelect.
                            slot.OpenComponent<BbButton>(295);
                            slot.AddComponentParameter(296, "Variant", ButtonVariant.Ghost);
                            slot.AddComponentParameter(297, "Size", ButtonSize.Small);
                            slot.AddAttribute(298, "ChildContent", (RenderFragment)(text => text.AddContent(299, "Remove")));
                            slot.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(300, "\n                                ");

                        body.OpenComponent<ItemRow>(301);
                        body.AddComponentParameter(302, "Icon", "folder");
                        body.AddComponentParameter(303, "Title", "mobile-smoke");
                        body.AddComponentParameter(304, "Subtitle", "~/projects/mobile-smoke");
                        body.AddComponentParameter(305, "MonoSubtitle", true);
                        body.AddComponentParameter(306, "OnSelect", EventCallback.Factory.Create(this, () => { }));
                        // A disabled row still has OnSelect, to show how a choice that cannot be
                        // taken looks.
                        body.AddComponentParameter(307, "Disabled", true);
                        body.CloseComponent();
                    }));
                    tab.CloseComponent();
                }));
                tabs.CloseComponent();
                tabs.AddMarkupContent(308, "\n                        ");

                // Third tab, Id empty. Its ItemList gets IsEmpty true and an Empty fragment, and
                // no ChildContent at all.
                tabs.OpenComponent<PageTab>(309);
                tabs.AddComponentParameter(310, "Id", "empty");
                tabs.AddComponentParameter(311, "Title", "Empty");
                tabs.AddAttribute(312, "ChildContent", (RenderFragment)(tab =>
                {
                    tab.OpenComponent<ItemList>(313);
                    tab.AddComponentParameter(314, "IsEmpty", true);
                    tab.AddAttribute(315, "Empty", (RenderFragment)(body =>
                    {
                        body.OpenComponent<BbEmpty>(316);
                        body.AddComponentParameter(317, "Title", "No servers yet");
                        body.AddComponentParameter(318, "Description", "An MCP server gives the agent tools from another program.");
                        body.AddAttribute(319, "ChildContent", (RenderFragment)(slot =>
                        {
                            slot.OpenComponent<BbButton>(320);
                            slot.AddAttribute(321, "ChildContent", (RenderFragment)(text => text.AddContent(322, "Add server")));
                            slot.CloseComponent();
                        }));
                        body.CloseComponent();
                    }));
                    tab.CloseComponent();
                }));
                tabs.CloseComponent();
            }));
            content.CloseComponent();
        }));
        // These three calls close the PageColumn component, the frame div and the Page patterns
        // section, in that order.
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(323, "\n\n        ");

        // Companion column
        builder.OpenElement(324, "section");
        builder.AddAttribute(325, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(326, "<h2 class=\"bridavan-gallery__heading\">Companion column</h2>\n            ");
        builder.AddMarkupContent(327, "<p class=\"bridavan-gallery__note\">PageColumn's Aside, rendered as PageAside: beside the content from 90rem, where Hide details slides it away and the header's Details button (PageAsideToggle) brings it back; a drawer behind that button below 90rem. PageColumn's AsideKey remembers a hidden column for the session. What the page says next to its content — never a second form.</p>\n            ");
        builder.OpenElement(328, "div");
        builder.AddAttribute(329, "class", "bridavan-gallery__frame");
        // PageColumn with an AsideTitle and two fragments. ChildContent builds the main column, a
        // page header and a Section with no body. Aside holds the companion text.
        builder.OpenComponent<PageColumn>(330);
        builder.AddComponentParameter(331, "AsideTitle", "About this page");
        builder.AddAttribute(332, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<PageHeader>(333);
            content.AddComponentParameter(334, "Title", "Network");
            content.AddComponentParameter(335, "Description", "The proxy this computer uses to reach the internet.");
            content.CloseComponent();
            content.AddMarkupContent(336, "\n                        ");
            content.OpenComponent<Section>(337);
            content.AddComponentParameter(338, "Title", "Proxy");
            content.AddComponentParameter(339, "Description", "Sign-in, the workspaces API and AI models go through it.");
            content.CloseComponent();
        }));
        builder.AddAttribute(340, "Aside", (RenderFragment)(content =>
        {
            // The aside content is raw markup. Its link has target _blank, so it opens in a new
            // browsing context, and rel noreferrer keeps the referrer from being sent.
            content.AddMarkupContent(341, "<p>Set a proxy when your company network reaches the internet only through one.</p>\n                        ");
            content.AddMarkupContent(342, "<a href=\"https://docs.bridavan.com\" target=\"_blank\" rel=\"noreferrer\">Read more in the BridaVan documentation</a>");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(343, "\n\n        ");

        // List-Detail
        builder.OpenElement(344, "section");
        builder.AddAttribute(345, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(346, "<h2 class=\"bridavan-gallery__heading\">List-Detail</h2>\n            ");
        builder.AddMarkupContent(347, "<p class=\"bridavan-gallery__note\">ListDetail: a list page whose create and edit flows open beside the list from 90rem, with the edited row marked; narrower, the flow takes the page. The list stays mounted, and another row over unsaved changes asks \"Discard your changes to …?\" first (OpenAsync, IsDirty).</p>\n            ");
        builder.OpenElement(348, "div");
        builder.AddAttribute(349, "class", "bridavan-gallery__frame");
        // An inline height of 18rem bounds this frame, so the list and the detail share a small
        // fixed-height box.
        builder.AddAttribute(350, "style", "height: 18rem");
        builder.OpenComponent<ListDetail>(351);
        // Open is forced to true, so the detail always sits beside the list in this sample.
        builder.AddComponentParameter(352, "Open", true);
        builder.AddAttribute(353, "ChildContent", (RenderFragment)(content =>
        {
            // List side: a PageColumn with an ItemList of two server rows.
            content.OpenComponent<PageColumn>(354);
            content.AddAttribute(355, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<ItemList>(356);
                inner.AddComponentParameter(357, "AriaLabel", "Sample servers");
                inner.AddAttribute(358, "ChildContent", (RenderFragment)(rows =>
                {
                    rows.OpenComponent<ItemRow>(359);
                    rows.AddComponentParameter(360, "Title", "docs-search");
                    rows.AddComponentParameter(361, "Subtitle", "https://mcp.example.com/sse");
                    rows.AddComponentParameter(362, "MonoSubtitle", true);
                    rows.AddComponentParameter(363, "Icon", "server");
                    // Selected marks this row as the one being edited, and the editor in Detail is
                    // titled after it. A change to one should be matched in the other.
                    rows.AddComponentParameter(364, "Selected", true);
                    rows.CloseComponent();
                    rows.AddMarkupContent(365, "\n                                ");
                    rows.OpenComponent<ItemRow>(366);
                    rows.AddComponentParameter(367, "Title", "tickets");
                    rows.AddComponentParameter(368, "Subtitle", "https://tickets.example.com/mcp");
                    rows.AddComponentParameter(369, "MonoSubtitle", true);
                    rows.AddComponentParameter(370, "Icon", "server");
                    rows.CloseComponent();
                }));
                inner.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(371, "Detail", (RenderFragment)(content =>
        {
            // A FullPageEditor as the detail pane. Parent and Title are text, OnSave is a plain
            // delegate, and OnCancel is an EventCallback that does nothing.
            content.OpenComponent<FullPageEditor>(372);
            content.AddComponentParameter(373, "Parent", "MCP Servers");
            content.AddComponentParameter(374, "Title", "Edit docs-search");
            // An EventCallback returns no value, so the error list can only come back through a
            // delegate of this Func type. The cast gives the method group a delegate type, because
            // a method group cannot be boxed to object on its own.
            content.AddComponentParameter(375, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)NoSaveAsync);
            content.AddComponentParameter(376, "OnCancel", EventCallback.Factory.Create(this, () => { }));
            content.AddAttribute(377, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<Section>(378);
                inner.AddComponentParameter(379, "Title", "Server");
                inner.AddComponentParameter(380, "Description", "Where the server listens.");
                inner.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(381, "\n\n        ");

        // Text blocks
        builder.AddMarkupContent(382, "<section class=\"bridavan-gallery__section\"><h2 class=\"bridavan-gallery__heading\">Text blocks</h2>\n            <p class=\"bridavan-gallery__note\">.bridavan-codeblock: text to copy or read verbatim. .bridavan-disclosure-body: what an advanced toggle opens, indented under it.</p>\n            <pre class=\"bridavan-codeblock\">Open the app and sign in with ${USER}.\nCheck that the dashboard shows \"Welcome\".</pre>\n            <div class=\"bridavan-disclosure-body\"><span class=\"bridavan-gallery__note\">Truncation, image handling and other advanced settings live here.</span></div></section>\n\n        ");

        // Full-page flow
        builder.OpenElement(383, "section");
        builder.AddAttribute(384, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(385, "<h2 class=\"bridavan-gallery__heading\">Full-page flow</h2>\n            ");
        builder.AddMarkupContent(386, "<p class=\"bridavan-gallery__note\">A flow that starts from a page takes over the page area, never a modal: a setup, a pick, a video.</p>\n            ");
        builder.OpenElement(387, "div");
        builder.AddAttribute(388, "class", "bridavan-gallery__row");
        builder.OpenComponent<BbButton>(389);
        builder.AddComponentParameter(390, "Variant", ButtonVariant.Outline);
        // Opens the takeover below; its Close button sets the flag back.
        builder.AddComponentParameter(391, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _takeoverOpen = true));
        builder.AddAttribute(392, "ChildContent", (RenderFragment)(content => content.AddContent(393, "Open a full-page flow")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(394, "\n            ");
        builder.OpenElement(395, "div");
        builder.AddAttribute(396, "class", "bridavan-gallery__frame bridavan-gallery__frame--editor");
        // The takeover and its ChildContent fragment are passed on every render whatever Open
        // holds. What is shown while it is closed is left to PageTakeover.
        builder.OpenComponent<PageTakeover>(397);
        // Follows _takeoverOpen: the button above sets it, OnCancel of the editor inside clears
        // it.
        builder.AddComponentParameter(398, "Open", _takeoverOpen);
        builder.AddComponentParameter(399, "AriaLabel", "Sample flow");
        builder.AddAttribute(400, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<FullPageEditor>(401);
            content.AddComponentParameter(402, "Parent", "Devices");
            content.AddComponentParameter(403, "Title", "Set up Pixel 8");
            // HasSave is false and the cancel button is relabelled Close. OnSave is still given
            // NoSaveAsync.
            content.AddComponentParameter(404, "HasSave", false);
            content.AddComponentParameter(405, "CancelText", "Close");
            content.AddComponentParameter(406, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)NoSaveAsync);
            content.AddComponentParameter(407, "OnCancel", EventCallback.Factory.Create(this, () => _takeoverOpen = false));
            content.AddAttribute(408, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<Section>(409);
                inner.AddComponentParameter(410, "Title", "Android emulator");
                inner.AddComponentParameter(411, "Description", "Downloads the emulator and a system image.");
                inner.AddAttribute(412, "ChildContent", (RenderFragment)(body =>
                {
                    // Progress at 62 of 100, passed as doubles like the other BbProgress values.
                    body.OpenComponent<BbProgress>(413);
                    body.AddComponentParameter(414, "Value", 62d);
                    body.AddComponentParameter(415, "Max", 100d);
                    body.AddComponentParameter(416, "ShowLabel", true);
                    body.CloseComponent();
                }));
                inner.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(417, "\n\n        ");

        // Confirmation
        builder.OpenElement(418, "section");
        builder.AddAttribute(419, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(420, "<h2 class=\"bridavan-gallery__heading\">Confirmation</h2>\n            ");
        builder.AddMarkupContent(421, "<p class=\"bridavan-gallery__note\">The only modal: every irreversible action asks first. Anything with fields is a FullPageEditor.</p>\n            ");
        builder.OpenElement(422, "div");
        builder.AddAttribute(423, "class", "bridavan-gallery__row");
        // Destructive-variant button whose only effect is setting _confirmOpen to true.
        builder.OpenComponent<BbButton>(424);
        builder.AddComponentParameter(425, "Variant", ButtonVariant.Destructive);
        builder.AddComponentParameter(426, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmOpen = true));
        builder.AddAttribute(427, "ChildContent", (RenderFragment)(content => content.AddContent(428, "Delete plan")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(429, "\n            ");
        // The dialog is always in the tree, and its Open follows _confirmOpen. Irreversible and
        // Destructive are both set, as for a delete.
        builder.OpenComponent<ConfirmDialog>(430);
        builder.AddComponentParameter(431, "Open", _confirmOpen);
        builder.AddComponentParameter(432, "Title", "Delete the plan “Smoke”?");
        builder.AddComponentParameter(433, "Description", "The plan file is removed from the project. Its runs stay.");
        builder.AddComponentParameter(434, "Irreversible", true);
        builder.AddComponentParameter(435, "Destructive", true);
        builder.AddComponentParameter(436, "ConfirmText", "Delete");
        // Confirm and cancel both only close the dialog; nothing is deleted in the sample.
        builder.AddComponentParameter(437, "OnConfirm", EventCallback.Factory.Create(this, () => _confirmOpen = false));
        builder.AddComponentParameter(438, "OnCancel", EventCallback.Factory.Create(this, () => _confirmOpen = false));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(439, "\n\n        ");

        // Choice
        builder.OpenElement(440, "section");
        builder.AddAttribute(441, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(442, "<h2 class=\"bridavan-gallery__heading\">Choice</h2>\n            ");
        builder.OpenElement(443, "div");
        builder.AddAttribute(444, "class", "bridavan-gallery__row");
        builder.OpenComponent<OptionSelect<string>>(445);
        builder.AddComponentParameter(446, "AriaLabel", "Screen comparison method");
        builder.AddComponentParameter(447, "TriggerClass", "w-72");
        builder.AddComponentParameter(448, "Options", _choices);
        builder.AddComponentParameter(449, "Value", _choice);
        builder.AddComponentParameter(450, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _choice = value));
        builder.CloseComponent();
        builder.AddMarkupContent(451, "\n                ");
        builder.AddMarkupContent(452, "<span class=\"bridavan-gallery__note\">Closed, it shows the label of the stored value.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(453, "\n            ");
        builder.OpenElement(454, "div");
        builder.AddAttribute(455, "class", "bridavan-gallery__row");
        // Both switches get a constant Checked of true and no change callback. No field here
        // follows them, and each render passes true again.
        builder.OpenComponent<Switch>(456);
        builder.AddComponentParameter(457, "Checked", true);
        builder.AddComponentParameter(458, "AriaLabel", "Send screenshots");
        builder.CloseComponent();
        builder.AddMarkupContent(459, "\n                ");
        // Same as the first switch except that Destructive is set.
        builder.OpenComponent<Switch>(460);
        builder.AddComponentParameter(461, "Checked", true);
        builder.AddComponentParameter(462, "Destructive", true);
        builder.AddComponentParameter(463, "AriaLabel", "Allow raw SQL");
        builder.CloseComponent();
        builder.AddMarkupContent(464, "\n                ");
        builder.AddMarkupContent(465, "<span class=\"bridavan-gallery__note\">Switch: Destructive for a setting whose ON state is dangerous — the checked track turns red.</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(466, "\n\n        ");

        // Action tiles
        builder.OpenElement(467, "section");
        builder.AddAttribute(468, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(469, "<h2 class=\"bridavan-gallery__heading\">Action tiles</h2>\n            ");
        builder.AddMarkupContent(470, "<p class=\"bridavan-gallery__note\">ActionTile: a way in, as a tile — icon, title, an optional badge and one line under it. Stacked for the big cards of a start screen, Primary for the one way in that comes first, Href for a link. TileGrid sets them side by side: as many columns as tiles of MinWidth fit (Narrow for stacked tiles, Wide for the rest).</p>\n            ");
        // A TileGrid at Narrow minimum width holds three stacked tiles, and only the first is
        // Primary. Each tile's OnClick is a callback that does nothing.
        builder.OpenComponent<TileGrid>(471);
        builder.AddComponentParameter(472, "AriaLabel", "Sample ways to start");
        builder.AddComponentParameter(473, "MinWidth", TileWidth.Narrow);
        builder.AddAttribute(474, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ActionTile>(475);
            content.AddComponentParameter(476, "Stacked", true);
            content.AddComponentParameter(477, "Primary", true);
            content.AddComponentParameter(478, "Icon", "folder-open");
            content.AddComponentParameter(479, "Title", "Open existing project");
            content.AddComponentParameter(480, "Description", "An BridaVan project, or any folder.");
            content.AddComponentParameter(481, "OnClick", EventCallback.Factory.Create(this, () => { }));
            content.CloseComponent();
            content.AddMarkupContent(482, "\n                ");
            content.OpenComponent<ActionTile>(483);
            content.AddComponentParameter(484, "Stacked", true);
            content.AddComponentParameter(485, "Icon", "layout-grid");
            content.AddComponentParameter(486, "Title", "Start from a template");
            content.AddComponentParameter(487, "Description", "Blank, or First steps with a guided tour.");
            content.AddComponentParameter(488, "OnClick", EventCallback.Factory.Create(this, () => { }));
            content.CloseComponent();
            content.AddMarkupContent(489, "\n                ");
            content.OpenComponent<ActionTile>(490);
            content.AddComponentParameter(491, "Stacked", true);
            content.AddComponentParameter(492, "Icon", "git-branch");
            content.AddComponentParameter(493, "Title", "Clone from Git");
            content.AddComponentParameter(494, "Description", "Your team's project from GitHub.");
            content.AddComponentParameter(495, "OnClick", EventCallback.Factory.Create(this, () => { }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(496, "\n            ");
        // A second row, outside any TileGrid, shows the other tile forms: one with a badge, one
        // with an external Href instead of OnClick, and a disabled one.
        builder.OpenElement(497, "div");
        builder.AddAttribute(498, "class", "bridavan-gallery__row bridavan-gallery__row--top");
        builder.OpenComponent<ActionTile>(499);
        builder.AddComponentParameter(500, "Icon", "sparkles");
        builder.AddComponentParameter(501, "Title", "First steps");
        builder.AddComponentParameter(502, "Description", "A guided tour through a sample project.");
        builder.AddComponentParameter(503, "OnClick", EventCallback.Factory.Create(this, () => { }));
        // Badge is a fragment, so any content can go there. Here it is a secondary BbBadge.
        builder.AddAttribute(504, "Badge", (RenderFragment)(content =>
        {
            content.OpenComponent<BbBadge>(505);
            content.AddComponentParameter(506, "Variant", BadgeVariant.Secondary);
            content.AddAttribute(507, "ChildContent", (RenderFragment)(inner => inner.AddContent(508, "Recommended")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(509, "\n                ");
        builder.OpenComponent<ActionTile>(510);
        builder.AddComponentParameter(511, "Icon", "book-open");
        builder.AddComponentParameter(512, "Title", "What's in a project?");
        builder.AddComponentParameter(513, "Description", "Tests, rules, setup and teardown");
        builder.AddComponentParameter(514, "Href", "https://docs.bridavan.com");
        builder.AddComponentParameter(515, "External", true);
        builder.CloseComponent();
        builder.AddMarkupContent(516, "\n                ");
        // A disabled tile with neither OnClick nor Href.
        builder.OpenComponent<ActionTile>(517);
        builder.AddComponentParameter(518, "Icon", "file");
        builder.AddComponentParameter(519, "Title", "Blank");
        builder.AddComponentParameter(520, "Description", "An empty project.");
        builder.AddComponentParameter(521, "Disabled", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(522, "\n\n        ");

        // Pane switcher
        builder.OpenElement(523, "section");
        builder.AddAttribute(524, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(525, "<h2 class=\"bridavan-gallery__heading\">Pane switcher</h2>\n            ");
        // The class bridavan-gallery__visible shows the switcher, which would otherwise be shown
        // only while its pane cannot be seen.
        builder.AddMarkupContent(526, "<p class=\"bridavan-gallery__note\">The pane's entries above the page header, shown only while the pane cannot\n                be seen. A status entry shows its icon, a hint its time. Here it is forced visible.</p>\n            ");
        // RunChoices builds a new list on each access, so every render passes a fresh instance as
        // Options. Value comes from _run, and ValueChanged writes the pick back into _run.
        builder.OpenComponent<PaneSwitcher<string>>(527);
        builder.AddComponentParameter(528, "Area", "Runs");
        builder.AddComponentParameter(529, "Options", RunChoices);
        // Stepper is on, and PreviousLabel and NextLabel give its two step controls their labels.
        builder.AddComponentParameter(530, "Stepper", true);
        builder.AddComponentParameter(531, "PreviousLabel", "Newer run");
        builder.AddComponentParameter(532, "NextLabel", "Older run");
        builder.AddComponentParameter(533, "Class", "bridavan-gallery__visible");
        builder.AddComponentParameter(534, "Value", _run);
        builder.AddComponentParameter(535, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _run = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(536, "\n\n        ");

        // Upload
        builder.OpenElement(537, "section");
        builder.AddAttribute(538, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(539, "<h2 class=\"bridavan-gallery__heading\">Upload</h2>\n            ");
        // The accepted extensions are given as one comma-separated string, and MaxFileCount caps
        // the count at 10.
        builder.OpenComponent<UploadArea>(540);
        builder.AddComponentParameter(541, "Accept", ".pdf,.csv,.zip");
        builder.AddComponentParameter(542, "MaxFileCount", 10);
        // 50 MB = 52,428,800 bytes, given as a long, the parameter's type.
        builder.AddComponentParameter(543, "MaxFileSize", 50 * ByteUnits.BytesPerMegabyte);
        builder.AddComponentParameter(544, "Hint", "Specifications, test case exports or a zipped folder of either.");
        // The callback's type, a read-only list of IBrowserFile, matches Took. Each report
        // replaces the earlier names rather than adding to them.
        builder.AddComponentParameter(545, "OnFilesAdded", EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, Took));
        builder.CloseComponent();
        // Hidden both before the first upload and after an upload that reported no files.
        if (!string.IsNullOrEmpty(_taken))
        {
            builder.OpenElement(546, "p");
            builder.AddAttribute(547, "class", "bridavan-gallery__note");
            builder.AddContent(548, "Took: ");
            // AddContent encodes the joined names, so a file name containing markup characters
            // shows as plain text.
            builder.AddContent(549, _taken);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(550, "\n\n        ");

        // Screens without the shell
        builder.OpenElement(551, "section");
        builder.AddAttribute(552, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(553, "<h2 class=\"bridavan-gallery__heading\">Screens without the shell</h2>\n            ");
        builder.OpenElement(554, "div");
        builder.AddAttribute(555, "class", "bridavan-gallery__frame");
        // CenteredStage with an icon, a title, a description and one Continue button that has no
        // handler. It sits inside a frame div, and Class adds the gallery's stage class.
        builder.OpenComponent<CenteredStage>(556);
        builder.AddComponentParameter(557, "Icon", "key-round");
        builder.AddComponentParameter(558, "Title", "Activate with a license key");
        builder.AddComponentParameter(559, "Description", "Run BridaVan Desktop without an BridaVan account.");
        builder.AddComponentParameter(560, "Class", "bridavan-gallery__stage");
        builder.AddAttribute(561, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbButton>(562);
            content.AddAttribute(563, "ChildContent", (RenderFragment)(inner => inner.AddContent(564, "Continue")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(565, "\n            ");
        builder.OpenElement(566, "div");
        builder.AddAttribute(567, "class", "bridavan-gallery__row bridavan-gallery__row--top");
        // The fieldset groups the two radio cards. Its legend carries the sr-only class, which
        // keeps it for screen readers and hides it from view.
        builder.OpenElement(568, "fieldset");
        builder.AddAttribute(569, "class", "flex w-80 flex-col gap-2");
        builder.AddMarkupContent(570, "<legend class=\"sr-only\">Sample question</legend>\n                    ");
        // The two radio cards share the Name gallery-answer. Each OnChange ignores the reported
        // bool and stores its own fixed answer.
        builder.OpenComponent<ChoiceCard>(571);
        builder.AddComponentParameter(572, "Id", "gallery-yes");
        builder.AddComponentParameter(573, "Name", "gallery-answer");
        builder.AddComponentParameter(574, "Icon", "thumbs-up");
        builder.AddComponentParameter(575, "Title", "Share");
        builder.AddComponentParameter(576, "Hint", "Anonymous usage, nothing from your tests.");
        // _answer starts as null, so neither card is checked until one is picked.
        // GetValueOrDefault turns null into false here, and the "Don't share" card compares with
        // false, so null also leaves it unchecked.
        builder.AddComponentParameter(577, "Checked", _answer.GetValueOrDefault());
        builder.AddComponentParameter(578, "OnChange", EventCallback.Factory.Create<bool>(this, _ => _answer = true));
        builder.CloseComponent();
        builder.AddMarkupContent(579, "\n                    ");
        builder.OpenComponent<ChoiceCard>(580);
        builder.AddComponentParameter(581, "Id", "gallery-no");
        builder.AddComponentParameter(582, "Name", "gallery-answer");
        builder.AddComponentParameter(583, "Icon", "thumbs-down");
        builder.AddComponentParameter(584, "Title", "Don't share");
        builder.AddComponentParameter(585, "MarkIcon", "circle-x");
        builder.AddComponentParameter(586, "Checked", _answer == false);
        builder.AddComponentParameter(587, "OnChange", EventCallback.Factory.Create<bool>(this, _ => _answer = false));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(588, "\n                ");
        builder.OpenElement(589, "div");
        builder.AddAttribute(590, "class", "flex w-96 flex-col gap-2");
        // Unlike the radios, this checkbox card stands alone. OnChange stores whatever bool it
        // reports, so it toggles _web both ways.
        builder.OpenComponent<ChoiceCard>(591);
        builder.AddComponentParameter(592, "Kind", ChoiceKind.Checkbox);
        builder.AddComponentParameter(593, "Id", "gallery-web");
        builder.AddComponentParameter(594, "Icon", "globe");
        builder.AddComponentParameter(595, "Title", "Web");
        builder.AddComponentParameter(596, "Hint", "A browser on this computer.");
        builder.AddComponentParameter(597, "Checked", _web);
        builder.AddComponentParameter(598, "OnChange", EventCallback.Factory.Create<bool>(this, on => _web = on));
        // ChildContent adds a small Pass status line under the card's hint.
        builder.AddAttribute(599, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(600, "span");
            content.AddAttribute(601, "class", "text-xs");
            content.OpenComponent<StatusMarker>(602);
            content.AddComponentParameter(603, "Tone", StatusTone.Pass);
            content.AddComponentParameter(604, "Label", "Ready");
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(605, "\n                    ");
        // A disabled card with no Checked or OnChange. Its ChildContent gives the reason in small
        // muted text.
        builder.OpenComponent<ChoiceCard>(606);
        builder.AddComponentParameter(607, "Kind", ChoiceKind.Checkbox);
        builder.AddComponentParameter(608, "Id", "gallery-android");
        builder.AddComponentParameter(609, "Icon", "smartphone");
        builder.AddComponentParameter(610, "Title", "Android");
        builder.AddComponentParameter(611, "Disabled", true);
        builder.AddComponentParameter(612, "Hint", "An emulator or a phone on USB.");
        builder.AddAttribute(613, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(614, "<span class=\"text-xs text-muted-foreground\">Not available in a virtual machine without nested virtualization.</span>")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(615, "\n\n        ");

        // Pane lists
        builder.OpenElement(616, "section");
        builder.AddAttribute(617, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(618, "<h2 class=\"bridavan-gallery__heading\">Pane lists</h2>\n            ");
        builder.AddMarkupContent(619, "<p class=\"bridavan-gallery__note\">NavRow: a row of a navigation list in a pane (file tree, run list), the active row tinted, a tree's depth as Indent, Disabled for a row that cannot open yet (its tooltip says why). GroupHeading: the heading above a group, in sentence case. A right-click opens the page's ContextMenu.</p>\n            ");
        builder.OpenElement(620, "div");
        builder.AddAttribute(621, "class", "bridavan-gallery__frame");
        builder.AddAttribute(622, "style", "width: 18rem");
        // Group heading with a muted TextLink in Actions. The link has no Href or OnClick.
        builder.OpenComponent<GroupHeading>(623);
        builder.AddComponentParameter(624, "Text", "Today");
        builder.AddAttribute(625, "Actions", (RenderFragment)(content =>
        {
            content.OpenComponent<TextLink>(626);
            content.AddComponentParameter(627, "Tone", TextLinkTone.Muted);
            content.AddAttribute(628, "ChildContent", (RenderFragment)(inner => inner.AddContent(629, "Clear")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(630, "\n                ");
        // The active row has a label, a subtitle and an icon, and no Indent.
        builder.OpenComponent<NavRow>(631);
        builder.AddComponentParameter(632, "Label", "Nightly regression");
        builder.AddComponentParameter(633, "Subtitle", "08:57 · 12 tests");
        builder.AddComponentParameter(634, "Icon", "list-todo");
        builder.AddComponentParameter(635, "Active", true);
        builder.CloseComponent();
        builder.AddMarkupContent(636, "\n                ");
        builder.OpenComponent<NavRow>(637);
        builder.AddComponentParameter(638, "Label", "login_test");
        builder.AddComponentParameter(639, "MonoLabel", true);
        builder.AddComponentParameter(640, "Icon", "file-text");
        // Indent is the tree depth, given in the unit NavRow takes; the three test rows share it
        // so they line up under one parent.
        builder.AddComponentParameter(641, "Indent", 16);
        // Trailing puts a Fail marker at the end of this row. The two rows below pass no Trailing.
        builder.AddAttribute(642, "Trailing", (RenderFragment)(content =>
        {
            content.OpenComponent<StatusMarker>(643);
            content.AddComponentParameter(644, "Tone", StatusTone.Fail);
            content.AddComponentParameter(645, "Label", "Failed");
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(646, "\n                ");
        builder.OpenComponent<NavRow>(647);
        builder.AddComponentParameter(648, "Label", "ignored_test");
        builder.AddComponentParameter(649, "MonoLabel", true);
        builder.AddComponentParameter(650, "Icon", "file-text");
        builder.AddComponentParameter(651, "Indent", 16);
        // Muted row with no trailing content and no subtitle.
        builder.AddComponentParameter(652, "Muted", true);
        builder.CloseComponent();
        builder.AddMarkupContent(653, "\n                ");
        builder.OpenComponent<NavRow>(654);
        builder.AddComponentParameter(655, "Label", "checkout_test");
        builder.AddComponentParameter(656, "MonoLabel", true);
        builder.AddComponentParameter(657, "Icon", "file-text");
        builder.AddComponentParameter(658, "Indent", 16);
        builder.AddComponentParameter(659, "Disabled", true);
        builder.AddComponentParameter(660, "title", "No report yet");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(661, "\n\n        ");

        // Links
        builder.OpenElement(662, "section");
        builder.AddAttribute(663, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(664, "<h2 class=\"bridavan-gallery__heading\">Links</h2>\n            ");
        builder.AddMarkupContent(665, "<p class=\"bridavan-gallery__note\">TextLink: a link in running text (Href, External opens the browser) or an action that reads like one (OnClick). Primary, or Muted beside quiet text.</p>\n            ");
        // One paragraph that mixes raw text frames with three TextLinks: an external Href, one
        // with only an Icon, and a Muted one.
        builder.OpenElement(666, "p");
        builder.AddAttribute(667, "class", "text-sm");
        builder.AddMarkupContent(668, "\n                Read the ");
        builder.OpenComponent<TextLink>(669);
        builder.AddComponentParameter(670, "Href", "https://docs.bridavan.com");
        builder.AddComponentParameter(671, "External", true);
        builder.AddAttribute(672, "ChildContent", (RenderFragment)(content => content.AddContent(673, "BridaVan documentation")));
        builder.CloseComponent();
        builder.AddMarkupContent(674, ", or\n                ");
        // This link has no Href or OnClick, so it reads as an action but does nothing here.
        builder.OpenComponent<TextLink>(675);
        builder.AddComponentParameter(676, "Icon", "terminal");
        builder.AddAttribute(677, "ChildContent", (RenderFragment)(content => content.AddContent(678, "show the fix")));
        builder.CloseComponent();
        builder.AddContent(679, ". ");
        builder.OpenComponent<TextLink>(680);
        builder.AddComponentParameter(681, "Tone", TextLinkTone.Muted);
        builder.AddAttribute(682, "ChildContent", (RenderFragment)(content => content.AddContent(683, "Hide")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(684, "\n\n        ");

        // Context menu
        builder.OpenElement(685, "section");
        builder.AddAttribute(686, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(687, "<h2 class=\"bridavan-gallery__heading\">Context menu</h2>\n            ");
        builder.AddMarkupContent(688, "<p class=\"bridavan-gallery__note\">ContextMenu at a point (X, Y), moved fully into the window when it opens near an edge, with ContextMenuItem (icon, verb, Shortcut at the right, Disabled with the reason as title, Destructive), ContextMenuLabel and ContextMenuSeparator. A click outside, a second right-click and Escape close it.</p>\n            ");
        builder.OpenElement(689, "div");
        builder.AddAttribute(690, "class", "bridavan-gallery__frame");
        // translateZ(0) makes this frame the containing block for fixed-position children, so the
        // menu's X and Y of 16 are measured from the frame, not the window. overflow: hidden keeps
        // the sample inside it.
        builder.AddAttribute(691, "style", "height: 15rem; transform: translateZ(0); overflow: hidden");
        // The menu is placed at fixed coordinates and gets no open flag or close callback here, so
        // it is part of the tree on every render.
        builder.OpenComponent<ContextMenu>(692);
        builder.AddComponentParameter(693, "X", 16d);
        builder.AddComponentParameter(694, "Y", 16d);
        builder.AddComponentParameter(695, "Label", "2026-11-29  08:57");
        builder.AddComponentParameter(696, "Wide", true);
        builder.AddAttribute(697, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ContextMenuItem>(698);
            content.AddComponentParameter(699, "Icon", "rotate-ccw");
            content.AddAttribute(700, "ChildContent", (RenderFragment)(inner => inner.AddContent(701, "Rerun all")));
            content.CloseComponent();
            content.AddMarkupContent(702, "\n                    ");
            content.OpenComponent<ContextMenuItem>(703);
            content.AddComponentParameter(704, "Icon", "copy");
            content.AddComponentParameter(705, "Shortcut", "⌘C");
            content.AddAttribute(706, "ChildContent", (RenderFragment)(inner => inner.AddContent(707, "Copy name")));
            content.CloseComponent();
            content.AddMarkupContent(708, "\n                    ");
            // Disabled item whose lowercase title attribute carries the reason it cannot be used.
            content.OpenComponent<ContextMenuItem>(709);
            content.AddComponentParameter(710, "Icon", "redo-2");
            content.AddComponentParameter(711, "Disabled", true);
            content.AddComponentParameter(712, "title", "Nothing failed in this run");
            content.AddAttribute(713, "ChildContent", (RenderFragment)(inner => inner.AddContent(714, "Rerun only failed")));
            content.CloseComponent();
            content.AddMarkupContent(715, "\n                    ");
            // ContextMenuLabel starts an Export group. The separator after it sets the destructive
            // item apart from the rest.
            content.OpenComponent<ContextMenuLabel>(716);
            content.AddAttribute(717, "ChildContent", (RenderFragment)(inner => inner.AddContent(718, "Export")));
            content.CloseComponent();
            content.AddMarkupContent(719, "\n                    ");
            content.OpenComponent<ContextMenuItem>(720);
            content.AddComponentParameter(721, "Icon", "file-down");
            content.AddAttribute(722, "ChildContent", (RenderFragment)(inner => inner.AddContent(723, "Export as PDF")));
            content.CloseComponent();
            content.AddMarkupContent(724, "\n                    ");
            content.OpenComponent<ContextMenuSeparator>(725);
            content.CloseComponent();
            content.AddMarkupContent(726, "\n                    ");
            content.OpenComponent<ContextMenuItem>(727);
            content.AddComponentParameter(728, "Icon", "trash-2");
            content.AddComponentParameter(729, "Destructive", true);
            content.AddAttribute(730, "ChildContent", (RenderFragment)(inner => inner.AddMarkupContent(731, "Delete run…")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(732, "\n\n        ");

        // Machine text
        builder.OpenElement(733, "section");
        builder.AddAttribute(734, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(735, "<h2 class=\"bridavan-gallery__heading\">Machine text</h2>\n            ");
        builder.AddMarkupContent(736, "<p class=\"bridavan-gallery__note\">PathField: a path on this computer, typed or chosen with Browse…, which opens the system's dialog the page hands in. CodeInput and CodeTextarea: URLs, hosts, ports, paths on other devices, ids, headers, commands. Mono, and the platform never capitalises, corrects or spell-checks them (bug #50). Never a BbInput with font-mono. UpdateTiming=\"Immediate\" for a field that is checked as it is typed.</p>\n            ");
        builder.OpenElement(737, "div");
        builder.AddAttribute(738, "class", "flex flex-col gap-3 max-w-md");
        // Each BbField pairs a BbFieldLabel whose For equals the control's Id. The three ids must
        // stay unique on the page and equal within each pair, or a label points at nothing.
        builder.OpenComponent<BbField>(739);
        builder.AddAttribute(740, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbFieldLabel>(741);
            content.AddComponentParameter(742, "For", "gallery-url");
            content.AddAttribute(743, "ChildContent", (RenderFragment)(inner => inner.AddContent(744, "URL")));
            content.CloseComponent();
            content.AddMarkupContent(745, "\n                    ");
            content.OpenComponent<CodeInput>(746);
            content.AddComponentParameter(747, "Id", "gallery-url");
            content.AddComponentParameter(748, "Placeholder", "https://mcp.example.com/sse");
            content.AddComponentParameter(749, "UpdateTiming", UpdateTiming.Immediate);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(750, "\n                ");
        builder.OpenComponent<BbField>(751);
        builder.AddAttribute(752, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbFieldLabel>(753);
            content.AddComponentParameter(754, "For", "gallery-path");
            content.AddAttribute(755, "ChildContent", (RenderFragment)(inner => inner.AddContent(756, "Controller path")));
            content.CloseComponent();
            content.AddMarkupContent(757, "\n                    ");
            content.OpenComponent<PathField>(758);
            content.AddComponentParameter(759, "Id", "gallery-path");
            content.AddComponentParameter(760, "Placeholder", "/path/to/BridavanRemoteDeviceController");
            // Never yields a path, so Browse in the sample leaves the field as it was typed.
            content.AddComponentParameter(761, "Browse", (Func<string, Task<string>>)(_ => Task.FromResult<string>(null!)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(762, "\n                ");
        builder.OpenComponent<BbField>(763);
        builder.AddAttribute(764, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbFieldLabel>(765);
            content.AddComponentParameter(766, "For", "gallery-headers");
            content.AddAttribute(767, "ChildContent", (RenderFragment)(inner => inner.AddContent(768, "Headers")));
            content.CloseComponent();
            content.AddMarkupContent(769, "\n                    ");
            content.OpenComponent<CodeTextarea>(770);
            content.AddComponentParameter(771, "Id", "gallery-headers");
            // ${MCP_TOKEN} in the placeholder is plain text, and nothing on this page replaces it.
            content.AddComponentParameter(772, "Placeholder", "Authorization: Bearer ${MCP_TOKEN}");
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(773, "\n\n        ");

        // Two ways, one of them
        builder.OpenElement(774, "section");
        builder.AddAttribute(775, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(776, "<h2 class=\"bridavan-gallery__heading\">Two ways, one of them</h2>\n            ");
        builder.AddMarkupContent(777, "<p class=\"bridavan-gallery__note\">OrDivider: between two ways to the same goal of which the user takes one (an existing simulator or a new one, a typed key or a QR code, USB or Wi-Fi). Each side opens with its own title. Never a muted \"Or …\" sentence.</p>\n            ");
        builder.OpenElement(778, "div");
        builder.AddAttribute(779, "class", "flex flex-col gap-3 max-w-md");
        // Two Sections with an OrDivider between them. Each has its own title and a short
        // raw-markup paragraph as its body.
        builder.OpenComponent<Section>(780);
        builder.AddComponentParameter(781, "Title", "Use a simulator from this Mac");
        builder.AddAttribute(782, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(783, "<p class=\"text-sm\">iPhone 16 · iOS 18.2</p>")));
        builder.CloseComponent();
        builder.AddMarkupContent(784, "\n                ");
        builder.OpenComponent<OrDivider>(785);
        builder.CloseComponent();
        builder.AddMarkupContent(786, "\n                ");
        builder.OpenComponent<Section>(787);
        builder.AddComponentParameter(788, "Title", "Create a new simulator");
        builder.AddAttribute(789, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(790, "<p class=\"text-sm\">Device type and runtime.</p>")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(791, "\n\n        ");

        // Disclosure
        builder.OpenElement(792, "section");
        builder.AddAttribute(793, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(794, "<h2 class=\"bridavan-gallery__heading\">Disclosure</h2>\n            ");
        builder.AddMarkupContent(795, "<p class=\"bridavan-gallery__note\">Disclosure: settings most people never touch, behind a chevron and a label (\"Advanced\", \"Show the manual steps\"). OpenLabel when the open label differs; Flush for a whole panel's header.</p>\n            ");
        builder.OpenElement(796, "div");
        builder.AddAttribute(797, "class", "flex flex-col gap-3 max-w-md");
        // The bound pair Open and OpenChanged keeps _advancedOpen in step with the control. The
        // body is a Timeout field built from BbField, a label and a CodeInput.
        builder.OpenComponent<Disclosure>(798);
        builder.AddComponentParameter(799, "Label", "Advanced");
        builder.AddComponentParameter(800, "Open", _advancedOpen);
        builder.AddComponentParameter(801, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => _advancedOpen = value));
        builder.AddAttribute(802, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbField>(803);
            content.AddAttribute(804, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<BbFieldLabel>(805);
                inner.AddComponentParameter(806, "For", "gallery-timeout");
                inner.AddAttribute(807, "ChildContent", (RenderFragment)(label => label.AddContent(808, "Timeout")));
                inner.CloseComponent();
                inner.AddMarkupContent(809, "\n                        ");
                inner.OpenComponent<CodeInput>(810);
                inner.AddComponentParameter(811, "Id", "gallery-timeout");
                inner.AddComponentParameter(812, "Placeholder", "30s");
                inner.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(813, "\n                ");
        // No Open binding here. OpenLabel gives the text used while it is open, in place of Label.
        builder.OpenComponent<Disclosure>(814);
        builder.AddComponentParameter(815, "Label", "Show the manual steps");
        builder.AddComponentParameter(816, "OpenLabel", "Hide manual steps");
        builder.AddAttribute(817, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(818, "<p class=\"text-sm\">Install the platform tools, then run the setup again.</p>")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(819, "\n\n        ");

        // Segmented control
        builder.OpenElement(820, "section");
        builder.AddAttribute(821, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(822, "<h2 class=\"bridavan-gallery__heading\">Segmented control</h2>\n            ");
        builder.AddMarkupContent(823, "<p class=\"bridavan-gallery__note\">SegmentedControl: up to five short options in one track. One pick (Edit or Source), or Multiple, any number on (the days of a schedule). More options or long labels: OptionSelect.</p>\n            ");
        builder.OpenElement(824, "div");
        builder.AddAttribute(825, "class", "flex flex-wrap items-center gap-4");
        // Single-pick control over the two bool values from EditorModes, bound to _source.
        builder.OpenComponent<SegmentedControl<bool>>(826);
        builder.AddComponentParameter(827, "Options", EditorModes);
        builder.AddComponentParameter(828, "AriaLabel", "Editor mode");
        builder.AddComponentParameter(829, "Value", _source);
        builder.AddComponentParameter(830, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _source = value));
        builder.CloseComponent();
        builder.AddMarkupContent(831, "\n                ");
        // Multiple is set, so this control takes Values and ValuesChanged instead of Value. Days
        // is rebuilt on each render and offers Monday to Friday.
        builder.OpenComponent<SegmentedControl<DayOfWeek>>(832);
        builder.AddComponentParameter(833, "Multiple", true);
        builder.AddComponentParameter(834, "Options", Days);
        // The same list instance is handed on every render; SetDays changes its contents instead
        // of replacing it.
        builder.AddComponentParameter(835, "Values", (IReadOnlyCollection<DayOfWeek>)_days);
        builder.AddComponentParameter(836, "ValuesChanged", EventCallback.Factory.Create<IReadOnlyList<DayOfWeek>>(this, SetDays));
        builder.AddComponentParameter(837, "AriaLabel", "Days");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(838, "\n\n        ");

        // Suggestions
        builder.OpenElement(839, "section");
        builder.AddAttribute(840, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(841, "<h2 class=\"bridavan-gallery__heading\">Suggestions</h2>\n            ");
        builder.AddMarkupContent(842, "<p class=\"bridavan-gallery__note\">SuggestionList with SuggestionGroup labels and SuggestionItems: picks that follow typing while the caret stays in the field (the editor's slash menu). The field's arrow keys move the active item; a click never takes focus. The page places the list.</p>\n            ");
        builder.OpenElement(843, "div");
        builder.AddAttribute(844, "class", "flex flex-wrap items-start gap-4");
        // Each SuggestionGroup here has no children. It is a label placed between items, not a
        // wrapper around them. Only the first item is Active, and style is passed as a parameter
        // with a fixed width.
        builder.OpenComponent<SuggestionList>(845);
        builder.AddComponentParameter(846, "AriaLabel", "Insert");
        builder.AddComponentParameter(847, "style", "width: 18rem");
        builder.AddAttribute(848, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SuggestionGroup>(849);
            content.AddComponentParameter(850, "Label", "Procedures");
            content.CloseComponent();
            content.AddMarkupContent(851, "\n                    ");
            content.OpenComponent<SuggestionItem>(852);
            content.AddComponentParameter(853, "Icon", "workflow");
            content.AddComponentParameter(854, "Label", "login_as_admin");
            content.AddComponentParameter(855, "MonoLabel", true);
            content.AddComponentParameter(856, "Note", "procedure");
            content.AddComponentParameter(857, "Active", true);
            content.CloseComponent();
            content.AddMarkupContent(858, "\n                    ");
            content.OpenComponent<SuggestionItem>(859);
            content.AddComponentParameter(860, "Icon", "workflow");
            content.AddComponentParameter(861, "Label", "open_checkout");
            content.AddComponentParameter(862, "MonoLabel", true);
            content.AddComponentParameter(863, "Note", "procedure");
            content.CloseComponent();
            content.AddMarkupContent(864, "\n                    ");
            content.OpenComponent<SuggestionGroup>(865);
            content.AddComponentParameter(866, "Label", "Secrets");
            content.CloseComponent();
            content.AddMarkupContent(867, "\n                    ");
            content.OpenComponent<SuggestionItem>(868);
            content.AddComponentParameter(869, "Icon", "key-round");
            content.AddComponentParameter(870, "Label", "ADMIN_PASSWORD");
            content.AddComponentParameter(871, "MonoLabel", true);
            content.AddComponentParameter(872, "Note", "secret");
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(873, "\n                ");
        // Empty is true and EmptyText is set, with no ChildContent: the no-match state of the
        // list.
        builder.OpenComponent<SuggestionList>(874);
        builder.AddComponentParameter(875, "AriaLabel", "Insert");
        builder.AddComponentParameter(876, "Empty", true);
        builder.AddComponentParameter(877, "EmptyText", "No match for “/xyz”");
        builder.AddComponentParameter(878, "style", "width: 18rem");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(879, "\n\n        ");

        // Card titles
        builder.OpenElement(880, "section");
        builder.AddAttribute(881, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(882, "<h2 class=\"bridavan-gallery__heading\">Card titles</h2>\n            ");
        builder.AddMarkupContent(883, "<p class=\"bridavan-gallery__note\">CardTitle: a title, an optional line above it and one sentence under it, at one size per place: Card (dashboard cards, a detail page's identity), Panel (a floating panel), Step (a step of onboarding, the page's h1), Compact (a step that must also fit a dialog), Hero (the welcome screen, once per flow). Its Id is the card's aria-labelledby.</p>\n            ");
        builder.OpenElement(884, "div");
        builder.AddAttribute(885, "class", "flex flex-col gap-4 max-w-lg");
        // The first CardTitle sits in a framed section that it names. It passes no Size, so it
        // shows the component's default size.
        builder.OpenElement(886, "section");
        builder.AddAttribute(887, "class", "bridavan-gallery__frame");
        // Points at the Id given to the CardTitle inside, so the section is named by that title.
        builder.AddAttribute(888, "aria-labelledby", "gallery-card-title");
        builder.OpenComponent<CardTitle>(889);
        builder.AddComponentParameter(890, "Id", "gallery-card-title");
        builder.AddComponentParameter(891, "Eyebrow", "Getting started · step 2 of 5");
        builder.AddComponentParameter(892, "Text", "Run your first test");
        builder.AddComponentParameter(893, "Sentence", "Open a test and press Run; the agent does the rest.");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(894, "\n                ");
        // Panel size, with no Id, Eyebrow or Level.
        builder.OpenComponent<CardTitle>(895);
        builder.AddComponentParameter(896, "Size", CardTitleSize.Panel);
        builder.AddComponentParameter(897, "Text", "Run your first test");
        builder.AddComponentParameter(898, "Sentence", "Open a test and press Run.");
        builder.CloseComponent();
        builder.AddMarkupContent(899, "\n                ");
        builder.OpenComponent<CardTitle>(900);
        // Level 3 is set on the Hero and Step titles only. The two above pass no Level.
        builder.AddComponentParameter(901, "Level", 3);
        builder.AddComponentParameter(902, "Size", CardTitleSize.Hero);
        builder.AddComponentParameter(903, "Text", "Welcome to BridaVan");
        builder.AddComponentParameter(904, "Sentence", "Agentic UI testing for any screen.");
        builder.CloseComponent();
        builder.AddMarkupContent(905, "\n                ");
        builder.OpenComponent<CardTitle>(906);
        builder.AddComponentParameter(907, "Level", 3);
        builder.AddComponentParameter(908, "Size", CardTitleSize.Step);
        builder.AddComponentParameter(909, "Text", "Where do you want to test?");
        builder.AddComponentParameter(910, "Sentence", "Pick one or more. We set up what each needs on this computer.");
        // Only this title gets the extra class text-center.
        builder.AddComponentParameter(911, "Class", "text-center");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(912, "\n\n        ");

        // Progress
        builder.OpenElement(913, "section");
        builder.AddAttribute(914, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(915, "<h2 class=\"bridavan-gallery__heading\">Progress</h2>\n            ");
        builder.AddMarkupContent(916, "<p class=\"bridavan-gallery__note\">BbProgress where the percent is known; IndeterminateProgress, in the same track, while a step reports none (unpacking, accepting licenses), so a quiet step reads busy, not stuck.</p>\n            ");
        builder.OpenElement(917, "div");
        builder.AddAttribute(918, "class", "flex flex-col gap-3 max-w-md");
        // A thin determinate bar, Class h-1.5, at 42 of 100, placed above the indeterminate one so
        // the two can be compared.
        builder.OpenComponent<BbProgress>(919);
        builder.AddComponentParameter(920, "Value", 42d);
        builder.AddComponentParameter(921, "Max", 100d);
        builder.AddComponentParameter(922, "Class", "h-1.5");
        builder.CloseComponent();
        builder.AddMarkupContent(923, "\n                ");
        // No value at all, only an AriaLabel naming the step it stands for.
        builder.OpenComponent<IndeterminateProgress>(924);
        builder.AddComponentParameter(925, "AriaLabel", "Unpacking");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(926, "\n\n        ");

        // Dashboard tiles
        builder.OpenElement(927, "section");
        builder.AddAttribute(928, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(929, "<h2 class=\"bridavan-gallery__heading\">Dashboard tiles</h2>\n            ");
        builder.AddMarkupContent(930, "<p class=\"bridavan-gallery__note\">The Dashboard is the one page whose content sits in boxes: a Tile with its name and an optional action. Inside it a Stat (Compact, Regular, Hero), a Trend against the period before, a Donut for a share, a ProportionBar for how a whole splits into statuses, a Sparkline for a series, a CapacityMeter for lanes in use, TileRows for a short list and BreakdownRows for a breakdown by group. Names are body text, never mono; colour means a status and the words say it too.</p>\n            ");
        builder.OpenElement(931, "div");
        builder.AddAttribute(932, "class", "grid gap-4 sm:grid-cols-2");

        // Tile with a Manage link in Actions pointing back at this page, and three TileRows in its
        // body.
        builder.OpenComponent<Tile>(933);
        builder.AddComponentParameter(934, "Title", "Test plans");
        builder.AddAttribute(935, "Actions", (RenderFragment)(content =>
        {
            content.OpenComponent<TextLink>(936);
            content.AddComponentParameter(937, "Href", "/design-system");
            content.AddAttribute(938, "ChildContent", (RenderFragment)(inner => inner.AddMarkupContent(939, "Manage →")));
            content.CloseComponent();
        }));
        builder.AddAttribute(940, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(941, "div");
            // First row: a Lucide icon in Leading at size 15 and a small Run button in Trailing.
            content.OpenComponent<TileRow>(942);
            content.AddComponentParameter(943, "Label", "smoke");
            content.AddAttribute(944, "Leading", (RenderFragment)(inner =>
            {
                // The icon component is written with its full namespace, since only
                // BlazorBlueprint.Components is imported.
                inner.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(945);
                inner.AddComponentParameter(946, "Name", "list-todo");
                inner.AddComponentParameter(947, "Size", 15);
                inner.CloseComponent();
            }));
            content.AddAttribute(948, "Trailing", (RenderFragment)(inner =>
            {
                inner.OpenComponent<BbButton>(949);
                inner.AddComponentParameter(950, "Size", ButtonSize.Small);
                inner.AddAttribute(951, "ChildContent", (RenderFragment)(label => label.AddContent(952, "Run")));
                inner.CloseComponent();
            }));
            content.CloseComponent();
            content.AddMarkupContent(953, "\n                            ");
            content.OpenComponent<TileRow>(954);
            content.AddComponentParameter(955, "Label", "Pixel 8 emulator");
            // This row passes Error, the next passes Detail, and the first passes neither.
            // Together they show the three kinds of row.
            content.AddComponentParameter(956, "Error", "The emulator did not boot within 120 s.");
            content.AddAttribute(957, "Leading", (RenderFragment)(inner =>
            {
                inner.OpenElement(958, "span");
                // The span has no content. Its size comes from h-2 w-2, and its colour from the
                // classes DotClass returns for the tone.
                inner.AddAttribute(959, "class", "h-2 w-2 " + StatusTones.DotClass(StatusTone.Neutral));
                inner.CloseElement();
            }));
            content.AddAttribute(960, "Trailing", (RenderFragment)(inner =>
            {
                inner.OpenComponent<BbButton>(961);
                inner.AddComponentParameter(962, "Size", ButtonSize.Small);
                inner.AddAttribute(963, "ChildContent", (RenderFragment)(label => label.AddContent(964, "Retry")));
                inner.CloseComponent();
            }));
            content.CloseComponent();
            content.AddMarkupContent(965, "\n                            ");
            content.OpenComponent<TileRow>(966);
            content.AddComponentParameter(967, "Label", "login_test");
            content.AddComponentParameter(968, "Detail", "Waiting for a free agent");
            content.AddAttribute(969, "Leading", (RenderFragment)(inner =>
            {
                inner.OpenElement(970, "span");
                inner.AddAttribute(971, "class", "h-2 w-2 " + StatusTones.DotClass(StatusTone.Pending));
                inner.CloseElement();
            }));
            // Trailing here is plain text, not a button.
            content.AddAttribute(972, "Trailing", (RenderFragment)(inner => inner.AddContent(973, "Queued")));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(974, "\n                ");

        builder.OpenComponent<Tile>(975);
        builder.AddComponentParameter(976, "Title", "Tests successfully completed · last 7 days");
        builder.AddAttribute(977, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Trend>(978);
            // 42 against 35 is up by 7, which is 20% over the previous period.
            content.AddComponentParameter(979, "Value", 42);
            content.AddComponentParameter(980, "Previous", 35);
            content.AddComponentParameter(981, "PreviousPeriod", "the previous 7 days");
            content.AddComponentParameter(982, "Class", "flex-1");
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(983, "\n                ");

        builder.OpenComponent<Tile>(984);
        builder.AddComponentParameter(985, "Title", "Latest run");
        builder.AddAttribute(986, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(987, "div");
            content.AddAttribute(988, "class", "flex items-center gap-4");
            // Donut takes an int?, hence the cast. The AriaLabel repeats 86 in words, so both must
            // change together.
            content.OpenComponent<Donut>(989);
            content.AddComponentParameter(990, "Percent", (int?)86);
            content.AddComponentParameter(991, "AriaLabel", "86% passed");
            content.CloseComponent();
            content.AddMarkupContent(992, "\n                        ");
            // A compact Stat whose value is text, not a number.
            content.OpenComponent<Stat>(993);
            content.AddComponentParameter(994, "Value", "Tomorrow 09:00");
            content.AddComponentParameter(995, "Size", StatSize.Compact);
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(996, "\n                ");

        builder.OpenComponent<Tile>(997);
        builder.AddComponentParameter(998, "Title", "Test suite");
        builder.AddAttribute(999, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Stat>(1000);
            // The total equals the segments below: 12 + 2 + 7 = 21.
            content.AddComponentParameter(1001, "Value", "21");
            content.AddComponentParameter(1002, "Unit", "tests");
            content.CloseComponent();
            content.AddMarkupContent(1003, "\n                    ");
            // Built inside the fragment, so a new list is made each time the tile renders.
            IReadOnlyList<BarSegment> suite =
            [
                new BarSegment(StatusTone.Pass, 12, "12 passed"),
                new BarSegment(StatusTone.Fail, 2, "2 failed"),
                new BarSegment(StatusTone.Neutral, 7, "7 not in the latest run"),
            ];
            // ProportionBar gets the three segments. Their sizes are raw counts, not percents.
            content.OpenComponent<ProportionBar>(1004);
            content.AddComponentParameter(1005, "Segments", suite);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(1006, "\n                ");

        builder.OpenComponent<Tile>(1007);
        builder.AddComponentParameter(1008, "Title", "Pass rate over time");
        builder.AddAttribute(1009, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Stat>(1010);
            // Matches the series: (60 + 75 + 70 + 90 + 86) / 5 = 76.2, shown as "76".
            content.AddComponentParameter(1011, "Value", "76");
            content.AddComponentParameter(1012, "Unit", "% avg");
            content.CloseComponent();
            content.AddMarkupContent(1013, "\n                    ");
            content.OpenComponent<Sparkline>(1014);
            content.AddComponentParameter(1015, "Values", _passRates);
            // The fixed maximum of 100 keeps the line on a percent scale instead of scaling it to
            // the largest value in the series.
            content.AddComponentParameter(1016, "Max", (double?)100);
            content.AddComponentParameter(1017, "AriaLabel", "Pass rate across the last 5 runs");
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(1018, "\n                ");

        builder.OpenComponent<Tile>(1019);
        builder.AddComponentParameter(1020, "Title", "Running now");
        builder.AddAttribute(1021, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<CapacityMeter>(1022);
            // Two of three lanes are in use and one more is waiting.
            content.AddComponentParameter(1023, "InUse", 2);
            content.AddComponentParameter(1024, "Limit", 3);
            content.AddComponentParameter(1025, "Waiting", 1);
            // Noun names what the meter counts.
            content.AddComponentParameter(1026, "Noun", "agents");
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(1027, "\n                ");

        builder.OpenComponent<Tile>(1028);
        builder.AddComponentParameter(1029, "Title", "Tests by folder");
        builder.AddAttribute(1030, "ChildContent", (RenderFragment)(content =>
        {
            // Two segments for login, 5 + 1 = 6 tests; checkout has one, 4 tests.
            IReadOnlyList<BarSegment> login =
            [
                new BarSegment(StatusTone.Pass, 5, "5 passed"),
                new BarSegment(StatusTone.Fail, 1, "1 failed"),
            ];
            IReadOnlyList<BarSegment> checkout = [new BarSegment(StatusTone.Pass, 4, "4 passed")];
            // Two BreakdownRows in a plain div, each with a folder icon and its own segment list.
            content.OpenElement(1031, "div");
            content.OpenComponent<BreakdownRow>(1032);
            content.AddComponentParameter(1033, "Label", "login");
            content.AddComponentParameter(1034, "Icon", "folder");
            content.AddComponentParameter(1035, "Segments", login);
            content.CloseComponent();
            content.AddMarkupContent(1036, "\n                        ");
            content.OpenComponent<BreakdownRow>(1037);
            content.AddComponentParameter(1038, "Label", "checkout");
            content.AddComponentParameter(1039, "Icon", "folder");
            content.AddComponentParameter(1040, "Segments", checkout);
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1041, "\n\n        ");

        // Navigation
        builder.OpenElement(1042, "section");
        builder.AddAttribute(1043, "class", "bridavan-gallery__section");
        builder.AddMarkupContent(1044, "<h2 class=\"bridavan-gallery__heading\">Navigation</h2>\n            ");
        // First row of the Navigation section: two AppRails over the same _railItems, one with
        // Expanded true and one without, then a SectionNav over _sections.
        builder.OpenElement(1045, "div");
        builder.AddAttribute(1046, "class", "bridavan-gallery__row bridavan-gallery__row--top");
        builder.OpenElement(1047, "div");
        builder.AddAttribute(1048, "class", "bridavan-gallery__frame bridavan-gallery__frame--rail");
        builder.OpenComponent<AppRail>(1049);
        builder.AddComponentParameter(1050, "Items", _railItems);
        builder.AddComponentParameter(1051, "Expanded", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(1052, "\n                ");
        builder.OpenElement(1053, "div");
        builder.AddAttribute(1054, "class", "bridavan-gallery__frame bridavan-gallery__frame--rail");
        builder.OpenComponent<AppRail>(1055);
        builder.AddComponentParameter(1056, "Items", _railItems);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(1057, "\n                ");
        builder.OpenElement(1058, "div");
        builder.AddAttribute(1059, "class", "bridavan-gallery__frame bridavan-gallery__frame--pane");
        builder.OpenComponent<SectionNav>(1060);
        builder.AddComponentParameter(1061, "Groups", _sections);
        builder.AddComponentParameter(1062, "AriaLabel", "Sample sections");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1063, "\n            ");
        builder.OpenElement(1064, "div");
        builder.AddAttribute(1065, "class", "bridavan-gallery__frame bridavan-gallery__frame--editor");
        // FullPageEditor with two EditorTabs. Saving it goes through SaveSampleAsync.
        builder.OpenComponent<FullPageEditor>(1066);
        builder.AddComponentParameter(1067, "Parent", "Test Plans");
        builder.AddComponentParameter(1068, "Title", "Smoke");
        builder.AddComponentParameter(1069, "Description", "Runs the login and checkout tests on the staging browser.");
        // The only editor here whose save can fail, so this is where a save error can be seen.
        builder.AddComponentParameter(1070, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)SaveSampleAsync);
        builder.AddComponentParameter(1071, "OnCancel", EventCallback.Factory.Create(this, () => { }));
        builder.AddAttribute(1072, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<EditorTab>(1073);
            content.AddComponentParameter(1074, "Id", "tests");
            content.AddComponentParameter(1075, "Title", "Tests");
            // Count 3 on the Tests tab, cast to int? like the PageTab count.
            content.AddComponentParameter(1076, "Count", (int?)3);
            content.AddAttribute(1077, "ChildContent", (RenderFragment)(inner =>
                inner.AddMarkupContent(1078, "<p class=\"bridavan-gallery__note\">Every panel stays mounted; switch tabs and come back.</p>")));
            content.CloseComponent();
            content.AddMarkupContent(1079, "\n                    ");
            content.OpenComponent<EditorTab>(1080);
            content.AddComponentParameter(1081, "Id", "device");
            content.AddComponentParameter(1082, "Title", "Device");
            content.AddAttribute(1083, "ChildContent", (RenderFragment)(inner =>
            {
                // The input has no value binding, so typing here does not change what
                // SaveSampleAsync returns.
                inner.OpenComponent<BbInput>(1084);
                inner.AddComponentParameter(1085, "Placeholder", "Device name");
                inner.CloseComponent();
                inner.AddMarkupContent(1086, "\n                        ");
                inner.OpenComponent<EditorFieldError>(1087);
                inner.AddComponentParameter(1088, "Field", "device");
                inner.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Closes the root div opened at the start of the gallery. Every element and component
        // opened since has been closed by this point.
        builder.CloseElement();
    }
}
