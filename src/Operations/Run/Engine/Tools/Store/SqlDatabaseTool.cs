using System.Data.Common;
using System.Data.Odbc;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// The SQL-database member of the Tool Store. Connects over ODBC (System.Data.Odbc, CoreCLR) to any
/// database that ships a driver, and runs SQL against the connection:
/// allow-listed named statements by default, free-form SQL only per the operator's explicit opt-in.
/// </summary>
[StoreTool(
    Id = "sql_database",
    Kind = ToolKind.Optional,
    Name = "SQL database",
    Icon = "database",
    Blurb = "Check the database behind the app.",
    Details = "The screen only shows you what the app chose to render. This lets a test confirm what actually landed in the database — that the order row exists, that the status really changed — or set up the data a test needs before it starts. It connects through ODBC, so anything with a driver on this machine works. You allow-list the statements it may run; free-form SQL is a separate, deliberate opt-in because it can read or change anything the connection can reach.",
    ConfigType = typeof(SqlDatabaseTool.SqlConfig))]
public sealed class SqlDatabaseTool : Tool, IConfigurableTool, IConfigTestable, IConfigOptionsProvider, ISecretsConsumer
{
    /// <summary>Shorter timeout than real queries — an install check shouldn't hang for minutes.</summary>
    private const int ValidateTimeoutSeconds = 15;

    /// <summary>
    /// Starts empty until UseSecrets is called, so ${VAR} references resolve only against the
    /// environment before then.
    /// </summary>
    private IReadOnlyDictionary<string, string> _secrets = new Dictionary<string, string>();

    /// <summary>The installed ODBC drivers, for the admin box's driver dropdown.</summary>
    public IReadOnlyList<string>? ConfigOptionsFor(string key) =>
        key == "driver" ? OdbcDrivers.Installed() : null;

    public void UseSecrets(IReadOnlyDictionary<string, string> secrets) => _secrets = secrets;
    private SqlConfig _config = new();

    /// <summary>Default flow-control cap — mirrored by the admin field's default, so keep them in sync.</summary>
    private const int DefaultMaxRows = 20;

    /// <summary>Longest a query may run.</summary>
    private const int CommandTimeoutSeconds = 60;

    public SqlDatabaseTool() : base(
        "sql_database",
        BuildDescription(new Dictionary<string, string>(), false, DefaultMaxRows),
        new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["statement"] = JsonSchema.String("Name of an allowlisted statement to run (see the tool description for the available names)."),
                ["sql"] = JsonSchema.String("Raw SQL. Do NOT use this field unless the tool description says raw SQL is enabled — otherwise the call always fails. Prefer a named statement."),
                ["parameters"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                    ["description"] = "Positional values for the statement's ? placeholders, in order.",
                },
                ["offset"] = JsonSchema.Integer("Rows to skip before the returned page — use the offset suggested in a truncated result to fetch the next page. Default 0."),
            },
            ["required"] = new JsonArray(),
        })
    {
    }

    public void Configure(IReadOnlyDictionary<string, string> config)
    {
        var parsed = StoreToolConfigBinder.Bind<SqlConfig>(config);
        // Reading the property runs Parse, which throws FormatException on a malformed line before
        // _config is replaced, so the old configuration stays active.
        _ = parsed.ParsedStatements; // validate the allowlist eagerly so a malformed line errors now
        _config = parsed;
        Description = BuildDescription(parsed.ParsedStatements, parsed.AllowRawSql, parsed.MaxRows);
    }

    /// <summary>Connect with the pending configuration, then validate every allow-listed statement.</summary>
    /// <remarks>
    /// Connecting alone proves only that the driver loads and the credentials work — it says nothing about
    /// whether the statements will. Placeholders are bound as NULL and the result is discarded, so nothing
    /// is read or changed.
    /// </remarks>
    public async ValueTask<(bool Success, string Message)> TestConfigAsync(
        IReadOnlyDictionary<string, string> config, CancellationToken cancellationToken = default)
    {
        var cfg = StoreToolConfigBinder.Bind<SqlConfig>(config);
        if (string.IsNullOrWhiteSpace(cfg.EffectiveConnectionString))
        {
            return (false, "No connection is configured yet — fill in the driver, server and database.");
        }

        try
        {
            // Substitution happens just before connecting, so ${VAR} references, including in Pwd,
            // are never stored expanded in the cached connection string.
            using var connection = new OdbcConnection(EnvVarSubstitution.Substitute(cfg.EffectiveConnectionString, _secrets));
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            var serverVersion = connection.ServerVersion;
            var dbms = !string.IsNullOrEmpty(serverVersion) ? $" (server version {serverVersion})" : "";

            var statements = cfg.ParsedStatements;
            var (invalid, writeCount) = await ValidateStatementsAsync(connection, statements, cancellationToken).ConfigureAwait(false);
            if (invalid.Count > 0)
            {
                return (false, $"Connected{dbms}, but {invalid.Count} statement(s) failed validation — " + string.Join(" · ", invalid));
            }

            var validated = statements.Count > 0 ? $" All {statements.Count} statement(s) validated." : "";
            var skipped = writeCount > 0 ? $" ({writeCount} write statement(s) were syntax-checked only, never executed.)" : "";
            return (true, $"Connected successfully{dbms}.{validated}{skipped}");
        }
        catch (Exception ex) when (ex is OdbcException or InvalidOperationException)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Validate each allow-listed statement against the connection.</summary>
    private static async Task<(List<string> Invalid, int WriteCount)> ValidateStatementsAsync(
        OdbcConnection connection, IReadOnlyDictionary<string, string> statements, CancellationToken cancellationToken)
    {
        var invalid = new List<string>();
        var writeCount = 0;
        // Deterministic order, so a failing statement is reported the same way every run.
        foreach (var (name, sql) in statements.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The read-only test looks at the leading keyword (and rejects a WITH that carries a
            // data-modifying keyword), so only SELECT or such a WITH is executed during validation
            // and everything else is only prepared.
            if (!IsReadOnly(sql))
            {
                writeCount++; // Write statements are syntax-checked only — never run with side effects.
            }

            // How thoroughly a prepare validates depends on the driver, so a statement that fails here is
            // definitely wrong, while one that passes is likely valid.
            var failure = await ValidateStatementAsync(connection, sql, cancellationToken).ConfigureAwait(false);
            if (failure is not null)
            {
                invalid.Add($"'{name}': {failure}");
            }
        }
        return (invalid, writeCount);
    }

    /// <summary>Prepare one statement against the connection; returns the first error line, or null if valid.</summary>
    private static async Task<string?> ValidateStatementAsync(OdbcConnection connection, string sql, CancellationToken cancellationToken)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = ValidateTimeoutSeconds;
            await command.PrepareAsync(cancellationToken);
            if (IsReadOnly(sql))
            {
                // A prepared SELECT has no executed result yet — run it so runtime-only issues (a missing
                // table, a typo ODBC's prepare can't see since it may not validate server-side) surface
                // too. Placeholders bind as NULL, so nothing is read and nothing is written.
                var placeholders = sql.Count(c => c == '?');
                for (var i = 0; i < placeholders; i++)
                {
                    // One DBNull per '?' character; a literal '?' inside a string constant also
                    // counts, and would add an extra parameter.
                    command.Parameters.AddWithValue("?", DBNull.Value);
                }
                // The reader is opened and disposed without reading, just to force the server to
                // resolve the statement.
                using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            }
            return null;
        }
        catch (Exception ex) when (ex is OdbcException or InvalidOperationException)
        {
            return FirstLine(ex.Message);
        }
    }

    private static string FirstLine(string message)
    {
        var newline = message.IndexOf('\n');
        // The text is cut at the first '\n', and TrimEnd removes the '\r' left over from a CRLF
        // ending.
        return newline < 0 ? message : message[..newline].TrimEnd();
    }

    private static bool IsReadOnly(string sql)
    {
        var trimmed = sql.TrimStart();
        return trimmed.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
            || (trimmed.StartsWith("WITH", StringComparison.OrdinalIgnoreCase)
                && !Regex.IsMatch(trimmed, @"\b(INSERT|UPDATE|DELETE|MERGE)\b", RegexOptions.IgnoreCase));
    }

    /// <summary>Shows the agent exactly which statements it may run and how to fill their ? placeholders.</summary>
    private static string BuildDescription(IReadOnlyDictionary<string, string> statements, bool allowRawSql, int maxRows)
    {
        var sb = new StringBuilder(
            "Run SQL against the configured database and return the result rows as text. "
            + $"Results are paged, {maxRows} rows per call — prefer narrow, filtered statements "
            + "(use the ? parameters) or aggregates over broad queries; a truncated result names the 'offset' to pass for the next page. ");
        if (statements.Count > 0)
        {
            sb.Append("Available named statements (fill each ? via the 'parameters' array, in order):\n");
            foreach (var (name, sql) in statements.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
            {
                var placeholders = sql.Count(c => c == '?');
                sb.Append($"- {name} ({placeholders} parameter{(placeholders == 1 ? "" : "s")}): {sql}\n");
            }
        }
        else
        {
            sb.Append("No named statements are configured. ");
        }
        sb.Append(allowRawSql
            ? "Raw SQL via the 'sql' field is enabled — prefer a named statement when one fits."
            : "Raw SQL is DISABLED by the operator: never call this tool with the 'sql' field — such calls always fail. Use only the named statements above.");
        return sb.ToString();
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_config.EffectiveConnectionString))
        {
            return ToolResult.Error("The SQL database tool has no connection configured.");
        }

        var (sql, selectError) = SelectSql(input);
        if (selectError is not null)
        {
            return selectError;
        }

        try
        {
            using var connection = new OdbcConnection(EnvVarSubstitution.Substitute(_config.EffectiveConnectionString, _secrets));
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            using var command = connection.CreateCommand();
            // SelectSql returned no error, so sql is non-null here.
            command.CommandText = sql!;
            command.CommandTimeout = CommandTimeoutSeconds;
            // Positional values for the statement's '?' placeholders, bound in call order.
            if (input["parameters"] is JsonArray positionalParameters)
            {
                foreach (var parameter in positionalParameters)
                {
                    // JSON null binds as DBNull; a non-string element makes GetValue throw, which
                    // neither catch clause handles.
                    command.Parameters.AddWithValue("?", parameter?.GetValue<string?>() ?? (object)DBNull.Value);
                }
            }

            // Paging offset — rows already returned by the previous page.
            var offset = Math.Max(0, input["offset"]?.GetValue<int>() ?? 0);

            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            return ToolResult.FromText(await FormatResultAsync((OdbcDataReader)reader, offset, cancellationToken).ConfigureAwait(false));
        }
        catch (OdbcException ex)
        {
            // Driver/server errors are the useful signal for the agent ("invalid column name …").
            return ToolResult.Error("The database returned an error: " + ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return ToolResult.Error("Couldn't run the statement: " + ex.Message);
        }
    }

    /// <summary>Resolve the input to SQL: an allow-listed statement by name, or raw SQL when enabled.</summary>
    private (string? Sql, ToolResult? Error) SelectSql(JsonObject input)
    {
        // An empty statement name falls through to the sql field, so statement takes precedence
        // only when it is non-empty.
        if (input["statement"]?.GetValue<string?>() is { Length: > 0 } name)
        {
            // The lookup ignores case, matching the dictionary's comparer.
            return _config.ParsedStatements.TryGetValue(name, out var sql)
                ? (sql, null)
                : (null, ToolResult.Error($"'{name}' is not an allowlisted statement. Available: " +
                    (_config.ParsedStatements.Count > 0 ? string.Join(", ", _config.ParsedStatements.Keys.Order(StringComparer.OrdinalIgnoreCase)) : "(none)")));
        }
        if (input["sql"]?.GetValue<string?>() is { Length: > 0 } raw)
        {
            return _config.AllowRawSql
                ? (raw, null)
                : (null, ToolResult.Error("Raw SQL is disabled for this tool — use one of the allowlisted statements, or ask the operator to enable raw SQL in the Tool Store."));
        }
        return (null, ToolResult.Error("Provide either 'statement' (an allowlisted name) or 'sql' (when enabled)."));
    }

    /// <summary>Skip the first <paramref name="offset"/> rows of an already-executing query.</summary>
    private static async Task SkipAsync(OdbcDataReader reader, int offset, CancellationToken cancellationToken)
    {
        for (var skipped = 0; skipped < offset; skipped++)
        {
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                break;
            }
        }
    }

    /// <summary>Append rows until the reader is exhausted or the cap is hit; reports whether it hit the cap.</summary>
    private async Task<(int Rows, bool Truncated)> AppendRowsAsync(OdbcDataReader reader, StringBuilder sb, CancellationToken cancellationToken)
    {
        var rows = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The cap is checked only after ReadAsync has already advanced, so one extra row is
            // read but not printed; reaching it is what proves more rows exist and sets Truncated.
            if (rows >= _config.MaxRows)
            {
                return (rows, true);
            }
            rows++;
            // Columns are joined with " | " in the same order as the header row, and database NULL
            // is printed as the literal NULL.
            sb.AppendLine(string.Join(" | ", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "NULL" : reader.GetValue(i)?.ToString() ?? "")));
        }
        return (rows, false);
    }

    /// <remarks>
    /// Flow control: an unbounded result set would be shoved into the model's context whole — tokens,
    /// cost and potentially confidential data — so rows are capped per call and the agent pages with an
    /// offset instead.
    /// </remarks>
    private async Task<string> FormatResultAsync(OdbcDataReader reader, int offset, CancellationToken cancellationToken)
    {
        if (reader.FieldCount == 0)
        {
            return $"{reader.RecordsAffected} row(s) affected.";
        }

        // Skipping walks the reader row by row on the client, so each page re-runs the query and
        // re-reads every earlier row; an offset past the end simply leaves nothing to show.
        await SkipAsync(reader, offset, cancellationToken);
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(" | ", Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)));
        var (rows, truncated) = await AppendRowsAsync(reader, sb, cancellationToken);

        // Statements that return no columns were already answered above; this branch covers a
        // query that shaped columns but produced no rows on the first page, where a non-negative
        // RecordsAffected means the driver reports a row count instead of a result set.
        if (offset == 0 && rows == 0 && reader.RecordsAffected >= 0)
        {
            return $"{reader.RecordsAffected} row(s) affected.";
        }
        sb.AppendLine();
        // With an offset of 40 and 20 rows shown this reads "rows 41–60", and the next suggested
        // offset is 60.
        var shownRange = offset > 0 ? $"rows {offset + 1}–{offset + rows}" : $"{rows} row(s)";
        sb.Append(truncated
            ? $"({shownRange} — more rows available; call again with \"offset\": {offset + rows} for the next page)"
            : $"({shownRange})");
        return sb.ToString();
    }

    /// <summary>
    /// The SQL tool's admin-box config: structured driver/server/database/user/password fields (ODBC has
    /// shared parameter names, so the modal builds the connection string from these — a connection-string
    /// override field covers exotic setups), the statement allowlist, and the raw-SQL danger toggle.
    /// </summary>
    /// <remarks>Read back by <see cref="SqlDatabaseTool.Configure"/> via <see cref="StoreToolConfigBinder"/>.</remarks>
    private sealed class SqlConfig
    {
        [StoreToolConfigField(Label = "ODBC driver", Required = true, RequiredUnless = "ConnectionString",
            Group = "Connection",
            Placeholder = "PostgreSQL Unicode",
            Hint = "Drivers installed on this machine are listed automatically. Missing yours? Install it first — "
                + "PostgreSQL: odbc.postgresql.org · MySQL: dev.mysql.com/downloads/connector/odbc · "
                + "SQL Server: aka.ms/downloadmsodbcsql — then reopen this page.")]
        public string Driver { get; set; } = "";

        [StoreToolConfigField(Label = "Server", Required = true, RequiredUnless = "ConnectionString",
            Group = "Connection", Half = true, Placeholder = "db.example.com")]
        public string Server { get; set; } = "";

        [StoreToolConfigField(Label = "Port", Group = "Connection", Half = true, Placeholder = "5432 (default)")]
        public string Port { get; set; } = "";

        [StoreToolConfigField(Label = "Database", Required = true, RequiredUnless = "ConnectionString",
            Group = "Connection", Half = true, Placeholder = "app")]
        public string Database { get; set; } = "";

        [StoreToolConfigField(Label = "User name", Group = "Connection", Half = true, Placeholder = "agent")]
        public string Username { get; set; } = "";

        [StoreToolConfigField(Label = "Password", Kind = StoreToolConfigFieldKind.Secret, Group = "Connection",
            Hint = "Prefer ${VAR} referencing a secret from Utils → Secrets (environment variables work too) — a plain password is saved to utils/tools.json.")]
        public string Password { get; set; } = "";

        [StoreToolConfigField(Label = "Connection string", Group = "Connection", Advanced = true,
            Placeholder = "Driver={...};Server=...;  — overrides the fields above",
            Hint = "Optional full ODBC connection string for special setups; when set, the fields above are ignored. Supports ${VAR}.")]
        public string ConnectionString { get; set; } = "";

        [StoreToolConfigField(Label = "Max result rows", Group = "Connection", Advanced = true, Half = true,
            Min = 1, Max = 500,
            Hint = "Rows returned to the agent per call, 1–500 (it can page through more via an offset). Higher values cost more tokens per query.")]
        public int MaxRows { get; set; } = 20;

        [StoreToolConfigField(Label = "Allowed statements", Kind = StoreToolConfigFieldKind.StatementList,
            Hint = "The agent can only run these named statements. Use ? for values the agent fills in at run time. Results are paged (20 rows per call by default; see Advanced in the Connection box) — prefer filtered or aggregated queries (WHERE, LIMIT, COUNT) over broad ones.")]
        public string Statements { get; set; } = "";

        [StoreToolConfigField(Label = "Allow raw SQL", Kind = StoreToolConfigFieldKind.DangerToggle,
            Hint = "Lets the agent run arbitrary SQL. This can leak data into the conversation or modify the database — enable only if you know what you are doing.")]
        public bool AllowRawSql { get; set; }

        /// <summary>Cached derived values (connection string, parsed statements) — Configure/TestConfigAsync bind a fresh instance per call, so this never goes stale.</summary>
        private string? _effectiveConnectionString;
        private IReadOnlyDictionary<string, string>? _parsedStatements;

        /// <remarks>
        /// One of two mutually exclusive modes, never both: an explicit full <see cref="ConnectionString"/>
        /// override wins; otherwise one is built from the structured fields, with the driver name in braces
        /// (<c>Driver={name}</c>).
        /// </remarks>
        private string Build()
        {
            // Any non-empty override wins, even if it is only whitespace.
            if (ConnectionString.Length > 0)
            {
                return ConnectionString;
            }
            if (string.IsNullOrWhiteSpace(Driver) || string.IsNullOrWhiteSpace(Server) || string.IsNullOrWhiteSpace(Database))
            {
                // Port, user and password are optional; Driver, Server and Database are all
                // required.
                return ""; // Not enough to connect — the tests report "no connection", not a half-built string.
            }
            var sb = new StringBuilder();
            sb.Append("Driver={").Append(Driver).Append("};");
            sb.Append("Server=").Append(Server).Append(';');
            if (Port.Length > 0) sb.Append("Port=").Append(Port).Append(';');
            sb.Append("Database=").Append(Database).Append(';');
            if (Username.Length > 0) sb.Append("Uid=").Append(Username).Append(';');
            if (Password.Length > 0) sb.Append("Pwd=").Append(Password).Append(';'); // Expanded from secrets/environment at run time.
            return sb.ToString();
        }

        /// <summary>
        /// The value is computed once and cached, and Build returns an empty string when the fields
        /// are incomplete, so callers test for whitespace rather than null.
        /// </summary>
        public string EffectiveConnectionString => _effectiveConnectionString ?? (_effectiveConnectionString = Build());

        /// <summary>One <c>name: SQL</c> per line — '?' placeholders are bound to the tool input's <c>parameters</c> at run time.</summary>
        private static Dictionary<string, string> Parse(string raw)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var colon = line.IndexOf(':');
                // Only the first colon splits, so colons inside the SQL survive; a line that
                // starts with a colon or has no colon is rejected.
                var name = colon > 0 ? line[..colon].Trim() : "";
                var sql = colon > 0 ? line[(colon + 1)..].Trim() : "";
                // Reject malformed lines eagerly — a silently dropped statement
                // would make the agent's allowlist differ from what the admin box shows.
                if (name.Length == 0 || sql.Length == 0)
                {
                    throw new FormatException($"Invalid allowed-statement line '{line}' — expected 'name: SQL'.");
                }
                // A duplicate name, including one that differs only by case, silently replaces the
                // earlier line.
                dict[name] = sql;
            }
            return dict;
        }

        public IReadOnlyDictionary<string, string> ParsedStatements => _parsedStatements ?? (_parsedStatements = Parse(Statements));
    }
}
