/*
 * Converts between a table selection and tab-separated text. ToTsv writes quoted fields joined by
 * tabs and CRLF. Parse reads such text back into a jagged array of strings and rejects malformed
 * quoting and input over fixed limits on size, rows and columns.
 */
using System.Text;
using System.Text.Json;

namespace CaldeVio;

/// <summary>Plain-text clipboard/paste bridge for an internal table selection.</summary>
public static class TableClipboard
{
    public const int MaxPayloadCharacters = 2_008_000;

    public static string ToTsv(TableModel table, TableRange selection)
    {
        // Empty strings are quoted too, so an empty cell is written as two quote characters. For
        // example, a"b becomes "a""b".
        static string Quote(string s)
            => s.Length != 0 && s.IndexOfAny(new[] { '\t', '\r', '\n', '"' }) < 0
                ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

        selection = TableOperations.ExpandSelection(table, selection);
        var lines = new List<string>();
        for (int r = selection.Top; r <= selection.Bottom; r++)
        {
            var fields = new List<string>();
            for (int c = selection.Left; c <= selection.Right; c++)
            {
                var cell = TableOperations.CellAt(table, r, c);
                // A cell whose Row and Column differ from the position being visited adds an empty
                // field, so its text is written only at its own position.
                fields.Add(cell.Row == r && cell.Column == c ? Quote(cell.Text) : Quote(string.Empty));
            }
            lines.Add(string.Join("\t", fields));
        }
        return string.Join("\r\n", lines);
    }

    /// <summary>
    /// Parses tab-delimited text with RFC-4180 style quoting.
    /// </summary>
    public static string[][] Parse(string text)
    {
        if (text.Length > MaxPayloadCharacters) throw new ArgumentException("Pasted table text is too large.");
        var rows = new List<string[]>();
        var fields = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        bool afterQuote = false;
        void Field()
        {
            fields.Add(current.ToString());
            current.Clear();
            afterQuote = false;
            if (fields.Count > TableValidation.MaxColumns) throw new ArgumentException("Too many pasted columns.");
        }
        void Row()
        {
            Field();
            rows.Add(fields.ToArray());
            fields.Clear();
            if (rows.Count > TableValidation.MaxRows) throw new ArgumentException("Too many pasted rows.");
        }
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { current.Append('"'); i++; }
                    else { quoted = false; afterQuote = true; }
                }
                else current.Append(ch);
            }
            else if (ch == '"' && current.Length == 0 && !afterQuote) quoted = true;
            else if (ch == '\t') Field();
            else if (ch == '\n' || ch == '\r')
            {
                // A CRLF pair ends one row, not two. A lone CR or LF also ends a row.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                Row();
            }
            else
            {
                if (afterQuote) throw new ArgumentException("Unexpected characters after a quoted cell.");
                current.Append(ch);
            }
        }
        if (quoted) throw new ArgumentException("A quoted pasted cell is not closed.");
        // A trailing line break adds no empty row, but empty input still gives one row holding one
        // empty field. For example, a<TAB>b<CR><LF>c gives [[a, b], [c]].
        if (current.Length > 0 || fields.Count > 0 || afterQuote || rows.Count == 0) Row();
        return rows.ToArray();
    }
}
