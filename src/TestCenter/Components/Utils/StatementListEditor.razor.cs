using Microsoft.AspNetCore.Components;

namespace BridaVan.TestCenter.Components.Utils;

public partial class StatementListEditor
{
    [Parameter]
    public string Value { get; set; } = "";

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    private readonly List<(string Name, string Sql)> _rows = [];

    private readonly LoopHandlers _loop = new();

    // The Value this component last parsed or emitted — what lets a Value change that did not come from a
    // user edit re-seed the rows.
    private string _parsedFrom = "\0";

    protected override void OnParametersSet()
    {
        // An equal Value is the echo of this component's own last emit, so re-parsing is skipped
        // and blank rows still being edited survive.
        if (Value == _parsedFrom)
        {
            return;
        }

        _parsedFrom = Value;
        _rows.Clear();
        foreach (var line in Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var colon = line.IndexOf(':');
            // Only the first colon splits, so "byId: SELECT a::int" gives the name "byId" and the
            // SQL "SELECT a::int". Lines with no colon, or with one at position 0 (no name), are
            // dropped.
            if (colon > 0)
            {
                _rows.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
            }
        }
    }

    // Rows whose name or SQL is still blank are kept in the list but not emitted.
    private Task AddRowAsync()
    {
        _rows.Add(("", ""));
        return EmitAsync();
    }

    private Task RemoveRowAsync(int index)
    {
        _rows.RemoveAt(index);
        return EmitAsync();
    }

    private Task UpdateRowAsync(int index, string name, string sql)
    {
        _rows[index] = (name.Trim(), sql.Trim());
        return EmitAsync();
    }

    private Task UpdateNameAsync(int index, string value) => UpdateRowAsync(index, value ?? "", _rows[index].Sql);

    private Task UpdateSqlAsync(int index, string value) => UpdateRowAsync(index, _rows[index].Name, value ?? "");

    private Task EmitAsync()
    {
        // This is set before ValueChanged fires, so when the parent passes the same string back,
        // OnParametersSet treats it as already parsed.
        _parsedFrom = string.Join("\n", _rows
            .Where(r => r.Name.Length > 0 && r.Sql.Length > 0)
            .Select(r => $"{r.Name}: {r.Sql}"));
        return ValueChanged.InvokeAsync(_parsedFrom);
    }
}
