using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// Full-page editor chrome: a breadcrumb header (the parent segment cancels), the title and an
/// optional description, a Blazor Blueprint tab strip (<see cref="BbTabs"/>), and a save/cancel
/// footer. Pressing Escape inside the editor cancels as well.
/// <para>
/// Tabs are <see cref="EditorTab"/> components placed in <see cref="ChildContent"/>; they register
/// with the editor through the cascaded instance. A tab's trigger shows an attention mark when the
/// tab has errors or is flagged as a warning, otherwise its optional count.
/// </para>
/// <para>
/// <see cref="OnSave"/> returns the validation errors; the editor keeps them, switches to the first
/// tab (in registration order) that has an error, and raises <see cref="ErrorsChanged"/> so fields can
/// look up their message through <see cref="ErrorFor"/>. Closing the editor is left to the caller.
/// </para>
/// <para>
/// Markup:
/// <code>
/// &lt;FullPageEditor Title="Edit bucket" Parent="Buckets &amp; Folders" OnCancel="Cancel" OnSave="SaveAsync"&gt;
///     &lt;EditorTab Id="general" Title="General"&gt;
///         &lt;input type="text" @bind="_draftCopy.Name" /&gt;
///     &lt;/EditorTab&gt;
/// &lt;/FullPageEditor&gt;
/// </code>
/// </para>
/// </summary>
public class FullPageEditor : ComponentBase, IDisposable
{
    /// <summary>Parent breadcrumb segment; clicking it cancels the editor.</summary>
    [Parameter, EditorRequired]
    public string Parent { get; set; } = "";

    /// <summary>The editor's title, also the breadcrumb's current segment.</summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    /// <summary>Optional description under the title.</summary>
    [Parameter]
    public string? Description { get; set; }

    /// <summary>The editor body — typically <see cref="EditorTab"/> components, which register as tab strip entries.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>Save action: persist the editor's current state and return the validation errors (empty on success), which the editor then shows.</summary>
    [Parameter, EditorRequired]
    public Func<Task<IReadOnlyList<EditorError>>> OnSave { get; set; } = () => Task.FromResult<IReadOnlyList<EditorError>>([]);

    /// <summary>Save button text.</summary>
    [Parameter]
    public string SaveText { get; set; } = "Save";

    /// <summary>Save button text while <see cref="OnSave"/> is running.</summary>
    [Parameter]
    public string SavingText { get; set; } = "Saving…";

    /// <summary>Cancel button text.</summary>
    [Parameter]
    public string CancelText { get; set; } = "Cancel";

    /// <summary>Cancel action — invoked by the cancel button, the parent breadcrumb and the Escape key.</summary>
    [Parameter, EditorRequired]
    public EventCallback OnCancel { get; set; }

    /// <summary>Whether the save button is enabled; defaults to <see langword="true"/>.</summary>
    [Parameter]
    public bool CanSave { get; set; } = true;

    /// <summary>Whether the save button is shown at all; defaults to <see langword="true"/>.</summary>
    [Parameter]
    public bool HasSave { get; set; } = true;

    /// <summary>Caller styling hooks, appended to the editor classes.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>Optional footer note.</summary>
    [Parameter]
    public RenderFragment? FooterNote { get; set; }

    /// <summary>The active tab id (<see langword="null"/> until a tab has registered).</summary>
    internal string? ActiveTab => _active;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The editor cascades itself so nested EditorTab components can register and fields can
        // call ErrorFor; IsFixed means children never re-subscribe when the editor re-renders.
        builder.OpenComponent<CascadingValue<FullPageEditor>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)this.RenderEditor);
        builder.CloseComponent();
    }

    private void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        // When Class is null this leaves a trailing space in the class string, which browsers
        // ignore.
        builder.AddAttribute(5, "class", "bridavan-editor " + this.Class);
        // The key handler sits on the outer div, so Escape pressed in any focused descendant
        // bubbles up here and cancels.
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, this.OnKeyDownAsync));

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "bridavan-editor__header");
        builder.OpenElement(9, "nav");
        builder.AddAttribute(10, "class", "bridavan-editor__crumbs");
        builder.AddAttribute(11, "aria-label", "Breadcrumb");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "bridavan-editor__crumb");
        // The parent breadcrumb is a button, not a link: clicking it runs the same cancel path as
        // the footer button and Escape.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.CancelAsync));
        builder.AddContent(16, this.Parent);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n                ");
        builder.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(18);
        builder.AddComponentParameter(19, "Name", "chevron-right");
        builder.AddComponentParameter(20, "Size", 14);
        builder.AddComponentParameter(21, "Class", "bridavan-editor__crumb-sep");
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\n                ");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "bridavan-editor__crumb-current");
        builder.AddAttribute(25, "aria-current", "page");
        builder.AddContent(26, this.Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n            ");
        builder.OpenElement(28, "h1");
        builder.AddAttribute(29, "class", "bridavan-editor__title");
        builder.AddContent(30, this.Title);
        builder.CloseElement();
        if (this.Description is { Length: > 0 })
        {
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "bridavan-editor__description");
            builder.AddContent(33, this.Description);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(34, "\n\n        ");

        builder.OpenComponent<BbTabs>(35);
        // Null until the first tab registers; the tab strip then has no selected value.
        builder.AddComponentParameter(36, "Value", this._active);
        // Selecting a tab only updates the active id; the event callback re-renders the editor
        // afterwards.
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, this.Select));
        builder.AddComponentParameter(38, "Class", "bridavan-editor__tabs");
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(tabsBuilder =>
        {
            // The trigger list is left out until a tab has registered, so an editor without tabs
            // shows only the body.
            if (this._tabs.Count > 0)
            {
                tabsBuilder.OpenComponent<BbTabsList>(40);
                tabsBuilder.AddComponentParameter(41, "Class", "bridavan-editor__tablist bridavan-tablist");
                tabsBuilder.AddComponentParameter(42, "Responsive", true);
                tabsBuilder.AddAttribute(43, "ChildContent", (RenderFragment)this.RenderTriggers);
                tabsBuilder.CloseComponent();
            }

            // The body sits inside BbTabs so each EditorTab in ChildContent can see the tab
            // context while it renders.
            tabsBuilder.OpenElement(54, "div");
            tabsBuilder.AddAttribute(55, "class", "bridavan-editor__body");
            tabsBuilder.AddContent(56, this.ChildContent);
            tabsBuilder.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(57, "\n\n        ");

        builder.OpenElement(58, "footer");
        builder.AddAttribute(59, "class", "bridavan-editor__footer");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "bridavan-editor__footer-actions");
        if (this.HasSave)
        {
            builder.OpenComponent<BusyButton>(62);
            // BusyButton receives SaveAsync itself, so its busy text covers both OnSave and the
            // error handling after it.
            builder.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create(this, this.SaveAsync));
            builder.AddComponentParameter(64, "BusyText", this.SavingText);
            builder.AddComponentParameter(65, "Disabled", !this.CanSave);
            builder.AddAttribute(66, "ChildContent", (RenderFragment)(saveBuilder => saveBuilder.AddContent(67, this.SaveText)));
            builder.CloseComponent();
        }

        builder.OpenComponent<BbButton>(68);
        builder.AddComponentParameter(69, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.CancelAsync));
        builder.AddAttribute(71, "ChildContent", (RenderFragment)(cancelBuilder => cancelBuilder.AddContent(72, this.CancelText)));
        builder.CloseComponent();
        builder.CloseElement();
        if (this.FooterNote != null)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "bridavan-editor__footer-note");
            builder.AddContent(75, this.FooterNote);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTriggers(RenderTreeBuilder builder)
    {
        foreach (EditorTab tab in this._tabs)
        {
            // Triggers follow the order of _tabs, which is registration order, not any order set
            // by the caller.
            builder.OpenComponent<BbTabsTrigger>(44);
            builder.AddComponentParameter(45, "Value", tab.Id);
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(triggerBuilder => this.RenderTriggerContent(triggerBuilder, tab)));
            builder.CloseComponent();
        }
    }

    private void RenderTriggerContent(RenderTreeBuilder builder, EditorTab tab)
    {
        builder.AddContent(47, tab.Title);
        // An error or a warning replaces the count: a tab never shows both the attention mark and
        // its count.
        if (this.HasError(tab.Id) || tab.Warning)
        {
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "bridavan-tablist__mark " + StatusTones.DotClass(StatusTone.Warning));
            builder.AddAttribute(50, "aria-label", "Needs attention");
            builder.CloseElement();
        }
        else if (tab.Count is int count)
        {
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "bridavan-tablist__count");
            builder.AddContent(53, count);
            builder.CloseElement();
        }
    }

    internal void Register(EditorTab tab)
    {
        this._tabs.Add(tab);
        // Only the first tab to register becomes active; later registrations leave the current
        // selection alone.
        this._active ??= tab.Id;
        // Registration happens while a tab is being initialised, so the editor must re-render
        // before the new trigger appears.
        this.StateHasChanged();
    }

    internal void Unregister(EditorTab tab)
    {
        // Skip the re-render during teardown: once the editor is disposed, or when the tab was
        // never registered, no state is changed.
        if (!this._tabs.Remove(tab) || this._disposed)
        {
            return;
        }

        if (this._active == tab.Id)
        {
            // When the active tab leaves, the first remaining tab becomes active, or null when
            // none are left.
            this._active = this._tabs.FirstOrDefault()?.Id;
        }

        this.StateHasChanged();
    }

    public void Dispose() => this._disposed = true;

    /// <summary>The error message registered for this field, if any.</summary>
    internal string? ErrorFor(string field) => this._errors.FirstOrDefault(e => e.Field == field)?.Message;

    private string? _active;
    private bool _disposed;
    /// <summary>
    /// Errors are matched to tabs by exact id comparison; an error with an unknown tab id flags no
    /// trigger.
    /// </summary>
    private bool HasError(string tab) => this._errors.Any(e => e.Tab == tab);
    private void Select(string tab) => this._active = tab;
    internal event Action? ErrorsChanged;

    private async Task SaveAsync()
    {
        IReadOnlyList<EditorError> errors = [];
        // Wrapping OnSave in an EventCallback with the delegate's own target makes the owning
        // component re-render after the save, as a normal event handler would.
        await EventCallback.Factory.Create(this.OnSave.Target ?? this, async () => errors = await this.OnSave()).InvokeAsync();
        // Each save replaces the whole error list, so errors fixed since the last save disappear.
        this._errors = errors;

        // Switch to the first tab that has an error (render order).
        if (this._tabs.FirstOrDefault(t => this.HasError(t.Id)) is { } failedTab)
        {
            // When no tab has an error, the active tab stays as it was.
            this._active = failedTab.Id;
        }

        // Fields subscribe here to read their messages through ErrorFor again; the editor raises
        // this after the new list is stored.
        this.ErrorsChanged?.Invoke();
        this.StateHasChanged();
    }

    private Task CancelAsync() => this.OnCancel.InvokeAsync();

    private readonly List<EditorTab> _tabs = [];
    private IReadOnlyList<EditorError> _errors = [];

    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        if (e.Key is "Escape")
        {
            await this.CancelAsync();
        }
    }
}
