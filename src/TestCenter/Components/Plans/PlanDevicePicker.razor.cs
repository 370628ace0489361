using BridaVan.DesignSystem;
using BridaVan.Devices.Declarations;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Plans;

/// <summary>
/// Radio-style list of the device profiles the plan runs on. A click on a row reports that
/// profile's id through <see cref="OnSelect"/>; picks whose profile no longer exists are
/// listed with a button that reports them the same way.
/// </summary>
public partial class PlanDevicePicker : ComponentBase
{
  /// <summary>
  /// Reports the clicked id both for a row and for a missing pick's remove button; what the id
  /// toggles is up to the parent.
  /// </summary>
  [Parameter]
  public EventCallback<string> OnSelect { get; set; }

  /// <summary>All known device profiles, for resolving names and offering the choices.</summary>
  [Parameter, EditorRequired]
  public IReadOnlyList<Profile> Profiles { get; set; } = [];

  /// <summary>The selected profile ids. Empty = run on the default device.</summary>
  [Parameter, EditorRequired]
  public IReadOnlyList<string> Selected { get; set; } = [];

  /// <remarks>
  /// Supplies one click handler per row id.
  /// </remarks>
  private readonly LoopHandlers _loop = new();

  /// <summary>Reports one clicked profile id.</summary>
  private Task SelectAsync(string profileId)
    => OnSelect.InvokeAsync(profileId);
}
