using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Lets the user pick the template a new project starts from, then its name and the folder it is
/// created in — a hand-rolled overlay. The second step computes its verdict straight off the typed
/// name and location.
/// </summary>
public class TemplateChoiceDialog : ComponentBase
{
    [Inject] private IFolderPicker FolderPicker { get; set; } = default!;

    /// <summary>
    /// One delegate cache per template, so each render hands the button the same callback instead
    /// of a fresh closure that forces a parameter update.
    /// </summary>
    private readonly LoopHandlers _loop = new();

    private ElementReference _panel;
    private bool _focused;
    private bool _wasOpen;
    private ProjectTemplate? _chosen;
    private string _name = "";
    private string _location = "";

    /// <summary>
    /// The name/location pair was last auto-filled (<see cref="Choose"/>); while it still holds,
    /// switching templates re-suggests. <c>null</c> = the user owns it — a typed name must, and
    /// will, survive another template pick.
    /// </summary>
    private string? _suggestedName;

    [Parameter] public bool Open { get; set; }
    [Parameter] public ProjectTemplate? Template { get; set; }
    [Parameter] public IReadOnlyList<ProjectTemplate> Templates { get; set; } = ProjectTemplate.All;

    /// <summary>
    /// Where the New flow wants this project to land — the initial location, and the picker's
    /// start folder while the typed one does not exist.
    /// </summary>
    [Parameter] public string? SuggestedLocation { get; set; }

    /// <summary>The user confirmed; carries the chosen template and where to create it.</summary>
    [Parameter] public EventCallback<(ProjectTemplate Template, string Location)> OnCreate { get; set; }

    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Recomputed on every read from the current name and location, so the shown folder, the error
    /// text and the Create button never lag behind typing.
    /// </summary>
    private ProjectLocation.Verdict? Verdict => ProjectLocation.Check(_name, _location);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Closed renders nothing at all; the seeding in OnParametersSet and the focus reset in
        // OnAfterRenderAsync both key off the same Open flag.
        if (!Open) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "template-choice-title");
        builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));

        // Focus sentinel: tabbing out of the panel lands here and is sent straight back.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "tabindex", "0");
        builder.AddAttribute(8, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, FocusPanelAsync));
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "w-full max-w-md mx-4 rounded-lg border bg-card shadow-xl p-5 outline-none text-left");
        // A tabindex of -1 lets the panel take focus from code while keeping it out of the Tab
        // order, so the sentinels stay the only way out.
        builder.AddAttribute(12, "tabindex", "-1");
        builder.AddElementReferenceCapture(13, value => _panel = value);

        // No chosen template means the first step; choosing one switches the same panel to the
        // name and location step.
        if (_chosen is null)
        {
            builder.AddMarkupContent(14, "<div id=\"template-choice-title\" class=\"text-sm font-semibold mb-1\">Start from a template</div>\n");
            builder.AddMarkupContent(15, "<div class=\"text-xs text-muted-foreground leading-relaxed mb-4\">\n    Choose what the new project starts with. Next, you choose where it goes.\n</div>\n");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "flex flex-col gap-2 mb-4");
            foreach (var template in Templates)
            {
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "class", "w-full flex items-start gap-3 px-3 py-2.5 rounded-md text-left border border-border bg-background hover:bg-accent");
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(template, Choose)));

                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "inline-flex h-8 w-8 items-center justify-center rounded-md bg-primary/10 text-primary shrink-0");
                builder.OpenComponent<LucideIcon>(24);
                builder.AddComponentParameter(25, "Name", template.Icon);
                builder.AddComponentParameter(26, "Size", 15);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "min-w-0");

                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "flex flex-wrap items-center gap-2");
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "text-sm font-medium");
                builder.AddContent(34, template.Name);
                builder.CloseElement();
                if (template.Badge is { } badge)
                {
                    builder.OpenElement(35, "span");
                    builder.AddAttribute(36, "class", "bridavan-template-badge");
                    builder.AddContent(37, badge);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "text-xs text-muted-foreground leading-relaxed");
                builder.AddContent(41, template.Description);
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "flex items-center justify-end");
            builder.OpenComponent<BbButton>(45);
            builder.AddComponentParameter(46, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(47, "Size", ButtonSize.Small);
            builder.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddAttribute(49, "ChildContent", (RenderFragment)(content => content.AddContent(50, "Cancel")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Safe to dereference because Verdict is computed directly from the fields; the
            // null-forgiving operator assumes ProjectLocation.Check always returns a value.
            var verdict = Verdict!;

            builder.AddMarkupContent(51, "<div id=\"template-choice-title\" class=\"text-sm font-semibold mb-1\">Where should we create your project?</div>\n");

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "text-xs text-muted-foreground leading-relaxed mb-4");
            builder.AddMarkupContent(54, "From the ");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "font-medium text-foreground");
            builder.AddContent(57, _chosen.Name);
            builder.CloseElement();
            builder.AddMarkupContent(58, " template. BridaVan creates a new folder for it.");
            builder.CloseElement();

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "flex flex-col gap-3 mb-3");

            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "flex flex-col gap-1.5");
            builder.AddMarkupContent(64, "<label for=\"template-project-name\" class=\"text-xs font-medium\">Project name</label>\n");
            builder.OpenElement(65, "input");
            builder.AddAttribute(66, "id", "template-project-name");
            builder.AddAttribute(67, "type", "text");
            builder.AddAttribute(68, "autocomplete", "off");
            builder.AddAttribute(69, "spellcheck", "false");
            builder.AddAttribute(70, "class", "w-full h-9 px-2.5 text-sm border border-input rounded-md bg-background text-foreground outline-none focus:border-ring focus:ring-2 focus:ring-ring/20 transition-colors");
            builder.AddAttribute(71, "value", _name);
            builder.AddAttribute(72, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnNameInput));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "flex flex-col gap-1.5");
            builder.AddMarkupContent(76, "<label for=\"template-project-location\" class=\"text-xs font-medium\">Location</label>\n");
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "flex items-center gap-2");
            builder.OpenElement(79, "input");
            builder.AddAttribute(80, "id", "template-project-location");
            builder.AddAttribute(81, "type", "text");
            builder.AddAttribute(82, "autocomplete", "off");
            builder.AddAttribute(83, "spellcheck", "false");
            builder.AddAttribute(84, "class", "flex-1 min-w-0 h-9 px-2.5 text-sm border border-input rounded-md bg-background text-foreground outline-none focus:border-ring focus:ring-2 focus:ring-ring/20 transition-colors font-mono");
            builder.AddAttribute(85, "value", _location);
            builder.AddAttribute(86, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLocationInput));
            builder.CloseElement();
            builder.OpenComponent<BbButton>(88);
            builder.AddComponentParameter(89, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(90, "Size", ButtonSize.Small);
            builder.AddComponentParameter(91, "Class", "h-9");
            builder.AddComponentParameter(92, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseAsync));
            builder.AddAttribute(93, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(94, "Browse…")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // The folder line only shows once the check yields a concrete target path.
            if (verdict.Folder is { } folder)
            {
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "text-xs text-muted-foreground leading-relaxed");
                builder.AddMarkupContent(97, "Creates: ");
                builder.OpenElement(98, "span");
                builder.AddAttribute(99, "class", "font-mono text-foreground break-all");
                builder.AddContent(100, folder);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "aria-live", "polite");
            // An error hides any warning, so at most one message shows, inside a polite live
            // region that announces it.
            if (verdict.Error is { } error)
            {
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "text-xs text-destructive leading-relaxed");
                builder.AddContent(105, error);
                builder.CloseElement();
            }
            else if (verdict.Warning is { } warning)
            {
                builder.OpenElement(106, "div");
                builder.AddAttribute(107, "class", "text-xs text-amber-800 bg-amber-50 rounded-md px-2.5 py-2 leading-relaxed");
                builder.AddContent(108, warning);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "flex items-center justify-between gap-2");
            builder.OpenComponent<BbButton>(112);
            builder.AddComponentParameter(113, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(114, "Size", ButtonSize.Small);
            builder.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            builder.AddAttribute(116, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(117);
                content.AddComponentParameter(118, "Name", "arrow-left");
                content.AddComponentParameter(119, "Size", 14);
                content.AddComponentParameter(120, "Class", "mr-1.5");
                content.CloseComponent();
                content.AddMarkupContent(121, "Back");
            }));
            builder.CloseComponent();
            builder.OpenComponent<BbButton>(123);
            builder.AddComponentParameter(124, "Variant", ButtonVariant.Default);
            builder.AddComponentParameter(125, "Size", ButtonSize.Small);
            // The button state follows the live verdict; CreateAsync checks the verdict again, so
            // a click that lands while it is disabled still does nothing.
            builder.AddComponentParameter(126, "Disabled", !verdict.CanCreate);
            builder.AddComponentParameter(127, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
            builder.AddAttribute(128, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(129, "Create project")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "tabindex", "0");
        builder.AddAttribute(133, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, FocusPanelAsync));
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Seed ONCE per open, so a re-render cannot stomp a field back to its suggestion: start at
        // the suggested location, on the template step — or straight on the location step with a
        // free name when a template was handed in.
        if (Open && !_wasOpen)
        {
            // A missing suggestion starts from an empty location rather than null, since the
            // inputs and the location check work on strings.
            _location = SuggestedLocation ?? "";
            _chosen = null;
            _name = "";
            // A template passed in skips the first step; Choose also fills in a suggested name.
            if (Template is { } template) Choose(template);
        }
        // Tracking the previous Open value makes only a closed-to-open change reseed; later
        // parameter sets while open keep what the user typed.
        _wasOpen = Open;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Resetting on close lets the next open take focus again; while open, the panel is focused
        // only once, so it does not pull focus away from the inputs on every render.
        if (!Open) { _focused = false; return; }
        if (_focused) return;
        _focused = true;
        await FocusPanelAsync();
    }

    private async Task FocusPanelAsync() => await _panel.FocusAsync();

    /// <summary>Picking a template suggests a fresh name in the current location.</summary>
    private void Choose(ProjectTemplate template)
    {
        _chosen = template;
        // The suggestion is the first free name for the template's default folder in the current
        // location; recording it here is what lets a later template pick or Browse replace it.
        if (_suggestedName is not null || _name.Length == 0)
            _name = _suggestedName = ProjectLocation.FreeName(_location, template.DefaultFolderName);
    }

    private void Back() => _chosen = null;    // location + name survive the round trip

    private void OnNameInput(ChangeEventArgs e)
    {
        _name = e.Value?.ToString() ?? "";
        // Off auto-fill only once the user actually DIVERGES from the suggestion; reverting to the
        // exact suggestion reclaims it.
        if (_name != _suggestedName) _suggestedName = null;
    }

    private void OnLocationInput(ChangeEventArgs e)
        => _location = e.Value?.ToString() ?? "";

    /// <summary>Natively browse for the parent folder; a still-suggested name moves to the first free one there.</summary>
    private async Task BrowseAsync()
    {
        // Expanded first so the existence check sees the real path; a typed location that does not
        // exist falls back to the suggested start folder.
        var current = ProjectLocation.Expand(_location);
        var picked = await FolderPicker.PickFolderAsync(
            "Choose where to create the project",
            Directory.Exists(current) ? current : SuggestedLocation);
        // Null and empty both count as cancel, so the location is only replaced by a real pick.
        if (string.IsNullOrEmpty(picked)) return;             // cancelled — keep the typed location
        _location = picked;
        // A name the user typed stays untouched; only an auto-filled one is recomputed so it stays
        // free in the new folder.
        if (_suggestedName is not null && _chosen is { } template)
            _name = _suggestedName = ProjectLocation.FreeName(_location, template.DefaultFolderName);
    }

    private async Task CreateAsync()
    {
        // The verdict's folder is what gets created, not the raw location, so the callback
        // receives the full target path.
        if (_chosen is not { } template || Verdict is not { CanCreate: true, Folder: { } folder }) return;
        await OnCreate.InvokeAsync((template, folder));
    }

    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        // Escape anywhere inside the overlay cancels, whichever step is showing.
        if (e.Key == "Escape") await OnCancel.InvokeAsync();
    }
}
