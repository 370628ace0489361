using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The one definition of what the plan selection <i>means</i>: the list of workflow files and
/// folders chosen to run.
///
/// <para>
/// A folder's key ends in <c>/</c> and stands for everything under it. Selecting the last
/// file of a folder collapses the folder's run into its key, and deselecting anything under a
/// folder's key expands the folder into the rest of it.
/// </para>
/// </summary>
public static class PlanSelection
{
    const char FolderMark = '/';
    /// <summary>
    /// This is passed as the dropped entry when a folder is expanded without removing anything.
    /// Because it is empty, it never equals a child key.
    /// </summary>
    const string NothingDropped = "";

    /// <summary>
    /// The selection after <paramref name="gesture" />.
    ///
    /// <para>
    /// A range gesture with an anchor sets the run between the anchor and the entry; any other
    /// gesture toggles the entry. An empty result is a valid result.
    /// </para>
    /// </summary>
    /// <param name="entries">The selection as it stands.</param>
    /// <param name="treeOrder">The tree's walk order, folders included: the listing's order.</param>
    /// <param name="gesture">The gesture, which is about this one entry.</param>
    /// <param name="anchor">The entry a range starts from, if any.</param>
    /// <param name="rowOrder">
    /// The order the <i>rows</i> are drawn in, which is not always the listing's.
    /// </param>
    public static IReadOnlyList<string> Apply(
        IReadOnlyList<string> entries,
        IReadOnlyList<string> treeOrder,
        SelectionGesture gesture,
        string? anchor,
        IReadOnlyList<string>? rowOrder = null)
        => gesture.Modifier == SelectionModifier.Range && anchor is not null
            ? ApplyRange(entries, treeOrder, anchor, gesture.Entry, rowOrder)
            : Toggle(entries, treeOrder, gesture.Entry);

    /// <summary>
    /// The selection after the folder's own click: a folder the selection already covers is
    /// expanded one level, so its children stand in its place; a folder partly selected has
    /// its entries dropped; otherwise the whole folder is selected.
    /// </summary>
    /// <param name="entries">The selection as it stands.</param>
    /// <param name="treeOrder">The tree's walk order, folders included.</param>
    /// <param name="folder">The folder clicked, its key ending in <c>/</c>.</param>
    public static IReadOnlyList<string> CycleFolder(
        IReadOnlyList<string> entries,
        IReadOnlyList<string> treeOrder,
        string folder)
    {
        if (IsSelected(entries, folder))
            return ListTheFolders(entries, treeOrder, folder);
        // The folder is not covered but some of its files are, so the click clears the folder's
        // whole block instead of filling it in.
        if (Coverage(entries, treeOrder, folder).Selected > 0)
        {
            var dropped = entries.ToList();
            RemoveBlock(dropped, folder);
            return dropped;
        }
        return Set(entries, treeOrder, folder, true);
    }

    // Expands every folder covering the folder, outermost first, and then the folder itself,
    // one level each.
    static IReadOnlyList<string> ListTheFolders(
        IReadOnlyList<string> entries,
        IReadOnlyList<string> treeOrder,
        string folder)
    {
        var list = entries.ToList();
        // The outermost covering folder is looked up again on every pass, because expanding one
        // level can leave a nested folder key that still covers the clicked folder.
        while (OutermostCoveringFolder(list, folder) is { } covering)
            ReplaceFolderByItsRemainder(list, treeOrder, covering, NothingDropped);
        // The folder's own key may be in the list on its own, or may have been kept by an outer
        // expansion. Either way it is expanded one level too, so that its children stand in its
        // place.
        if (list.Contains(folder))
            ReplaceFolderByItsRemainder(list, treeOrder, folder, NothingDropped);
        return list;
    }

    /// <summary>
    /// <i>Toggle</i>, the gesture's default reading: flips the entry between selected and not,
    /// a folder's key over it counting as selecting it.
    /// </summary>
    public static IReadOnlyList<string> Toggle(
        IReadOnlyList<string> entries,
        IReadOnlyList<string> treeOrder,
        string entry)
        => Set(entries, treeOrder, entry, !IsSelected(entries, entry));

    /// <summary>
    /// Shift-held: the run between the anchor and the target, endpoints included, taken from
    /// the order the rows are <b>drawn</b> in (<paramref name="rowOrder" />) where given, and
    /// from the tree's order otherwise.
    ///
    /// <para>
    /// Every entry of the run is set to what the target's own click would have set. An anchor
    /// or target outside the order falls back to toggling the target.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> ApplyRange(
        IReadOnlyList<string> entries,
        IReadOnlyList<string> treeOrder,
        string anchor,
        string target,
        IReadOnlyList<string>? rowOrder = null)
    {
        var order = rowOrder ?? treeOrder;
        var a = IndexOf(order, anchor);
        var b = IndexOf(order, target);
        // Either end missing from the order leaves no run to take, so the gesture acts as a plain
        // click on the target.
        if (a < 0 || b < 0)
            return Toggle(entries, treeOrder, target);
        // The direction comes from the target alone, read before the loop, so every entry in the
        // run gets the same value even where some were already in that state.
        var selected = !IsSelected(entries, target);
        var (from, to) = a <= b ? (a, b) : (b, a);
        var list = entries;
        // Each step feeds the previous result back into Set, so a folder collapsed or expanded
        // earlier in the run is seen by the later steps. Set always ranks by treeOrder, even when
        // the run was cut from rowOrder.
        for (var i = from; i <= to; ++i)
            list = Set(list, treeOrder, order[i], selected);
        return list;
    }

    /// <summary>
    /// The selection after a gesture defined by the result alone (<i>select</i> or
    /// <i>deselect</i>).
    /// </summary>
    public static IReadOnlyList<string> Set(
        IReadOnlyList<string> entries,
        IReadOnlyList<string> treeOrder,
        string entry,
        bool selected)
    {
        var list = entries.ToList();
        // A no-op still returns a fresh copy, never the caller's list.
        if (selected == IsSelected(list, entry))
            return list;
        if (selected)
        {
            Select(list, treeOrder, entry);
            return list;
        }
        // A folder covering the entry is expanded into the rest of it; with none, the entry's
        // own block is removed.
        if (OutermostCoveringFolder(list, entry) is not { } folder)
        {
            RemoveBlock(list, entry);
            return list;
        }
        ReplaceFolderByItsRemainder(list, treeOrder, folder, entry);
        return list;
    }

    /// <summary>Whether the entry is selected, by its own key or by a folder's key over it.</summary>
    public static bool IsSelected(IReadOnlyList<string> entries, string entry)
        => entries.Any(e => string.Equals(e, entry, StringComparison.Ordinal) || Covers(e, entry));

    /// <summary>How much of the folder the selection covers, the files counted from <paramref name="treeOrder" />.</summary>
    public static FolderCoverage Coverage(
        IReadOnlyList<string> entries,
        IReadOnlyList<string> treeOrder,
        string folder)
    {
        var selected = 0;
        var total = 0;
        foreach (var entry in treeOrder)
        {
            if (!IsFileUnder(folder, entry))
                continue;
            ++total;
            if (IsSelected(entries, entry))
                ++selected;
        }
        return new(selected, total);
    }

    // Inserts the entry at its rank in the tree order and, where that completes its parent
    // folder, collapses the folder's run into its key. An entry without a rank sorts last.
    static void Select(List<string> list, IReadOnlyList<string> treeOrder, string entry)
    {
        // The entry's existing block is cleared first, so selecting a folder replaces the entries
        // under it rather than keeping them alongside its key.
        RemoveBlock(list, entry);
        InsertInTreeOrder(list, treeOrder, entry);
        // Only the direct parent is checked, so a completed parent does not in turn collapse its
        // own parent here.
        Collapse(list, treeOrder, ParentFolder(entry, treeOrder));
    }

    static void InsertInTreeOrder(List<string> list, IReadOnlyList<string> treeOrder, string entry)
    {
        var rank = Rank(treeOrder, entry);
        for (var i = 0; i < list.Count; ++i)
            if (Rank(treeOrder, list[i]) > rank)
            {
                list.Insert(i, entry);
                return;
            }
        list.Add(entry);
    }

    static void Collapse(List<string> list, IReadOnlyList<string> treeOrder, string? folder)
    {
        // A folder whose key is already present has nothing left to collapse into.
        if (folder is null || list.Contains(folder))
            return;
        // Only a folder whose files are all selected collapses: its key would otherwise
        // select files that were never asked for.
        var coverage = Coverage(list, treeOrder, folder);
        // A folder with no files in the walk never collapses, even though zero of zero counts as
        // covered.
        if (coverage.Total == 0 || coverage.Selected < coverage.Total)
            return;
        // The folder takes the place of its run's first entry, so nothing else moves; a run
        // found out of tree order keeps its entries and gets the folder after them.
        var indices = PlanOrdering.BlockIndices(list, folder);
        if (indices.Count == 0)
            return;
        if (IsInTreeOrder(indices.Select(i => list[i]), treeOrder))
        {
            // Removal runs from the highest index down, and everything removed sits at or after
            // indices[0], so indices[0] is still the run's first slot.
            RemoveAt(list, indices);
            list.Insert(indices[0], folder);
        }
        else
            list.Insert(indices[^1] + 1, folder);
    }

    // Replaces the folder's block by what the folder expands into, less the dropped entry.
    static void ReplaceFolderByItsRemainder(
        List<string> list,
        IReadOnlyList<string> treeOrder,
        string folder,
        string dropped)
    {
        var indices = PlanOrdering.BlockIndices(list, folder);
        var inner = indices.Select(i => list[i]).Where(e => !string.Equals(e, folder, StringComparison.Ordinal)).ToList();
        var replacement = ExpandFolder(folder, inner, dropped, treeOrder);
        RemoveAt(list, indices);
        // The expansion goes into the slot where the block began, so the entries around it keep
        // their places.
        list.InsertRange(indices[0], replacement);
    }

    // The folder's direct children, those the block already named first, then the rest in
    // walk order, each taken once.
    static List<string> ExpandFolder(
        string folder,
        List<string> inner,
        string dropped,
        IReadOnlyList<string> treeOrder)
    {
        var replacement = new List<string>();
        var done = new HashSet<string>(StringComparer.Ordinal);
        // Children the block already named come first to keep the user's order, and the walk
        // supplies the rest. For example, a block holding "a/x/q" puts "a/x/" ahead of earlier
        // siblings from the walk.
        foreach (var child in inner.Select(e => DirectChildOf(folder, e)).Concat(DirectChildren(folder, treeOrder)))
        {
            // A child reached both from the block and from the walk is expanded only once.
            if (!done.Add(child))
                continue;
            var childInner = inner.Where(e => IsOrUnder(child, e)).ToList();
            replacement.AddRange(ChildEntries(child, childInner, dropped, treeOrder));
        }
        return replacement;
    }

    // What a direct child stands for: nothing when it is the dropped entry, its own expansion
    // when the dropped entry lies under it, the child itself when the block named nothing
    // under it, and otherwise what the block named, with the folder's key kept.
    static List<string> ChildEntries(
        string child,
        List<string> childInner,
        string dropped,
        IReadOnlyList<string> treeOrder)
    {
        if (string.Equals(child, dropped, StringComparison.Ordinal))
            return new();
        var childIsFolder = child.EndsWith(FolderMark);
        // The dropped entry lies deeper under this child, so the child is opened a further level
        // rather than kept whole. Its own key is removed first so it does not come back.
        if (childIsFolder && dropped.StartsWith(child, StringComparison.Ordinal))
        {
            childInner.RemoveAll(e => string.Equals(e, child, StringComparison.Ordinal));
            return ExpandFolder(child, childInner, dropped, treeOrder);
        }
        if (childInner.Count == 0)
            return [child];
        // The folder key is kept after the named entries, so the expanded child still selects all
        // of its contents.
        return childIsFolder && !childInner.Contains(child) ? [.. childInner, child] : childInner;
    }

    // The direct child of the folder an entry steps into.
    static string DirectChildOf(string folder, string entry)
    {
        var rest = entry[folder.Length..];
        var slash = rest.IndexOf(FolderMark);
        // With folder "a/", "a/b/c.yml" gives "a/b/", while "a/c.yml" gives itself.
        return slash < 0 ? entry : folder + rest[..(slash + 1)];
    }

    // Every direct child of a folder, taken from the walk.
    static IEnumerable<string> DirectChildren(string folder, IReadOnlyList<string> treeOrder)
        => treeOrder.Where(e => Covers(folder, e) && string.Equals(DirectChildOf(folder, e), e, StringComparison.Ordinal));

    // The immediately containing folder of an entry, where its walk carries one.
    static string? ParentFolder(string entry, IReadOnlyList<string> treeOrder)
    {
        // Trimming first makes a folder key find its parent, so "a/b/" becomes "a/b" and then
        // gives "a/".
        var trimmed = entry.TrimEnd(FolderMark);
        var slash = trimmed.LastIndexOf(FolderMark);
        if (slash < 0)
            return null;
        var folder = trimmed[..(slash + 1)];
        // A parent that is absent from the walk is treated as no parent, so nothing collapses into
        // it.
        return treeOrder.Contains(folder) ? folder : null;
    }

    static string? OutermostCoveringFolder(List<string> list, string entry)
        => list.Where(e => Covers(e, entry)).OrderBy(e => e.Length).FirstOrDefault();

    // A folder's key ends in `/`, and covers exactly what stands <i>under</i> it.
    static bool Covers(string folder, string entry)
        => folder.EndsWith(FolderMark) && entry.Length > folder.Length && entry.StartsWith(folder, StringComparison.Ordinal);

    // Whether the entry is the child itself or stands under it.
    static bool IsOrUnder(string child, string entry)
        => string.Equals(child, entry, StringComparison.Ordinal) || Covers(child, entry);

    static bool IsFileUnder(string folder, string entry) => Covers(folder, entry) && !entry.EndsWith(FolderMark);

    // Whether the entries stand in strictly increasing walk order.
    static bool IsInTreeOrder(IEnumerable<string> entries, IReadOnlyList<string> treeOrder)
    {
        var previous = -1;
        foreach (var entry in entries)
        {
            var rank = IndexOf(treeOrder, entry);
            // An entry missing from the walk ranks -1 and so fails here. A repeated rank also
            // fails, because the order must strictly increase.
            if (rank <= previous)
                return false;
            previous = rank;
        }
        return true;
    }

    static int IndexOf(IReadOnlyList<string> treeOrder, string entry)
    {
        for (var i = 0; i < treeOrder.Count; ++i)
            if (string.Equals(treeOrder[i], entry, StringComparison.Ordinal))
                return i;
        return -1;
    }

    static int Rank(IReadOnlyList<string> treeOrder, string entry)
    {
        var rank = IndexOf(treeOrder, entry);
        // Unranked entries sort after every ranked one. Because insertion only happens before a
        // strictly greater rank, a new entry goes after any entries of equal rank.
        return rank < 0 ? int.MaxValue : rank;
    }

    // Removes the entry together with the block that stands for it.
    static void RemoveBlock(List<string> list, string entry) => RemoveAt(list, PlanOrdering.BlockIndices(list, entry));

    static void RemoveAt(List<string> list, List<int> indices)
    {
        // Removal runs from the back, so indices that are still pending keep pointing at the same
        // entries. This relies on the indices being ascending.
        for (var i = indices.Count - 1; i >= 0; --i)
            list.RemoveAt(indices[i]);
    }
}
