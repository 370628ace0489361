using BridaVan.DeviceCenter.Components.ProfileFields;
using BridaVan.Drivers.AgentOS.Profiles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components.ProfileEditors;

public class MultiComputerProfileEditor : ProfileEditorBase
{
    /// <summary>
    /// Starts with two empty rows for a new profile; OnInitialized replaces them when editing.
    /// </summary>
    private List<MultiComputerFields.ComputerRow> _computers = NewRows();

    private static List<MultiComputerFields.ComputerRow> NewRows() =>
        [new MultiComputerFields.ComputerRow(), new MultiComputerFields.ComputerRow()];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MultiComputerFields>(0);
        builder.AddComponentParameter(1, "Rows", _computers);
        // The child edits the row objects in place, so this callback only needs to re-render.
        builder.AddComponentParameter(2, "RowsChanged", EventCallback.Factory.Create(this, StateHasChanged));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        if (Initial is MultiComputerProfile m)
            _computers = m.Computers.Select(c => new MultiComputerFields.ComputerRow { Name = c.Name, Host = c.Host, Port = c.Port, Display = c.Display }).ToList();
    }

    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt)
    {
        var profile = new MultiComputerProfile
        {
            Id = id, Name = name,
            Description = Trimmed(description),
            DevicePrompt = Trimmed(devicePrompt),
            Icon = Icon("network"),
            Computers = _computers.Select(row => new ComputerRef
            {
                Name = row.Name.Trim(),
                Host = row.Host.Trim(),
                Port = row.Port,
                Display = row.Display,
            }).ToList(),
        };

        // Runs before Validate so a blank host gets this specific message; a host of only spaces
        // is blank after the Trim above.
        if (profile.Computers.Any(c => c.Host.Length == 0))
            return ProfileBuildResult.Fail("Every computer needs a host.");
        var problems = profile.Validate();
        // A null result from Validate counts as no problems.
        if (problems is { Count: > 0 })
            return ProfileBuildResult.Fail(string.Join(" ", problems));
        return ProfileBuildResult.Ok(profile);
    }
}
