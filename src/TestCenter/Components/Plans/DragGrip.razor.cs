using BlazorBlueprint.Icons.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Plans;

/// <summary>
/// The reorder handle beside a plan row: a draggable grip when <see cref="Visible"/>,
/// otherwise a plain spacer that keeps the names aligned.
/// </summary>
public partial class DragGrip : ComponentBase
{
  /// <summary>Whether the grip shows and the row can be dragged.</summary>
  [Parameter, EditorRequired]
  public bool Visible { get; set; }

  /// <summary>The drag started — reports this row's entry.</summary>
  [Parameter]
  public EventCallback<string> OnDragStart { get; set; }

  /// <summary>The drag ended.</summary>
  [Parameter]
  public EventCallback OnDragEnd { get; set; }

  /// <summary>This row's plan entry.</summary>
  [Parameter, EditorRequired]
  public string Entry { get; set; } = "";
}
