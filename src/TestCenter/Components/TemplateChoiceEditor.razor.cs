using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DsFullPageEditor = BridaVan.DesignSystem.Components.FullPageEditor;

namespace BridaVan.TestCenter.Components
{
    /// <summary>
    /// Creating a project from a template: where it comes from.
    /// Picking a template leads to a second step, where you choose the
    /// location and the name. Both steps share one full-page editor:
    /// Back sits in its footer note, Create is its save — so each step
    /// has the same editor shape.
    /// </summary>
    public class TemplateChoiceEditor : ComponentBase
    {
        [Inject] private IFolderPicker FolderPicker { get; set; } = null!;
        private readonly LoopHandlers _loop = new();

        /// <summary>
        /// Defaults to ProjectTemplate.All. An empty list leaves step one with no rows and no way
        /// forward except Cancel.
        /// </summary>
        [Parameter] public IReadOnlyList<ProjectTemplate> Templates { get; set; } = ProjectTemplate.All;
        [Parameter] public ProjectTemplate? Template { get; set; }
        [Parameter] public string? SuggestedLocation { get; set; }
        [Parameter] public EventCallback<(ProjectTemplate Template, string Parent)> OnCreate { get; set; }
        [Parameter] public EventCallback OnCancel { get; set; }

        private string _name = "";
        private string _location = "";
        /// <summary>
        /// This is set on the first OnParametersSet so that the initial setup is not repeated.
        /// </summary>
        private bool _started;

        /// <summary>The template chosen in the first step; set → the second one.</summary>
        private ProjectTemplate? _chosen;

        /// <summary>
        /// The name BridaVan picked for the current _chosen — only while
        /// untouched. null → the user typed their own.
        /// </summary>
        private string? _suggestedName;

        /// <summary>
        /// This is recomputed on every access, with no caching. It holds no state of its own, so it
        /// always reflects the current _name and _location.
        /// </summary>
        private ProjectLocation.Verdict Verdict => ProjectLocation.Check(_name, _location);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The verdict is read once per render. That way CanSave, the "Creates:" line and the
            // error or warning all come from the same check.
            var verdict = Verdict;

            builder.OpenComponent<DsFullPageEditor>(0);
            builder.AddComponentParameter(1, "Parent", "Start");
            builder.AddComponentParameter(2, "Title",
                _chosen is null ? "Start from a template" : "Where should we create your project?");
            builder.AddComponentParameter(3, "Description",
                _chosen is null
                    ? "Choose what the new project starts with. Next, you choose where it goes."
                    : "From the " + _chosen.Name + " template. BridaVan creates a new folder for it.");
            builder.AddComponentParameter(4, "SaveText", "Create project");
            builder.AddComponentParameter(5, "SavingText", "Creating…");
            // Create stays disabled throughout step one, whatever the verdict says about the
            // untouched fields.
            builder.AddComponentParameter(6, "CanSave", _chosen is not null && verdict.CanCreate);
            builder.AddComponentParameter(7, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(SaveAsync));
            builder.AddComponentParameter(8, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
            // In step one this fragment renders nothing, since RenderFooterNote returns early.
            // Back appears only in step two.
            builder.AddComponentParameter(9, "FooterNote", new RenderFragment(RenderFooterNote));
            // The step is picked by _chosen alone. Setting it moves to the location form, and Back
            // clearing it returns to the list.
            builder.AddComponentParameter(10, "ChildContent", new RenderFragment(body =>
            {
                if (_chosen is null)
                    RenderTemplateList(body);
                else
                    RenderLocationForm(body, verdict);
            }));
            builder.CloseComponent();
        }

        private void RenderFooterNote(RenderTreeBuilder builder)
        {
            if (_chosen is null)
                return;

            builder.OpenComponent<BbButton>(0);
            builder.AddComponentParameter(1, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            builder.AddComponentParameter(3, "ChildContent", new RenderFragment(content =>
            {
                content.OpenComponent<LucideIcon>(0);
                content.AddComponentParameter(1, "Name", "arrow-left");
                content.AddComponentParameter(2, "Size", 14);
                content.AddComponentParameter(3, "Class", "mr-1.5");
                content.CloseComponent();
                content.AddContent(4, "Back");
            }));
            builder.CloseComponent();
        }

        private void RenderTemplateList(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ItemList>(0);
            builder.AddComponentParameter(1, "AriaLabel", "Templates");
            builder.AddComponentParameter(2, "ChildContent", new RenderFragment(list =>
            {
                foreach (var template in Templates)
                {
                    list.OpenComponent<ItemRow>(0);
                    list.AddComponentParameter(1, "Icon", template.Icon);
                    list.AddComponentParameter(2, "Title", template.Name);
                    list.AddComponentParameter(3, "Subtitle", template.Description);
                    // The row itself and its Use button both lead to Choose for this same
                    // template.
                    list.AddComponentParameter(4, "OnSelect",
                        EventCallback.Factory.Create(this, _loop.For(template, Choose)));
                    list.AddComponentParameter(5, "Class", "bridavan-template-choice");
                    list.AddComponentParameter(6, "Status", new RenderFragment(status =>
                    {
                        if (template.Badge is { } badge)
                        {
                            status.OpenComponent<BbBadge>(0);
                            status.AddComponentParameter(1, "Variant", BadgeVariant.Secondary);
                            status.AddAttribute(2, "data-template-badge", true);
                            status.AddComponentParameter(3, "ChildContent",
                                new RenderFragment(text => text.AddContent(0, badge)));
                            status.CloseComponent();
                        }
                    }));
                    list.AddComponentParameter(7, "Actions", new RenderFragment(actions =>
                    {
                        actions.OpenComponent<BbButton>(0);
                        actions.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
                        actions.AddComponentParameter(2, "Size", ButtonSize.Small);
                        actions.AddComponentParameter(3, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(template, Choose)));
                        actions.AddComponentParameter(4, "ChildContent",
                            new RenderFragment(text => text.AddContent(0, "Use")));
                        actions.CloseComponent();
                    }));
                    list.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private void RenderLocationForm(RenderTreeBuilder builder, ProjectLocation.Verdict verdict)
        {
            builder.OpenComponent<Section>(0);
            builder.AddComponentParameter(1, "Title", "Project");
            builder.AddComponentParameter(2, "ChildContent", new RenderFragment(section =>
            {
                // Project name
                section.OpenComponent<BbField>(0);
                section.AddComponentParameter(1, "ChildContent", new RenderFragment(field =>
                {
                    field.OpenComponent<BbFieldLabel>(0);
                    field.AddComponentParameter(1, "For", "template-project-name");
                    field.AddComponentParameter(2, "ChildContent",
                        new RenderFragment(text => text.AddContent(0, "Project name")));
                    field.CloseComponent();

                    field.OpenComponent<BbInput>(3);
                    field.AddComponentParameter(4, "Id", "template-project-name");
                    field.AddComponentParameter(5, "UpdateTiming", UpdateTiming.Immediate);
                    field.AddAttribute(6, "autocomplete", "off");
                    field.AddAttribute(7, "spellcheck", "false");
                    field.AddComponentParameter(8, "AriaLabel", "Project name");
                    field.AddComponentParameter(9, "Value", _name);
                    field.AddComponentParameter(10, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, OnNameChanged));
                    field.CloseComponent();
                }));
                section.CloseComponent();

                // Location
                section.OpenComponent<BbField>(2);
                section.AddComponentParameter(3, "ChildContent", new RenderFragment(field =>
                {
                    field.OpenComponent<BbFieldLabel>(0);
                    field.AddComponentParameter(1, "For", "template-project-location");
                    field.AddComponentParameter(2, "ChildContent",
                        new RenderFragment(text => text.AddContent(0, "Location")));
                    field.CloseComponent();

                    field.OpenElement(3, "div");
                    field.AddAttribute(4, "class", "flex items-center gap-2");

                    field.OpenComponent<CodeInput>(5);
                    field.AddComponentParameter(6, "Id", "template-project-location");
                    field.AddComponentParameter(7, "Class", "flex-1 min-w-0");
                    field.AddComponentParameter(8, "UpdateTiming", UpdateTiming.Immediate);
                    field.AddComponentParameter(9, "AriaLabel", "Location");
                    field.AddComponentParameter(10, "Value", _location);
                    field.AddComponentParameter(11, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, OnLocationChanged));
                    field.CloseComponent();

                    field.OpenComponent<BbButton>(12);
                    field.AddComponentParameter(13, "Variant", ButtonVariant.Outline);
                    field.AddComponentParameter(14, "Size", ButtonSize.Small);
                    field.AddComponentParameter(15, "Class", "h-9");
                    field.AddComponentParameter(16, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, BrowseAsync));
                    field.AddComponentParameter(17, "ChildContent",
                        new RenderFragment(text => text.AddMarkupContent(0, "Browse…")));
                    field.CloseComponent();

                    field.CloseElement();
                }));
                section.CloseComponent();

                // Where the project ends up.
                if (verdict.Folder is { } folder)
                {
                    section.OpenElement(4, "div");
                    section.AddAttribute(5, "class", "text-xs text-muted-foreground leading-relaxed");
                    section.AddMarkupContent(6, "Creates: ");
                    section.OpenElement(7, "span");
                    section.AddAttribute(8, "class", "font-mono text-foreground break-all");
                    section.AddContent(9, folder);
                    section.CloseElement();
                    section.CloseElement();
                }

                // The live region is always rendered, even when empty. Screen readers then
                // announce an error or warning when it appears, rather than missing a region that
                // is created together with its text.
                section.OpenElement(10, "div");
                section.AddAttribute(11, "aria-live", "polite");
                // An error takes precedence, so a warning is shown only when there is no error.
                if (verdict.Error is { } error)
                {
                    section.OpenComponent<BbFieldError>(12);
                    section.AddComponentParameter(13, "ChildContent",
                        new RenderFragment(text => text.AddContent(0, error)));
                    section.CloseComponent();
                }
                else if (verdict.Warning is { } warning)
                {
                    section.OpenComponent<BbAlert>(14);
                    section.AddComponentParameter(15, "Variant", AlertVariant.Warning);
                    section.AddComponentParameter(16, "ChildContent", new RenderFragment(alert =>
                    {
                        alert.OpenComponent<BbAlertDescription>(0);
                        alert.AddComponentParameter(1, "ChildContent",
                            new RenderFragment(text => text.AddContent(0, warning)));
                        alert.CloseComponent();
                    }));
                    section.CloseComponent();
                }
                section.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Blazor calls this again whenever the parent re-renders. The _started guard makes the
        /// setup run only once. Without it, every parent render would reset the location to
        /// SuggestedLocation and re-run Choose, dropping whatever the user typed.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (_started)
                return;

            _started = true;
            // The location is set before Choose runs, because FreeName builds the suggested name
            // from the current _location.
            _location = SuggestedLocation ?? "";

            // From the project list's + New project: the template was
            // already picked there. Second step right away.
            if (Template is { } template)
                Choose(template);
        }

        /// <summary>
        /// This always overwrites _name, even one the user typed. Going Back and choosing again,
        /// including the same template, therefore discards a custom name and tracks the new
        /// suggestion again.
        /// </summary>
        private void Choose(ProjectTemplate template)
        {
            _chosen = template;
            _name = _suggestedName = ProjectLocation.FreeName(_location, template.DefaultFolderName);
        }

        /// <summary>
        /// Only the chosen template is cleared. _name, _location and _suggestedName survive, but
        /// choosing again will replace the name.
        /// </summary>
        private void Back() => _chosen = null;

        /// <summary>
        /// A null value from the input is stored as "" so that Verdict and FreeName never see null.
        /// </summary>
        private void OnNameChanged(string value)
        {
            _name = value ?? "";

            // Typed over the picked name → the field counts as touched.
            if (_name != _suggestedName)
                _suggestedName = null;
        }

        /// <summary>
        /// Typing a location does not refresh the suggested name; only a folder picked through
        /// Browse does. A name suggested for one folder can therefore be kept for a typed path that
        /// has no free-name check.
        /// </summary>
        private void OnLocationChanged(string value) => _location = value ?? "";

        /// <summary>
        /// The picker opens at the typed location once it is expanded and exists on disk. Otherwise
        /// it falls back to SuggestedLocation, which may itself be null.
        /// </summary>
        private async Task BrowseAsync()
        {
            var expanded = ProjectLocation.Expand(_location);
            var picked = await FolderPicker.PickFolderAsync(
                "Choose where to create the project",
                Directory.Exists(expanded) ? expanded : SuggestedLocation);

            // A null or empty result counts as a cancelled dialog. Location and name are left as
            // they were.
            if (string.IsNullOrEmpty(picked))
                return;

            _location = picked;

            // The name still follows the location.
            if (_suggestedName is not null && _chosen is { } template)
                _name = _suggestedName = ProjectLocation.FreeName(_location, template.DefaultFolderName);
        }

        private async Task<IReadOnlyList<EditorError>> SaveAsync()
        {
            // Checks the verdict again rather than relying on CanSave, because the name or
            // location may have changed since the last render. The folder handed to OnCreate is
            // the verdict's Folder, not the raw _location text. Nothing is invoked when the check
            // fails, and an empty error list is always returned.
            if (_chosen is { } template && Verdict is { CanCreate: true, Folder: { } folder })
                await OnCreate.InvokeAsync((template, folder));

            return [];
        }
    }
}
