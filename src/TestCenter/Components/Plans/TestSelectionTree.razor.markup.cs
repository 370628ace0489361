using System.Linq;
using System.Threading.Tasks;
using BridaVan.DesignSystem;
using BridaVan.Operations.Run.Engine;
using BridaVan.TestCenter.Domain;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components.Plans;

/// <summary>
/// The checklist's row markup and the per-row derivations the markup reads.
/// </summary>
public partial class TestSelectionTree
{
    /// <summary>
    /// Sequence numbers are fixed per call site as Blazor's diffing needs; the folder and file
    /// branches use disjoint ranges so rows of either kind diff apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var node in PlanTreeOrder.DisplayNodes(Root, Selected))
        {
            if (node is Folder folder)
            {
                var entry = PlanTreeOrder.FolderEntry(folder);
                // A covered parent ticks every folder even when the folder's own entry is not
                // saved.
                var isChecked = Covered || Selected.Contains(entry);
                // Partial never shows on a ticked folder, so ticked and partial are exclusive.
                var isPartial = !isChecked && HasSelectionInSubtree(entry);
                // May record a pinned expansion as a side effect during render.
                var expanded = IsExpanded(folder.RelativePath, entry);
                var ordered = IsOrdered(entry);

                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "bridavan-plan-row flex items-center gap-1 h-7 rounded px-1 hover:bg-accent/60 min-w-0 select-none cursor-pointer " + DropPositions.CssClass(DropLine(entry)));
                builder.AddAttribute(2, "title", FolderRowTitle(isChecked, isPartial, folder.Name));
                builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string, MouseEventArgs>(entry, ClickRowAsync)));
                builder.AddAttribute(4, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, _loop.For<string>(entry, HandleDragOver)));
                // Without preventDefault on dragover the browser refuses the drop; stopPropagation
                // keeps enclosing rows of parent trees from also handling it.
                builder.AddEventPreventDefaultAttribute(5, "ondragover", true);
                builder.AddEventStopPropagationAttribute(6, "ondragover", true);
                builder.AddAttribute(7, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, _loop.For<string>(entry, HandleDragLeave)));
                builder.AddAttribute(8, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, _loop.For<string>(entry, HandleDropAsync)));
                // Same pairing for drop, so only the innermost row under the pointer reorders.
                builder.AddEventPreventDefaultAttribute(9, "ondrop", true);
                builder.AddEventStopPropagationAttribute(10, "ondrop", true);

                builder.OpenComponent<DragGrip>(11);
                builder.AddComponentParameter(12, "Visible", ordered);
                builder.AddComponentParameter(13, "Entry", entry);
                builder.AddComponentParameter(14, "OnDragStart", EventCallback.Factory.Create<string>(this, HandleDragStart));
                builder.AddComponentParameter(15, "OnDragEnd", EventCallback.Factory.Create(this, HandleDragEnd));
                builder.CloseComponent();
                builder.AddMarkupContent(16, "\n            ");

                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "contents");
                // Stops the chevron click from reaching the row's onclick, so expanding never
                // changes the selection.
                builder.AddEventStopPropagationAttribute(19, "onclick", true);
                builder.OpenComponent<BbButton>(20);
                builder.AddComponentParameter(21, "Variant", ButtonVariant.Ghost);
                builder.AddComponentParameter(22, "Size", ButtonSize.IconSmall);
                builder.AddComponentParameter(23, "Class", "h-5 w-5 shrink-0 text-muted-foreground");
                builder.AddComponentParameter(24, "title", expanded ? "Collapse" : "Expand");
                builder.AddComponentParameter(25, "AriaLabel", (expanded ? "Collapse " : "Expand ") + folder.Name);
                builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<(string, string)>((folder.RelativePath, entry), ToggleExpandedEntry)));
                builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LucideIcon>(28);
                    content.AddComponentParameter(29, "Name", expanded ? "chevron-down" : "chevron-right");
                    content.AddComponentParameter(30, "Size", 13);
                    content.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n            ");

                builder.OpenComponent<CheckboxButton>(32);
                builder.AddComponentParameter(33, "Checked", isChecked);
                builder.AddComponentParameter(34, "Partial", isPartial);
                builder.AddComponentParameter(35, "Label", folder.Name + "/");
                // The checkbox and the row click share one gesture path, so modifiers behave the
                // same on either.
                builder.AddComponentParameter(36, "OnToggle", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string, MouseEventArgs>(entry, ClickRowAsync)));
                builder.CloseComponent();
                builder.AddMarkupContent(37, "\n            ");

                builder.OpenComponent<LucideIcon>(38);
                builder.AddComponentParameter(39, "Name", "folder");
                builder.AddComponentParameter(40, "Size", 14);
                builder.AddComponentParameter(41, "Class", "text-muted-foreground shrink-0");
                builder.CloseComponent();
                builder.AddMarkupContent(42, "\n            ");

                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "text-sm truncate min-w-0");
                builder.AddContent(45, folder.Name);
                builder.CloseElement();

                if (isPartial)
                {
                    builder.OpenElement(46, "span");
                    builder.AddAttribute(47, "class", "ml-auto pl-2 text-xs text-muted-foreground whitespace-nowrap shrink-0");
                    // Marks the hint with its folder entry so the coverage count can be located
                    // per folder.
                    builder.AddAttribute(48, "data-plan-coverage", entry);
                    builder.AddContent(49, CoverageHint(entry));
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (expanded)
                {
                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "pl-3 ml-3 border-l border-border/50");
                    builder.OpenComponent<TestSelectionTree>(52);
                    builder.AddComponentParameter(53, "Root", folder);
                    builder.AddComponentParameter(54, "Selected", Selected);
                    builder.AddComponentParameter(55, "TreeOrder", TreeOrder);
                    // A ticked folder covers its child tree, which then shows all rows ticked and
                    // ordered and reorders by whole child lists.
                    builder.AddComponentParameter(56, "Covered", isChecked);
                    builder.AddComponentParameter(57, "OnSelect", OnSelect);
                    // Callbacks pass through unchanged, so every level reports to the same page
                    // handlers.
                    builder.AddComponentParameter(58, "OnReorder", OnReorder);
                    builder.AddComponentParameter(59, "OnReorderChildren", OnReorderChildren);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
            else if (node is File file && PlanTreeOrder.IsSelectable(file))
            {
                var path = file.RelativePath;
                // Files match by relative path; only folders use the FolderEntry form.
                var fileChecked = Covered || Selected.Contains(path);
                var fileOrdered = IsOrdered(path);

                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "bridavan-plan-row flex items-center gap-1 h-7 rounded px-1 hover:bg-accent/60 min-w-0 select-none cursor-pointer " + DropPositions.CssClass(DropLine(path)));
                builder.AddAttribute(62, "title", FileRowTitle(fileChecked, file.Name));
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string, MouseEventArgs>(path, ClickRowAsync)));
                builder.AddAttribute(64, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, _loop.For<string>(path, HandleDragOver)));
                builder.AddEventPreventDefaultAttribute(65, "ondragover", true);
                builder.AddEventStopPropagationAttribute(66, "ondragover", true);
                builder.AddAttribute(67, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, _loop.For<string>(path, HandleDragLeave)));
                builder.AddAttribute(68, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, _loop.For<string>(path, HandleDropAsync)));
                builder.AddEventPreventDefaultAttribute(69, "ondrop", true);
                builder.AddEventStopPropagationAttribute(70, "ondrop", true);

                builder.OpenComponent<DragGrip>(71);
                builder.AddComponentParameter(72, "Visible", fileOrdered);
                builder.AddComponentParameter(73, "Entry", path);
                builder.AddComponentParameter(74, "OnDragStart", EventCallback.Factory.Create<string>(this, HandleDragStart));
                builder.AddComponentParameter(75, "OnDragEnd", EventCallback.Factory.Create(this, HandleDragEnd));
                builder.CloseComponent();
                // The spacer stands where a folder's chevron goes so file names line up with
                // folder names.
                builder.AddMarkupContent(76, "\n            <span class=\"w-5 shrink-0\"></span>\n            ");

                builder.OpenComponent<CheckboxButton>(77);
                builder.AddComponentParameter(78, "Checked", fileChecked);
                // A file has no children, so it is never partial.
                builder.AddComponentParameter(79, "Partial", false);
                builder.AddComponentParameter(80, "Label", file.Name);
                builder.AddComponentParameter(81, "OnToggle", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string, MouseEventArgs>(path, ClickRowAsync)));
                builder.CloseComponent();
                builder.AddMarkupContent(82, "\n            ");

                builder.OpenComponent<LucideIcon>(83);
                builder.AddComponentParameter(84, "Name", "file-text");
                builder.AddComponentParameter(85, "Size", 14);
                builder.AddComponentParameter(86, "Class", "text-muted-foreground shrink-0");
                builder.CloseComponent();
                builder.AddMarkupContent(87, "\n            ");

                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "class", "text-sm truncate min-w-0");
                builder.AddContent(90, file.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }

    /// <summary>
    /// One click on a row or its checkbox, forwarded with its modifier as the page's selection gesture.
    /// </summary>
    private Task ClickRowAsync(string entry, MouseEventArgs e) => OnSelect.InvokeAsync(new SelectionGesture(entry, ModifierOf(e)));

    /// <summary>
    /// Unpacks the bound tuple, since the loop binder carries a single value per row.
    /// </summary>
    private void ToggleExpandedEntry((string Path, string Entry) folder) => ToggleExpanded(folder.Path, folder.Entry);

    private static string FolderRowTitle(bool isChecked, bool isPartial, string folderName)
    {
        // The titles describe what the page's click handling does in each state: ticked, partial,
        // or empty.
        if (isChecked) return folderName + "/ runs whole — click to list the tests it has now";
        if (isPartial) return folderName + "/ lists tests — click to remove it from the plan";
        return "Add the whole " + folderName + "/ folder to the plan";
    }

    private string FileRowTitle(bool isChecked, string fileName)
    {
        // Under a covered folder the file is never saved itself, so the title speaks of the folder
        // listing the rest.
        if (Covered) return "Remove " + fileName + " from the plan — its folder then lists the remaining tests";
        return isChecked ? "Remove " + fileName + " from the plan" : "Add " + fileName + " to the plan";
    }
}
