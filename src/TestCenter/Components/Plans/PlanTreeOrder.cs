using System.IO;
using BridaVan.Operations.Run.Engine;
using BridaVan.TestCenter.Domain;

namespace BridaVan.TestCenter.Components.Plans;

/// <summary>
/// The order the plan's checked items are listed in on the Run page — the tree's order.
/// </summary>
public static class PlanTreeOrder
{
  /// <summary>
  /// The suite's entries in tree order: the root <i>folder's</i> entry first, then every
  /// folder entry and runnable file's, folders listed before their contents. Special files
  /// and unsupported file types aren't entries. Pure data.
  /// </summary>
  public static IReadOnlyList<string> Of(Folder testsRoot)
  {
    // The root's own entry goes first because Walk adds entries only for the folders it finds
    // beneath a folder, never for the folder it is given.
    var order = new List<string> { FolderEntry(testsRoot) };
    Walk(testsRoot, order, selected: null);
    return order;
  }

  /// <summary>
  /// The order the checked items appear as the Run page renders them: <see cref="Of" />
  /// re-ordered so that, within a folder, picked nodes follow <paramref name="selected"/>'s
  /// order among their own places and unpicked ones keep their places.
  /// Pure data: <paramref name="selected"/> is untouched.
  /// </summary>
  public static IReadOnlyList<string> AsDisplayed(Folder testsRoot, IReadOnlyList<string> selected)
  {
    var order = new List<string> { FolderEntry(testsRoot) };
    Walk(testsRoot, order, selected);
    return order;
  }

  /// <summary>
  /// One folder's nodes, the picked ones re-sorted among the places picked nodes hold, in
  /// <paramref name="selected"/>'s order; unpicked ones keep their places. Pure data:
  /// <paramref name="selected"/> is untouched.
  /// </summary>
  public static IReadOnlyList<Node> DisplayNodes(Folder folder, IReadOnlyList<string> selected)
  {
    var nodes = folder.Nodes;
    var picked = new List<int>();
    var keyed = new List<(Node Node, int Key)>();
    for (var i = 0; i < nodes.Count; i++)
    {
      if (OrderKey(nodes[i], selected) is not { } key)
        continue;
      picked.Add(i);
      keyed.Add((nodes[i], key));
    }
    // Nothing picked returns the folder's own list, so Walk then follows plain tree order.
    if (keyed.Count == 0)
      return nodes;
    // List.Sort is unstable, but keys never tie: each key is a distinct index into selected only
    // if two nodes can't match the same pick, which distinct entries with folder prefixes ending
    // in '/' ensure.
    keyed.Sort(static (a, b) => a.Key.CompareTo(b.Key));
    var ordered = nodes.ToArray();
    // Picked nodes refill only the slots picked nodes held, in key order. With nodes [a, b, c], a
    // and c picked and selected = [c, a], the result is [c, b, a].
    for (var pick = 0; pick < picked.Count; pick++)
      ordered[picked[pick]] = keyed[pick].Node;
    return ordered;
  }

  /// <summary>
  /// Where a node sorts under <paramref name="selected"/>'s order (the index of the first
  /// matching pick), <c>null</c> when nothing under it is picked. A file competes on its own
  /// entry, a folder on its own <i>and</i> everything beneath it.
  /// </summary>
  private static int? OrderKey(Node node, IReadOnlyList<string> selected)
  {
    var entry = EntryFor(node);
    if (entry is null)
      return null;
    // Only a folder entry ends in '/', so only folders match picks beneath them.
    var isFolder = entry.EndsWith('/');
    for (var i = 0; i < selected.Count; i++)
    {
      var pick = selected[i];
      // The trailing slash keeps "a/b/" from matching a pick under "a/bc/". For a folder, a pick
      // anywhere inside gives the folder that pick's key, so the folder moves with its
      // earliest-picked content.
      if (string.Equals(pick, entry, StringComparison.Ordinal)
        || (isFolder && pick.StartsWith(entry, StringComparison.Ordinal)))
        return i;
    }
    return null;
  }

  /// <summary>
  /// A node's plan entry: its <see cref="Node.RelativePath"/> for a runnable file, the
  /// trailing-slash form for a <i>folder</i>. <c>null</c> for a node neither a runnable
  /// file nor a folder.
  /// </summary>
  public static string? EntryFor(Node node) => node switch
  {
    Folder folder => FolderEntry(folder),
    BridaVan.TestCenter.Domain.File file when IsSelectable(file) => file.RelativePath,
    _ => null,
  };

  /// <summary>A folder's entry form: its <see cref="Node.RelativePath"/> plus the trailing slash.</summary>
  public static string FolderEntry(Folder folder) => folder.RelativePath + "/";

  /// <summary>
  /// Whether a file is a runnable test case: a known test extension, and not one of the
  /// special files read beside the tests.
  /// </summary>
  public static bool IsSelectable(BridaVan.TestCenter.Domain.File file) =>
    TestTree.TestExtensions.Contains(Path.GetExtension(file.Name))
    && !TestTree.SpecialStems.Contains(Path.GetFileNameWithoutExtension(file.Name));

  private static void Walk(Folder folder, List<string> order, IReadOnlyList<string>? selected)
  {
    // Re-sorting happens per folder, so a node never leaves its folder, and a folder's contents
    // stay together right after its entry.
    foreach (var node in selected is null ? folder.Nodes : DisplayNodes(folder, selected))
    {
      if (node is Folder subFolder)
      {
        order.Add(FolderEntry(subFolder));
        Walk(subFolder, order, selected);
      }
      else if (node is BridaVan.TestCenter.Domain.File file && IsSelectable(file))
      {
        order.Add(file.RelativePath);
      }
    }
  }
}
