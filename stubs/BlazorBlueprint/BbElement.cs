// Stand-in for BlazorBlueprint: the base of its components here. Each renders one plain HTML
// element carrying its own "bb-…" class, the Class passed and every unmatched attribute.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorBlueprint.Primitives
{
    public abstract partial class BbElement : ComponentBase
    {
        [Parameter] public string? Class { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

        protected virtual string Tag => "div";
        /// <summary>False leaves nothing in the page (closed menus, inactive tabs).</summary>
        protected virtual bool Visible => true;

        /// <summary>"bb-" and the kebab-cased type name: BbAlertTitle → bb-alert-title.</summary>
        protected virtual string Slot => "bb-" + Kebab().Replace(GetType().Name.Split('`')[0][2..], "-$1").ToLowerInvariant();

        /// <summary>Extra attributes of the element; sequence numbers 10 to 99.</summary>
        protected virtual void AddAttributes(RenderTreeBuilder b) { }
        protected virtual void AddContent(RenderTreeBuilder b) => b.AddContent(0, ChildContent);

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            if (!Visible) return;
            b.OpenElement(0, Tag);
            b.AddAttribute(1, "class", string.IsNullOrWhiteSpace(Class) ? Slot : $"{Slot} {Class}");
            AddAttributes(b);
            b.AddMultipleAttributes(100, AdditionalAttributes);
            b.OpenRegion(200);
            AddContent(b);
            b.CloseRegion();
            b.CloseElement();
        }

        protected static string Lower(Enum value) => value.ToString().ToLowerInvariant();

        [GeneratedRegex("(?<=.)([A-Z])")]
        private static partial Regex Kebab();
    }

    /// <summary>
    /// A component that opens and closes (menus, popovers, tooltips, dialogs, selects): the open state,
    /// bound through Open/OpenChanged when the caller gives them, cascaded to its trigger and content.
    /// </summary>
    public abstract class BbOpenRoot : BbElement
    {
        private bool? _lastOpen;
        [Parameter] public bool Open { get; set; }
        [Parameter] public EventCallback<bool> OpenChanged { get; set; }
        public bool IsOpen { get; private set; }

        protected override void OnParametersSet()
        {
            if (_lastOpen != Open) IsOpen = Open;
            _lastOpen = Open;
        }

        public virtual async Task SetOpenAsync(bool open)
        {
            if (open == IsOpen) return;
            IsOpen = open;
            await OpenChanged.InvokeAsync(open);
            StateHasChanged();
        }

        protected override void AddContent(RenderTreeBuilder b)
        {
            b.OpenComponent<CascadingValue<BbOpenRoot>>(0);
            b.AddComponentParameter(1, "Value", this);
            b.AddComponentParameter(2, "ChildContent", ChildContent);
            b.CloseComponent();
        }

        protected override void AddAttributes(RenderTreeBuilder b) => b.AddAttribute(10, "data-state", IsOpen ? "open" : "closed");
    }

    /// <summary>The part of an opening component that shows only while it is open.</summary>
    public abstract class BbOpenContent : BbElement
    {
        [CascadingParameter] public BbOpenRoot? Root { get; set; }
        protected override bool Visible => Root?.IsOpen ?? true;
    }

    /// <summary>The part that opens and closes its component on a click.</summary>
    public abstract class BbOpenTrigger : BbElement
    {
        [CascadingParameter] public BbOpenRoot? Root { get; set; }
        [Parameter] public bool AsChild { get; set; }
        protected override string Tag => AsChild ? "span" : "button";
        protected override void AddAttributes(RenderTreeBuilder b)
        {
            if (!AsChild) b.AddAttribute(10, "type", "button");
            b.AddAttribute(11, "aria-expanded", Root?.IsOpen == true ? "true" : "false");
            b.AddAttribute(12, "onclick", EventCallback.Factory.Create(this, () => Root?.SetOpenAsync(!Root.IsOpen) ?? Task.CompletedTask));
        }
    }
}
