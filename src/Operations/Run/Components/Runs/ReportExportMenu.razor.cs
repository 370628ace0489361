using BridaVan.Operations.Run.Services.Reporting;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BlazorBlueprint.Primitives;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Export dropdown in the Report tab header: a PDF / JSON / JUnit XML choice that
/// hands the chosen format back up to the parent, which owns the export signal.
/// </summary>
public class ReportExportMenu : ComponentBase
{
    /// <summary>
    /// Indicates whether an export is currently in progress; disables the trigger and
    /// swaps its icon for a spinner while the parent works.
    /// </summary>
    [Parameter] public bool Exporting { get; set; }

    /// <summary>
    /// Fires the chosen <see cref="ReportExportFormat"/> when one of the menu items is clicked.
    /// </summary>
    [Parameter] public EventCallback<ReportExportFormat> OnExport { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ml-auto shrink-0");
        // The data-tour value marks this wrapper as a target for a guided tour, so renaming it
        // would detach that step.
        builder.AddAttribute(2, "data-tour", "run-export");

        builder.OpenComponent<BbDropdownMenu>(3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<BbDropdownMenuTrigger>(5);
            menu.AddAttribute(6, "ChildContent", (RenderFragment)(trigger =>
            {
                trigger.OpenComponent<BbButton>(7);
                trigger.AddComponentParameter(8, "Variant", ButtonVariant.Outline);
                trigger.AddComponentParameter(9, "Size", ButtonSize.Small);
                // Disabling the trigger while Exporting is true keeps the menu from opening, so a
                // second export cannot start until the parent clears the flag.
                trigger.AddComponentParameter(10, "Disabled", Exporting);
                trigger.AddAttribute(11, "ChildContent", (RenderFragment)(button =>
                {
                    // The spinner replaces the download icon only; the label and chevron stay the
                    // same, so the button keeps its size.
                    if (Exporting)
                    {
                        button.OpenComponent<BbSpinner>(12);
                        button.AddComponentParameter(13, "Size", SpinnerSize.Small);
                        button.AddComponentParameter(14, "Class", "mr-1.5");
                        button.CloseComponent();
                    }
                    else
                    {
                        button.OpenComponent<LucideIcon>(15);
                        button.AddComponentParameter(16, "Name", "download");
                        button.AddComponentParameter(17, "Size", 13);
                        button.AddComponentParameter(18, "Class", "mr-1.5");
                        button.CloseComponent();
                    }
                    button.AddMarkupContent(19, "Export");
                    button.OpenComponent<LucideIcon>(20);
                    button.AddComponentParameter(21, "Name", "chevron-down");
                    button.AddComponentParameter(22, "Size", 12);
                    button.AddComponentParameter(23, "Class", "ml-1 opacity-60");
                    button.CloseComponent();
                }));
                trigger.CloseComponent();
            }));
            menu.CloseComponent();

            menu.OpenComponent<BbDropdownMenuContent>(24);
            menu.AddComponentParameter(25, "Side", PopoverSide.Bottom);
            menu.AddComponentParameter(26, "Align", PopoverAlign.End);
            menu.AddComponentParameter(27, "Offset", 6);
            menu.AddComponentParameter(28, "Class", "w-44");
            menu.AddAttribute(29, "ChildContent", (RenderFragment)(items =>
            {
                // Items start at 30, 40 and 50, each inside its own region, so their inner
                // sequence numbers never collide with each other or with those used earlier in
                // this tree.
                AddExportItem(items, 30, ReportExportFormat.Pdf, "file-down", "Export as PDF");
                AddExportItem(items, 40, ReportExportFormat.Json, "braces", "Export as JSON");
                AddExportItem(items, 50, ReportExportFormat.JUnit, "file-code", "Export as JUnit XML");
            }));
            menu.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws one menu item that passes its format to OnExport. The region restarts sequence numbers
    /// at 0 inside, so every item can use the same numbers 0 to 7 and the caller only chooses the
    /// region's number.
    /// </summary>
    private void AddExportItem(RenderTreeBuilder builder, int sequence, ReportExportFormat format, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbDropdownMenuItem>(0);
        // The format is captured per call, so each item reports its own format and not the last
        // one added.
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnExport.InvokeAsync(format)));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<LucideIcon>(3);
            item.AddComponentParameter(4, "Name", icon);
            item.AddComponentParameter(5, "Size", 14);
            item.AddComponentParameter(6, "Class", "mr-2");
            item.CloseComponent();
            item.AddMarkupContent(7, label);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
