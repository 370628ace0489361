using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Tools
{
    // ─────────────────────────── file access ───────────────────────────

    /// <summary>
    /// Resolves, reads and writes paths on behalf of the tools, within the folders they may reach.
    /// </summary>
    public interface IFileAccess
    {
        /// <summary>The folders the tools may reach.</summary>
        IReadOnlyList<string> Folders { get; }

        /// <summary>The folders the tools may reach, as one line for reporting them.</summary>
        string FolderList { get; }

        /// <summary>Resolves <paramref name="path"/> to the full path it names.</summary>
        string Resolve(string path);

        /// <summary>Whether <paramref name="path"/> lies inside the reachable folders.</summary>
        bool Covers(string path);

        /// <summary><see langword="true"/> when something exists at <paramref name="path"/>.</summary>
        Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default);

        /// <summary>The bytes at <paramref name="path"/>.</summary>
        Task<byte[]> ReadAsync(string path, CancellationToken cancellationToken = default);

        /// <summary>Hands <paramref name="write"/> a stream at <paramref name="path"/>.</summary>
        Task WriteAsync(string path, Func<Stream, CancellationToken, Task> write, CancellationToken cancellationToken = default);
    }

    // ─────────────────────────────── kinds ───────────────────────────────

    /// <summary>The tier a catalog tool belongs to.</summary>
    public enum ToolKind
    {
        /// <summary>Enabled when the project configures nothing.</summary>
        Default,

        /// <summary>On only when the project opts in.</summary>
        Optional,
    }

    /// <summary>How the editor shows a store tool's configuration field.</summary>
    public enum StoreToolConfigFieldKind
    {
        /// <summary>A single-line text input.</summary>
        Text,

        /// <summary>Multi-line text.</summary>
        Multiline,

        /// <summary>Text the editor masks.</summary>
        Secret,

        /// <summary>On or off.</summary>
        Toggle,

        /// <summary>On or off, shown as dangerous.</summary>
        DangerToggle,

        /// <summary>One entry per line.</summary>
        StatementList,

        /// <summary>One file, behind a Browse button.</summary>
        Path,

        /// <summary>Several files, behind a Browse button.</summary>
        PathList,

        /// <summary>An ordered list of named scripts.</summary>
        ScriptList,

        /// <summary>An ordered list of named accounts.</summary>
        AccountPicker,
    }
}

namespace BridaVan.Operations.Run.Engine.Tools.Store
{
    // ─────────────────────────── spreadsheet options ───────────────────────────

    [JsonConverter(typeof(SnakeCaseEnum<BorderWeight>))]
    internal enum BorderWeight
    {
        /// <summary>
        /// These names reach JSON through SnakeCaseEnum, so renaming a member changes the accepted
        /// text.
        /// </summary>
        None,
        Thin,
        Medium,
        Thick,
    }

    [JsonConverter(typeof(SnakeCaseEnum<ClearScope>))]
    internal enum ClearScope
    {
        Contents,
        Formats,
        All,
    }

    [JsonConverter(typeof(SnakeCaseEnum<CompareOperator>))]
    internal enum CompareOperator
    {
        /// <summary>
        /// Multi-word members become snake case in JSON through SnakeCaseEnum, so renaming changes
        /// the text on the wire.
        /// </summary>
        Between,
        NotBetween,
        Equal,
        NotEqual,
        GreaterThan,
        LessThan,
        GreaterOrEqual,
        LessOrEqual,
    }

    /// <summary>
    /// This enum has no JSON converter attribute, unlike its neighbours; it is exposed only through
    /// IExcelAction.Kind.
    /// </summary>
    internal enum ExcelActionKind
    {
        Read,
        Write,
        Create,
    }

    [JsonConverter(typeof(SnakeCaseEnum<HorizontalAlign>))]
    internal enum HorizontalAlign
    {
        Left,
        Center,
        Right,
    }

    /// <summary>An action the spreadsheet tool performs.</summary>
    internal interface IExcelAction
    {
        /// <summary>
        /// Kind tells apart read, write and create actions without checking the concrete type.
        /// </summary>
        ExcelActionKind Kind { get; }
    }

    [JsonConverter(typeof(SnakeCaseEnum<NameScope>))]
    internal enum NameScope
    {
        Workbook,
        Sheet,
    }

    [JsonConverter(typeof(SnakeCaseEnum<PasteMode>))]
    internal enum PasteMode
    {
        All,
        Values,
        Formats,
    }

    [JsonConverter(typeof(SnakeCaseEnum<ReadMode>))]
    internal enum ReadMode
    {
        /// <summary>
        /// The converter on each enum sets the JSON spelling; renaming or reordering a member can
        /// break option files that are already stored.
        /// </summary>
        Formatted,
        Values,
    }

    [JsonConverter(typeof(SnakeCaseEnum<RuleType>))]
    internal enum RuleType
    {
        /// <summary>
        /// Members with several words are written in snake case by the converter.
        /// </summary>
        CellValue,
        TextContains,
        TopN,
        ColorScale,
    }

    [JsonConverter(typeof(SnakeCaseEnum<ShiftKind>))]
    internal enum ShiftKind
    {
        Rows,
        Columns,
    }

    [JsonConverter(typeof(SnakeCaseEnum<SortOrder>))]
    internal enum SortOrder
    {
        Asc,
        Desc,
    }

    [JsonConverter(typeof(SnakeCaseEnum<Transform>))]
    internal enum Transform
    {
        Trim,
        Upper,
        Lower,
        Proper,
        /// <summary>
        /// RemoveDuplicates and FillDown work on whole columns rather than single cells, going by
        /// their names alone; the code here only holds the values.
        /// </summary>
        RemoveDuplicates,
        FillDown,
        TextToNumber,
    }

    [JsonConverter(typeof(SnakeCaseEnum<ValidationType>))]
    internal enum ValidationType
    {
        /// <summary>
        /// The member names are the JSON vocabulary, so adding a member widens what is accepted.
        /// </summary>
        List,
        Whole,
        Decimal,
        Date,
        TextLength,
    }

    [JsonConverter(typeof(SnakeCaseEnum<VerticalAlign>))]
    internal enum VerticalAlign
    {
        Top,
        Middle,
        Bottom,
    }
}
