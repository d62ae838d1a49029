/*
 * Runs three groups of window features: the publisher batch queue, native table editing and the
 * template gallery. Every table command funnels through ApplyTableEdit. It edits a clone of the
 * selected table's model, validates it and enforces the document-wide limit of 20,000 cells. It
 * then commits the clone, refreshes the view and records history, and on any failure it reports
 * through TableError. The table handlers share `_selected` (via SelectedTable),
 * `_printInProgress`, `_document` and the remembered `_tableBorderColour`, so a print in progress
 * or a locked or grouped table blocks edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using Microsoft.Win32;
using Printing = System.Printing;
using ReachControls = System.Windows.Controls;
using SharpVectors.Converters;

namespace CaldeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each call opens its own progress window, so a retry produces a fresh window and a fresh run
    /// rather than reusing the first one.
    /// </summary>
    private async Task RunPublisherQueueAsync(PublisherBatchRequest request)
    {
        var window = new PublisherBatchWindow(this, request);
        // The window is tracked only while it is open; the Closed handler removes it again.
        _publisherBatches.Add(window);
        window.Closed += (_, _) => _publisherBatches.Remove(window);
        window.OpenFileRequested += path =>
        {
            // PDF outputs go to OpenOutputFile, and any other output file opens in a new
            // document window.
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) OpenOutputFile(path);
            else ((App)Application.Current).OpenDocumentWindow(path, false);
        };
        window.OpenFolderRequested += OpenFolderInExplorer;
        // A retry reruns the same request through a record `with` copy, with SourceFiles replaced
        // by just the files the window hands back.
        window.RetryRequested += async files =>
            await RunPublisherQueueAsync(request with { SourceFiles = files });
        // Progress<T> captures the UI synchronization context here, so window.Report runs on the
        // UI thread even though the service reports from elsewhere.
        var progress = new Progress<PublisherBatchProgress>(window.Report);
        window.Show();
        try 
        {
            // The entitlement check is passed as a delegate so the service reads it when it needs
            // it. Each export is marshalled onto the Dispatcher because ExportImportedPdf works
            // with window state.
            var results = await PublisherBatchService.RunAsync(
            request, () => StudioEntitlement.IsEditor, (path, document) => Dispatcher.InvokeAsync(() => ExportImportedPdf(document, path)).Task, progress, window.Cancellation.Token);
        window.ShowCompleted(results);
        // Only Completed and Failed results are counted; results with any other status appear in
        // neither number.
        StatusText.Text = $"Publisher batch: {results.Count(r => r.Status == PublisherBatchStatus.Completed)} completed, {results.Count(r => r.Status == PublisherBatchStatus.Failed)} failed.";
        }
        catch (OperationCanceledException)
        {
            window.ShowError("Publisher batch cancelled. Completed outputs were kept.", true);
        }
        catch (Exception ex)
        {
            // Non-cancellation failures are logged and shown in the batch window rather than
            // escaping this async method.
            ErrorLogger.Log("Publisher batch", ex); window.ShowError(ex.Message, false);
        }
    }

    /// <summary>
    /// Null unless exactly one item is selected and that item is a table. Every table tool relies
    /// on this to refuse multi-selections.
    /// </summary>
    private DesignerItem SelectedTable => _selected.Count == 1 && _selected.First().Model.Type == DesignObjectType.Table ? _selected.First() : null;

    private void InsertTable_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        // Insertion is ignored during printing or while the File backstage is showing.
        if (_printInProgress || FileBackstage.Visibility == Visibility.Visible) return;
        var dialog = new InsertTableDialog(this, CurrentPage.WidthMm, CurrentPage.HeightMm);
        if (dialog.ShowDialog() != true || dialog.Table == null) return;
        try
        {
            CommitCurrentEditorState();
            if (!CanAddObjects(1)) return;
            // Counts the cells of every table on every page; items without a table contribute 0.
            var existing = _document.Pages.SelectMany(p => p.Items).Sum(i => (i.Table?.Rows ?? 0) * (i.Table?.Columns ?? 0));
            // Example: with 19,900 existing cells, a 10 × 12 table adds 120 for a total of 20,020.
            // That exceeds the limit, so it throws, and the catch reports it through TableError.
            if (existing + dialog.Table.Rows * dialog.Table.Columns > 20000)
                throw new InvalidOperationException("This document would exceed 20,000 table cells.");
            var model = new DesignObjectModel { Type = DesignObjectType.Table, Name = "Table", Table = dialog.Table,
                Text = string.Empty, WidthMm = dialog.TableWidthMm, HeightMm = dialog.TableHeightMm };
            CentreModel(model);
            AddModelToPage(model, true);
            RecordHistory();
            TableToolsTab.IsSelected = true;
            // SelectedTable is read again after the add; it only yields the new table if
            // AddModelToPage made it the sole selection, hence the null check.
            SelectedTable?.BeginTextEdit(false, true);
            StatusText.Text = "Table inserted. Drag the four-arrow Move table handle to reposition it. Click cells to type; Shift-click selects a range.";
        }
        catch (Exception ex) { TableError(ex); }
    }

    private void InitializeTableMoveHandle()
    {
        TableMoveOverlay.Viewport = CanvasScroller;
        // CanInteract is a delegate, so these conditions are re-evaluated each time the overlay
        // checks rather than fixed at startup.
        TableMoveOverlay.CanInteract = () => IsEnabled && !_printInProgress && !_guideDragActive
            && FileBackstage.Visibility != Visibility.Visible;
        TableMoveOverlay.MoveStarted += () =>
            StatusText.Text = "Drag to move the whole table. Release to place it; Undo restores its previous position.";
    }

    private void RefreshTableTools()
    {
        // SetTarget receives null when no single table is selected.
        TableMoveOverlay?.SetTarget(SelectedTable);
        if (TableToolsTab == null || TableSelectionLabel == null) return;
        var table = SelectedTable;
        var visible = table != null;
        // If the Table Tools tab is about to be hidden while it is the active tab, the parent
        // TabControl is switched to its first tab first.
        if (!visible && TableToolsTab.IsSelected && TableToolsTab.Parent is TabControl parentTabs)
            parentTabs.SelectedIndex = 0;
        TableToolsTab.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The panel stays visible but disabled for locked or grouped tables and during printing,
        // matching the guards in ApplyTableEdit.
        TableToolsPanel.IsEnabled = table != null && !table.Model.Locked && string.IsNullOrWhiteSpace(table.Model.GroupId)
            && !_printInProgress;
        if (table?.Model.Table == null) return;
        var selection = table.TableView?.Selection ?? TableRange.At(0, 0);
        // The previous flag value is restored in finally rather than cleared, so a caller that had
        // already set `_updatingUi` keeps it set.
        bool oldUpdating = _updatingUi;
        try
        {
            _updatingUi = true;
            var ft = TableOperations.CellAt(table.Model.Table, selection.Top, selection.Left);
            // Fields that currently hold keyboard focus are skipped, so refreshing does not
            // overwrite text the user is typing.
            if (!FontFamilyCombo.IsKeyboardFocusWithin) FontFamilyCombo.Text = ft.FontFamily;
            if (!FontSizeCombo.IsKeyboardFocusWithin) FontSizeCombo.Text = ft.FontSizePt.ToString("0.##");
        }
        finally { _updatingUi = oldUpdating; }
        // Indices are shown 1-based; the model's selection is 0-based.
        TableSelectionLabel.Text = $"{table.Model.Table.Rows} rows × {table.Model.Table.Columns} columns  ·  selected R{selection.Top + 1}–{selection.Bottom + 1}, C{selection.Left + 1}–{selection.Right + 1}";
        double rowSum = table.Model.Table.RowHeights.Sum();
        double columnSum = table.Model.Table.ColumnWidths.Sum();
        // Stored track sizes are relative weights, converted to millimetres as a share of the
        // frame. Example: RowHeights [1, 1, 2] with HeightMm 80 gives the top row 1/4 × 80 = 20
        // mm.
        if (!TableRowHeightBox.IsKeyboardFocusWithin)
            TableRowHeightBox.Text = (table.Model.Table.RowHeights[selection.Top] / rowSum * table.Model.HeightMm).ToString("0.##");
        if (!TableColumnWidthBox.IsKeyboardFocusWithin)
            TableColumnWidthBox.Text = (table.Model.Table.ColumnWidths[selection.Left] / columnSum * table.Model.WidthMm).ToString("0.##");
    }

    private void TableCommand_Click(object sender, RoutedEventArgs e)
    {
        // The command name comes from the sender's string Tag.
        if (sender is FrameworkElement { Tag: string command }) ExecuteTableCommand(command);
    }

    private void ExecuteTableCommand(string command)
    {
        var table = SelectedTable;
        if (table?.Model.Table == null || table.Model.Locked || _printInProgress || !string.IsNullOrWhiteSpace(table.Model.GroupId)) return;
        var range = table.TableView?.Selection ?? TableRange.At(0, 0);
        // The three selection commands return before RequireEditing, so they work without editing
        // rights.
        if (command == "SelectAll") { table.TableView?.SelectAllCells(); return; }
        if (command == "SelectRow") { table.EndTextEdit(); table.SetTableSelection(new TableRange(range.Top, 0, range.Bottom, table.Model.Table.Columns - 1)); return; }
        if (command == "SelectColumn") { table.EndTextEdit(); table.SetTableSelection(new TableRange(0, range.Left, table.Model.Table.Rows - 1, range.Right)); return; }
        // CopyCells is the only other command allowed without editing rights.
        if (command != "CopyCells" && !RequireEditing()) return;
        // Deleting rows or columns asks for confirmation first, and cancelling leaves the table
        // untouched.
        if (command is "DeleteRows" or "DeleteColumns" && MessageBox.Show(this, $"Delete the selected {(command == "DeleteRows" ? "rows" : "columns")} and their cell contents?\n\nUndo can restore them.", "Delete table cells", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        if (command == "DeleteTable")
        {
            if (MessageBox.Show(this, "Delete this table and all its contents?", "Delete table", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            { table.EndTextEdit(); DeleteSelected(); }
            return;
        }
        if (command == "CopyCells")
        {
            try
            {
                // Clipboard access can throw, so failures go through TableError instead of
                // crashing the handler.
                Clipboard.SetText(TableClipboard.ToTsv(table.Model.Table, range));
                StatusText.Text = "Selected cells copied as tab-separated text.";
            }
            catch (Exception ex) { TableError(ex); }
            return;
        }
        string pasted = null;
        // The clipboard is read before ApplyTableEdit, outside the cloned edit. A clipboard
        // without text ends the command silently.
        if (command == "PasteCells")
        {
            try
            {
                if (!Clipboard.ContainsText()) return;
                pasted = Clipboard.GetText();
            }
            catch (Exception ex) { TableError(ex); return; }
        }
        // Runs against the clone that ApplyTableEdit supplies. Example: a selection of rows 2–4
        // makes DeleteRows remove 4 − 2 + 1 = 3 rows starting at row 2, and RowBelow inserts at 5.
        // An unrecognised command throws, and TableError reports it.
        ApplyTableEdit((t, r) =>
        {
            switch (command)
            {
                case "RowAbove": TableOperations.InsertRow(t, r.Top); break;
                case "RowBelow": TableOperations.InsertRow(t, r.Bottom + 1); break;
                case "ColumnLeft": TableOperations.InsertColumn(t, r.Left); break;
                case "ColumnRight": TableOperations.InsertColumn(t, r.Right + 1); break;
                case "DeleteRows": TableOperations.DeleteRows(t, r.Top, r.Bottom - r.Top + 1); break;
                case "DeleteColumns": TableOperations.DeleteColumns(t, r.Left, r.Right - r.Left + 1); break;
                case "Merge": TableOperations.Merge(t, r); break;
                case "Split": TableOperations.Split(t, r); break;
                case "DistributeRows": TableOperations.Distribute(t, r, true); break;
                case "DistributeColumns": TableOperations.Distribute(t, r, false); break;
                case "PasteCells": if (pasted != null) TableOperations.PasteTsv(t, r.Top, r.Left, pasted); break;
                default: throw new ArgumentException("Unknown table command.");
            }
        }, "Table updated. Dimensions are retained; check for text overflow after changing the grid.");
    }

    /// <summary>
    /// When useTrackTotals is true, the edit sees track sizes in millimetres and the table frame is
    /// resized to their new totals. Otherwise the frame keeps its size and the edit works on the
    /// stored weights.
    /// </summary>
    private void ApplyTableEdit(Action<TableModel, TableRange> edit, string message, bool useTrackTotals = false)
    {
        if (!RequireEditing()) return;
        var view = SelectedTable;
        if (view?.Model.Table == null || view.Model.Locked || _printInProgress ||
            !string.IsNullOrWhiteSpace(view.Model.GroupId)) return;
        var selection = view.TableView?.Selection ?? TableRange.At(0, 0);
        // Pending cell text is ended and synced into the model first, so both the snapshot and the
        // clone include what was just typed.
        view.EndTextEdit(); view.SyncModelFromVisual();
        // The snapshot is used only to roll back table and geometry if refreshing the view fails.
        var before = view.Model.CreateSnapshot();
        try
        {
            // The edit and the validation run on a clone, so an exception at either stage leaves
            // the live model unchanged.
            var table = view.Model.Table.Clone();
            if (useTrackTotals)
            {
                // Example: ColumnWidths [1, 3] with WidthMm 100 gives rw = 25, so the columns
                // become [25, 75] mm before the edit runs.
                double rw = view.Model.WidthMm / table.ColumnWidths.Sum();
                double rh = view.Model.HeightMm / table.RowHeights.Sum();
                table.ColumnWidths = table.ColumnWidths.Select(x => x * rw).ToList();
                table.RowHeights = table.RowHeights.Select(x => x * rh).ToList();
            }
            edit(table, selection);
            TableValidation.Validate(table);
            // A plain edit that produces the same JSON as the current table is treated as a no-op,
            // so no refresh or history entry is made. Track edits skip this test because the
            // rescaling alone changes the values.
            if (!useTrackTotals && JsonSerializer.Serialize(table) == JsonSerializer.Serialize(view.Model.Table)) return;
            // This table's own current cells are excluded, so its new size replaces its old count
            // instead of adding to it.
            var otherCells = _document.Pages.SelectMany(p => p.Items).Where(m => m != view.Model)
                .Sum(m => (m.Table?.Rows ?? 0) * (m.Table?.Columns ?? 0));
            if (otherCells + table.Rows * table.Columns > 20000)
                throw new InvalidOperationException("This document would exceed 20,000 table cells.");
            if (useTrackTotals)
            {
                // The new frame size is the millimetre track totals. Example: setting one 25 mm
                // column to 40 mm in a 100 mm table gives a width of 115 mm, which falls within
                // 0.5–5000.
                double width = table.ColumnWidths.Sum(), height = table.RowHeights.Sum();
                if (width > 5000 || height > 5000 || width < 0.5 || height < 0.5)
                    throw new InvalidOperationException("The resulting table frame is outside the supported dimensions.");
                // Xmm and Ymm are recomputed from the old bounds, rotation and flips, so the
                // visible anchor stays put while width and height change.
                var fit = TextFrameGeometry.ResizeKeepingAnchor(
                    new TextFrameBounds(view.Model.Xmm, view.Model.Ymm, view.Model.WidthMm, view.Model.HeightMm),
                    width, height, 0, 0, view.Model.Rotation, view.Model.FlipHorizontal, view.Model.FlipVertical);
                view.Model.Xmm = fit.Left; view.Model.Ymm = fit.Top; view.Model.WidthMm = width; view.Model.HeightMm = height;
            }
            view.Model.Table = table;
            // If the view cannot display the new table, the snapshot's table and frame are
            // restored and the view is refreshed. The exception is then rethrown, so the outer
            // catch reports it and no history is recorded.
            try { view.RefreshFromModel(false); view.SetTableSelection(selection); }
            catch
            {
                view.Model.Table = before.Table; view.Model.Xmm = before.Xmm; view.Model.Ymm = before.Ymm;
                view.Model.WidthMm = before.WidthMm; view.Model.HeightMm = before.HeightMm;
                view.RefreshFromModel(false); view.SetTableSelection(selection); throw;
            }
            InvalidateCurrentThumbnail(); RebuildLayers(); UpdateInspector(); RecordHistory();
            StatusText.Text = message;
        }
        catch (Exception ex) { TableError(ex); }
    }

    private void TableFormat_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        var table = SelectedTable;
        if (table?.Model.Table == null || table.Model.Locked) return;
        table.EndTextEdit();
        var range = table.TableView?.Selection ?? TableRange.At(0, 0);
        // The dialog starts from the format of the selection's top-left cell, and the result is
        // applied to every cell in the range.
        var initial = TableOperations.CellAt(table.Model.Table, range.Top, range.Left);
        var dialog = new TableCellFormatDialog(this, initial);
        if (dialog.ShowDialog() != true || dialog.Format is not { } format) return;
        ApplyTableEdit((t, r) =>
        {
            // Filters with the range's Contains predicate, unlike TableFitRows, which uses
            // Intersects.
            foreach (var cell in t.Cells.Where(r.Contains))
            {
                cell.FontFamily = format.FontFamily; cell.FontSizePt = format.FontSizePt; cell.PaddingMm = format.PaddingMm;
                cell.Bold = format.Bold; cell.Italic = format.Italic; cell.Underline = format.Underline; cell.Strikethrough = format.Strikethrough;
                cell.Alignment = format.Alignment; cell.VerticalAlignment = format.VerticalAlignment;
            }
        }, "Selected cell formatting updated. Row heights and text content are unchanged.");
    }

    private void TableColour_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        if (sender is FrameworkElement { Tag: string role })
        {
            var table = SelectedTable;
            if (table?.Model.Table == null || table.Model.Locked) return;
            table.EndTextEdit();
            var range = table.TableView?.Selection ?? TableRange.At(0, 0);
            var current = TableOperations.CellAt(table.Model.Table, range.Top, range.Left);
            // Fill and text start from the top-left cell's colour; Border starts from the
            // remembered `_tableBorderColour`.
            string colour = ShowHexColourDialog(role == "Fill" ? current.FillColor : role == "Text" ? current.TextColor : _tableBorderColour, $"Table {role.ToLowerInvariant()} colour");
            if (colour == null) return;
            // The chosen border colour is remembered before the edit is applied;
            // TableBorders_Click also uses it.
            if (role == "Border") _tableBorderColour = colour;
            ApplyTableEdit((t, r) =>
            {
                if (role == "Border")
                {
                    // There are Rows + 1 horizontal border lines, each with Columns segments,
                    // indexed row × Columns + column. Example: rows 1–2 and columns 0–1 of a
                    // 3-column table update segments 3, 4, 6, 7, 9 and 10.
                    for (int row = r.Top; row <= r.Bottom + 1; row++)
                        for (int column = r.Left; column <= r.Right; column++)
                            t.HorizontalBorders[row * t.Columns + column].Color = colour;
                    // Vertical borders have Columns + 1 lines per row, indexed row × (Columns + 1)
                    // + column. For the same range this updates 4, 5, 6, 8, 9 and 10.
                    for (int row = r.Top; row <= r.Bottom; row++)
                        for (int column = r.Left; column <= r.Right + 1; column++)
                            t.VerticalBorders[row * (t.Columns + 1) + column].Color = colour;
                }
                else foreach (var cell in t.Cells.Where(r.Contains))
                    { if (role == "Fill") cell.FillColor = colour; else cell.TextColor = colour; }
            }, "Selected table cell colours updated.");
        }
    }

    private void TableBorders_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        // The border width is in points and must lie between 0 and 12. An unparsable or unknown
        // preset Tag ends the handler without a message.
        if (!Units.TryNumber(TableBorderWidthBox.Text, out double width) || width < 0 || width > 12)
        { StatusText.Text = "Border width must be 0–12 pt."; return; }
        if (TableBorderPresetCombo.SelectedItem is not ComboBoxItem { Tag: string presetText } ||
            !Enum.TryParse(presetText, out TableBorderPreset preset)) return;
        ApplyTableEdit((t, r) => TableOperations.SetBorders(t, r, preset, _tableBorderColour, width),
            "Borders applied to the selected cell range.");
    }

    private void TableTrackSize_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        // Any sender whose Tag is not "Rows" sets column widths.
        bool rows = sender is FrameworkElement { Tag: "Rows" };
        if (!Units.TryNumber(rows ? TableRowHeightBox.Text : TableColumnWidthBox.Text, out double value) || value < 2 || value > 1000)
        { StatusText.Text = "Enter a row height or column width between 2 and 1,000 mm."; return; }
        // Runs with useTrackTotals, so list values are millimetres here. Example: 30 mm applied to
        // rows 1–3 sets all three rows to 30, and the frame height becomes the new sum.
        ApplyTableEdit((t, r) =>
        {
            var list = rows ? t.RowHeights : t.ColumnWidths;
            int first = rows ? r.Top : r.Left;
            int last = rows ? r.Bottom : r.Right;
            for (int i = first; i <= last; i++) list[i] = value;
        }, "Selected track size applied in millimetres. The table expands/contracts while its visual top-left stays fixed.", true);
    }

    private void TableFitRows_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        ApplyTableEdit((t, r) =>
        {
            foreach (var cell in t.Cells.Where(r.Intersects))
            {
                // The width available to a cell is the sum of the columns it spans, in
                // millimetres.
                double columnMm = t.ColumnWidths.Skip(cell.Column).Take(cell.ColumnSpan).Sum();
                // The measured height is converted from DIPs to millimetres, and 0.25 mm is added
                // as a margin.
                double required = Units.DipToMm(TableEditorView.RequiredHeight(cell, Units.MmToDip(columnMm))) + 0.25;
                double current = t.RowHeights.Skip(cell.Row).Take(cell.RowSpan).Sum();
                if (required > current)
                {
                    // The shortfall is shared only among the cell's spanned rows that fall inside
                    // the selection. Example: a cell spanning rows 2–3 needs 30 mm but has 24 mm;
                    // with only row 3 selected, row 3 gains all 6 mm.
                    var targets = Enumerable.Range(cell.Row, cell.RowSpan)
                        .Where(row => row >= r.Top && row <= r.Bottom).ToArray();
                    foreach (int row in targets) t.RowHeights[row] += (required - current) / targets.Length;
                }
            }
        }, "Selected rows enlarged to fit their current cell text. Check the page edge before printing.", true);
    }

    /// <summary>
    /// Returns true whenever a table is selected, meaning the table path took the request, even if
    /// ApplyTableEdit then changed nothing or reported an error.
    /// </summary>
    private bool TryFormatTableCells(Action<TableCellModel> edit)
    {
        if (!RequireEditing()) return false;
        var table = SelectedTable;
        if (table == null) return false;
        ApplyTableEdit((targetTable, range) =>
        {
            foreach (var cell in targetTable.Cells.Where(range.Contains)) edit(cell);
        }, "Selected table cell formatting updated. Text and table dimensions are retained.");
        return true;
    }

    private bool TryToggleTableStyle(Func<TableCellModel, bool> read, Action<TableCellModel, bool> write)
    {
        if (!RequireEditing()) return false;
        var table = SelectedTable;
        if (table?.Model.Table == null) return false;
        var range = table.TableView?.Selection ?? TableRange.At(0, 0);
        // The new value is true unless every cell in the range already reads true. Example: three
        // bold cells and one plain cell all become bold, while four bold cells all become plain.
        bool value = !table.Model.Table.Cells.Where(range.Contains).All(read);
        return TryFormatTableCells(cell => write(cell, value));
    }

    private bool TryColourTableCells(DocumentColourRole role, string colour)
    {
        if (!RequireEditing()) return false;
        var table = SelectedTable;
        // The Placeholder role is refused with false so the caller can handle it some other way.
        if (table == null || role == DocumentColourRole.Placeholder) return false;
        ApplyTableEdit((targetTable, range) =>
        {
            // Outline recolours borders with the same index layout as TableColour_Click; Text sets
            // the text colour, and any other role sets the fill.
            if (role == DocumentColourRole.Outline)
            {
                for (int row = range.Top; row <= range.Bottom + 1; row++)
                    for (int column = range.Left; column <= range.Right; column++)
                        targetTable.HorizontalBorders[row * targetTable.Columns + column].Color = colour;
                for (int row = range.Top; row <= range.Bottom; row++)
                    for (int column = range.Left; column <= range.Right + 1; column++)
                        targetTable.VerticalBorders[row * (targetTable.Columns + 1) + column].Color = colour;
            }
            else foreach (var cell in targetTable.Cells.Where(range.Contains))
                { if (role == DocumentColourRole.Text) cell.TextColor = colour; else cell.FillColor = colour; }
        }, "Selected table cell colours updated. Select all cells to recolour the whole table.");
        return true;
    }

    private bool CanAddTableCells(System.Collections.Generic.IEnumerable<DesignObjectModel> additions)
    {
        // The sums use long so that large row × column products cannot overflow before being
        // compared with the limit.
        long existing = _document.Pages.SelectMany(p => p.Items).Sum(m => (long)(m.Table?.Rows ?? 0) * (m.Table?.Columns ?? 0));
        long requested = additions.Sum(m => (long)(m.Table?.Rows ?? 0) * (m.Table?.Columns ?? 0));
        if (existing + requested <= 20000) return true;
        StatusText.Text = "This action would exceed 20,000 native table cells in one document.";
        MessageBox.Show(this, StatusText.Text, "Table limit", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void TableError(Exception ex)
    {
        // Logs the exception, puts its message in the status bar and shows it in a warning box
        // titled "Table not changed".
        ErrorLogger.Log("Native table", ex);
        StatusText.Text = ex.Message;
        MessageBox.Show(this, ex.Message, "Table not changed", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    private void OpenTemplateGallery(string section = null)
    {
        if (_printInProgress) return;
        // The library and gallery view are built once and reused on later openings; the gallery
        // gets page rendering, document creation and an entitlement check as callbacks.
        _templateLibrary ??= new TemplateLibraryService(null, null);
        if (_templateGallery == null)
        {
            _templateGallery = new TemplateGalleryView();
            _templateGallery.Initialize(_templateLibrary, (page, dpi) => RenderPageBitmap(page, dpi, false),
                CreateFromTemplateGallery, () => StudioEntitlement.IsEditor);
            TemplateGalleryHost.Content = _templateGallery;
        }
        // The backstage opens on its "new" section first, and only then does the gallery activate
        // the requested section.
        OpenFileBackstage("new");
        _templateGallery.Activate(section);
    }

    private bool CreateFromTemplateGallery(JalveLorDocument candidate, string name)
    {
        if (_printInProgress) return false;
        // The candidate is normalised before it is inspected, so the emptiness check sees the
        // normalised pages.
        DocumentPersistence.Normalize(candidate);
        // Without editing rights, a template whose pages are all empty is refused; RequireEditing
        // is called for its prompt and its result is ignored.
        if (!StudioEntitlement.IsEditor
            && candidate.Pages.All(p => p.Items.Count == 0))
        { RequireEditing(); return false; }
        // The document opens in a separate window; a null result means no window was opened and
        // nothing is created.
        var opened = ((App)Application.Current).OpenDocumentWindow(null, false);
        if (opened == null) return false;
        candidate.Title = name;
        // The last argument is the current entitlement, and the status text on the new window
        // tells viewers they need a licence to edit.
        opened.InstallOpenedDocument(candidate, null, null, StudioEntitlement.IsEditor);
        opened.StatusText.Text = StudioEntitlement.IsEditor
            ? $"Created '{name}'. Save to keep your work."
            : $"Viewing template '{name}'. Activate a licence to edit.";
        CloseFileBackstage();
        return true;
    }
}
