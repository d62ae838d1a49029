/*
 * Exercises TableOperations on a table model: rows and columns are inserted and deleted around a
 * merged cell, and cells are merged and split. It also covers selection growth over merges,
 * visible boundary segments, edge positions from weights, TSV paste and text limits.
 * TableValidation.Validate checks the table after each group of changes.
 */
using System.IO;
using Xunit;

namespace CaldeVio.Tests;

public class TableOperationTests
{
    [Fact]
    public void RowsAndColumnsAreInsertedAndDeletedAroundAMergedCell()
    {
        var table = TableOperations.Create(2, 3, 90, 20, header: true);
        // Ranges read as top, left, bottom, right, which fits the selection test below; this
        // merges columns 0–1 of row 0.
        TableOperations.Merge(table, new TableRange(0, 0, 0, 1));
        // Inserting column 1 inside the merged span widens the merge to three columns, which
        // CellAt(0, 2) confirms.
        TableOperations.InsertColumn(table, 1);
        TableOperations.InsertRow(table, 2);
        TableValidation.Validate(table);
        Assert.Equal((3, 4), (table.Rows, table.Columns));
        Assert.Equal(3, TableOperations.CellAt(table, 0, 2).ColumnSpan);
        // Three rows give four horizontal lines, each split into four column borders: 4 × 4 = 16.
        Assert.Equal(16, table.HorizontalBorders.Count);

        // From four columns, deleting two from index 0 leaves two; deleting one row leaves two,
        // and deleting both remaining rows is refused.
        TableOperations.DeleteColumns(table, 0, 2);
        TableOperations.DeleteRows(table, 0, 1);
        TableValidation.Validate(table);
        Assert.Equal((2, 2), (table.Rows, table.Columns));
        Assert.Throws<InvalidOperationException>(() => TableOperations.DeleteRows(table, 0, 2));
    }

    [Fact]
    public void MergeJoinsTextAndAnOversizedMergeIsRejectedByValidation()
    {
        var table = TableOperations.Create(1, 2, 40, 10, header: false);
        // Two 60,000-character texts merge into one cell that Validate rejects, while SetText
        // refuses 100,001 characters at once.
        TableOperations.SetText(table, TableOperations.CellAt(table, 0, 0), new string('a', 60_000));
        TableOperations.SetText(table, TableOperations.CellAt(table, 0, 1), new string('b', 60_000));
        TableOperations.Merge(table, TableRange.At(0, 1) with { Left = 0 });
        Assert.Single(table.Cells);
        Assert.Throws<InvalidDataException>(() => TableValidation.Validate(table));
        Assert.Throws<InvalidOperationException>(() => TableOperations.SetText(table, table.Cells[0], new string('c', 100_001)));
    }

    [Fact]
    public void SelectionGrowsOverMergedCellsAndSplittersStopAtThem()
    {
        var table = TableOperations.Create(3, 3, 30, 30, header: false);
        TableOperations.Merge(table, new TableRange(0, 1, 1, 2));
        Assert.Equal(new TableRange(0, 0, 1, 2), TableOperations.ExpandSelection(table, new TableRange(1, 0, 1, 1)));
        // A row boundary under the unmerged first column stays visible, but column boundary 2 does
        // not start at row 0, because the merge covers it.
        Assert.Contains(new TableBoundarySegment(true, 1, 0, 1), TableOperations.VisibleBoundaries(table));
        Assert.DoesNotContain(TableOperations.VisibleBoundaries(table), s => !s.Rows && s.Boundary == 2 && s.First == 0);
        // Weights 1 and 2 over 30 give edges at 0, 10 and 30.
        Assert.Equal([0, 10, 30], TableOperations.Edges([1, 2], 30));

        // The paste starts at row 2, column 1: "x" and "y" fill the last two columns, while "z"
        // and the second line fall outside the table and are dropped.
        TableOperations.PasteTsv(table, 2, 1, "x\ty\tz\r\nlost");
        Assert.Equal("y", TableOperations.CellAt(table, 2, 2).Text);
        // Splitting the whole table restores all nine single cells.
        TableOperations.Split(table, TableOperations.Whole(table));
        Assert.Equal(9, table.Cells.Count);
        TableValidation.Validate(table);
    }
}
