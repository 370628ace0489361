namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// How a click extends the selection.
/// </summary>
public enum SelectionModifier {
	/// <summary>Replace the selection with the clicked row alone.</summary>
	None,
	/// <summary>Add or remove the clicked row (ctrl).</summary>
	Toggle,
	/// <summary>Extend the selection to the clicked row (shift).</summary>
	Range,
	/// <summary>The words the plan editors use: Plain for None, Ctrl for Toggle, Shift for Range.</summary>
	Plain = None,
	Ctrl = Toggle,
	Shift = Range
}
