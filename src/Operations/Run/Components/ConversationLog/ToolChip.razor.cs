using System.Linq;
using BridaVan.Operations.Run.Models;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// Renders one tool call as a chip. It has an expandable error panel for failed calls and an
/// expandable output panel for text and screenshots.
/// </summary>
public class ToolChip : ComponentBase
{
    private bool _errOpen;

    private bool _outOpen;

    private bool _outBodyExpanded;

    [Parameter, EditorRequired]
    public ChipItem Item { get; set; } = null!;

    /// <summary>
    /// Opens output automatically whenever images are present. It never closes it, so a user's open
    /// or close choice survives re-renders without images.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Item.Images is { Count: > 0 })
        {
            _outOpen = true;
        }
    }

    private bool _hasImages => Item.Images is { Count: > 0 };

    private bool _hasOutput => !string.IsNullOrEmpty(Item.OutputText) || _hasImages;

    /// <summary>
    /// Line count is newline count plus one. For example, "a\nb\nc" gives 3. Empty or null output
    /// gives 0.
    /// </summary>
    private int _outputLineCount =>
        !string.IsNullOrEmpty(Item.OutputText)
            ? Item.OutputText!.Count(c => c == '\n') + 1
            : 0;

    /// <summary>
    /// Output longer than 6 lines starts collapsed behind a show-more toggle.
    /// </summary>
    private bool _outputClampable => _outputLineCount > 6;

    /// <summary>
    /// The error caret needs both a failed call and an error object. A failure without Error gets
    /// no caret.
    /// </summary>
    private bool _showErrCaret => Item.Ok == false && Item.Error != null;

    private bool _nodeToggles => _showErrCaret || _hasOutput;

    /// <summary>
    /// When the error caret exists, the node button mirrors the error panel. Otherwise it mirrors
    /// the output panel.
    /// </summary>
    private bool _nodeExpanded => _showErrCaret ? _errOpen : _hasOutput && _outOpen;

    private string OkClass => Item.Ok switch
    {
        true => "cl-chip--ok",
        false => "cl-chip--tool-error",
        null => "cl-chip--pending",
    };

    /// <summary>
    /// The title names the output action only when the node button controls output. Otherwise it
    /// falls back to the verb.
    /// </summary>
    private string NodeTitle => _hasOutput && !_showErrCaret
        ? (_outOpen ? "Hide tool output" : "Show tool output")
        : Item.Verb;

    /// <summary>
    /// Same priority as _nodeExpanded: the error panel wins over output.
    /// </summary>
    private void ToggleNode()
    {
        if (_showErrCaret)
        {
            _errOpen = !_errOpen;
        }
        else if (_hasOutput)
        {
            _outOpen = !_outOpen;
        }
    }

    private void ToggleErr() => _errOpen = !_errOpen;

    private void ToggleOutBody() => _outBodyExpanded = !_outBodyExpanded;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cl-chip " + OkClass);

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "cl-chip__node");
        // A null value makes Blazor omit aria-expanded, so a node that toggles nothing does not
        // claim a state.
        object? nodeExpanded = _nodeToggles ? _nodeExpanded : null;
        builder.AddAttribute(5, "aria-expanded", nodeExpanded);
        builder.AddAttribute(6, "title", NodeTitle);
        builder.AddAttribute(7, "aria-label", NodeTitle);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNode));
        // Stops the click from reaching ancestor handlers, such as a row-level click.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        builder.OpenComponent<LucideIcon>(10);
        // Failed calls swap their own icon for "info".
        builder.AddComponentParameter(11, "Name", Item.Ok == false ? "info" : Item.Icon);
        builder.AddComponentParameter(12, "Size", 11);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n    ");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "cl-chip__verb");
        builder.AddContent(16, Item.Verb);
        if (!string.IsNullOrEmpty(Item.VerbArg))
        {
            builder.OpenElement(17, "code");
            builder.AddAttribute(18, "class", "cl-chip__verb-arg");
            builder.AddContent(19, Item.VerbArg);
            builder.CloseElement();
        }
        if (Item.Args is { Count: > 0 })
        {
            foreach (var arg in Item.Args)
            {
                builder.OpenElement(20, "code");
                builder.AddAttribute(21, "class", "cl-chip__verb-arg");
                builder.AddAttribute(22, "title", arg.Full);
                builder.AddContent(23, arg.Display);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Item.Target))
        {
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "cl-chip__target mono");
            builder.AddContent(26, Item.Target);
            builder.CloseElement();
        }

        // A null Ok means the call is still running.
        if (Item.Ok == null)
        {
            builder.AddMarkupContent(27, "<span class=\"cl-chip__status cl-chip__status--pending\" title=\"Running…\"><span class=\"cl-chip__status-dot\"></span></span>");
        }

        if (!string.IsNullOrEmpty(Item.Result))
        {
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "cl-chip__resultsum mono");
            builder.AddMarkupContent(30, "→ ");
            builder.AddContent(31, Item.Result);
            builder.CloseElement();
        }

        if (_showErrCaret)
        {
            var caretTitle = _errOpen ? "Hide what the tool returned" : "Show what the tool returned";
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "cl-chip__caret " + (_errOpen ? "cl-chip__caret--open" : ""));
            builder.AddAttribute(35, "aria-expanded", _errOpen);
            builder.AddAttribute(36, "title", caretTitle);
            builder.AddAttribute(37, "aria-label", caretTitle);
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleErr));
            builder.AddEventStopPropagationAttribute(39, "onclick", true);
            builder.OpenComponent<LucideIcon>(40);
            builder.AddComponentParameter(41, "Name", "chevron-down");
            builder.AddComponentParameter(42, "Size", 11);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The error panel is only rendered while open and only for failed calls with an error
        // object.
        if (Item.Ok == false && Item.Error is { } error && _errOpen)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "cl-err");
            builder.AddAttribute(45, "role", "region");
            builder.AddAttribute(46, "aria-label", "Tool error details");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "cl-err__body");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "cl-err__msg");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "cl-err__type");
            builder.AddContent(53, error.Type);
            builder.CloseElement();
            builder.AddContent(54, " ");
            builder.AddContent(55, error.Message);
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n            ");
            builder.AddMarkupContent(57, "<div class=\"cl-err__hint\">The tool's answer went back to the agent, and the run goes on. Nothing to do here.</div>");
            if (!string.IsNullOrEmpty(error.Stack))
            {
                builder.OpenElement(58, "pre");
                builder.AddAttribute(59, "class", "cl-err__stack");
                // Each stack line gets its own div so styling can treat lines separately.
                foreach (var line in error.Stack.Split('\n'))
                {
                    builder.OpenElement(60, "div");
                    builder.AddContent(61, line);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Output is never shown for failed calls, even if output exists and _outOpen was set by
        // images.
        if (Item.Ok != false && _hasOutput && _outOpen)
        {
            if (!string.IsNullOrEmpty(Item.OutputText))
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "cl-chip__output-wrap");
                builder.OpenElement(64, "pre");
                builder.AddAttribute(65, "class", "cl-chip__output-body cl-chip__output-body--text mono");
                // The collapsed state is left to CSS through data-collapsed. The full text is
                // always in the DOM.
                builder.AddAttribute(66, "data-collapsed", _outputClampable && !_outBodyExpanded ? "true" : "false");
                builder.AddContent(67, Item.OutputText);
                builder.CloseElement();
                if (_outputClampable)
                {
                    builder.OpenElement(68, "button");
                    builder.AddAttribute(69, "type", "button");
                    builder.AddAttribute(70, "class", "cl-chip__output-toggle");
                    builder.AddAttribute(71, "aria-expanded", _outBodyExpanded);
                    builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOutBody));
                    builder.AddEventStopPropagationAttribute(73, "onclick", true);
                    builder.OpenComponent<LucideIcon>(74);
                    builder.AddComponentParameter(75, "Name", "chevron-down");
                    builder.AddComponentParameter(76, "Size", 11);
                    builder.AddComponentParameter(77, "Class", _outBodyExpanded ? "cl-chip__output-chev cl-chip__output-chev--open" : "cl-chip__output-chev");
                    builder.CloseComponent();
                    builder.AddMarkupContent(78, "\n                    ");
                    builder.OpenElement(79, "span");
                    builder.AddContent(80, _outBodyExpanded ? "show less" : $"show more · {_outputLineCount} lines");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (_hasImages)
            {
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "cl-chip__output-body cl-chip__output-body--image");
                foreach (var image in Item.Images!)
                {
                    builder.OpenElement(83, "img");
                    // Each image is taken to be base64 PNG data and is embedded as a data URI.
                    builder.AddAttribute(84, "src", "data:image/png;base64," + image);
                    builder.AddAttribute(85, "alt", "screenshot");
                    builder.AddAttribute(86, "class", "cl-chip__screenshot");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
    }
}
