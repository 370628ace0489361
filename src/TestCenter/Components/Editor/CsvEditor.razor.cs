using System.Linq;

using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// Spreadsheet-style editor for raw <c>.csv</c> test files: a table you can edit in place.
/// The first row is the header. Every cell edit serializes back to CSV and hands the text
/// up through <see cref="ContentChanged"/>, so the file behaves like any other source file.
/// Nothing is re-encoded: the file stays plain CSV.
///
/// <see cref="ConvertToMarkdownAsync"/> asks the model to rewrite the table in the
/// Markdown test-case format and opens the result.
///
/// Display refreshes arrive as new <c>Content</c> values and are projected back into the
/// grid; cells are only re-read from the text when it differs from what the editor itself
/// wrote, so normal typing never fights the render. Every editor input carries
/// <c>autocapitalize="off" autocorrect="off" spellcheck="false" autocomplete="off"</c>.
/// </summary>
public partial class CsvEditor : ComponentBase, IAsyncDisposable
{
    /// <summary>The open CSV file (supplies the name and folder).</summary>
    [Parameter, EditorRequired] public File File { get; set; } = null!;

    /// <summary>The current text of the file.</summary>
    [Parameter, EditorRequired] public string Content { get; set; } = string.Empty;

    /// <summary>Raised with the whole re-serialized text after every cell or structure edit.</summary>
    [Parameter] public EventCallback<string> ContentChanged { get; set; }

    /// <summary>The pane's remembered scroll position; restored after each switch.</summary>
    [Parameter] public double? ScrollTop { get; set; }

    /// <summary>Raised from the scroll surface with the new scroll position.</summary>
    [Parameter] public EventCallback<double> ScrollTopChanged { get; set; }

    /// <summary>The owner's scroll identity for the pane.</summary>
    [Parameter] public string? ScrollKey { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private ITestCaseConverter Converter { get; set; } = null!;

    [Inject] private NavigationManager Nav { get; set; } = null!;

    [Inject] private ToastService Toast { get; set; } = null!;

    /// <summary>
    /// This starts as null, so the first OnParametersSet always sees a difference, even when
    /// Content is empty. That guarantees the grid is parsed once before the first render.
    /// </summary>
    private string _lastContent = null!;
    private ElementReference _scroller;
    private DotNetObjectReference<CsvEditor>? _self;
    private ElementReference _watchedScroller;
    private string? _watchedScrollerId;
    private string? _scrollKey;
    private bool _restorePending;
    private bool _converting;

    /// <summary>
    /// Header names that indicate a credentials file.
    /// </summary>
    private static readonly string[] CredentialKeywords =
        ["password", "passwort", "secret", "token", "api key", "api_key", "apikey", "credential"];

    /// <summary>
    /// Per-position event handlers for the table loops (see <see cref="LoopHandlers"/>).
    /// </summary>
    private readonly LoopHandlers _loop = new();

    private List<string[]> _rows = [];

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // With no rows at all, only the empty-state card and its two seed buttons are shown. This
        // branch returns before any table markup, so none of the grid handlers can run against an
        // empty _rows.
        if (_rows.Count == 0)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(
                1,
                "class",
                "p-6 space-y-4"
            );
            __builder.OpenComponent<BbAlert>(2);
            __builder.AddComponentParameter(
                3,
                "Variant",
                AlertVariant.Info
            );
            __builder.AddComponentParameter(
                4,
                "AccentBorder",
                true
            );
            __builder.AddAttribute(
                5,
                "Icon",
                (RenderFragment)(
                    (__builder2) =>
                    {
                        __builder2.OpenComponent<
                            LucideIcon>(
                            6
                        );
                        __builder2.AddComponentParameter(7, "Name", "file-code");
                        __builder2.AddComponentParameter(
                            8,
                            "Class",
                            "h-4 w-4"
                        );
                        __builder2.CloseComponent();
                    }
                )
            );
            __builder.AddAttribute(
                9,
                "ChildContent",
                (RenderFragment)(
                    (__builder2) =>
                    {
                        __builder2.OpenComponent<BbAlertTitle>(10);
                        __builder2.AddAttribute(
                            11,
                            "ChildContent",
                            (RenderFragment)(
                                (__builder3) => { __builder3.AddContent(12, "Empty CSV"); }
                            )
                        );
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(13,
                            "\n                ");
                        __builder2.OpenComponent<BbAlertDescription>(14);
                        __builder2.AddAttribute(
                            15,
                            "ChildContent",
                            (RenderFragment)(
                                (__builder3) =>
                                {
                                    __builder3.OpenElement(16, "span");
                                    __builder3.AddAttribute(
                                        17,
                                        "class",
                                        "font-mono"
                                    );
                                    __builder3.AddContent(18, File.Name);
                                    __builder3.CloseElement();
                                    __builder3.AddMarkupContent(19,
                                        " has no rows yet. Start from an example\n                    test-case table, or create one with the standard test-case columns and fill in your own steps.\n                ");
                                }
                            )
                        );
                        __builder2.CloseComponent();
                    }
                )
            );
            __builder.AddAttribute(
                20,
                "Actions",
                (RenderFragment)(
                    (__builder2) =>
                    {
                        __builder2.OpenComponent<BbButton>(21);
                        __builder2.AddComponentParameter(
                            22,
                            "Variant",
                            ButtonVariant.Default
                        );
                        __builder2.AddComponentParameter(
                            23,
                            "Size",
                            ButtonSize.Small
                        );
                        __builder2.AddComponentParameter(
                            24,
                            "OnClick",
                            EventCallback.Factory.Create<
                                MouseEventArgs>(
                                this,
                                SeedTemplateAsync
                            )
                        );
                        __builder2.AddAttribute(
                            25,
                            "ChildContent",
                            (RenderFragment)(
                                (__builder3) =>
                                {
                                    __builder3.OpenComponent<LucideIcon>(
                                        26
                                    );
                                    __builder3.AddComponentParameter(
                                        27,
                                        "Name",
                                        "plus"
                                    );
                                    __builder3.AddComponentParameter(
                                        28,
                                        "Class",
                                        "h-3.5 w-3.5 mr-1.5"
                                    );
                                    __builder3.CloseComponent();
                                    __builder3.AddMarkupContent(29,
                                        " Start from example\n                ");
                                }
                            )
                        );
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(30,
                            "\n                ");
                        __builder2.OpenComponent<BbButton>(31);
                        __builder2.AddComponentParameter(
                            32,
                            "Variant",
                            ButtonVariant.Outline
                        );
                        __builder2.AddComponentParameter(
                            33,
                            "Size",
                            ButtonSize.Small
                        );
                        __builder2.AddComponentParameter(
                            34,
                            "OnClick",
                            EventCallback.Factory.Create<
                                MouseEventArgs>(
                                this,
                                SeedEmptyTableAsync
                            )
                        );
                        __builder2.AddAttribute(
                            35,
                            "ChildContent",
                            (RenderFragment)(
                                (__builder3) =>
                                {
                                    __builder3.OpenComponent<LucideIcon>(
                                        36
                                    );
                                    __builder3.AddComponentParameter(
                                        37,
                                        "Name",
                                        "table"
                                    );
                                    __builder3.AddComponentParameter(
                                        38,
                                        "Class",
                                        "h-3.5 w-3.5 mr-1.5"
                                    );
                                    __builder3.CloseComponent();
                                    __builder3.AddMarkupContent(39,
                                        " Empty table\n                ");
                                }
                            )
                        );
                        __builder2.CloseComponent();
                    }
                )
            );
            __builder.CloseComponent();
            __builder.CloseElement();
            return;
        }

        // The header row is not counted. For example, four rows (one header and three steps) show
        // "3 rows", and exactly one data row drops the plural "s".
        var dataRows = _rows.Count - 1;
        __builder.OpenElement(40, "div");
        __builder.AddAttribute(
            41,
            "class",
            "flex flex-col flex-1 min-h-0 bg-background"
        );
        __builder.OpenElement(42, "div");
        __builder.AddAttribute(
            43,
            "class",
            "bridavan-chrome-row gap-2"
        );
        __builder.OpenElement(44, "div");
        __builder.AddAttribute(
            45,
            "class",
            "text-xs text-muted-foreground tabular-nums"
        );
        __builder.AddContent(46,
            dataRows);
        __builder.AddContent(47, " row");
        __builder.AddContent(48,
            dataRows == 1 ? "" : "s");
        __builder.CloseElement();
        __builder.AddMarkupContent(49,
            "\n            ");
        __builder.OpenElement(50, "div");
        __builder.AddAttribute(
            51,
            "class",
            "bridavan-chrome-row__actions"
        );
        __builder.OpenComponent<BbButton>(52);
        __builder.AddComponentParameter(
            53,
            "Variant",
            ButtonVariant.Outline
        );
        __builder.AddComponentParameter(
            54,
            "Size",
            ButtonSize.Small
        );
        __builder.AddComponentParameter(
            55,
            "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(
                this,
                AddRowAsync
            )
        );
        __builder.AddAttribute(
            56,
            "ChildContent",
            (RenderFragment)(
                (__builder2) =>
                {
                    __builder2.OpenComponent<LucideIcon>(57);
                    __builder2.AddComponentParameter(
                        58,
                        "Name",
                        "plus"
                    );
                    __builder2.AddComponentParameter(
                        59,
                        "Size",
                        12
                    );
                    __builder2.AddComponentParameter(
                        60,
                        "Class",
                        "mr-1"
                    );
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(61,
                        " Add row\n                ");
                }
            )
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(62,
            "\n                ");
        __builder.OpenComponent<BbButton>(63);
        __builder.AddComponentParameter(
            64,
            "Variant",
            ButtonVariant.Outline
        );
        __builder.AddComponentParameter(
            65,
            "Size",
            ButtonSize.Small
        );
        __builder.AddComponentParameter(
            66,
            "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(
                this,
                AddColumnAsync
            )
        );
        __builder.AddAttribute(
            67,
            "ChildContent",
            (RenderFragment)(
                (__builder2) =>
                {
                    __builder2.OpenComponent<LucideIcon>(68);
                    __builder2.AddComponentParameter(
                        69,
                        "Name",
                        "plus"
                    );
                    __builder2.AddComponentParameter(
                        70,
                        "Size",
                        12
                    );
                    __builder2.AddComponentParameter(
                        71,
                        "Class",
                        "mr-1"
                    );
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(72,
                        " Add column\n                ");
                }
            )
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(73,
            "\n                ");
        __builder.OpenComponent<BusyButton>(74);
        __builder.AddComponentParameter(
            75,
            "Variant",
            ButtonVariant.Outline
        );
        __builder.AddComponentParameter(
            76,
            "Size",
            ButtonSize.Small
        );
        __builder.AddComponentParameter(
            77,
            "title",
            "Use the configured model to turn this table into a markdown test"
        );
        // Bound to _converting, so the button stays disabled from the start of a conversion until
        // its finally block runs.
        __builder.AddComponentParameter(
            78,
            "Disabled",
            _converting
        );
        __builder.AddComponentParameter(
            79,
            "BusyText",
            "Converting…"
        );
        __builder.AddComponentParameter(
            80,
            "OnClick",
            EventCallback.Factory.Create(
                this,
                ConvertToMarkdownAsync
            )
        );
        __builder.AddAttribute(
            81,
            "ChildContent",
            (RenderFragment)(
                (__builder2) =>
                {
                    __builder2.OpenComponent<LucideIcon>(82);
                    __builder2.AddComponentParameter(
                        83,
                        "Name",
                        "sparkles"
                    );
                    __builder2.AddComponentParameter(
                        84,
                        "Size",
                        12
                    );
                    __builder2.AddComponentParameter(
                        85,
                        "Class",
                        "mr-1"
                    );
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(86,
                        "\n                    Convert to Markdown\n                ");
                }
            )
        );
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        // Re-evaluated on every render, so the warning appears or disappears as soon as a cell
        // edit changes the result.
        if (HasLiteralCredentialValues())
        {
            __builder.OpenComponent<BbAlert>(87);
            __builder.AddComponentParameter(
                88,
                "Variant",
                AlertVariant.Warning
            );
            __builder.AddComponentParameter(
                89,
                "Class",
                "mx-4 mt-2 w-auto"
            );
            __builder.AddAttribute(
                90,
                "ChildContent",
                (RenderFragment)(
                    (__builder2) =>
                    {
                        __builder2.OpenComponent<BbAlertDescription>(
                            91
                        );
                        __builder2.AddAttribute(
                            92,
                            "ChildContent",
                            (RenderFragment)(
                                (__builder3) =>
                                {
                                    __builder3.AddMarkupContent(93,
                                        "\n                    This file appears to contain literal credentials. Keep secrets out of test files —\n                    store them as secrets (Utils → Secrets) and reference them\n                    in the step text instead (e.g. \"Use the QA password secret\").\n                ");
                                }
                            )
                        );
                        __builder2.CloseComponent();
                    }
                )
            );
            __builder.CloseComponent();
        }

        __builder.OpenElement(94, "div");
        __builder.AddAttribute(
            95,
            "class",
            "flex-1 min-h-0 overflow-auto bridavan-csv"
        );
        // This div is the scroll surface handed to the JS scroll functions. It exists only when
        // the table is rendered.
        __builder.AddElementReferenceCapture(
            96,
            (__value) => { _scroller = __value; }
        );
        __builder.OpenElement(97, "table");
        __builder.AddAttribute(
            98,
            "class",
            "w-full text-sm border-collapse"
        );
        __builder.OpenElement(99, "thead");
        __builder.AddAttribute(
            100,
            "class",
            "text-muted-foreground"
        );
        __builder.OpenElement(101, "tr");
        __builder.AddMarkupContent(102,
            "<th class=\"pl-4 pr-2 py-2.5 text-left text-xs font-medium w-12\">#</th>");
        // The header loop runs over the header's own width. Data rows below use their own lengths.
        for (var c = 0; c < _rows[0].Length; c++)
        {
            // A per-iteration copy. The for variable is a single variable shared across
            // iterations, so handlers capturing it directly would all see its final value.
            var c1 = c;
            __builder.OpenElement(103, "th");
            __builder.AddAttribute(
                104,
                "class",
                "px-3 py-2.5 text-left text-xs font-medium whitespace-nowrap group/col"
            );
            __builder.OpenElement(105, "div");
            __builder.AddAttribute(
                106,
                "class",
                "flex items-center gap-1"
            );
            __builder.OpenElement(107, "input");
            __builder.AddAttribute(
                108,
                "class",
                "w-full bg-transparent outline-none px-1.5 py-1 rounded focus:bg-background focus:ring-1 focus:ring-ring/30"
            );
            __builder.AddAttribute(
                109,
                "autocapitalize",
                "off"
            );
            __builder.AddAttribute(
                110,
                "autocorrect",
                "off"
            );
            __builder.AddAttribute(
                111,
                "spellcheck",
                "false"
            );
            __builder.AddAttribute(
                112,
                "autocomplete",
                "off"
            );
            __builder.AddAttribute(
                113,
                "value",
                _rows[0][c1]
            );
            // Uses onchange, so the grid re-serializes only when an edit is committed, not on
            // every keystroke.
            __builder.AddAttribute(
                114,
                "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(
                    this,
                    _loop.For<
                        int,
                        ChangeEventArgs>(
                        c1,
                        SetHeaderCellAsync
                    )
                )
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(115,
                "\n                                    ");
            __builder.OpenComponent<BbButton>(116);
            __builder.AddComponentParameter(
                117,
                "Variant",
                ButtonVariant.Ghost
            );
            __builder.AddComponentParameter(
                118,
                "Size",
                ButtonSize.IconSmall
            );
            __builder.AddComponentParameter(
                119,
                "Class",
                "opacity-0 group-hover/col:opacity-100 focus-visible:opacity-100 transition-opacity"
            );
            __builder.AddComponentParameter(
                120,
                "title",
                "Insert column to the right"
            );
            __builder.AddComponentParameter(
                121,
                "AriaLabel",
                "Insert column to the right of " + _rows[0][c1]
            );
            __builder.AddComponentParameter(
                122,
                "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    _loop.For(
                        c1,
                        InsertColumnAsync
                    )
                )
            );
            __builder.AddAttribute(
                123,
                "ChildContent",
                (RenderFragment)(
                    (__builder2) =>
                    {
                        __builder2.OpenComponent<LucideIcon>(
                            124
                        );
                        __builder2.AddComponentParameter(125, "Name", "plus");
                        __builder2.AddComponentParameter(
                            126,
                            "Size",
                            12
                        );
                        __builder2.CloseComponent();
                    }
                )
            );
            __builder.CloseComponent();
            __builder.AddMarkupContent(127,
                "\n                                    ");
            __builder.OpenComponent<BbButton>(128);
            __builder.AddComponentParameter(
                129,
                "Variant",
                ButtonVariant.Ghost
            );
            __builder.AddComponentParameter(
                130,
                "Size",
                ButtonSize.IconSmall
            );
            __builder.AddComponentParameter(
                131,
                "Class",
                "opacity-0 group-hover/col:opacity-100 focus-visible:opacity-100 transition-opacity hover:text-destructive"
            );
            __builder.AddComponentParameter(
                132,
                "title",
                "Delete column"
            );
            __builder.AddComponentParameter(
                133,
                "AriaLabel",
                "Delete column"
            );
            __builder.AddComponentParameter(
                134,
                "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    _loop.For(
                        c1,
                        DeleteColumnAsync
                    )
                )
            );
            __builder.AddAttribute(
                135,
                "ChildContent",
                (RenderFragment)(
                    (__builder2) =>
                    {
                        __builder2.OpenComponent<LucideIcon>(
                            136
                        );
                        __builder2.AddComponentParameter(
                            137,
                            "Name",
                            "trash"
                        );
                        __builder2.AddComponentParameter(
                            138,
                            "Size",
                            12
                        );
                        __builder2.CloseComponent();
                    }
                )
            );
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.AddMarkupContent(139,
            "<th class=\"w-20\"></th>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(140,
            "\n                ");
        __builder.OpenElement(141, "tbody");
        // Starts at 1 to skip the header. The number shown in the first cell is this index, which
        // matches the row count above the table.
        for (var r = 1; r < _rows.Count; r++)
        {
            var r1 = r;
            __builder.OpenElement(142, "tr");
            __builder.AddAttribute(
                143,
                "class",
                "group"
            );
            __builder.OpenElement(144, "td");
            __builder.AddAttribute(
                145,
                "class",
                "pl-4 pr-2 py-1 text-xs text-muted-foreground tabular-nums align-top"
            );
            __builder.AddContent(146,
                r1);
            __builder.CloseElement();
            // Uses each row's own length, so a row with fewer or more cells than the header
            // renders as it stands.
            for (var c = 0; c < _rows[r1].Length; c++)
            {
                var c2 = c;
                __builder.OpenElement(147, "td");
                __builder.AddAttribute(
                    148,
                    "class",
                    "align-top px-1"
                );
                __builder.OpenElement(149, "input");
                __builder.AddAttribute(
                    150,
                    "class",
                    "w-full bg-transparent outline-none px-2 py-1.5 text-sm text-foreground rounded-md focus:bg-background focus:ring-1 focus:ring-ring/40"
                );
                __builder.AddAttribute(
                    151,
                    "autocapitalize",
                    "off"
                );
                __builder.AddAttribute(
                    152,
                    "autocorrect",
                    "off"
                );
                __builder.AddAttribute(
                    153,
                    "spellcheck",
                    "false"
                );
                __builder.AddAttribute(
                    154,
                    "autocomplete",
                    "off"
                );
                __builder.AddAttribute(
                    155,
                    "value",
                    _rows[r1][c2]
                );
                __builder.AddAttribute(
                    156,
                    "title",
                    _rows[r1][c2]
                );
                // The row and column are captured together as one tuple key for the cached
                // per-position handler.
                __builder.AddAttribute(
                    157,
                    "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(
                        this,
                        _loop.For<
                            (int, int), ChangeEventArgs>(
                            (r1, c2),
                            SetCellAsync
                        )
                    )
                );
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(158, "td");
            __builder.AddAttribute(
                159,
                "class",
                "align-top"
            );
            __builder.OpenElement(160, "div");
            __builder.AddAttribute(
                161,
                "class",
                "flex items-center justify-center gap-0.5"
            );
            __builder.OpenComponent<BbButton>(162);
            __builder.AddComponentParameter(
                163,
                "Variant",
                ButtonVariant.Ghost
            );
            __builder.AddComponentParameter(
                164,
                "Size",
                ButtonSize.IconSmall
            );
            __builder.AddComponentParameter(
                165,
                "Class",
                "my-1 opacity-0 group-hover:opacity-100 focus-visible:opacity-100 transition-opacity"
            );
            __builder.AddComponentParameter(
                166,
                "title",
                "Insert row below"
            );
            __builder.AddComponentParameter(
                167,
                "AriaLabel",
                $"Insert row below row {r1}"
            );
            __builder.AddComponentParameter(
                168,
                "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    _loop.For(
                        r1,
                        InsertRowAsync
                    )
                )
            );
            __builder.AddAttribute(
                169,
                "ChildContent",
                (RenderFragment)(
                    (__builder2) =>
                    {
                        __builder2.OpenComponent<LucideIcon>(
                            170
                        );
                        __builder2.AddComponentParameter(
                            171,
                            "Name",
                            "plus"
                        );
                        __builder2.AddComponentParameter(
                            172,
                            "Size",
                            13
                        );
                        __builder2.CloseComponent();
                    }
                )
            );
            __builder.CloseComponent();
            __builder.AddMarkupContent(173,
                "\n                                    ");
            __builder.OpenComponent<BbButton>(174);
            __builder.AddComponentParameter(
                175,
                "Variant",
                ButtonVariant.Ghost
            );
            __builder.AddComponentParameter(
                176,
                "Size",
                ButtonSize.IconSmall
            );
            __builder.AddComponentParameter(
                177,
                "Class",
                "my-1 opacity-0 group-hover:opacity-100 focus-visible:opacity-100 transition-opacity hover:text-destructive"
            );
            __builder.AddComponentParameter(
                178,
                "title",
                "Delete row"
            );
            __builder.AddComponentParameter(
                179,
                "AriaLabel",
                $"Delete row {r1}"
            );
            __builder.AddComponentParameter(
                180,
                "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    _loop.For(
                        r1,
                        DeleteRowAsync
                    )
                )
            );
            __builder.AddAttribute(
                181,
                "ChildContent",
                (RenderFragment)(
                    (__builder2) =>
                    {
                        __builder2.OpenComponent<LucideIcon>(
                            182
                        );
                        __builder2.AddComponentParameter(
                            183,
                            "Name",
                            "trash"
                        );
                        __builder2.AddComponentParameter(
                            184,
                            "Size",
                            12
                        );
                        __builder2.CloseComponent();
                    }
                )
            );
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private Task SetHeaderCellAsync(int column, ChangeEventArgs e)
    {
        // A null input value is stored as an empty string.
        _rows[0][column] = e.Value?.ToString() ?? string.Empty;
        return PersistAsync();
    }

    private Task SetCellAsync((int Row, int Column) cell, ChangeEventArgs e)
    {
        _rows[cell.Row][cell.Column] = e.Value?.ToString() ?? string.Empty;
        return PersistAsync();
    }

    /// <summary>
    /// Re-parses only when the incoming text differs from what this editor last wrote or last read.
    /// A content change or a scroll-key change also schedules one scroll restore for the next
    /// render.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Only re-parse when the text came from outside; our own edits set _lastContent
        // first, so they compare equal here.
        if (!string.Equals(_lastContent, Content, StringComparison.Ordinal))
        {
            // Record the text before parsing, so a later echo of the same text compares equal and
            // is skipped.
            _lastContent = Content;
            _rows = Parse(Content);
            // New content replaces the grid, which can change the table height. The remembered
            // scroll position is therefore applied again after the next render.
            _restorePending = true;
        }

        if (!string.Equals(_scrollKey, ScrollKey, StringComparison.Ordinal))
        {
            _scrollKey = ScrollKey;
            _restorePending = true;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The empty-state view has no scroll element and _scroller is never captured for it, so
        // there is nothing to watch or restore.
        if (_rows.Count == 0)
        {
            return;
        }

        // Keep scroll changes flowing back to the owner, re-attaching whenever the bound
        // scroll element changes.
        if (ScrollTopChanged.HasDelegate && _scroller.Id != _watchedScrollerId)
        {
            if (_watchedScrollerId != null)
            {
                await SafeJsAsync(
                    "mdlive.unwatchScroll",
                    _watchedScroller
                );
            }

            _watchedScroller = _scroller;
            _watchedScrollerId = _scroller.Id;
            // One object reference is created and reused for the component's lifetime. It is
            // released in DisposeAsync.
            _self ??= DotNetObjectReference.Create(
                this
            );
            await SafeJsAsync(
                "mdlive.watchScroll",
                _scroller,
                _self
            );
        }

        // Restore once per content or scroll-key change.
        if (!_restorePending)
        {
            return;
        }

        // Clear the flag before awaiting JS. A render that happens during the await then does not
        // restore the same position a second time.
        _restorePending = false;
        // A null ScrollTop means there is no remembered position, and the pane keeps whatever
        // scroll the browser gives it.
        if (ScrollTop is { } top)
        {
            await SafeJsAsync(
                "mdlive.setScrollTop",
                _scroller,
                top
            );
        }
    }

    /// <summary>Reports from the scroll surface.</summary>
    [JSInvokable("OnScrolled")]
    public Task OnScrolledAsync(double scrollTop) => ScrollTopChanged.InvokeAsync(scrollTop);

    /// <summary>
    /// JS calls that fail because the script throws or the circuit is gone are ignored. Scroll
    /// tracking is best-effort, and teardown must not throw. Any other exception type still
    /// propagates.
    /// </summary>
    private async Task SafeJsAsync(string identifier, params object[] args)
    {
        try
        {
            await JS.InvokeVoidAsync(
                identifier,
                args
            );
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Unwatch first, while the object reference is still alive, and dispose the reference
    /// afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_watchedScrollerId != null)
        {
            await SafeJsAsync(
                "mdlive.unwatchScroll",
                _watchedScroller
            );
        }

        _self?.Dispose();
    }

    // ---------------------------------------------------------------- CSV <-> grid

    private static List<string[]> Parse(string content) => Csv.Parse(content);

    /// <summary>
    /// Serializes the whole grid and hands it to the owner. The order matters: _lastContent is set
    /// before ContentChanged runs. When the owner echoes the text back as Content, OnParametersSet
    /// sees it as equal and does not re-parse the grid under the user.
    /// </summary>
    private async Task PersistAsync()
    {
        // The text is always rebuilt from _rows in full, never patched. Whatever shape _rows has
        // at this point is exactly what gets saved.
        var text = Csv.Format(_rows);
        _lastContent = text;
        await ContentChanged.InvokeAsync(
            text
        );
    }

    /// <summary>
    /// Asks the configured model to rewrite the open CSV table as a Markdown test case,
    /// saves the result as a sibling <c>.md</c> file with a unique name and opens it.
    /// </summary>
    private async Task ConvertToMarkdownAsync()
    {
        // Guards against a second run while one is in flight. A file with no parent folder has
        // nowhere to put the sibling .md file.
        if (_converting || File.Parent is not { } folder)
        {
            return;
        }

        // Checks the Content text, not _rows. Fewer than two parsed rows means there is at most a
        // header, so there are no steps to convert.
        if (Csv.Parse(
                    Content
                )
                .Count <
            2)
        {
            Toast.Error(
                "Nothing to convert — the table has no rows yet.",
                "Convert to Markdown"
            );
            return;
        }

        // Set before the first await, so the Disabled binding on the button blocks repeat clicks.
        // The finally block resets it on every exit from the try, including the early return for
        // an empty model reply.
        _converting = true;
        try
        {
            var markdown = await Converter.CsvToMarkdownAsync(
                Content
            );

            // A null, empty or whitespace-only reply creates no file.
            if (string.IsNullOrWhiteSpace(
                    markdown
                ))
            {
                Toast.Error(
                    "The model returned nothing to save.",
                    "Convert to Markdown"
                );
                return;
            }

            // Builds the name from the CSV's base name. For example, "login.csv" gives the base
            // "login", and NextUniqueName picks a ".md" name in the same folder.
            var baseName = Path.GetFileNameWithoutExtension(
                File.Name
            );
            var name = folder.NextUniqueName(
                baseName,
                ".md"
            );
            var created = await folder.CreateFileAsync(
                name,
                markdown
            );

            Toast.Success(
                $"Created {name} from {File.Name}",
                null
            );
            // The relative path is escaped because it can contain slashes, spaces or ampersands
            // that would otherwise break the query string.
            Nav.NavigateTo(
                $"/tests?open={Uri.EscapeDataString(created.RelativePath)}"
            );
        }
        catch (Exception ex) when (Boundary.Tolerates(
                                       ex
                                   ))
        {
            // Only exceptions that Boundary.Tolerates accepts become a toast. Everything else
            // keeps propagating.
            Toast.Error(
                ex.Message,
                "Convert to Markdown"
            );
        }
        finally
        {
            _converting = false;
        }
    }

    /// <summary>
    /// With no rows there is no header width to copy, so the template is seeded instead of a bare
    /// row.
    /// </summary>
    private async Task AddRowAsync()
    {
        // No header to copy from: the button offers the template.
        if (_rows.Count == 0)
        {
            await SeedTemplateAsync();
            return;
        }

        // New rows take the header's width, filled with empty strings rather than nulls, so
        // serialization and the cell inputs never see null.
        var row = new string[_rows[0]
            .Length];
        Array.Fill(
            row,
            string.Empty
        );
        _rows.Add(
            row
        );
        await PersistAsync();
    }

    /// <summary>
    /// Fills an empty table with an example test case in the standard test-case columns.
    /// </summary>
    private async Task SeedTemplateAsync()
    {
        // Seeding only ever fills an empty table; an existing table is never overwritten.
        if (_rows.Count != 0)
        {
            return;
        }

        // Header first, then one step per row. The follow-up steps leave the ID, name and
        // precondition blank and carry only the step number and its text.
        _rows.Add(
            [
                "Test case ID",
                "Test case name",
                "Precondition",
                "Step number",
                "Step description",
                "Expected result"
            ]
        );
        _rows.Add(
            [
                "LOGIN_001",
                "Valid login",
                "Application is open on the login screen",
                "1",
                "Read the QA credentials from secrets/credentials.txt",
                "Credentials are available"
            ]
        );
        _rows.Add(
            [
                "",
                "",
                "",
                "2",
                "Enter the username and password into the login form",
                "Both fields are filled"
            ]
        );
        _rows.Add(
            [
                "",
                "",
                "",
                "3",
                "Click the Login button",
                "The start screen is visible and the user is signed in"
            ]
        );
        await PersistAsync();
    }

    /// <summary>
    /// Blank table for users who just want raw columns to type into: header row with the
    /// standard test-case columns plus one empty data row.
    /// </summary>
    private async Task SeedEmptyTableAsync()
    {
        // Same guard as the template: nothing happens once the table has rows.
        if (_rows.Count != 0)
        {
            return;
        }

        string[] headers =
        [
            "Test case ID", "Test case name", "Precondition", "Step number", "Step description", "Expected result"
        ];
        _rows.Add(
            headers
        );

        // The blank row is sized from the header array, so both rows always have the same width.
        var blank = new string[headers.Length];
        Array.Fill(
            blank,
            string.Empty
        );
        _rows.Add(
            blank
        );
        await PersistAsync();
    }

    /// <summary>
    /// Appends a column at the far right of every row, header included.
    /// </summary>
    private async Task AddColumnAsync()
    {
        // No header to extend: the button offers the template instead.
        if (_rows.Count == 0)
        {
            await SeedTemplateAsync();
            return;
        }

        // The new width is the header width plus one. For example, a header of six columns grows
        // every row to seven.
        var columns = _rows[0]
            .Length +
                      1;
        for (var r = 0; r < _rows.Count; r++)
        {
            var grown = new string[Math.Max(columns, _rows[r].Length)];
            Array.Fill(
                grown,
                string.Empty
            );
            // Existing cells are copied to the front of the new array, and the new last slot stays
            // empty.
            _rows[r]
                .CopyTo(
                    grown,
                    0
                );
            _rows[r] = grown;
        }

        // The new header is named by its 1-based position. Growing from six to seven columns names
        // it "column7".
        _rows[0][columns - 1] = "column" +
                                columns;
        await PersistAsync();
    }

    /// <summary>
    /// Inserts an empty row, as wide as the header, directly below the given row.
    /// </summary>
    private async Task InsertRowAsync(int rowIndex)
    {
        if (_rows.Count == 0)
        {
            return;
        }

        var row = new string[_rows[0]
            .Length];
        Array.Fill(
            row,
            string.Empty
        );
        // Below row 0 is the header — "insert row below header" lands at the top of the data.
        var at = Math.Clamp(
            rowIndex +
            1,
            1,
            _rows.Count
        );
        _rows.Insert(
            at,
            row
        );
        await PersistAsync();
    }

    /// <summary>
    /// Inserts an empty column to the right of the given column in every row.
    /// </summary>
    private async Task InsertColumnAsync(int columnIndex)
    {
        if (_rows.Count == 0)
        {
            return;
        }

        // Clamped to the range 0 to the header width. For example, columnIndex 2 gives insertAt 3,
        // and the last column gives the header width, which appends.
        var insertAt = Math.Clamp(
            columnIndex +
            1,
            0,
            _rows[0]
                .Length
        );
        for (var r = 0; r < _rows.Count; r++)
        {
            var grown = new string[_rows[r]
                                    .Length +
                                1];
            // Here old walks the source row while c walks the new one. The slot at insertAt is
            // left empty without advancing old. Slots past the end of a short source row are
            // filled with empty strings, so shorter rows still come out one longer with the gap in
            // place.
            for (int c = 0, old = 0; c < grown.Length; c++)
            {
                grown[c] = c == insertAt || old >=
                    _rows[r]
                        .Length
                    ? string.Empty
                    : _rows[r][old++];
            }

            _rows[r] = grown;
        }

        // The inserted header is named by its 1-based position. For example, insertAt 3 gives
        // "column4".
        _rows[0][insertAt] =
            "column" +
            (insertAt + 1);
        await PersistAsync();
    }

    /// <summary>
    /// Removes the given column from every row.
    /// </summary>
    private async Task DeleteColumnAsync(int columnIndex)
    {
        // At least one column is always kept, and an empty table is left alone.
        if (_rows.Count == 0 || _rows[0]
                .Length <= 1)
        {
            return;
        }

        for (var r = 0; r < _rows.Count; r++)
        {
            // A row too short to have this column is left as it is.
            if (columnIndex >= _rows[r]
                    .Length)
            {
                continue;
            }

            var shrunk = new string[_rows[r]
                                     .Length -
                                 1];
            // Here into advances only for kept cells, so the result is packed with no gap.
            for (int c = 0, into = 0;
                 c < _rows[r]
                     .Length;
                 c++)
            {
                if (c != columnIndex)
                {
                    shrunk[into++] = _rows[r][c];
                }
            }

            _rows[r] = shrunk;
        }

        await PersistAsync();
    }

    private async Task DeleteRowAsync(int rowIndex)
    {
        // Index 0 is the header. Out-of-range indexes are ignored rather than thrown.
        if (rowIndex <= 0 ||
            rowIndex >=
            _rows.Count)
        {
            return; // header stays
        }

        _rows.RemoveAt(
            rowIndex
        );
        await PersistAsync();
    }

    // ----------------------------------------------------- credential detection

    private static bool IsCredentialHeader(string header) =>
        CredentialKeywords.Any(k => header.Contains(
                                   k,
                                   StringComparison.OrdinalIgnoreCase
                               )
        );

    private static bool LooksLikeLiteralSecret(string value)
    {
        // A value that is empty or whitespace-only is not treated as a secret.
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        // Placeholder {{ secret:NAME }} or a reference to the secrets folder.
        if (trimmed.StartsWith('{'))
        {
            return false;
        }

        // A value that mentions "secrets/" anywhere, in any case, counts as a reference rather
        // than a literal.
        return !trimmed.Contains(
            "secrets/",
            StringComparison.OrdinalIgnoreCase
        );
    }

    /// <summary>
    /// Heuristic: true when any cell under a credential-like header holds a value that is
    /// neither a placeholder nor a reference to the secrets folder.
    /// </summary>
    private bool HasLiteralCredentialValues()
    {
        // A header with no data rows has no values to flag.
        if (_rows.Count < 2)
        {
            return false;
        }

        var headers = _rows[0];
        for (var c = 0;
             c < headers.Length;
             c++)
        {
            // Matching is a case-insensitive substring test. "Admin Password" matches, and so does
            // any header that merely contains a keyword.
            if (!IsCredentialHeader(
                    headers[c]
                ))
            {
                continue;
            }

            for (var r = 1;
                 r <
                 _rows.Count;
                 r++)
            {
                // The bounds check covers rows shorter than the header.
                if (c < _rows[r]
                        .Length &&
                    LooksLikeLiteralSecret(
                        _rows[r][c]
                    )
                   )
                {
                    return true;
                }
            }
        }

        return false;
    }
}
