using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Edits an LF newline list of paths as its own rows — one <see cref="PathField"/> per path, each with
/// an inline remove button and an add button beneath. The string its <see cref="Value"/> binds is the
/// list's persisted form.
/// </summary>
public class PathListEditor : ComponentBase
{
    [Inject] private IServiceProvider Sp { get; set; } = default!;

    private readonly LoopHandlers _loop = new();
    private readonly List<string> _rows = new();

    // Starts as a value no bound string equals, so the first parameter set always parses.
    private string _parsedFrom = "\0";

    [Parameter, EditorRequired] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary><c>true</c> when the paths live on the device under test (no folder browse, both path styles in the example).</summary>
    [Parameter] public bool DevicePath { get; set; }

    /// <summary>Whether relative paths resolve against the project root — passed on to the row validation.</summary>
    [Parameter] public bool ProjectRelative { get; set; }

    /// <summary>The test host folder browse offered per row (a folder picker), or null where folder selection isn't possible — a device path, or no host desktop.</summary>
    private Func<string, Task<string?>>? FolderBrowse => DevicePath
        ? null
        : Sp.GetService<IFolderPicker>()?.AsBrowse("Choose a folder");

    /// <summary>The field placeholder — both path styles for a device path, else the host's example.</summary>
    private string Placeholder => DevicePath
        ? "/path/on/test/machine or C:\\path\\on\\test\\machine"
        : ToolPathValidation.HostExample;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-1.5");
        // Sequence numbers repeat on every pass of this loop, which the render tree diff accepts
        // because each row opens with the same element shape.
        for (var i = 0; i < _rows.Count; i++)
        {
            // The loop variable is copied so each row's handlers and error keep their own index;
            // capturing i would give every closure the final count.
            var index = i;
            // Validation runs on every render rather than on change, so a row's hint always
            // matches the current DevicePath and ProjectRelative settings.
            var error = RowError(_rows[index]);

            builder.OpenElement(2, "div");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "flex items-center gap-2");

            builder.OpenComponent<PathField>(5);
            builder.AddComponentParameter(6, "Class", "flex-1");
            builder.AddComponentParameter(7, "aria-invalid", error != null ? "true" : null);
            builder.AddComponentParameter(8, "Kind", PathKind.Folder);
            builder.AddComponentParameter(9, "Browse", FolderBrowse);
            builder.AddComponentParameter(10, "Placeholder", Placeholder);
            builder.AddComponentParameter(11, "Value", _rows[index]);
            // A null from the field is turned into an empty string, so rows never hold null.
            builder.AddComponentParameter(12, "ValueChanged",
                EventCallback.Factory.Create<string>(this, _loop.For<int, string>(index, UpdateRowChangedAsync)));
            builder.CloseComponent();

            // With a single row there is no remove button, so the editor always keeps at least one
            // field; RemoveRowAsync also re-adds an empty row for that case.
            if (_rows.Count > 1)
            {
                builder.OpenComponent<BbButton>(13);
                builder.AddComponentParameter(14, "Variant", ButtonVariant.Ghost);
                builder.AddComponentParameter(15, "Size", ButtonSize.IconSmall);
                builder.AddComponentParameter(16, "Class", "shrink-0");
                builder.AddComponentParameter(17, "title", "Remove path");
                builder.AddComponentParameter(18, "AriaLabel", $"Remove path {index + 1}");
                builder.AddComponentParameter(19, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<int>(index, RemoveRowAsync)));
                builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LucideIcon>(21);
                    content.AddComponentParameter(22, "Name", "trash-2");
                    content.AddComponentParameter(23, "Size", 14);
                    content.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();

            if (error != null)
            {
                builder.OpenElement(24, "p");
                builder.AddAttribute(25, "class", "text-xs text-destructive mt-1");
                builder.AddContent(26, error);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenComponent<BbButton>(27);
        builder.AddComponentParameter(28, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(29, "Size", ButtonSize.Default);
        builder.AddComponentParameter(30, "Class", "self-start -ml-2");
        builder.AddComponentParameter(31, "AriaLabel", "Add path");
        builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRowAsync));
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(34);
            content.AddComponentParameter(35, "Name", "plus");
            content.AddComponentParameter(36, "Size", 13);
            content.AddComponentParameter(37, "Class", "mr-1.5");
            content.CloseComponent();
            content.AddMarkupContent(38, "\n        Add path\n    ");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private Task UpdateRowChangedAsync(int index, string? value) => UpdateRowAsync(index, value ?? "");

    /// <summary>
    /// Parsing only when Value differs from the last string seen or pushed keeps the rows,
    /// including empty ones, from being rebuilt from our own echoed value.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Value == _parsedFrom) return;
        _parsedFrom = Value;
        _rows.Clear();
        // Lines are trimmed and blank ones dropped, so "a\n\n  b " gives the rows "a" and "b".
        _rows.AddRange(Value.Split('\n', StringSplitOptions.TrimEntries).Where(r => r.Length > 0));
        if (_rows.Count == 0) _rows.Add(""); // an empty list still shows one field to start typing in
    }

    /// <summary>ToolPathValidation's hint when the row holds something wrong (the rest of  the field grammar), else null.</summary>
    private string? RowError(string row) =>
        ToolPathValidation.Validate("This", row, devicePath: DevicePath, projectRelative: ProjectRelative);

    private Task UpdateRowAsync(int index, string value)
    {
        _rows[index] = value;
        return PushAsync();
    }

    private Task RemoveRowAsync(int index)
    {
        _rows.RemoveAt(index);
        if (_rows.Count == 0) _rows.Add(""); // removing the last row leaves an empty editable one
        return PushAsync();
    }

    private Task AddRowAsync()
    {
        _rows.Add("");
        return PushAsync();
    }

    /// <summary>
    /// _parsedFrom is set before ValueChanged so the parent's round trip of this same string is
    /// recognised in OnParametersSet and skipped.
    /// </summary>
    private Task PushAsync()
    {
        // Empty rows aren't part of the value, so the persisted list ignores them — but they stay on
        // screen, or adding a path would not show an empty field to fill in.
        _parsedFrom = string.Join('\n', _rows.Where(r => r.Trim().Length > 0));
        return ValueChanged.InvokeAsync(_parsedFrom);
    }
}
