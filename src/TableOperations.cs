/*
 * The edits of a native table: creating one, inserting and deleting rows and columns, merging and
 * splitting cells, evening out track sizes, pasting tab-separated text, setting borders and cell
 * text, plus the geometry that the editor and the preflight read (cell at a position, whole-cell
 * selections, track edges, visible splitter segments). Edits change the table they are given; the
 * caller validates the result with TableValidation.
 *
 * Border lists: horizontal line L (0..Rows) at column C is HorizontalBorders[L * Columns + C];
 * vertical line L (0..Columns) at row R is VerticalBorders[R * (Columns + 1) + L].
 */
namespace CaldeVio;

public static class TableOperations
{
    public static TableModel Create(int rows, int columns, double widthMm, double heightMm, bool header)
    {
        if (rows < 1 || rows > TableValidation.MaxRows || columns < 1 || columns > TableValidation.MaxColumns || rows * columns > TableValidation.MaxCells)
            throw new ArgumentException($"Tables support 1–{TableValidation.MaxRows} rows, 1–{TableValidation.MaxColumns} columns and at most {TableValidation.MaxCells} cells.");
        if (!double.IsFinite(widthMm) || !double.IsFinite(heightMm) || widthMm < 5 || heightMm < 5 || widthMm > 5000 || heightMm > 5000)
            throw new ArgumentException("Table width and height must be 5–5000 mm.");
        var table = new TableModel
        {
            RowHeights = Enumerable.Repeat(heightMm / rows, rows).ToList(),
            ColumnWidths = Enumerable.Repeat(widthMm / columns, columns).ToList(),
            HorizontalBorders = Enumerable.Range(0, (rows + 1) * columns).Select(_ => new TableBorderModel()).ToList(),
            VerticalBorders = Enumerable.Range(0, rows * (columns + 1)).Select(_ => new TableBorderModel()).ToList(),
        };
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
                table.Cells.Add(new TableCellModel { Row = r, Column = c, Bold = header && r == 0, FillColor = header && r == 0 ? "#FFE8EEF7" : "#FFFFFFFF" });
        TableValidation.Validate(table);
        return table;
    }

    public static TableRange Whole(TableModel table) => new(0, 0, table.Rows - 1, table.Columns - 1);

    /// <summary>The cell that covers the grid position, merged or not.</summary>
    public static TableCellModel CellAt(TableModel table, int row, int column) =>
        table.Cells.First(c => row >= c.Row && row < c.Row + c.RowSpan && column >= c.Column && column < c.Column + c.ColumnSpan);

    /// <summary>Clamps the range to the grid and grows it until every cell it touches lies wholly inside.</summary>
    public static TableRange ExpandSelection(TableModel table, TableRange range)
    {
        int top = Math.Clamp(Math.Min(range.Top, range.Bottom), 0, table.Rows - 1), bottom = Math.Clamp(Math.Max(range.Top, range.Bottom), 0, table.Rows - 1);
        int left = Math.Clamp(Math.Min(range.Left, range.Right), 0, table.Columns - 1), right = Math.Clamp(Math.Max(range.Left, range.Right), 0, table.Columns - 1);
        var result = new TableRange(top, left, bottom, right);
        while (true)
        {
            var grown = result;
            foreach (var cell in table.Cells.Where(result.Intersects))
                grown = new TableRange(Math.Min(grown.Top, cell.Row), Math.Min(grown.Left, cell.Column),
                    Math.Max(grown.Bottom, cell.Row + cell.RowSpan - 1), Math.Max(grown.Right, cell.Column + cell.ColumnSpan - 1));
            if (grown == result) return result;
            result = grown;
        }
    }

    public static void InsertRow(TableModel table, int index)
    {
        int columns = table.Columns, source = Math.Min(index, table.Rows - 1);
        if (index < 0 || index > table.Rows) throw new ArgumentOutOfRangeException(nameof(index));
        if (table.Rows + 1 > TableValidation.MaxRows || (table.Rows + 1) * columns > TableValidation.MaxCells)
            throw new InvalidOperationException($"Tables support at most {TableValidation.MaxRows} rows and {TableValidation.MaxCells} cells.");
        var styles = Enumerable.Range(0, columns).Select(c => CellAt(table, source, c)).ToArray();
        foreach (var cell in table.Cells)
        {
            if (cell.Row >= index) cell.Row++;
            else if (cell.Row + cell.RowSpan > index) cell.RowSpan++;
        }
        for (int c = 0; c < columns; c++)
            if (!table.Cells.Any(cell => cell.Row < index && cell.Row + cell.RowSpan > index && c >= cell.Column && c < cell.Column + cell.ColumnSpan))
                table.Cells.Add(styles[c].EmptyAt(index, c));
        table.RowHeights.Insert(index, table.RowHeights[source]);
        int line = Math.Min(index, table.Rows - 1);
        table.HorizontalBorders.InsertRange(index * columns, table.HorizontalBorders.Skip(line * columns).Take(columns).Select(b => b.Clone()).ToList());
        table.VerticalBorders.InsertRange(index * (columns + 1), table.VerticalBorders.Skip(source * (columns + 1)).Take(columns + 1).Select(b => b.Clone()).ToList());
    }

    public static void InsertColumn(TableModel table, int index)
    {
        int rows = table.Rows, columns = table.Columns, source = Math.Min(index, columns - 1);
        if (index < 0 || index > columns) throw new ArgumentOutOfRangeException(nameof(index));
        if (columns + 1 > TableValidation.MaxColumns || rows * (columns + 1) > TableValidation.MaxCells)
            throw new InvalidOperationException($"Tables support at most {TableValidation.MaxColumns} columns and {TableValidation.MaxCells} cells.");
        var styles = Enumerable.Range(0, rows).Select(r => CellAt(table, r, source)).ToArray();
        foreach (var cell in table.Cells)
        {
            if (cell.Column >= index) cell.Column++;
            else if (cell.Column + cell.ColumnSpan > index) cell.ColumnSpan++;
        }
        for (int r = 0; r < rows; r++)
            if (!table.Cells.Any(cell => cell.Column < index && cell.Column + cell.ColumnSpan > index && r >= cell.Row && r < cell.Row + cell.RowSpan))
                table.Cells.Add(styles[r].EmptyAt(r, index));
        table.ColumnWidths.Insert(index, table.ColumnWidths[source]);
        var horizontal = new List<TableBorderModel>();
        for (int line = 0; line <= rows; line++)
        {
            var segments = table.HorizontalBorders.GetRange(line * columns, columns);
            segments.Insert(index, segments[source].Clone());
            horizontal.AddRange(segments);
        }
        var vertical = new List<TableBorderModel>();
        for (int r = 0; r < rows; r++)
        {
            var lines = table.VerticalBorders.GetRange(r * (columns + 1), columns + 1);
            lines.Insert(index, lines[index].Clone());
            vertical.AddRange(lines);
        }
        table.HorizontalBorders = horizontal;
        table.VerticalBorders = vertical;
    }

    public static void DeleteRows(TableModel table, int start, int count)
    {
        int columns = table.Columns;
        if (start < 0 || count < 1 || start + count > table.Rows) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == table.Rows) throw new InvalidOperationException("A table needs at least one row; delete the table instead.");
        int end = start + count;
        table.Cells.RemoveAll(c => c.Row >= start && c.Row + c.RowSpan <= end);
        foreach (var cell in table.Cells)
        {
            int first = cell.Row, last = cell.Row + cell.RowSpan;
            int removed = Math.Max(0, Math.Min(last, end) - Math.Max(first, start));
            cell.RowSpan -= removed;
            cell.Row = first >= end ? first - count : Math.Min(first, start);
        }
        table.RowHeights.RemoveRange(start, count);
        table.HorizontalBorders.RemoveRange((start + 1) * columns, count * columns);
        table.VerticalBorders.RemoveRange(start * (columns + 1), count * (columns + 1));
    }

    public static void DeleteColumns(TableModel table, int start, int count)
    {
        int rows = table.Rows, columns = table.Columns;
        if (start < 0 || count < 1 || start + count > columns) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == columns) throw new InvalidOperationException("A table needs at least one column; delete the table instead.");
        int end = start + count;
        table.Cells.RemoveAll(c => c.Column >= start && c.Column + c.ColumnSpan <= end);
        foreach (var cell in table.Cells)
        {
            int first = cell.Column, last = cell.Column + cell.ColumnSpan;
            int removed = Math.Max(0, Math.Min(last, end) - Math.Max(first, start));
            cell.ColumnSpan -= removed;
            cell.Column = first >= end ? first - count : Math.Min(first, start);
        }
        table.ColumnWidths.RemoveRange(start, count);
        var horizontal = new List<TableBorderModel>();
        for (int line = 0; line <= rows; line++)
        {
            var segments = table.HorizontalBorders.GetRange(line * columns, columns);
            segments.RemoveRange(start, count);
            horizontal.AddRange(segments);
        }
        var vertical = new List<TableBorderModel>();
        for (int r = 0; r < rows; r++)
        {
            var lines = table.VerticalBorders.GetRange(r * (columns + 1), columns + 1);
            lines.RemoveRange(start + 1, count);
            vertical.AddRange(lines);
        }
        table.HorizontalBorders = horizontal;
        table.VerticalBorders = vertical;
    }

    /// <summary>Joins the cells of the (expanded) range into its top-left cell; their texts are kept, one per line.</summary>
    public static void Merge(TableModel table, TableRange range)
    {
        range = ExpandSelection(table, range);
        var cells = table.Cells.Where(range.Contains).OrderBy(c => c.Row).ThenBy(c => c.Column).ToList();
        if (cells.Count < 2) return;
        var target = cells[0];
        target.Text = string.Join(Environment.NewLine, cells.Select(c => c.Text).Where(t => t.Length > 0));
        target.RowSpan = range.Bottom - range.Top + 1;
        target.ColumnSpan = range.Right - range.Left + 1;
        foreach (var cell in cells.Skip(1)) table.Cells.Remove(cell);
    }

    /// <summary>Splits every merged cell touched by the range back into single cells; the text stays in the top-left one.</summary>
    public static void Split(TableModel table, TableRange range)
    {
        foreach (var cell in table.Cells.Where(c => range.Intersects(c) && (c.RowSpan > 1 || c.ColumnSpan > 1)).ToList())
        {
            for (int r = cell.Row; r < cell.Row + cell.RowSpan; r++)
                for (int c = cell.Column; c < cell.Column + cell.ColumnSpan; c++)
                    if (r != cell.Row || c != cell.Column) table.Cells.Add(cell.EmptyAt(r, c));
            cell.RowSpan = cell.ColumnSpan = 1;
        }
    }

    /// <summary>Gives the rows (or columns) of the range their average size, so their total stays.</summary>
    public static void Distribute(TableModel table, TableRange range, bool rows)
    {
        var tracks = rows ? table.RowHeights : table.ColumnWidths;
        int first = rows ? range.Top : range.Left, last = rows ? range.Bottom : range.Right;
        double average = tracks.Skip(first).Take(last - first + 1).Average();
        for (int i = first; i <= last; i++) tracks[i] = average;
    }

    /// <summary>Writes tab-separated text into the cells from the given position; what falls outside the grid is dropped.</summary>
    public static void PasteTsv(TableModel table, int top, int left, string text)
    {
        string[][] rows = TableClipboard.Parse(text);
        for (int r = 0; r < rows.Length && top + r < table.Rows; r++)
            for (int c = 0; c < rows[r].Length && left + c < table.Columns; c++)
            {
                var cell = CellAt(table, top + r, left + c);
                if (cell.Row == top + r && cell.Column == left + c) SetText(table, cell, rows[r][c]);
            }
    }

    public static void SetBorders(TableModel table, TableRange range, TableBorderPreset preset, string colour, double widthPt)
    {
        int columns = table.Columns;
        for (int line = range.Top; line <= range.Bottom + 1; line++)
        {
            bool outside = line == range.Top || line == range.Bottom + 1;
            bool chosen = preset switch
            {
                TableBorderPreset.All or TableBorderPreset.None => true,
                TableBorderPreset.Outside => outside,
                TableBorderPreset.Inside => !outside,
                _ => false,
            };
            if (!chosen) continue;
            for (int c = range.Left; c <= range.Right; c++) Apply(table.HorizontalBorders[line * columns + c]);
        }
        for (int line = range.Left; line <= range.Right + 1; line++)
        {
            bool outside = line == range.Left || line == range.Right + 1;
            bool chosen = preset switch
            {
                TableBorderPreset.All or TableBorderPreset.None => true,
                TableBorderPreset.Outside => outside,
                TableBorderPreset.Inside => !outside,
                _ => false,
            };
            if (!chosen) continue;
            for (int r = range.Top; r <= range.Bottom; r++) Apply(table.VerticalBorders[r * (columns + 1) + line]);
        }

        void Apply(TableBorderModel border)
        {
            border.Color = colour;
            border.WidthPt = preset == TableBorderPreset.None ? 0 : widthPt;
        }
    }

    /// <summary>Throws InvalidOperationException when the text would pass the cell or table character limit.</summary>
    public static void SetText(TableModel table, TableCellModel cell, string text)
    {
        if (text.Length > TableValidation.MaxCellCharacters)
            throw new InvalidOperationException($"A table cell holds at most {TableValidation.MaxCellCharacters:N0} characters.");
        if (TableValidation.CharacterCount(table) - cell.Text.Length + text.Length > TableValidation.MaxTableCharacters)
            throw new InvalidOperationException($"A table holds at most {TableValidation.MaxTableCharacters:N0} characters; split it across smaller tables.");
        cell.Text = text;
    }

    /// <summary>Edge positions of the tracks scaled to the length: one more than there are tracks, from 0 to length.</summary>
    public static double[] Edges(IReadOnlyList<double> tracks, double length)
    {
        double total = tracks.Sum(), run = 0;
        var edges = new double[tracks.Count + 1];
        for (int i = 0; i < tracks.Count; i++)
        {
            run += tracks[i];
            edges[i + 1] = total > 0 ? length * run / total : length * (i + 1) / tracks.Count;
        }
        return edges;
    }

    /// <summary>
    /// The inner grid lines, cut where a merged cell crosses them. First and Last are the edge
    /// indexes where a segment starts and ends.
    /// </summary>
    public static IEnumerable<TableBoundarySegment> VisibleBoundaries(TableModel table)
    {
        foreach (bool rows in new[] { true, false })
        {
            int lines = rows ? table.Rows : table.Columns, across = rows ? table.Columns : table.Rows;
            for (int boundary = 1; boundary < lines; boundary++)
            {
                int start = -1;
                for (int i = 0; i <= across; i++)
                {
                    bool open = i < across && !table.Cells.Any(c => rows
                        ? c.Row < boundary && c.Row + c.RowSpan > boundary && i >= c.Column && i < c.Column + c.ColumnSpan
                        : c.Column < boundary && c.Column + c.ColumnSpan > boundary && i >= c.Row && i < c.Row + c.RowSpan);
                    if (open && start < 0) start = i;
                    else if (!open && start >= 0)
                    {
                        yield return new TableBoundarySegment(rows, boundary, start, i);
                        start = -1;
                    }
                }
            }
        }
    }
}
