/*
 * What the document services hand back (find and replace, mail merge, package), and the CSV
 * reader behind mail merge: a header row names the columns, each further row gives one record.
 */
using System.IO;
using System.Text;

namespace CaldeVio;

public sealed record FindReplaceResult(int PagesTouched, int ItemsChanged, int Replacements);

public sealed record MailMergeResult(JalveLorDocument Document, int SourceRows, int GeneratedPages);

public sealed record PackageDocumentResult(string Path, int Pages, int EmbeddedImages, int FontFamilies);

public static class CsvData
{
    /// <summary>
    /// Reads comma-separated values with quoted fields ("" inside quotes is a quote). Column names
    /// are matched without regard to case; a row whose field count differs from the header's is
    /// reported with its line, and blank lines are skipped.
    /// </summary>
    public static List<Dictionary<string, string>> Read(string path)
    {
        var records = Parse(File.ReadAllText(path));
        if (records.Count == 0) throw new InvalidDataException("The CSV file has no header row.");
        var header = records[0].Fields.Select(h => h.Trim()).ToArray();
        if (header.Any(string.IsNullOrEmpty) || header.Distinct(StringComparer.OrdinalIgnoreCase).Count() != header.Length)
            throw new InvalidDataException("Every CSV column needs its own name in the header row.");
        var rows = new List<Dictionary<string, string>>();
        foreach (var (line, fields) in records.Skip(1))
        {
            if (fields.Count == 1 && fields[0].Length == 0) continue;
            if (fields.Count != header.Length)
                throw new InvalidDataException($"Line {line} of the CSV file has {fields.Count} value(s) but the header names {header.Length} column(s).");
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Length; i++) row[header[i]] = fields[i];
            rows.Add(row);
        }
        return rows;
    }

    private static List<(int Line, List<string> Fields)> Parse(string text)
    {
        var records = new List<(int, List<string>)>();
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, any = false;
        int line = 1, recordLine = 1;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            any = true;
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else { if (c == '\n') line++; field.Append(c); }
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                fields.Add(field.ToString()); field.Clear();
                records.Add((recordLine, fields)); fields = []; any = false;
                recordLine = ++line;
            }
            else field.Append(c);
        }
        if (quoted) throw new InvalidDataException("The CSV file ends inside a quoted value.");
        if (any) { fields.Add(field.ToString()); records.Add((recordLine, fields)); }
        return records;
    }
}
