using System.Text;

namespace BridaVan.TestCenter.Domain;

/// <summary>
/// Reads and writes comma-separated text with double-quoted fields; a doubled quote inside quotes
/// stands for one quote character.
/// </summary>
public static class Csv
{
    private static readonly char[] QuoteTriggers = [',', '"', '\n', '\r'];

    public static List<string[]> Parse(string text)
    {
        List<string[]> rows = [];
        // Null and empty text both give no rows.
        if (string.IsNullOrEmpty(text))
        {
            return rows;
        }

        StringBuilder field = new StringBuilder();
        List<string> record = [];
        bool inQuotes = false;
        // Set after a CR so that a directly following LF ends the same record instead of producing
        // an empty one.
        bool skipLf = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (skipLf)
            {
                skipLf = false;
                if (c == '\n')
                {
                    continue;
                }
            }

            // Inside quotes, commas and line breaks belong to the field.
            if (inQuotes)
            {
                ReadQuoted(text, ref i, field, ref inQuotes);
                continue;
            }

            switch (c)
            {
                // A quote opens quoting anywhere in a field, so a"b" yields the field ab.
                case '"':
                    inQuotes = true;
                    break;
                case ',':
                    record.Add(field.ToString());
                    field.Clear();
                    break;
                case '\n':
                case '\r':
                    record.Add(field.ToString());
                    field.Clear();
                    skipLf = c == '\r';
                    FlushRecord(rows, record);
                    record = [];
                    break;
                default:
                    field.Append(c);
                    break;
            }
        }

        // The last record needs no line break; a trailing newline leaves an empty record that
        // FlushRecord drops.
        record.Add(field.ToString());
        FlushRecord(rows, record);
        return rows;
    }

    public static string Format(IEnumerable<IReadOnlyList<string>> rows)
    {
        StringBuilder result = new StringBuilder();
        bool firstRow = true;
        foreach (IReadOnlyList<string> row in rows)
        {
            if (!firstRow)
            {
                // Rows are joined with LF only, and the last row gets no line break.
                result.Append('\n');
            }

            firstRow = false;
            for (int i = 0; i < row.Count; i++)
            {
                if (i > 0)
                {
                    result.Append(',');
                }

                result.Append(Escape(row[i] ?? string.Empty));
            }
        }

        return result.ToString();
    }

    private static void ReadQuoted(string text, ref int i, StringBuilder field, ref bool inQuotes)
    {
        char c = text[i];
        if (c != '"')
        {
            field.Append(c);
            return;
        }

        // Two quotes in a row give one literal quote and consume both characters; a lone quote
        // ends quoting.
        if (i + 1 < text.Length && text[i + 1] == '"')
        {
            field.Append('"');
            i++;
            return;
        }

        inQuotes = false;
    }

    private static void FlushRecord(List<string[]> rows, List<string> record)
    {
        // A record of one empty field is a blank line and is skipped, so "a\n\nb" gives two rows.
        if (record.Count == 1 && record[0].Length == 0)
        {
            return;
        }

        rows.Add(record.ToArray());
    }

    private static string Escape(string field)
    {
        // Only fields with a comma, quote, CR or LF are quoted, which keeps Parse(Format(rows))
        // equal to rows apart from records holding a single empty field.
        return field.IndexOfAny(QuoteTriggers) >= 0
            ? "\"" + field.Replace("\"", "\"\"") + "\""
            : field;
    }
}
