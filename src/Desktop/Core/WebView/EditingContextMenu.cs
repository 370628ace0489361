namespace BridaVan.Desktop.Core.WebView;

using System;
using System.Collections.Generic;

/// <summary>
/// The editing part of the web page's right-click menu.
/// </summary>
/// <remarks>
/// It decides <b>whether</b> to offer a menu and <b>which</b> of the items to keep.
/// </remarks>
public static class EditingContextMenu
{
    // The names of the menu items that concern editing.
    private static readonly HashSet<string> EditingItems = new(StringComparer.Ordinal)
    {
        "undo", "redo", "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll"
    };

    /// <summary>
    /// Whether a right-click should offer a menu: on an editable element or with text selected.
    /// </summary>
    public static bool Offers(bool isEditable, bool hasSelection)
    {
        return isEditable || hasSelection;
    }

    /// <summary>
    /// Keeps the editing items of a menu, in their order, and the separators between kept groups.
    /// </summary>
    /// <remarks>
    /// A separator is kept only when editing items come both before and after it, so the result never starts or ends with one, and consecutive separators collapse into one.
    /// </remarks>
    /// <param name="items">
    /// The menu items in the order they are in the menu.
    /// </param>
    /// <param name="name">
    /// The name of an item.
    /// </param>
    /// <param name="isSeparator">
    /// Whether an item is a separator between groups.
    /// </param>
    public static List<T> Filter<T>(IReadOnlyList<T> items, Func<T, string?> name, Func<T, bool> isSeparator)
    {
        var offering = new List<T>();

        // The index of a separator waiting for a following editing item, or -1.
        int pending = -1;

        // Items that are neither separators nor editing items are skipped without clearing
        // pending, so [cut, sep, print, copy] gives [cut, sep, copy].
        for (var i = 0; i < items.Count; i++)
        {
            // A later separator replaces a pending one, so a run of separators yields only the
            // last. A separator before anything is kept is dropped.
            if (isSeparator(items[i]))
            {
                // Only remembered when something was kept before it.
                pending = offering.Count > 0 ? i : -1;
            }
            else if (EditingItems.Contains(name(items[i])!))
            {
                // The separator is added only once an editing item follows it, so none trails the
                // result: [cut, sep, copy, sep] gives [cut, sep, copy].
                if (pending >= 0)
                {
                    offering.Add(items[pending]);
                }

                pending = -1;
                offering.Add(items[i]);
            }
        }

        return offering;
    }
}
