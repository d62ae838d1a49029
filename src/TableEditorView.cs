/*
 * Presents a table model as one WPF text box per cell on a clipped canvas, with selection
 * highlights, overflow badges and draggable divider thumbs layered above it, and border lines
 * drawn by a nested element. Typing flows from each text box's TextChanged into
 * TableOperations.SetText, and a per-editor style stack keeps pasted uniform formatting in step
 * with the text box's own undo and redo. SetInteraction must switch interaction on before editing,
 * highlighting, grip dragging or overflow measurement has any effect. Overflow is measured later,
 * in background-priority batches drawn from a pending set. Divider drags rewrite the model's track
 * lists live and restore a snapshot when cancelled. Hosts follow changes through LiveChanged for
 * each step, EditCompleted once a changed edit or drag ends, and CommandRequested for context-menu
 * table commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Threading;
using System.IO;
using System.Text;
using System.Windows.Automation;

namespace CaldeVio;

/// <summary>
/// Children are added as editors, border lines, adornments, then grips, so grips render on top and
/// take mouse input first; the lines and adornments are not hit-testable, so clicks reach the
/// editors beneath them.
/// </summary>
public sealed class TableEditorView : Grid
{
    private readonly TableModel _model;
    private readonly Canvas _texts = new() { ClipToBounds = true };
    private readonly Canvas _adornments = new() { ClipToBounds = true, IsHitTestVisible = false };
    private readonly Canvas _grips = new() { ClipToBounds = true };
    private readonly TableLines _lines;
    /// <summary>
    /// Filled once in the constructor with one editor for every model cell, so later lookups assume
    /// the cell came from _model.Cells.
    /// </summary>
    private readonly Dictionary<TableCellModel, TextBox> _editors = new();
    /// <summary>
    /// Holds the style captured by PrepareCellPaste until the TextChanged caused by that paste
    /// consumes it; a dispatcher callback drops the entry if no such change arrives.
    /// </summary>
    private readonly Dictionary<TextBox, CellTextStyle?> _pendingPasteStyles = [];
    /// <summary>
    /// Per-editor history of style changes that runs alongside the text box's own undo stack.
    /// </summary>
    private readonly Dictionary<TextBox, CellStyleUndo> _styleUndo = [];
    private readonly Dictionary<TableCellModel, Border> _highlights = new();
    /// <summary>
    /// Each badge's Tag holds the last measured overflow result (true when overflowing), which
    /// OverflowingCellCount and UpdateHighlights read.
    /// </summary>
    private readonly Dictionary<TableCellModel, TextBlock> _overflow = new();
    /// <summary>
    /// Rows marks a divider between rows; Boundary is the edge index being dragged, and First and
    /// Last are edge indices on the other axis that bound the thumb's length.
    /// </summary>
    private readonly List<(Thumb Splitter, bool Rows, int Boundary, int First, int Last)> _splitters = [];
    private readonly HashSet<TableCellModel> _measurePending = [];
    /// <summary>
    /// _dirty records an unreported change for EditCompleted, _updating silences TextChanged while
    /// rejected text is restored, and _overflowQueued allows only one scheduled measurement batch
    /// at a time.
    /// </summary>
    private bool _interactive, _dirty, _updating, _overflowQueued;
    private TableCellModel? _active;
    /// <summary>
    /// Corner that Shift-click extends the selection from.
    /// </summary>
    private int _anchorRow, _anchorColumn;
    /// <summary>
    /// Drag state: the mouse position when the drag started and a copy of the track sizes taken
    /// then; _splitChanged records whether any drag step moved the boundary.
    /// </summary>
    private Point _splitStart;
    private double[]? _splitTracks;
    private bool _splitChanged;
    private TableRange _selection;
    /// <summary>
    /// Lets the host choose the grip cursor for rows (true) or columns (false); a null result falls
    /// back to SizeNS or SizeWE.
    /// </summary>
    public Func<bool, Cursor?>? ResizeCursor { get; set; }

    public event Action? LiveChanged;
    public event Action? EditCompleted;
    public event Action? SelectionChanged;
    public event Action? LeaveEditing;
    public event Action<string>? CommandRequested;
    public event Action<string>? Notice;

    public TableModel Model => _model;
    public TableRange Selection => _selection;
    /// <summary>
    /// True only while the active cell's editor both holds keyboard focus and is writable.
    /// </summary>
    public bool IsEditing => _active is not null && _editors[_active].IsKeyboardFocusWithin && !_editors[_active].IsReadOnly;
    /// <summary>
    /// Cells that have not been measured yet have a null Tag, so they count as not overflowing.
    /// </summary>
    public int OverflowingCellCount => _overflow.Count(p => p.Value.Tag is true);

    public TableEditorView(TableModel model)
    {
        // The model is validated before anything is built from it.
        TableValidation.Validate(model);
        _model = model;
        _selection = TableOperations.ExpandSelection(model, TableRange.At(0, 0));
        ClipToBounds = true;
        Focusable = true;
        Background = Brushes.Transparent;
        _lines = new TableLines(model) { IsHitTestVisible = false };
        Children.Add(_texts);
        Children.Add(_lines);
        Children.Add(_adornments);
        Children.Add(_grips);

        foreach (TableCellModel cell in model.Cells)
        {
            TextBox editor = MakeEditor(cell);
            AutomationProperties.SetName(editor, $"Table cell row {cell.Row + 1}, column {cell.Column + 1}");
            // Editors start read-only and unfocusable; SetInteraction and BeginCellEdit unlock
            // them.
            editor.IsReadOnly = true;
            editor.Focusable = false;
            _editors[cell] = editor;
            _texts.Children.Add(editor);
            // The preview event lets a Shift-click be handled before the text box moves its caret
            // or selection.
            editor.PreviewMouseLeftButtonDown += (_, e) => CellMouseDown(cell, editor, e);
            // A right-click outside the current selection selects only that cell. The menu is
            // rebuilt on each click so its clipboard items act on this editor, and the event is
            // left unhandled so the text box still opens it.
            editor.PreviewMouseRightButtonDown += (_, e) => { if (!_interactive) return; if (!_selection.Contains(cell)) { EndEditing(); SelectRange(TableRange.At(cell.Row, cell.Column)); } editor.ContextMenu = MakeContextMenu(editor); e.Handled = false; };
            editor.TextChanged += (_, e) => TextChanged(cell, editor, e.UndoAction);
            // Losing focus ends the edit only if this cell is the active one (EndCellEdit checks
            // this).
            editor.LostKeyboardFocus += (_, _) => EndCellEdit(cell);
            editor.PreviewKeyDown += (_, e) => CellKeyDown(cell, e);
            // Runs before pasted text is inserted, so the paste can be cancelled or its formatting
            // captured.
            DataObject.AddPastingHandler(editor, (_, e) => PrepareCellPaste(cell, editor, e));
            Border highlight = new() { BorderBrush = new SolidColorBrush(Color.FromRgb(36, 120, 246)), BorderThickness = new Thickness(1.4), Background = new SolidColorBrush(Color.FromArgb(20, 36, 120, 246)), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            _highlights[cell] = highlight;
            _adornments.Children.Add(highlight);
            TextBlock warning = new() { Text = "!", Foreground = Brushes.White, Background = Brushes.Firebrick, FontSize = 10, FontWeight = FontWeights.Bold, Width = 12, Height = 14, TextAlignment = TextAlignment.Center, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            _overflow[cell] = warning;
            _adornments.Children.Add(warning);
        }
        foreach (TableBoundarySegment boundary in TableOperations.VisibleBoundaries(model))
            AddSplitter(boundary.Rows, boundary.Boundary, boundary.First, boundary.Last);
        _grips.Visibility = Visibility.Collapsed;
        // Both handlers mark every cell for measuring; QueueOverflow schedules nothing until the
        // view is loaded and interactive.
        SizeChanged += (_, _) => { LayoutCells(); QueueOverflow(true); };
        Loaded += (_, _) => { LayoutCells(); QueueOverflow(true); };
        // Keys at view level apply only while interactive and not typing in a cell: Escape leaves
        // editing, and Enter or F2 starts editing the selection's top-left cell.
        PreviewKeyDown += (_, e) =>
        {
            if (!_interactive || IsEditing) return;
            if (e.Key == Key.Escape) { EndEditing(); LeaveEditing?.Invoke(); e.Handled = true; }
            else if (e.Key is Key.Enter or Key.F2) { BeginEditing(); e.Handled = true; }
        };
    }

    /// <summary>
    /// Builds a wrapping, multi-line text box that mirrors the cell's formatting, converting font
    /// size from points and padding from millimetres through Units. Alignment and VerticalAlignment
    /// must be WPF enum names, or Enum.Parse throws.
    /// </summary>
    internal static TextBox MakeEditor(TableCellModel cell)
    {
        return new TextBox
        {
            Text = cell.Text,
            FontFamily = new FontFamily(cell.FontFamily),
            FontSize = Units.PtToDip(cell.FontSizePt),
            FontWeight = cell.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = cell.Italic ? FontStyles.Italic : FontStyles.Normal,
            TextDecorations = CellDecorations(cell),
            Foreground = Units.BrushFromHex(cell.TextColor, Brushes.Black),
            Background = Units.BrushFromHex(cell.FillColor, Brushes.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(Units.MmToDip(cell.PaddingMm)),
            TextAlignment = Enum.Parse<TextAlignment>(cell.Alignment),
            VerticalContentAlignment = Enum.Parse<VerticalAlignment>(cell.VerticalAlignment),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            AcceptsTab = false,
            MaxLength = TableValidation.MaxCellCharacters,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Cursor = Cursors.IBeam,
            IsUndoEnabled = true,
            UndoLimit = 100,
            ClipToBounds = true,
            Margin = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0
        };
    }

    /// <summary>
    /// Starts from a new collection and copies both decoration sets into it, so underline and
    /// strikethrough can apply together.
    /// </summary>
    private static TextDecorationCollection CellDecorations(TableCellModel cell)
    {
        TextDecorationCollection decorations = new();
        if (cell.Underline) foreach (TextDecoration d in TextDecorations.Underline) decorations.Add(d);
        if (cell.Strikethrough) foreach (TextDecoration d in TextDecorations.Strikethrough) decorations.Add(d);
        return decorations;
    }

    /// <summary>
    /// Turning interaction off ends any open edit first, so pending EditCompleted still fires, then
    /// resets each editor to read-only, scrolled to the top with the caret at the start.
    /// </summary>
    public void SetInteraction(bool interactive)
    {
        if (_interactive && !interactive) EndEditing();
        _interactive = interactive;
        _grips.Visibility = interactive ? Visibility.Visible : Visibility.Collapsed;
        foreach (TextBox editor in _editors.Values)
        {
            editor.Focusable = interactive;
            if (!interactive)
            {
                editor.IsReadOnly = true;
                editor.ScrollToHome();
                editor.Select(0, 0);
            }
        }
        UpdateHighlights();
        // Overflow is queued only when switching on, because QueueOverflow schedules nothing while
        // not interactive.
        if (interactive) QueueOverflow();
    }

    /// <summary>
    /// With keepAnchor the Shift-click anchor stays where it was; otherwise it moves to the
    /// top-left of the expanded range.
    /// </summary>
    public void SelectRange(TableRange range, bool keepAnchor = false)
    {
        _selection = TableOperations.ExpandSelection(_model, range);
        if (!keepAnchor) { _anchorRow = _selection.Top; _anchorColumn = _selection.Left; }
        UpdateHighlights();
        SelectionChanged?.Invoke();
    }

    public void SelectAllCells()
    {
        EndEditing();
        SelectRange(TableOperations.Whole(_model));
        // Focus goes to the view itself, so the editor that had it loses focus and its own key
        // handler no longer receives keys.
        Focus();
    }

    /// <summary>
    /// Edits the selection's top-left cell and places the caret after its text.
    /// </summary>
    public void BeginEditing()
    {
        if (!_interactive) return;
        TableCellModel cell = TableOperations.CellAt(_model, _selection.Top, _selection.Left);
        BeginCellEdit(cell);
        TextBox editor = _editors[cell];
        editor.Focus();
        editor.CaretIndex = editor.Text.Length;
    }

    private void BeginCellEdit(TableCellModel cell)
    {
        // Ending a different cell's edit first lets its EditCompleted fire before this cell
        // becomes active.
        if (!ReferenceEquals(_active, cell)) EndEditing();
        _active = cell;
        _anchorRow = cell.Row;
        _anchorColumn = cell.Column;
        _editors[cell].IsReadOnly = false;
        _editors[cell].Focusable = true;
        SelectRange(TableRange.At(cell.Row, cell.Column));
    }

    /// <summary>
    /// Shift-click selects the rectangle from the anchor to the far corner of the clicked cell,
    /// spans included. With anchor (1,1) and a click on the cell at (3,0) spanning two columns, the
    /// range is rows 1 to 3, columns 0 to 1. That click is handled so the text box ignores it.
    /// </summary>
    private void CellMouseDown(TableCellModel cell, TextBox editor, MouseButtonEventArgs e)
    {
        if (!_interactive) return;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            EndEditing();
            SelectRange(new TableRange(Math.Min(_anchorRow, cell.Row), Math.Min(_anchorColumn, cell.Column), Math.Max(_anchorRow, cell.Row + cell.RowSpan - 1), Math.Max(_anchorColumn, cell.Column + cell.ColumnSpan - 1)), true);
            Focus();
            e.Handled = true;
        }
        else if (!ReferenceEquals(_active, cell) || editor.IsReadOnly)
        {
            BeginCellEdit(cell);
        }
    }

    private void TextChanged(TableCellModel cell, TextBox editor, UndoAction undoAction)
    {
        // A cleared text box undo stack also resets the style history and any pending paste style.
        // This runs before the early return below, so the two stacks stay in step even for
        // suppressed changes.
        if (undoAction == UndoAction.Clear)
        {
            _pendingPasteStyles.Remove(editor);
            if (_styleUndo.TryGetValue(editor, out CellStyleUndo? clearedStyles))
            {
                clearedStyles.Units.Clear();
                clearedStyles.Position = 0;
            }
        }
        if (_updating || !_interactive || editor.IsReadOnly) return;
        // Compared before SetText runs, because SetText may change cell.Text.
        bool textChanged = cell.Text != editor.Text;
        try { TableOperations.SetText(_model, cell, editor.Text); }
        catch (InvalidOperationException ex)
        {
            _updating = true;
            try { int caret = editor.CaretIndex; editor.Text = cell.Text; editor.CaretIndex = Math.Min(caret, editor.Text.Length); }
            finally { _updating = false; }
            Notice?.Invoke(ex.Message);
            return;
        }
        // Runs even when the text is unchanged, because an undo or redo step can change only the
        // style.
        bool styleChanged = SyncPasteStyleUndo(cell, editor, undoAction);
        // Only this cell is queued for measuring, not the whole table.
        if (!textChanged && !styleChanged) return;
        _dirty = true;
        _measurePending.Add(cell);
        QueueOverflow(false);
        LiveChanged?.Invoke();
        if (styleChanged) SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Cancels pastes into a non-interactive view and pastes over the limits: 100,000 characters
    /// per paste, and 1,000,000 for the whole table after the selected text is replaced. A table of
    /// 999,990 characters with 5 selected, receiving a 20-character paste, reaches 1,000,005 and is
    /// refused.
    /// </summary>
    private void PrepareCellPaste(TableCellModel cell, TextBox editor, DataObjectPastingEventArgs e)
    {
        _pendingPasteStyles.Remove(editor);
        if (!_interactive) { e.CancelCommand(); return; }
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text) return;
        if (text.Length > TableValidation.MaxCellCharacters ||
            TableValidation.CharacterCount(_model) - editor.SelectionLength + text.Length >
                TableValidation.MaxTableCharacters)
        {
            e.CancelCommand();
            Notice?.Invoke("The pasted text exceeds the table editing limit. Nothing was pasted.");
            return;
        }
        // Formatting is carried over only when the paste replaces the whole text of a writable
        // editor and the clipboard's RTF has one uniform style that differs from the cell's.
        if (editor.IsReadOnly || editor.SelectionStart != 0 || editor.SelectionLength != editor.Text.Length ||
            !TryUniformPasteStyle(e.DataObject, text, out CellTextStyle? style) || style == CellTextStyle.From(cell))
            return;
        _pendingPasteStyles[editor] = style;
        // If the paste produces no TextChanged to consume the style, this callback discards it so
        // it cannot attach to a later edit.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, () => _pendingPasteStyles.Remove(editor));
    }

    /// <summary>
    /// Loads the clipboard RTF into a FlowDocument and reads each property across the whole range.
    /// TextRange.GetPropertyValue returns DependencyProperty.UnsetValue when a property varies, so
    /// the type patterns below reject mixed formatting. Any exception, such as malformed RTF,
    /// yields false.
    /// </summary>
    private static bool TryUniformPasteStyle(IDataObject data, string text, out CellTextStyle? style)
    {
        // Makes line endings alike and drops trailing newlines, so "a\r\nb\n" and "a\nb" compare
        // equal.
        static string Normalize(string value) => value.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');
        style = null;
        try
        {
            // RTF longer than 6,400,000 characters is refused before parsing.
            if (data.GetData(DataFormats.Rtf) is not string rtf || rtf.Length > 6_400_000) return false;
            FlowDocument document = new();
            using MemoryStream rtfStream = new(Encoding.ASCII.GetBytes(rtf));
            TextRange range = new(document.ContentStart, document.ContentEnd);
            range.Load(rtfStream, DataFormats.Rtf);
            // Empty text is refused, and the RTF's text must match the plain text being pasted, so
            // the style belongs to that content.
            if (text.Length == 0 || Normalize(range.Text) != Normalize(text)) return false;
            if (range.GetPropertyValue(TextElement.FontFamilyProperty) is not FontFamily { Source: var font } ||
                !FontReferencePolicy.IsLocalFamilyList(font)) return false;
            if (range.GetPropertyValue(TextElement.FontSizeProperty) is not double sizeDip || !double.IsFinite(sizeDip)) return false;
            // WPF sizes are in DIP at 96 per inch and points are 72 per inch, so 16 DIP becomes 12
            // pt; sizes outside 3 to 400 pt are refused.
            double sizePt = sizeDip * 72 / 96;
            if (sizePt is < 3 or > 400) return false;
            // Only Normal and Bold are accepted, because the cell stores weight as a bool; the
            // same holds for Normal and Italic below.
            if (range.GetPropertyValue(TextElement.FontWeightProperty) is not FontWeight weight ||
                (weight != FontWeights.Normal && weight != FontWeights.Bold)) return false;
            if (range.GetPropertyValue(TextElement.FontStyleProperty) is not FontStyle fontStyle ||
                (fontStyle != FontStyles.Normal && fontStyle != FontStyles.Italic)) return false;
            // Colour is kept as the colour's ToString form, which is #AARRGGBB.
            if (range.GetPropertyValue(TextElement.ForegroundProperty) is not SolidColorBrush colour) return false;
            if (!TryUniformDecorations(document, out bool underline, out bool strike)) return false;
            style = new(font, sizePt, weight == FontWeights.Bold, fontStyle == FontStyles.Italic, underline, strike, colour.Color.ToString());
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Walks every text run and gathers underline and strikethrough from the chain of Inline
    /// elements enclosing it. The climb stops at the first non-Inline parent, such as a Paragraph.
    /// Any other decoration location, or runs that disagree, makes the result false. A document
    /// with no text runs also returns false.
    /// </summary>
    private static bool TryUniformDecorations(FlowDocument document, out bool underline, out bool strike)
    {
        strike = underline = false;
        bool seen = false;
        for (TextPointer? pointer = document.ContentStart;
             pointer is not null && pointer.CompareTo(document.ContentEnd) < 0;
             pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (pointer.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) continue;
            bool runUnderline = false, runStrike = false;
            DependencyObject? scope = pointer.Parent;
            while (scope is Inline inline)
            {
                if (inline.TextDecorations is { } decorations)
                    foreach (TextDecoration decoration in decorations)
                        if (decoration.Location == TextDecorationLocation.Underline) runUnderline = true;
                        else if (decoration.Location == TextDecorationLocation.Strikethrough) runStrike = true;
                        else return false;
                scope = inline.Parent;
            }
            if (seen && (underline != runUnderline || strike != runStrike)) return false;
            underline = runUnderline;
            strike = runStrike;
            seen = true;
        }
        return seen;
    }

    /// <summary>
    /// Record equality lets a pasted style be compared field by field with the cell's current
    /// style. Apply writes the same values to both the model cell and its editor.
    /// </summary>
    private sealed record CellTextStyle(string Font, double SizePt, bool Bold, bool Italic, bool Underline, bool Strike, string Colour)
    {
        public static CellTextStyle From(TableCellModel cell) => new(cell.FontFamily, cell.FontSizePt, cell.Bold, cell.Italic, cell.Underline, cell.Strikethrough, cell.TextColor);

        public void Apply(TableCellModel cell, TextBox editor)
        {
            cell.FontFamily = Font;
            cell.FontSizePt = SizePt;
            cell.Bold = Bold;
            cell.Italic = Italic;
            cell.Underline = Underline;
            cell.Strikethrough = Strike;
            cell.TextColor = Colour;
            editor.FontFamily = new FontFamily(Font);
            editor.FontSize = Units.PtToDip(SizePt);
            editor.FontWeight = Bold ? FontWeights.Bold : FontWeights.Normal;
            editor.FontStyle = Italic ? FontStyles.Italic : FontStyles.Normal;
            editor.TextDecorations = CellDecorations(cell);
            editor.Foreground = Units.BrushFromHex(Colour, Brushes.Black);
        }
    }

    /// <summary>
    /// Each Create from the text box adds one entry, which is (null, null) for edits with no paste
    /// style. Position counts the entries currently applied, so entries from Position onward can be
    /// redone.
    /// </summary>
    private sealed class CellStyleUndo
    {
        public int Position;
        public readonly List<(CellTextStyle? Before, CellTextStyle? After)> Units = [];
    }

    /// <summary>
    /// Mirrors the text box's undo action. Create drops the redo tail, appends an entry, trims the
    /// oldest past UndoLimit and moves Position to the end. With 3 entries and Position 1, the last
    /// 2 are removed and one is added, leaving Position 2. Undo steps back and applies the entry's
    /// Before; Redo applies its After.
    /// </summary>
    private bool SyncPasteStyleUndo(TableCellModel cell, TextBox editor, UndoAction action)
    {
        if (!_styleUndo.TryGetValue(editor, out CellStyleUndo? styleUndo))
            _styleUndo[editor] = styleUndo = new();
        CellTextStyle? target = null;
        // Taking the pending style out here means it applies to exactly one change.
        _pendingPasteStyles.Remove(editor, out CellTextStyle? pasteStyle);

        switch (action)
        {
            case UndoAction.Create:
                if (styleUndo.Position < styleUndo.Units.Count)
                    styleUndo.Units.RemoveRange(styleUndo.Position, styleUndo.Units.Count - styleUndo.Position);
                styleUndo.Units.Add(pasteStyle is null ? (null, null) : (CellTextStyle.From(cell), pasteStyle));
                if (editor.UndoLimit >= 0 && styleUndo.Units.Count > editor.UndoLimit) styleUndo.Units.RemoveAt(0);
                styleUndo.Position = styleUndo.Units.Count;
                target = pasteStyle;
                break;
            // When the text box merges a change into its previous unit, a paste style replaces
            // that entry's After. The entry keeps its earlier Before, or takes the cell's current
            // style if it had none.
            case UndoAction.Merge:
                if (pasteStyle is not null && styleUndo.Position > 0)
                {
                    (CellTextStyle? before, _) = styleUndo.Units[styleUndo.Position - 1];
                    styleUndo.Units[styleUndo.Position - 1] = (before ?? CellTextStyle.From(cell), pasteStyle);
                    target = pasteStyle;
                }
                break;
            case UndoAction.Undo:
                if (styleUndo.Position > 0) target = styleUndo.Units[--styleUndo.Position].Before;
                break;
            case UndoAction.Redo:
                if (styleUndo.Position < styleUndo.Units.Count) target = styleUndo.Units[styleUndo.Position++].After;
                break;
            case UndoAction.Clear:
                styleUndo.Units.Clear();
                styleUndo.Position = 0;
                break;
        }

        // A null target, such as a plain-edit entry, or a style equal to the current one changes
        // nothing; the result tells TextChanged whether to report a style change.
        if (target is null || target == CellTextStyle.From(cell)) return false;
        target.Apply(cell, editor);
        return true;
    }

    /// <summary>
    /// Acts only for the active cell: it locks the editor, scrolls it back to the origin, and
    /// raises EditCompleted once if the session changed anything.
    /// </summary>
    private void EndCellEdit(TableCellModel cell)
    {
        if (!ReferenceEquals(_active, cell)) return;
        _active = null;
        TextBoxBase editor = _editors[cell];
        editor.IsReadOnly = true;
        editor.ScrollToVerticalOffset(0);
        editor.ScrollToHorizontalOffset(0);
        if (_dirty)
        {
            _dirty = false;
            EditCompleted?.Invoke();
        }
        UpdateHighlights();
    }

    public void EndEditing()
    {
        if (_active is { } cell) EndCellEdit(cell);
    }

    private void CellKeyDown(TableCellModel cell, KeyEventArgs e)
    {
        if (!_interactive) return;
        if (e.Key == Key.Escape)
        {
            EndEditing();
            LeaveEditing?.Invoke();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Tab) return;
        // Tab order is rebuilt on each press, sorting cells by row and then column of their
        // top-left slot. With cell (0,0) spanning two columns of a 2×2 grid, the order is (0,0),
        // (1,0), (1,1).
        List<TableCellModel> ordered = _model.Cells.OrderBy(c => c.Row).ThenBy(c => c.Column).ToList();
        int next = ordered.IndexOf(cell) + ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
        // Tabbing past either end of the table ends editing instead of wrapping around.
        if (next < 0 || next >= ordered.Count) { EndEditing(); LeaveEditing?.Invoke(); e.Handled = true; }
        else
        {
            BeginCellEdit(ordered[next]);
            _editors[ordered[next]].Focus();
            _editors[ordered[next]].SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Cut and Paste go through EditorClipboard, which makes this editor active and writable and
    /// gives it focus first. Copy works on read-only text. The table commands are passed to the
    /// host as command strings.
    /// </summary>
    private ContextMenu MakeContextMenu(TextBox editor)
    {
        ContextMenu menu = new();
        void Item(string label, Action run)
        {
            MenuItem item = new() { Header = label };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
        void EditorClipboard(Action action)
        {
            if (!_interactive) return;
            // Sets _active directly rather than through BeginCellEdit, so the selection and anchor
            // stay as they are.
            _active = _editors.First(p => p.Value == editor).Key;
            editor.IsReadOnly = false;
            editor.Focus();
            try { action(); }
            catch (Exception ex) { Notice?.Invoke("Clipboard action failed: " + ex.Message); }
        }
        Item("Cut text", () => EditorClipboard(editor.Cut));
        Item("Copy text", () => { try { editor.Copy(); } catch (Exception ex) { Notice?.Invoke(ex.Message); } });
        Item("Paste text", () => EditorClipboard(editor.Paste));
        menu.Items.Add(new Separator());
        foreach ((string label, string command) in new[]
        {
            ("Select all cells", "SelectAll"), ("Copy cells", "CopyCells"), ("Paste cells…", "PasteCells"),
            ("Insert row above", "RowAbove"), ("Insert row below", "RowBelow"),
            ("Insert column left", "ColumnLeft"), ("Insert column right", "ColumnRight"),
            ("Delete selected rows…", "DeleteRows"), ("Delete selected columns…", "DeleteColumns"),
            ("Merge selected cells", "Merge"), ("Split merged cells", "Split")})
            Item(label, () => CommandRequested?.Invoke(command));
        return menu;
    }

    /// <summary>
    /// Highlights and badges show only in interactive mode; the active cell's highlight gets a
    /// transparent fill so its text is not tinted.
    /// </summary>
    private void UpdateHighlights()
    {
        foreach (TableCellModel cell in _model.Cells)
        {
            _highlights[cell].Visibility = _interactive && _selection.Contains(cell) ? Visibility.Visible : Visibility.Collapsed;
            _highlights[cell].Background = ReferenceEquals(_active, cell) ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(18, 36, 120, 246));
            _overflow[cell].Visibility = _interactive && _overflow[cell].Tag is true ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// TableOperations.Edges turns track sizes into edge positions across the given length. A cell
    /// runs from its first edge to the edge after its last spanned track, with a size of at least
    /// 0.1. Highlights are inset by 1. Badges sit 13 and 15 from the far corner but never past the
    /// cell's origin. Splitters are 4 thick, centred on their edge and shortened by 2 at each end.
    /// </summary>
    private void LayoutCells()
    {
        // A floor of 1 keeps edges computable before the first layout, when the actual size is
        // still 0.
        double width = Math.Max(1, ActualWidth), height = Math.Max(1, ActualHeight);
        double[] xs = TableOperations.Edges(_model.ColumnWidths, width), ys = TableOperations.Edges(_model.RowHeights, height);
        foreach (TableCellModel cell in _model.Cells)
        {
            double x = xs[cell.Column], y = ys[cell.Row], w = Math.Max(.1, xs[cell.Column + cell.ColumnSpan] - x), h = Math.Max(.1, ys[cell.Row + cell.RowSpan] - y);
            Place(_editors[cell], x, y, w, h);
            Place(_highlights[cell], x + 1, y + 1, Math.Max(0, w - 2), Math.Max(0, h - 2));
            Canvas.SetLeft(_overflow[cell], Math.Max(x, xs[cell.Column + cell.ColumnSpan] - 13));
            Canvas.SetTop(_overflow[cell], Math.Max(y, ys[cell.Row + cell.RowSpan] - 15));
        }
        foreach (var item in _splitters)
            if (item.Rows) Place(item.Splitter, xs[item.First] + 2, ys[item.Boundary] - 2, Math.Max(.1, xs[item.Last] - xs[item.First] - 4), 4);
            else Place(item.Splitter, xs[item.Boundary] - 2, ys[item.First] + 2, 4, Math.Max(.1, ys[item.Last] - ys[item.First] - 4));
        _lines.InvalidateVisual();
    }

    private static void Place(FrameworkElement control, double x, double y, double width, double height)
    {
        Canvas.SetLeft(control, x);
        Canvas.SetTop(control, y);
        control.Width = width;
        control.Height = height;
    }

    /// <summary>
    /// Measures a throwaway TextBlock with the cell's text settings inside a padded Border, at the
    /// given width and unlimited height; the desired height is what the text needs.
    /// </summary>
    public static double RequiredHeight(TableCellModel cell, double width)
    {
        TextBlock text = new() { Text = cell.Text ?? string.Empty, FontFamily = new FontFamily(cell.FontFamily), FontSize = Units.PtToDip(cell.FontSizePt), FontWeight = cell.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = cell.Italic ? FontStyles.Italic : FontStyles.Normal, TextDecorations = CellDecorations(cell), TextWrapping = TextWrapping.Wrap, TextAlignment = Enum.Parse<TextAlignment>(cell.Alignment) };
        Border probe = new() { Child = text, Padding = new Thickness(Units.MmToDip(cell.PaddingMm)) };
        probe.Measure(new Size(Math.Max(1, width), double.PositiveInfinity));
        return probe.DesiredSize.Height;
    }

    /// <summary>
    /// Pending marks persist even when nothing is scheduled, so a later call once the view is
    /// loaded and interactive measures them.
    /// </summary>
    private void QueueOverflow(bool all = true)
    {
        if (all) foreach (TableCellModel cell in _model.Cells) _measurePending.Add(cell);
        if (_overflowQueued || !_interactive || !IsLoaded) return;
        _overflowQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, MeasureOverflowBatch);
    }

    /// <summary>
    /// Measures up to 16 pending cells per pass and reschedules itself while any remain, so 40
    /// pending cells take passes of 16, 16 and 8. ToList takes a copy because the set changes
    /// inside the loop. An early return leaves cells pending.
    /// </summary>
    private void MeasureOverflowBatch()
    {
        _overflowQueued = false;
        if (!_interactive || !IsLoaded || ActualWidth <= 0 || ActualHeight <= 0) return;
        foreach (TableCellModel cell in _measurePending.Take(16).ToList()) { MeasureCell(cell); _measurePending.Remove(cell); }
        UpdateHighlights();
        if (_measurePending.Count > 0) QueueOverflow(false);
    }

    private void MeasureCell(TableCellModel cell)
    {
        TextBox editor = _editors[cell];
        // Width and Height are NaN until Place first sets them, so cells not yet laid out are
        // skipped.
        if (double.IsFinite(editor.Width) && double.IsFinite(editor.Height))
        {
            // The 0.5 tolerance keeps rounding differences from flagging a cell whose text just
            // fits.
            bool overflow = RequiredHeight(cell, editor.Width) > editor.Height + .5;
            _overflow[cell].Tag = overflow;
            editor.ToolTip = overflow ? "Text overflows this cell. Increase the row height, widen the column or edit the text. All text is retained." : null;
        }
    }

    /// <summary>
    /// Lays out and measures every cell at once, whether or not interactive, clears the pending set
    /// and returns the count. It returns 0 when the view has no size.
    /// </summary>
    public int MeasureOverflow()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return 0;
        LayoutCells();
        foreach (TableCellModel cell in _model.Cells) MeasureCell(cell);
        _measurePending.Clear();
        UpdateHighlights();
        return OverflowingCellCount;
    }

    /// <summary>
    /// Each drag step is computed from the snapshot and the total mouse movement since the drag
    /// started, not from accumulated increments, so rounding does not build up.
    /// </summary>
    private void AddSplitter(bool rows, int boundary, int first, int last)
    {
        Thumb splitter = new() { Background = Brushes.Transparent, Cursor = rows ? Cursors.SizeNS : Cursors.SizeWE, ToolTip = rows ? "Drag to adjust adjacent row heights" : "Drag to adjust adjacent column widths", Focusable = false };
        splitter.QueryCursor += (_, e) => { e.Cursor = ResizeCursor?.Invoke(rows) ?? (rows ? Cursors.SizeNS : Cursors.SizeWE); e.Handled = true; };
        FrameworkElementFactory visual = new(typeof(Border));
        visual.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        splitter.Template = new ControlTemplate(typeof(Thumb)) { VisualTree = visual };
        splitter.DragStarted += (_, e) =>
        {
            EndEditing();
            _splitStart = Mouse.GetPosition(this);
            _splitTracks = (rows ? _model.RowHeights : _model.ColumnWidths).ToArray();
            _splitChanged = false;
            e.Handled = true;
        };
        splitter.DragDelta += (_, e) =>
        {
            if (!_interactive || _splitTracks is null) return;
            Point now = Mouse.GetPosition(this);
            double span = rows ? ActualHeight : ActualWidth;
            if (span <= 0) return;
            // Converts mouse movement from DIP to track units by the ratio of the track total to
            // the view length: moving 20 DIP across a 400 DIP view whose tracks total 100 gives 5.
            double delta = (rows ? now.Y - _splitStart.Y : now.X - _splitStart.X) / span * _splitTracks.Sum();
            // Neither adjacent track may drop below the smaller of their average and 2 mm in track
            // units, nor exceed 5000. With a minimum of 2, tracks of 30 and 20 allow a delta from
            // −28 to 18.
            double minimum = Math.Min((_splitTracks[boundary - 1] + _splitTracks[boundary]) / 2, _splitTracks.Sum() * Units.MmToDip(2) / span);
            minimum = Math.Max(.001, minimum);
            double low = Math.Max(minimum - _splitTracks[boundary - 1], _splitTracks[boundary] - 5000);
            double high = Math.Min(_splitTracks[boundary] - minimum, 5000 - _splitTracks[boundary - 1]);
            delta = Math.Clamp(delta, low, high);
            List<double> tracks = rows ? _model.RowHeights : _model.ColumnWidths;
            // One track gains what the other loses, so the total and every other track stay
            // unchanged.
            tracks[boundary - 1] = _splitTracks[boundary - 1] + delta;
            tracks[boundary] = _splitTracks[boundary] - delta;
            _splitChanged |= Math.Abs(delta) > .00001;
            LayoutCells();
            LiveChanged?.Invoke();
            e.Handled = true;
        };
        splitter.DragCompleted += (_, e) =>
        {
            // A cancelled drag restores the snapshot as new lists and clears the changed flag, so
            // no EditCompleted is raised for it.
            if (_splitTracks is not null && e.Canceled)
            {
                if (rows) _model.RowHeights = _splitTracks.ToList();
                else _model.ColumnWidths = _splitTracks.ToList();
                _splitChanged = false;
                LayoutCells();
            }
            _splitTracks = null;
            QueueOverflow();
            if (_splitChanged) EditCompleted?.Invoke();
            _splitChanged = false;
            e.Handled = true;
        };
        _splitters.Add((splitter, rows, boundary, first, last));
        _grips.Children.Add(splitter);
    }

    /// <summary>
    /// Draws cell borders. An owner grid maps each row and column slot to the cell covering it, so
    /// inner lines are drawn only between slots of different cells and merged cells show no
    /// internal lines; outer edges are always drawn. Horizontal segments are indexed line × Columns
    /// + column, vertical ones line × (Columns + 1) + column: with 3 columns, row 1's right edge is
    /// 1 × 4 + 3 = 7.
    /// </summary>
    private sealed class TableLines(TableModel table) : FrameworkElement
    {
        private readonly TableModel _table = table;

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            double[] x = TableOperations.Edges(_table.ColumnWidths, w), y = TableOperations.Edges(_table.RowHeights, h);
            TableCellModel?[,] owner = new TableCellModel[_table.Rows, _table.Columns];
            foreach (TableCellModel cell in _table.Cells)
                for (int r = cell.Row; r < cell.Row + cell.RowSpan; r++)
                    for (int c = cell.Column; c < cell.Column + cell.ColumnSpan; c++) owner[r, c] = cell;
            // Borders of zero width are skipped. Endpoints are pulled in by half the pen width so
            // outer strokes are not clipped, or to the centre if the element is narrower than the
            // pen.
            void Line(TableBorderModel s, Point a, Point b)
            {
                if (s.WidthPt <= 0) return;
                double width = Units.PtToDip(s.WidthPt), inset = width / 2;
                a.X = Math.Clamp(a.X, Math.Min(inset, w / 2), Math.Max(w - inset, w / 2));
                b.X = Math.Clamp(b.X, Math.Min(inset, w / 2), Math.Max(w - inset, w / 2));
                a.Y = Math.Clamp(a.Y, Math.Min(inset, h / 2), Math.Max(h - inset, h / 2));
                b.Y = Math.Clamp(b.Y, Math.Min(inset, h / 2), Math.Max(h - inset, h / 2));
                dc.DrawLine(new Pen(Units.BrushFromHex(s.Color, Brushes.Black), width), a, b);
            }
            for (int line = 0; line <= _table.Rows; line++)
                for (int column = 0; column < _table.Columns; column++)
                    if (line == 0 || line == _table.Rows || !ReferenceEquals(owner[line - 1, column], owner[line, column]))
                        Line(_table.HorizontalBorders[line * _table.Columns + column], new Point(x[column], y[line]), new Point(x[column + 1], y[line]));
            for (int line = 0; line < _table.Rows; line++)
                for (int column = 0; column <= _table.Columns; column++)
                    if (column == 0 || column == _table.Columns || !ReferenceEquals(owner[line, column - 1], owner[line, column]))
                        Line(_table.VerticalBorders[line * (_table.Columns + 1) + column], new Point(x[column], y[line]), new Point(x[column], y[line + 1]));
        }
    }
}
