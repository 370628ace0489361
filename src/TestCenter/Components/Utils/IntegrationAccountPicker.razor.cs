using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Checklist of the open project's integrations, bound to a newline-separated string of selected
/// ids.
/// </summary>
public class IntegrationAccountPicker : ComponentBase
{
    [Inject] private ProjectManager Project { get; set; } = null!;

    [Parameter]
    public string Value { get; set; } = "";

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    private readonly LoopHandlers _loop = new();

    private IReadOnlyList<Integration> _integrations = Array.Empty<Integration>();
    private HashSet<string> _selected = new(StringComparer.Ordinal);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Shows a pointer to the integrations page when the project has none, or when no project
        // is open, and skips the list.
        if (_integrations.Count == 0)
        {
            builder.OpenComponent<BbAlert>(0);
            builder.AddComponentParameter(1, "Variant", AlertVariant.Default);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(3);
                alert.AddAttribute(4, "ChildContent", (RenderFragment)(description =>
                {
                    description.AddMarkupContent(5, "\n            No accounts are connected yet.\n            ");
                    description.OpenComponent<TextLink>(6);
                    description.AddComponentParameter(7, "Href", "/utils/integrations");
                    description.AddAttribute(8, "ChildContent", (RenderFragment)(link =>
                    {
                        link.AddContent(9, "Connect one");
                    }));
                    description.CloseComponent();
                    description.AddMarkupContent(10, "\n            under Extending → Integrations, then reopen this page.\n        ");
                }));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<ItemList>(11);
        builder.AddComponentParameter(12, "AriaLabel", "Accounts");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var integration in _integrations)
            {
                // Local copy so each row's lambdas capture this row's integration.
                var i = integration;
                var selected = _selected.Contains(i.Id);
                // The email subtitle is left out when it already serves as the title, so it isn't
                // shown twice.
                var subtitle = String.Equals(DisplayName(i), i.Account.Email, StringComparison.Ordinal) ? null : i.Account.Email;
                list.OpenComponent<ItemRow>(14);
                list.AddComponentParameter(15, "Title", DisplayName(i));
                list.AddComponentParameter(16, "Subtitle", subtitle);
                list.AddComponentParameter(17, "MonoSubtitle", true);
                list.AddComponentParameter(18, "Muted", !i.Enabled);
                list.AddAttribute(19, "Leading", (RenderFragment)(leading =>
                {
                    leading.OpenComponent<BbCheckbox>(20);
                    leading.AddComponentParameter(21, "Checked", selected);
                    leading.AddComponentParameter(22, "Disabled", !i.Enabled);
                    leading.AddComponentParameter(23, "AriaLabel", DisplayName(i));
                    leading.AddComponentParameter(24, "CheckedChanged",
                        EventCallback.Factory.Create<bool>(this, _loop.For<string, bool>(i.Id, ToggleAsync)));
                    leading.CloseComponent();
                }));
                list.AddAttribute(25, "Status", (RenderFragment)(status =>
                {
                    if (!i.Enabled)
                    {
                        status.OpenComponent<StatusMarker>(26);
                        status.AddComponentParameter(27, "Tone", StatusTone.Stopped);
                        status.AddComponentParameter(28, "Label", "disabled");
                        status.AddComponentParameter(29, "title", "Enable this account under Extending → Integrations to use it");
                        status.CloseComponent();
                    }
                }));
                list.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Reloads config and selection from the bound value on every parameter set, so local
        // toggles are replaced by whatever the parent passes back.
        _integrations = Project.Current == null
            ? Array.Empty<Integration>()
            : IntegrationsConfig.Load(Project.Current.FullPath).Integrations;
        // Newline-separated.
        _selected = new HashSet<string>(
            Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.Ordinal);
    }

    private async Task ToggleAsync(string id, bool on)
    {
        if (on)
            _selected.Add(id);
        else
            _selected.Remove(id);
        // Emits ids in integration order, not click order, and drops unknown ids; for example,
        // selecting b then a yields "a\nb".
        var ids = _integrations.Where(i => _selected.Contains(i.Id)).Select(i => i.Id);
        await ValueChanged.InvokeAsync(string.Join('\n', ids));
    }

    private static string DisplayName(Integration i)
    {
        // Falls back to the account email when the display name is empty or whitespace.
        return string.IsNullOrWhiteSpace(i.DisplayName) ? i.Account.Email : i.DisplayName;
    }
}
