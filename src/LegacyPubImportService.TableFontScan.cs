/*
 * Scans the fonts used in a Publisher table shape through late-bound COM calls. It reads the
 * table's row and column counts, refuses tables outside 1 to 128 in either dimension, then visits
 * each grid position through a one-cell Cells range and passes that cell's text range to
 * ScanPublisherTextRangeFonts. The shared counters travel by ref through every nested scan. Any
 * failure marks the payload incomplete and adds a warning instead of throwing, and every COM
 * object obtained is released.
 */
namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static void ScanPublisherTableFonts(dynamic shape, PublisherFontScanPayload payload, ref int scannedCharacters, ref bool warnedCharacterFallback)
        {
            dynamic? table = null;
            dynamic? rows = null;
            dynamic? columns = null;
            try
            {
                table = shape.Table;
                if (table == null) throw new InvalidOperationException("Table unavailable.");
                rows = table.Rows;
                columns = table.Columns;
                var rowCount = (int)Math.Max(0, Convert.ToInt32(rows.Count));
                var columnCount = (int)Math.Max(0, Convert.ToInt32(columns.Count));
                // A table with 129 rows throws here, so the catch below marks the scan incomplete
                // and nothing is scanned.
                if (rowCount < 1 || columnCount < 1 || rowCount > 128 || columnCount > 128) throw new InvalidOperationException("Table exceeds the bounded font-scan cell range.");
                var visited = new HashSet<(int Row, int Column)>();
                // Both loops stop as soon as payload.Complete turns false, which a nested text
                // scan can also do.
                for (var rowIndex = 1; rowIndex <= rowCount && payload.Complete; rowIndex++)
                {
                    for (var columnIndex = 1; columnIndex <= columnCount && payload.Complete; columnIndex++)
                    {
                        dynamic? cellRows = null;
                        dynamic? cell = null;
                        dynamic? range = null;
                        try
                        {
                            cellRows = table.Cells(rowIndex, columnIndex, rowIndex, columnIndex);
                            cell = cellRows.Item(1);
                            var actualRow = ReadInt(() => cell.Row, rowIndex);
                            var actualColumn = ReadInt(() => cell.Column, columnIndex);
                            // Keyed on the row and column the cell itself reports, so a cell
                            // reached from more than one grid position is scanned only once.
                            if (!visited.Add((actualRow, actualColumn))) continue;
                            range = cell.TextRange;
                            if (range != null) ScanPublisherTextRangeFonts(range, payload, ref scannedCharacters, ref warnedCharacterFallback);
                        }
                        finally
                        {
                            // The finally also runs after the continue above, so each cell's
                            // objects are released on every path.
                            ReleaseCom(range);
                            ReleaseCom(cell);
                            ReleaseCom(cellRows);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                payload.Complete = false;
                payload.Warnings.Add($"Publisher table font scan was incomplete: {error.Message}");
            }
            finally
            {
                ReleaseCom(columns);
                ReleaseCom(rows);
                ReleaseCom(table);
            }
        }
    }
}
