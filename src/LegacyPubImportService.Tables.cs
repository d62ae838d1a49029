/*
 * Converts one table shape from a desktop-publishing document, reached through late-bound
 * automation calls, into editable page items: a rectangle for each distinct cell and, where the
 * cell holds text, a text box over it, all sharing the caller's group id. Column widths and row
 * heights are read first, turned into running offsets, and used to place each cell proportionally
 * inside the frame given by x, y, w and h. The table, its collections, rows, columns, cells and
 * text ranges are released in finally blocks, inner objects before their parents. Items reach the
 * page only when at least one cell was emitted; every other outcome returns false with the page
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        /// <summary>
        /// Returns false when the shape has no readable Table, either collection is missing, a
        /// dimension is zero, the grid exceeds 128 in either direction, no cell could be read, or
        /// any call throws; the caller can then fall back to another import path.
        /// </summary>
        private static bool TryImportPublisherTable(object shape, PageModel page, LegacyPubImportResult result, double x, double y, double w, double h, double rotation, string groupId, int pageNo, int shapeNo)
        {
            object? table = null;
            object? rowsCollection = null;
            object? columnsCollection = null;
            try
            {
                // A shape that is not a table throws or yields null here, and both cases end in a
                // false return, not an error.
                try { table = shape.GetType().InvokeMember("Table", System.Reflection.BindingFlags.GetProperty, null, shape, Array.Empty<object>()); }
                catch { table = null; }
                if (table is null) return false;
                try { rowsCollection = table.GetType().InvokeMember("Rows", System.Reflection.BindingFlags.GetProperty, null, table, Array.Empty<object>()); }
                catch { rowsCollection = null; }
                try { columnsCollection = table.GetType().InvokeMember("Columns", System.Reflection.BindingFlags.GetProperty, null, table, Array.Empty<object>()); }
                catch { columnsCollection = null; }
                if (rowsCollection is null || columnsCollection is null) return false;

                // Counts fall back to 0 on failure, which the following check turns into a false
                // return.
                int rows = Math.Max(0, ReadInt(() => rowsCollection.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, rowsCollection, Array.Empty<object>()), 0));
                int cols = Math.Max(0, ReadInt(() => columnsCollection.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, columnsCollection, Array.Empty<object>()), 0));
                if (rows == 0 || cols == 0) return false;
                // A 200 × 3 table, for example, only adds a warning and returns false; no partial
                // grid is emitted.
                if (rows > 128 || cols > 128)
                {
                    result.Warnings.Add($"Page {pageNo}, table {shapeNo}: table is {rows} × {cols}, above the editable-table safety limit; JalveLor will preserve it visually where Publisher can render it instead of silently truncating cells.");
                    return false;
                }

                double[] columnWidths = new double[cols];
                double[] rowHeights = new double[rows];
                double colSum = 0;
                double rowSum = 0;
                // The automation collections are 1-based while the arrays are 0-based, hence c - 1
                // for storage.
                for (int c = 1; c <= cols; c++)
                {
                    object? col = null;
                    try
                    {
                        col = columnsCollection.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, columnsCollection, new object[] { c });
                        // An item that comes back null counts as width 1, so the total stays
                        // positive and the later division by colSum is defined.
                        if (col is null) { columnWidths[c - 1] = 1; colSum += 1; continue; }
                        // Widths below 0.01, or unreadable ones (fallback 1), are lifted so no
                        // column collapses to zero.
                        columnWidths[c - 1] = Math.Max(0.01, ReadDouble(() => col.GetType().InvokeMember("Width", System.Reflection.BindingFlags.GetProperty, null, col, Array.Empty<object>()), 1));
                        colSum += columnWidths[c - 1];
                    }
                    finally { ReleaseCom(col); }
                }
                for (int r = 1; r <= rows; r++)
                {
                    object? row = null;
                    try
                    {
                        // Rows are handled like columns: a null item becomes height 1 and every
                        // height is at least 0.01.
                        row = rowsCollection.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, rowsCollection, new object[] { r });
                        if (row is null) { rowHeights[r - 1] = 1; rowSum += 1; continue; }
                        rowHeights[r - 1] = Math.Max(0.01, ReadDouble(() => row.GetType().InvokeMember("Height", System.Reflection.BindingFlags.GetProperty, null, row, Array.Empty<object>()), 1));
                        rowSum += rowHeights[r - 1];
                    }
                    finally { ReleaseCom(row); }
                }
                if (colSum <= 0) { for (int c = 0; c < cols; c++) columnWidths[c] = 1; colSum = cols; }
                if (rowSum <= 0) { for (int r = 0; r < rows; r++) rowHeights[r] = 1; rowSum = rows; }

                double[] colStart = new double[cols + 1];
                double[] rowStart = new double[rows + 1];
                // Running sums give each column's left offset; for widths 20, 30, 50 the starts
                // are 0, 20, 50, 100, so colStart[cols] equals colSum.
                for (int c = 0; c < cols; c++) colStart[c + 1] = colStart[c] + columnWidths[c];
                for (int r = 0; r < rows; r++) rowStart[r + 1] = rowStart[r] + rowHeights[r];

                // Tracks the row and column each cell reports for itself, so a grid position that
                // reports an already emitted cell is skipped and such a cell yields one rectangle.
                var emitted = new HashSet<(int Row, int Col)>();
                var cells = new List<DesignObjectModel>();
                int shapes = 0, texts = 0, cellCount = 0;
                for (int r = 1; r <= rows; r++)
                {
                    for (int c = 1; c <= cols; c++)
                    {
                        object? cell = null;
                        object? item1 = null;
                        try
                        {
                            // Asks for the range covering just position r, c and takes its first
                            // cell below; that cell's own Row and Column, not r and c, decide
                            // where it is drawn.
                            cell = table.GetType().InvokeMember("Cells", System.Reflection.BindingFlags.InvokeMethod, null, table, new object[] { r, c, r, c });
                            if (cell is null) continue;
                            item1 = cell.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, cell, new object[] { 1 });
                            if (item1 is null) continue;
                            // The reported row falls back to r when unreadable and is clamped to
                            // 1..rows so the offset arrays are never indexed out of range.
                            int row1 = Math.Clamp(ReadInt(() => item1.GetType().InvokeMember("Row", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>()), r), 1, rows);
                            int col1 = Math.Clamp(ReadInt(() => item1.GetType().InvokeMember("Column", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>()), c), 1, cols);
                            if (!emitted.Add((row1, col1))) continue;
                            // Offsets are scaled from source units to the frame: with widths 20,
                            // 30, 50, w = 150 and x = 10, column 2 starts at 10 + 150 × 20 / 100 =
                            // 40.
                            double cellX = x + w * colStart[col1 - 1] / colSum;
                            double cellY = y + h * rowStart[row1 - 1] / rowSum;
                            // The cell's own width is preferred over its column width, so a cell
                            // reporting a width wider than its column keeps its full size; the
                            // column width is the fallback.
                            double cellW = Math.Max(0.01, ReadDouble(() => item1.GetType().InvokeMember("Width", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>()), columnWidths[col1 - 1]));
                            double cellH = Math.Max(0.01, ReadDouble(() => item1.GetType().InvokeMember("Height", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>()), rowHeights[row1 - 1]));
                            // Cells are placed at their proportional positions inside the table frame.
                            double cellWidthMm = Math.Max(0.5, w * cellW / colSum);
                            // Continuing the example, a 30-wide cell becomes 150 × 30 / 100 = 45
                            // wide; 0.5 is the floor for both sides.
                            double cellHeightMm = Math.Max(0.5, h * cellH / rowSum);
                            // An unreadable fill visibility falls back to -1, which counts as
                            // visible; only a reported 0 makes the cell transparent.
                            bool visible = ReadInt(() =>
                            {
                                object? fill = null;
                                try
                                {
                                    fill = item1.GetType().InvokeMember("Fill", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>());
                                    return fill!.GetType().InvokeMember("Visible", System.Reflection.BindingFlags.GetProperty, null, fill, Array.Empty<object>());
                                }
                                finally { ReleaseCom(fill); }
                            }, -1) != 0;
                            // Fill colours use an alpha-first form: a hidden fill becomes fully
                            // transparent white, and an unreadable visible fill becomes opaque
                            // white.
                            var cellObj = new DesignObjectModel
                            {
                                Type = DesignObjectType.Rectangle, Name = $"Table {shapeNo} R{row1}C{col1}", Xmm = cellX, Ymm = cellY, WidthMm = cellWidthMm, HeightMm = cellHeightMm, Rotation = rotation,
                                FillColor = visible ? TryOfficeColorWithTransparency(() =>
                                {
                                    object? fill = null;
                                    object? foreColor = null;
                                    try
                                    {
                                        fill = item1.GetType().InvokeMember("Fill", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>());
                                        foreColor = fill!.GetType().InvokeMember("ForeColor", System.Reflection.BindingFlags.GetProperty, null, fill, Array.Empty<object>());
                                        return foreColor!.GetType().InvokeMember("RGB", System.Reflection.BindingFlags.GetProperty, null, foreColor, Array.Empty<object>());
                                    }
                                    finally { ReleaseCom(foreColor); ReleaseCom(fill); }
                                }, () =>
                                {
                                    object? fill = null;
                                    try
                                    {
                                        fill = item1.GetType().InvokeMember("Fill", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>());
                                        return fill!.GetType().InvokeMember("Transparency", System.Reflection.BindingFlags.GetProperty, null, fill, Array.Empty<object>());
                                    }
                                    finally { ReleaseCom(fill); }
                                }, "#FFFFFFFF") : "#00FFFFFF",
                                StrokeColor = TryOfficeColor(() =>
                                {
                                    object? border = null;
                                    object? color = null;
                                    try
                                    {
                                        border = item1.GetType().InvokeMember("BorderLeft", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>());
                                        color = border!.GetType().InvokeMember("Color", System.Reflection.BindingFlags.GetProperty, null, border, Array.Empty<object>());
                                        return color!.GetType().InvokeMember("RGB", System.Reflection.BindingFlags.GetProperty, null, color, Array.Empty<object>());
                                    }
                                    finally { ReleaseCom(color); ReleaseCom(border); }
                                }, "#FF404040"),
                                StrokeWidthPt = Math.Max(0.25, ReadDouble(() =>
                                {
                                    object? border = null;
                                    try
                                    {
                                        border = item1.GetType().InvokeMember("BorderLeft", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>());
                                        return border!.GetType().InvokeMember("Weight", System.Reflection.BindingFlags.GetProperty, null, border, Array.Empty<object>());
                                    }
                                    finally { ReleaseCom(border); }
                                }, 0.75)),
                                GroupId = groupId
                            };
                            // The rectangle is added before its text box so the text is layered
                            // above the fill in the page order.
                            cells.Add(cellObj);
                            // Both counters rise together, one per emitted cell; text boxes are
                            // counted separately.
                            shapes++; cellCount++;
                            object? trange = null;
                            try
                            {
                                // A text box is made only when the cleaned text is non-empty, so
                                // blank cells contribute just their rectangle.
                                trange = item1.GetType().InvokeMember("TextRange", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>());
                                if (trange is not null)
                                {
                                    string tableText = CleanPublisherText(ReadString(() => trange.GetType().InvokeMember("Text", System.Reflection.BindingFlags.GetProperty, null, trange, Array.Empty<object>()), ""));
                                    if (!string.IsNullOrEmpty(tableText))
                                    {
                                        // The text box takes exactly the rectangle's position,
                                        // size and rotation, with its name derived from the cell
                                        // name.
                                        var tableTextObj = NewPublisherTextFromRange(trange, tableText, cellObj.Name + " text", cellX, cellY, cellWidthMm, cellHeightMm, rotation, result);
                                        // Margins are read in points (1.5 when unreadable),
                                        // converted to millimetres and kept non-negative.
                                        tableTextObj.TextMarginLeftMm = Math.Max(0.0, PtToMm(ReadDouble(() => item1.GetType().InvokeMember("MarginLeft", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>()), 1.5)));
                                        tableTextObj.TextMarginTopMm = Math.Max(0.0, PtToMm(ReadDouble(() => item1.GetType().InvokeMember("MarginTop", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>()), 1.5)));
                                        tableTextObj.TextMarginRightMm = Math.Max(0.0, PtToMm(ReadDouble(() => item1.GetType().InvokeMember("MarginRight", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>()), 1.5)));
                                        tableTextObj.TextMarginBottomMm = Math.Max(0.0, PtToMm(ReadDouble(() => item1.GetType().InvokeMember("MarginBottom", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>()), 1.5)));
                                        int vertical = ReadInt(() => item1.GetType().InvokeMember("VerticalTextAlignment", System.Reflection.BindingFlags.GetProperty, null, item1, Array.Empty<object>()), 0);
                                        // Reported alignment 1 maps to Center and 2 to Bottom; any
                                        // other value, including the fallback 0, maps to Top.
                                        tableTextObj.TextVerticalAlignment = vertical == 1 ? "Center" : (vertical == 2 ? "Bottom" : "Top");
                                        tableTextObj.GroupId = groupId;
                                        cells.Add(tableTextObj); texts++;
                                    }
                                }
                            }
                            finally { ReleaseCom(trange); }
                        }
                        finally { ReleaseCom(item1); ReleaseCom(cell); }
                    }
                }
                // Checked only after the whole grid is walked, so if no cell was read the page
                // gets nothing and the caller falls back.
                if (emitted.Count == 0) return false;
                // Cells and their texts are appended in one batch, so an exception earlier in the
                // grid never leaves a partial table on the page.
                page.Items.AddRange(cells);
                result.ShapeObjects += shapes;
                result.TextObjects += texts;
                result.TableCells += cellCount;
                // The warning is recorded even on success, telling the user which parts of the
                // cell styling may have been simplified.
                result.Warnings.Add($"Page {pageNo}, table {shapeNo}: imported as editable grouped cells. Merged-cell dimensions/margins are preserved where Publisher exposes them; diagonal borders or differing per-edge border styles may still be simplified.");
                return true;
            }
            catch { return false; }
            finally { ReleaseCom(columnsCollection); ReleaseCom(rowsCollection); ReleaseCom(table); }
        }
    }
}
