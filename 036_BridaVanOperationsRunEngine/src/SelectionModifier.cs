namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// How a click changes the current selection: replace it, toggle one item, or extend a range.
/// </summary>
public enum SelectionModifier
{
  None,
  Toggle,
  Range
}
