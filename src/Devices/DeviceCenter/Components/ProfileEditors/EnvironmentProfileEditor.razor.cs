using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Components.ProfileFields;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Edits an ordered list of device ids. The order in _members is the order passed to the draft, and
/// the up/down buttons only change that order.
/// </summary>
public class EnvironmentProfileEditor : ProfileEditorBase
{
    [Inject] private DeviceProfileService DeviceProfiles { get; set; } = default!;

    private readonly LoopHandlers _loop = new();

    /// <summary>
    /// Holds device ids, not profiles, so a member whose profile was deleted stays in the list and
    /// renders with a "(missing)" label.
    /// </summary>
    private List<string> _members = new();

    /// <summary>
    /// Renders nothing in place. The content goes into the SectionOutlet with this name, which the
    /// surrounding page owns.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "bridavan-device-editor-connection");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderGroup);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers carry on across RenderMembers and RenderJoinable (3–71). Each call site
    /// must keep a fixed, unique number so the renderer can diff rows; renumbering any of them
    /// forces rows to be rebuilt.
    /// </summary>
    private void RenderGroup(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex flex-col gap-2");

        builder.OpenComponent<GroupHeading>(5);
        builder.AddComponentParameter(6, "Text", "Devices, in order");
        builder.CloseComponent();

        // This hint depends only on what can be grouped. Existing members still render below it,
        // even if none of them are available any more.
        if (Available().Count == 0)
        {
            builder.AddMarkupContent(7, "<p class=\"text-xs text-muted-foreground\">Add the devices first, then group them here.</p>");
        }

        if (_members.Count > 0)
        {
            builder.OpenComponent<ItemList>(8);
            builder.AddComponentParameter(9, "AriaLabel", "Devices in this group");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)RenderMembers);
            builder.CloseComponent();
        }

        // Leaves out current members, so the "Add" buttons cannot put the same id into the list
        // twice. The list is built once here and captured, so the rows match this render.
        var joinable = Available().Where(d => !_members.Contains(d.Id)).ToList();
        if (joinable.Count > 0)
        {
            builder.OpenComponent<GroupHeading>(52);
            builder.AddComponentParameter(53, "Text", "Add to the group");
            builder.CloseComponent();
            builder.AddMarkupContent(54, "\n");
            builder.OpenComponent<ItemList>(55);
            builder.AddComponentParameter(56, "AriaLabel", "Devices that can join");
            builder.AddAttribute(57, "ChildContent", (RenderFragment)(list => RenderJoinable(list, joinable)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderMembers(RenderTreeBuilder builder)
    {
        foreach (var id in _members)
        {
            // IndexOf returns the first match. If the loaded members hold a duplicate id, both
            // rows show the same number and their buttons act on the first copy.
            var index = _members.IndexOf(id);
            builder.OpenComponent<ItemRow>(11);
            builder.AddComponentParameter(12, "Title", NameOf(id));
            builder.AddAttribute(13, "Leading", (RenderFragment)(leading =>
            {
                leading.OpenElement(14, "span");
                leading.AddAttribute(15, "class", "w-5 text-xs text-muted-foreground tabular-nums");
                // Shown 1-based, so the first member reads "1".
                leading.AddContent(16, index + 1);
                leading.CloseElement();
            }));
            builder.AddAttribute(17, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<BbButton>(18);
                actions.AddComponentParameter(19, "Variant", ButtonVariant.Ghost);
                actions.AddComponentParameter(20, "Size", ButtonSize.IconSmall);
                actions.AddComponentParameter(21, "title", "Move up");
                actions.AddComponentParameter(22, "AriaLabel", "Move up");
                // The first row cannot move up; Move also ignores out-of-range targets.
                actions.AddComponentParameter(23, "Disabled", index == 0);
                // The id is bound through _loop, so each button acts on its own row's id rather
                // than on the loop variable.
                actions.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(id, MoveUp)));
                actions.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LucideIcon>(26);
                    content.AddComponentParameter(27, "Name", "chevron-up");
                    content.AddComponentParameter(28, "Size", 13);
                    content.CloseComponent();
                }));
                actions.CloseComponent();
                actions.AddMarkupContent(29, "\n");

                actions.OpenComponent<BbButton>(30);
                actions.AddComponentParameter(31, "Variant", ButtonVariant.Ghost);
                actions.AddComponentParameter(32, "Size", ButtonSize.IconSmall);
                actions.AddComponentParameter(33, "title", "Move down");
                actions.AddComponentParameter(34, "AriaLabel", "Move down");
                // The last row cannot move down. With a single member, both arrows are disabled.
                actions.AddComponentParameter(35, "Disabled", index == _members.Count - 1);
                actions.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(id, MoveDown)));
                actions.AddAttribute(37, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LucideIcon>(38);
                    content.AddComponentParameter(39, "Name", "chevron-down");
                    content.AddComponentParameter(40, "Size", 13);
                    content.CloseComponent();
                }));
                actions.CloseComponent();
                actions.AddMarkupContent(41, "\n");

                actions.OpenComponent<BbButton>(42);
                actions.AddComponentParameter(43, "Variant", ButtonVariant.Ghost);
                actions.AddComponentParameter(44, "Size", ButtonSize.IconSmall);
                actions.AddComponentParameter(45, "title", "Leave out");
                actions.AddComponentParameter(46, "AriaLabel", "Leave out");
                actions.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(id, Leave)));
                actions.AddAttribute(48, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LucideIcon>(49);
                    content.AddComponentParameter(50, "Name", "x");
                    content.AddComponentParameter(51, "Size", 13);
                    content.CloseComponent();
                }));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    private void RenderJoinable(RenderTreeBuilder builder, List<DeviceProfile> joinable)
    {
        foreach (var device in joinable)
        {
            var id = device.Id;
            builder.OpenComponent<ItemRow>(58);
            builder.AddComponentParameter(59, "Title", device.Name);
            builder.AddComponentParameter(60, "Muted", true);
            builder.AddAttribute(61, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<BbButton>(62);
                actions.AddComponentParameter(63, "Variant", ButtonVariant.Outline);
                actions.AddComponentParameter(64, "Size", ButtonSize.Small);
                actions.AddComponentParameter(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(id, Join)));
                actions.AddComponentParameter(66, "AriaLabel", "Add " + device.Name);
                actions.AddAttribute(67, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LucideIcon>(68);
                    content.AddComponentParameter(69, "Name", "plus");
                    content.AddComponentParameter(70, "Size", 13);
                    content.CloseComponent();
                    content.AddMarkupContent(71, " Add");
                }));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Only an EnvironmentProfile seeds the list. Any other initial profile leaves it empty. The
    /// list is copied, so edits do not touch the initial profile.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Initial is EnvironmentProfile em)
        {
            _members = em.Members.ToList();
        }
    }

    /// <summary>
    /// Only DeviceProfile entries whose client is not a CompanionClientSpec can be grouped. The
    /// list is re-queried on every call, so it follows changes in the service.
    /// </summary>
    private List<DeviceProfile> Available()
    {
        return DeviceProfiles.Profiles.OfType<DeviceProfile>()
            .Where(p => p.Client is not CompanionClientSpec).ToList();
    }

    private string NameOf(string id)
    {
        var p = DeviceProfiles.FindById(id);
        // A missing profile falls back to its id, so the row is never left without a title.
        return p is null ? $"{id} (missing)" : p.Name;
    }

    private void MoveUp(string id) => Move(id, -1);
    private void MoveDown(string id) => Move(id, 1);
    private void Leave(string id) => _members.Remove(id);
    private void Join(string id) => _members.Add(id);

    /// <summary>
    /// Swaps by removing and reinserting. For example, with [a,b,c], Move(b,1) gives i=1, j=2 and
    /// the result [a,c,b]. When the target is out of range, the list is left unchanged.
    /// </summary>
    private void Move(string id, int by)
    {
        var i = _members.IndexOf(id);
        var j = i + by;
        if (j < 0 || j >= _members.Count) return;
        _members.RemoveAt(i);
        _members.Insert(j, id);
    }

    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt)
    {
        // FindById is passed so the draft can resolve member ids itself. The result reports
        // problems instead of this editor checking them first.
        return DeviceDrafts.Environment(Identity(id, name, description, devicePrompt, null), _members, DeviceProfiles.FindById);
    }
}
