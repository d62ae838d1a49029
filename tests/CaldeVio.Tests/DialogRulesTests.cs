/*
 * Pins down the preflight policy's choices: when a check runs, when its dialog is shown and
 * whether output may go on. It also checks how TableGridService collects the cells that a range
 * touches, using a 2×3 table whose first row starts with a merged cell.
 */
using Xunit;

namespace CaldeVio.Tests;

public class DialogRulesTests
{
    /// <summary>
    /// Each row is (automatic checks on, check is for output, expected to run).
    /// </summary>
    [Theory]
    [InlineData(false, false, true)] // a check the user asks for always runs
    [InlineData(false, true, false)] // automatic checks off: output goes unchecked
    [InlineData(true, true, true)]
    public void CheckRunsForManualChecksAndAutomaticOutput(bool automatic, bool forOutput, bool runs) =>
        Assert.Equal(runs, PreflightReviewPolicy.ShouldRunCheck(automatic, forOutput));

    [Fact]
    public void OnlyErrorsInterruptOutputAndTheyBlockIt()
    {
        // For output, the dialog is expected only when there are errors, and then output may not
        // continue. A check asked for by hand (forOutput false) shows the dialog even without
        // errors, and MayContinue is false for it.
        Assert.False(PreflightReviewPolicy.ShouldShowDialog(hasErrors: false, forOutput: true));
        Assert.True(PreflightReviewPolicy.ShouldShowDialog(hasErrors: true, forOutput: true));
        Assert.True(PreflightReviewPolicy.ShouldShowDialog(hasErrors: false, forOutput: false));
        Assert.False(PreflightReviewPolicy.MayContinue(hasErrors: true, forOutput: true));
        Assert.True(PreflightReviewPolicy.MayContinue(hasErrors: false, forOutput: true));
        Assert.False(PreflightReviewPolicy.MayContinue(hasErrors: false, forOutput: false));
    }

    private static TableModel Table()
    {
        // 2×3 grid: row 0 has a cell merged over columns 0–1, then single cells.
        var t = new TableModel { RowHeights = [10, 10], ColumnWidths = [20, 20, 20] };
        t.Cells.Add(new TableCellModel { Row = 0, Column = 0, ColumnSpan = 2, FillColor = "#FFFF0000" });
        t.Cells.Add(new TableCellModel { Row = 0, Column = 2 });
        for (int c = 0; c < 3; c++) t.Cells.Add(new TableCellModel { Row = 1, Column = c });
        return t;
    }

    [Fact]
    public void RangeReachesCellsItTouchesInRowOrder()
    {
        // Read as rows 0–1 and columns 1–2. The merged cell at (0,0) reaches into column 1, so it
        // is included and comes first, followed by (0,2), (1,1) and (1,2) in row order.
        var cells = TableGridService.Cells(Table(), new TableRange(0, 1, 1, 2));
        Assert.Equal([(0, 0), (0, 2), (1, 1), (1, 2)], cells.Select(c => (c.Cell.Row, c.Cell.Column)));
        Assert.Equal("#FFFF0000", cells[0].Fill);
        Assert.False(cells[0].Editable); // the merged cell sticks out of the range
    }

    [Fact]
    public void OnlyEditableLeavesOutMergedCellsPartlyOutside()
    {
        // Cell (0,1) lies inside the merged cell, which also covers column 0 outside this range,
        // so no editable cell is left. Widening the range to columns 0–1 takes in the whole merged
        // cell, giving exactly one.
        var cells = TableGridService.Cells(Table(), TableRange.At(0, 1), onlyEditable: true);
        Assert.Empty(cells);
        Assert.Single(TableGridService.Cells(Table(), new TableRange(0, 0, 0, 1), onlyEditable: true));
    }
}
