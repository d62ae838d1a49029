/*
 * Table helpers for ribbon commands: the border presets the Table Tools combo names by Tag, and
 * the cells a selected range reaches, with the fill each one shows.
 */
namespace CaldeVio;

public enum TableBorderPreset { All, Outside, Inside, None }

/// <summary>A cell reached by a range; Editable is true when the whole cell lies in the range.</summary>
public sealed record TableGridCell(TableCellModel Cell, bool Editable)
{
    public string Fill => Cell.FillColor;
}

public static class TableGridService
{
    /// <summary>
    /// Cells touching the range in row, then column order. With onlyEditable, a merged cell that
    /// sticks out of the range is left out, as range edits change only cells wholly inside it.
    /// </summary>
    public static IReadOnlyList<TableGridCell> Cells(TableModel table, TableRange range, bool onlyEditable = false) =>
        table.Cells.Where(range.Intersects)
            .Select(c => new TableGridCell(c, range.Contains(c)))
            .Where(c => !onlyEditable || c.Editable)
            .OrderBy(c => c.Cell.Row).ThenBy(c => c.Cell.Column).ToArray();
}
