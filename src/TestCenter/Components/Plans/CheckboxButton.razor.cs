using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Plans;

public partial class CheckboxButton : ComponentBase
{
  /// <summary>
  /// A box that is both checked and partial shows as checked; partial only counts when Checked is
  /// false.
  /// </summary>
  private string ColorClass => Checked || Partial ? "text-primary" : "text-muted-foreground";

  /// <summary>
  /// "mixed" is the ARIA value screen readers announce as partly checked, so the state matches the
  /// square-minus icon.
  /// </summary>
  private string AriaChecked => Checked ? "true" : Partial ? "mixed" : "false";

  private string IconName => Checked ? "square-check" : Partial ? "square-minus" : "square";

  /// <summary>
  /// Whether the box is checked. <para />
  /// Displays the <c>square-check</c> icon when <see langword="true"/>.
  /// </summary>
  [Parameter]
  public bool Checked { get; set; }

  /// <summary>
  /// Whether the box is partially checked. <para />
  /// Displays the <c>square-minus</c> icon when <see langword="true"/> and not checked,
  /// <c>square</c> when neither is set.
  /// </summary>
  [Parameter]
  public bool Partial { get; set; }

  [Parameter]
  public string? Title { get; set; }

  [Parameter]
  public string? Label { get; set; }

  [Parameter]
  public EventCallback<MouseEventArgs> OnToggle { get; set; }
}
