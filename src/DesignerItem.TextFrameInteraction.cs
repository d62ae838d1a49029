/*
 * Handles how a text frame on the design canvas looks under the mouse, how it is moved and
 * resized, and how text inside it is formatted or rewritten. DesignerQueryCursor and the
 * PreviewMouseMove handler pick the pointer; when the frame is rotated off the axes, the system
 * cursor is hidden and a custom overlay is drawn in its place. Four transparent strips around the
 * frame act as move handles. ResizeTextFrame rebuilds the frame from the _start fields recorded
 * when a drag began, then writes the result to the model through SyncModelFromVisual. Toolbar
 * formatting commands first store the editor selection as plain-text offsets with
 * PrepareInlineTextFormatting, because focus leaves the editor, and restore that range before
 * changing any text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CaldeVio;

public sealed partial class DesignerItem : ContentControl
{
    /// <summary>
    /// Adds the rotated-pointer overlay to the root as a non-hit-testable, non-focusable child, so
    /// it never takes the mouse input that positions it; z-index 59 raises it above root children
    /// with lower indices. Mouse moves refresh it and leaving the element hides it.
    /// </summary>
    private void InitializeTextCursorHandling()
    {
        _rotatedTextPointerVisual.IsHitTestVisible = false;
        _rotatedTextPointerVisual.Focusable = false;
        Panel.SetZIndex(_rotatedTextPointerVisual, 59);
        _root.Children.Add(_rotatedTextPointerVisual);
        PreviewMouseMove += (_, _) => RefreshRotatedTextPointer();
        MouseLeave += (_, _) => _rotatedTextPointerVisual.Hide();
    }

    /// <summary>
    /// Folds the rotation into [0,180), so a frame turned by 180 degrees still counts as
    /// axis-aligned. For example, -90 gives -90 % 180 = -90, plus 180 = 90, which needs the
    /// overlay; 360.3 gives 0.3, which is inside the 0.5-degree tolerance and keeps the plain
    /// I-beam.
    /// </summary>
    private bool NeedsRotatedTextPointer()
    {
        double rotation = Model.Rotation % 180d;
        if (rotation < 0d) rotation += 180d;
        return rotation > 0.5 && rotation < 179.5;
    }

    /// <summary>
    /// Axis-aligned frames use the system I-beam. Rotated frames set Cursors.None and draw the
    /// overlay at the current pointer, passing false so the hover check is skipped.
    /// </summary>
    private void ApplyTextInteriorCursor(QueryCursorEventArgs e)
    {
        if (!NeedsRotatedTextPointer())
        {
            _rotatedTextPointerVisual.Hide();
            e.Cursor = Cursors.IBeam;
            e.Handled = true;
            return;
        }
        e.Cursor = Cursors.None;
        e.Handled = true;
        ShowRotatedTextPointer(GetCurrentPointerPosition(), false);
    }

    /// <summary>
    /// Uses the position relative to this element and asks ShowRotatedTextPointer to require
    /// IsMouseOver.
    /// </summary>
    private void RefreshRotatedTextPointer()
    {
        ShowRotatedTextPointer(Mouse.GetPosition(this), true);
    }

    /// <summary>
    /// The overlay appears only for a selected, unlocked, rotated text object, with handles shown,
    /// no crop editing, and no captured drag; in every other case it is hidden.
    /// </summary>
    private void ShowRotatedTextPointer(Point point, bool requireHoverState)
    {
        if (!NeedsRotatedTextPointer()
            || Model.Type != DesignObjectType.Text
            || !_selected
            || Model.Locked
            || _suppressHandles || _cropEditing
            || (_dragging && IsMouseCaptured)
            || (requireHoverState && !IsMouseOver))
        { _rotatedTextPointerVisual.Hide(); return; }
        // Before the first layout pass ActualWidth and ActualHeight are zero, so the requested
        // Width and Height are used instead.
        double width = ActualWidth > 0 ? ActualWidth : Width;
        double height = ActualHeight > 0 ? ActualHeight : Height;
        // NaN or infinite coordinates, and any point outside the local frame rectangle, count as
        // outside the frame.
        bool insideTextFrame = double.IsFinite(point.X) && double.IsFinite(point.Y)
            && point.X >= 0 && point.Y >= 0 && point.X <= width && point.Y <= height;

        // The element directly under the mouse shows whether the pointer is on a resize thumb or a
        // move strip; those keep their own cursors, so the overlay is hidden there.
        DependencyObject? current = Mouse.DirectlyOver as DependencyObject;
        if (!insideTextFrame || IsPointOnTextBorder(point) || IsInsideThumb(current) || IsInsideTextMoveEdge(current))
        {
            _rotatedTextPointerVisual.Hide();
            return;
        }
        _rotatedTextPointerVisual.Update(point, PixelsPerLocalTextDip());
    }

    /// <summary>
    /// Cursor priority: crop editing leaves the query unhandled; a captured drag shows SizeAll;
    /// non-text, unselected, suppressed and thumb cases fall through unhandled; a locked frame
    /// shows the arrow; the border band shows SizeAll; only the interior reaches the I-beam or the
    /// overlay.
    /// </summary>
    private void DesignerQueryCursor(object sender, QueryCursorEventArgs e)
    {
        if (_cropEditing) return;
        if (_dragging && IsMouseCaptured)
        {
            e.Cursor = Cursors.SizeAll;
            e.Handled = true;
            return;
        }
        if (Model.Type != DesignObjectType.Text || !_selected || _suppressHandles
            || IsInsideThumb(e.OriginalSource as DependencyObject)) return;
        if (Model.Locked)
        {
            _rotatedTextPointerVisual.Hide();
            e.Cursor = Cursors.Arrow;
            e.Handled = true;
            return;
        }
        if (IsPointOnTextBorder(Mouse.GetPosition(this)))
        {
            _rotatedTextPointerVisual.Hide();
            e.Cursor = Cursors.SizeAll;
            e.Handled = true;
            return;
        }
        ApplyTextInteriorCursor(e);
    }

    /// <summary>
    /// Builds the move strips, which only text objects get, so the list stays empty for other
    /// objects. A Transparent fill, unlike a null one, keeps the strips hit-testable. They start
    /// collapsed, force SizeAll, and sit at z-index -1, below handle children with higher indices.
    /// </summary>
    private void BuildTextMoveEdges()
    {
        if (Model.Type != DesignObjectType.Text) return;
        for (int index = 0; index < 4; index++) // top, bottom, left, right
        {
            Rectangle edge = new()
            {
                Fill = Brushes.Transparent,
                Cursor = Cursors.SizeAll,
                ForceCursor = true,
                Visibility = Visibility.Collapsed,
                ToolTip = "Drag the border to move the text box"
            };
            Panel.SetZIndex(edge, -1);
            _textMoveEdges.Add(edge);
            _handlesCanvas.Children.Add(edge);
        }
    }

    private void SetTextMoveEdgesVisible(bool visible)
    {
        foreach (Rectangle edge in _textMoveEdges) edge.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateTextMoveEdges()
    {
        // Does nothing unless exactly four strips exist, for example when the object is not text
        // and none were built.
        if (_textMoveEdges.Count != 4) return;
        // The 6-unit strips sit just outside the frame. The top and bottom strips reach 6 past
        // each side to cover the corners: a 100 by 40 frame gets a top strip at (-6,-6) sized 112
        // by 6, and a right strip at (100,0) sized 6 by 40.
        SetEdge(_textMoveEdges[0], -6, -6, Width + 12, 6);
        SetEdge(_textMoveEdges[1], -6, Height, Width + 12, 6);
        SetEdge(_textMoveEdges[2], -6, 0, 6, Height);
        SetEdge(_textMoveEdges[3], Width, 0, 6, Height);
    }

    private static void SetEdge(Rectangle edge, double x, double y, double width, double height)
    {
        Canvas.SetLeft(edge, x);
        Canvas.SetTop(edge, y);
        // WPF rejects a negative Width or Height, so computed sizes below zero are raised to zero.
        edge.Width = Math.Max(0, width);
        edge.Height = Math.Max(0, height);
    }

    /// <summary>
    /// Treats the outer 1.8 local units on each side as border. Only the inner limit is tested, so
    /// points beyond the frame also match.
    /// </summary>
    private bool IsPointOnTextBorder(Point point) =>
        point.X <= 1.8 || point.X >= Width - 1.8 || point.Y <= 1.8 || point.Y >= Height - 1.8;

    /// <summary>
    /// Each call builds the frame from the drag-start snapshot plus the total local delta, rather
    /// than adding to the previous call's result.
    /// </summary>
    private void ResizeTextFrame(ResizeHandle handle, Vector localDelta, double maxWidth, double maxHeight)
    {
        bool changesLeft = handle is ResizeHandle.TopLeft or ResizeHandle.Left or ResizeHandle.BottomLeft;
        bool changesRight = handle is ResizeHandle.TopRight or ResizeHandle.Right or ResizeHandle.BottomRight;
        bool changesTop = handle is ResizeHandle.TopLeft or ResizeHandle.Top or ResizeHandle.TopRight;
        bool changesBottom = handle is ResizeHandle.BottomLeft or ResizeHandle.Bottom or ResizeHandle.BottomRight;
        // Holding Control scales pointer movement to a quarter for fine adjustment.
        double precision = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 0.25 : 1d;
        // Left-side handles grow the width when dragged left and right-side handles when dragged
        // right; top or bottom handles keep the start width. For example, start width 200 with the
        // Left handle and delta X -40 gives 240, or 210 with Control held.
        double width = _startWidth + (changesLeft ? -1 : changesRight ? 1 : 0) * localDelta.X * precision;
        double height = _startHeight + (changesTop ? -1 : changesBottom ? 1 : 0) * localDelta.Y * precision;
        // Both sides stay at least 8. Math.Max keeps the upper bound valid when the given maximum
        // is below 8.
        width = Math.Clamp(width, 8, Math.Max(8, maxWidth));
        height = Math.Clamp(height, 8, Math.Max(8, maxHeight));
        // Shift on a corner handle keeps the aspect ratio, using the axis that moved further from
        // its start. For example, 200x100 dragged to 260x110 gives scales 1.3 and 1.1; 1.3 wins,
        // so the frame becomes 260x130.
        if (IsCornerHandle(handle) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            double widthScale = width / _startWidth;
            double heightScale = height / _startHeight;
            double uniformScale = Math.Abs(widthScale - 1d) >= Math.Abs(heightScale - 1d)
                ? widthScale : heightScale;
            // The scale range keeps both sides between 8 and their maxima; when those bounds
            // conflict, the minimum wins.
            double minimumScale = Math.Max(8d / _startWidth, 8d / _startHeight);
            double maximumScale = Math.Min(maxWidth / _startWidth, maxHeight / _startHeight);
            uniformScale = Math.Clamp(uniformScale, minimumScale, Math.Max(minimumScale, maximumScale));
            width = _startWidth * uniformScale;
            height = _startHeight * uniformScale;
        }

        // A manual vertical resize becomes the frame's remembered minimum height.
        if (Model.TextMinimumHeightMm <= 0d) Model.TextMinimumHeightMm = Units.DipToMm(_startHeight);
        // A frame with no remembered minimum first takes its start height, so a horizontal-only
        // drag still has a floor. A vertical change larger than 0.05 units then replaces that
        // minimum; smaller changes leave it as it is.
        if ((changesTop || changesBottom)
            && Math.Abs(height - _startHeight) > 0.05d)
        {
            Model.TextMinimumHeightMm = Units.DipToMm(height);
        }
        // The text's natural height at the new width decides overflow. A fixed frame overflows
        // when the text needs more than its height plus half a unit; other modes overflow only
        // above MaximumTextHeightDip.
        double desiredHeight = MeasureTextHeight(width);
        bool fixedFrame = Model.TextFrameMode == TextFrameMode.FixedFrame;
        HasTextOverflow = desiredHeight > (fixedFrame ? height + 0.5d : MaximumTextHeightDip);
        // Fixed frames keep the dragged height. Other modes take the larger of the remembered
        // minimum and the measured text height, clamped to 8..MaximumTextHeightDip, so they grow
        // with the text; for example, a minimum of 120 with text needing 150 gives 150.
        double finalHeight = fixedFrame ? height : Math.Clamp(Math.Max(
            Units.MmToDip(Model.TextMinimumHeightMm), desiredHeight), 8, MaximumTextHeightDip);
        // Preserve the start frame's anchor: resizing left/top keeps the
        // opposite edge fixed.
        TextFrameBounds resized = TextFrameGeometry.ResizeKeepingAnchor(new TextFrameBounds(
            _startLeft, _startTop, _startWidth, _startHeight), width, finalHeight,
            changesLeft ? 1d : changesRight ? 0d : .5d,
            changesTop ? 1d : changesBottom ? 0d : .5d,
            _startRotation, Model.FlipHorizontal, Model.FlipVertical);
        // The anchor fraction passed above is 1 when the left or top edge moves, 0 when the right
        // or bottom edge moves, and 0.5 on an axis the handle does not touch. The model is synced
        // last, once the visual has its final position, size, handles, badge and scroll policy.
        Canvas.SetLeft(this, resized.Left);
        Canvas.SetTop(this, resized.Top);
        Width = width;
        Height = finalHeight;
        UpdateHandleLayout();
        UpdateSizeBadge(width, finalHeight, handle);
        SetTextScrollPolicy();
        SyncModelFromVisual();
    }

    private void HandlePlainTextFormattingShortcut(KeyEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || TextEditor is null) return;
        if (e.Key is not (Key.B or Key.I or Key.U)) return;
        PrepareInlineTextFormatting();
        bool handled = e.Key switch
        {
            Key.B => TryToggleTextBold(),
            Key.I => TryToggleTextItalic(),
            Key.U => TryToggleTextUnderline(),
            _ => false
        };
        if (!handled) return;
        SyncModelFromVisual();
        ModelChanged?.Invoke(this);
        OperationCompleted?.Invoke(this);
        LiveEditChanged?.Invoke(this);
        e.Handled = true;
    }

    /// <summary>True while an editor selection has been bookmarked for
    /// inline formatting.</summary>
    public bool HasPreparedInlineTextFormatting => _pendingTextFormatting is not null;

    /// <summary>Record the current editor selection before focus transfers to
    /// a popup/toolbar control.</summary>
    public bool PrepareInlineTextFormatting()
    {
        // Storing a selection needs an unlocked text frame in edit mode with an editor. If a range
        // is already stored, it is kept unchanged and only the focus-preservation flag is set
        // again.
        if (Model.Type != DesignObjectType.Text || Model.Locked
            || !_editingText || TextEditor is null) return false;
        if (_pendingTextFormatting is not null)
        {
            _preserveTextSelectionAcrossFocus = true;
            return true;
        }
        SyncModelFromVisual();
        int start;
        int length;
        // Offsets are stored as plain-text positions. A TextBox selection is clamped into its
        // text: start 12 with length 10 in 15 characters becomes 12 and 3. A RichTextBox selection
        // is converted with PlainOffset at both ends, and a reversed pair gives length 0.
        if (_textBox is not null)
        {
            start = Math.Clamp(_textBox.SelectionStart, 0, _textBox.Text.Length);
            length = Math.Clamp(_textBox.SelectionLength, 0,
                _textBox.Text.Length - start);
        }
        else if (_richTextBox is not null)
        {
            start = PlainOffset(_richTextBox.Document,
                _richTextBox.Selection.Start);
            var end = PlainOffset(_richTextBox.Document,
                _richTextBox.Selection.End);
            length = Math.Max(0, end - start);
        }
        else return false;
        _pendingTextFormatting = new PendingTextFormatting(start, length, true);
        _preserveTextSelectionAcrossFocus = true;
        return true;
    }

    /// <summary>
    /// Clears the stored range and the focus flag together; afterwards the restore call and
    /// TryChangeTextFontSize return false.
    /// </summary>
    public void CancelPreparedInlineTextFormatting()
    {
        _pendingTextFormatting = null;
        _preserveTextSelectionAcrossFocus = false;
    }

    /// <summary>Restore the bookmarked range and, optionally, keyboard focus
    /// before a popup control is opened.</summary>
    public bool RestorePreparedInlineTextSelection(bool focusEditor = false)
    {
        // The stored offsets are clamped again against the current text. In a RichTextBox they are
        // turned back into pointers with PointerAtPlainOffset, and an empty range also places the
        // caret there. Keyboard focus moves only when asked, and a caret refresh is queued.
        var saved = _pendingTextFormatting;
        if (saved is null || !_editingText || TextEditor is null) return false;
        if (_textBox is { } textBox)
        {
            int start = Math.Clamp(saved.Start, 0, textBox.Text.Length);
            int length = Math.Clamp(saved.Length, 0, textBox.Text.Length - start);
            textBox.Select(start, length);
            if (focusEditor) textBox.Focus();
        }
        else if (_richTextBox is { } rich)
        {
            var startPointer = PointerAtPlainOffset(rich.Document, saved.Start);
            var endPointer = PointerAtPlainOffset(rich.Document,
                saved.Start + saved.Length);
            rich.Selection.Select(startPointer, endPointer);
            if (saved.Length <= 0) rich.CaretPosition = endPointer;
            if (focusEditor) rich.Focus();
        }
        else return false;
        _preserveTextSelectionAcrossFocus = true;
        QueueTextCaretRefresh(false);
        return true;
    }

    /// <summary>Font family at the current editor selection; null when not
    /// editing text or when the selection is mixed.</summary>
    public string? GetActiveTextFontFamily()
    {
        // Returns null outside text editing. A mixed RichTextBox selection returns a value that is
        // not a FontFamily, so the cast gives null; a TextBox has one family for all of its text.
        if (!_editingText || Model.Type != DesignObjectType.Text) return null;
        if (_richTextBox is not null)
        {
            var family = _richTextBox.Selection
                .GetPropertyValue(TextElement.FontFamilyProperty) as FontFamily;
            return family?.Source;
        }
        return _textBox?.FontFamily.Source;
    }

    public double? GetActiveTextFontSizePt()
    {
        // Editor sizes are in DIPs and are returned in points; a mixed RichTextBox selection, or a
        // zero or non-finite size, gives null.
        if (!_editingText || Model.Type != DesignObjectType.Text) return null;
        if (_richTextBox is not null)
        {
            var value = _richTextBox.Selection
                .GetPropertyValue(TextElement.FontSizeProperty);
            return value is double dip && double.IsFinite(dip) && dip > 0
                ? Units.DipToPt(dip) : null;
        }
        return _textBox is not null
            && double.IsFinite(_textBox.FontSize) && _textBox.FontSize > 0
            ? Units.DipToPt(_textBox.FontSize) : null;
    }

    public bool TryApplyTextFontFamily(string family)
    {
        // Blank names are rejected, and surrounding whitespace is trimmed before the FontFamily is
        // built.
        if (!CanEdit || Model.Locked) return false;
        if (string.IsNullOrWhiteSpace(family)) return false;
        string chosen = family.Trim();
        return ApplyCharacterFormatting(range => range.ApplyPropertyValue(
            TextElement.FontFamilyProperty, new FontFamily(chosen)));
    }
    public bool TryApplyTextFontSize(double points)
    {
        // NaN and infinite sizes are rejected; other sizes are clamped to 3..400 pt before
        // conversion to DIPs, so 500 becomes 400 pt.
        if (!CanEdit || Model.Locked) return false;
        if (!double.IsFinite(points)) return false;
        points = Math.Clamp(points, 3, 400);
        double dip = Units.PtToDip(points);
        return ApplyCharacterFormatting(range => range.ApplyPropertyValue(
            TextElement.FontSizeProperty, dip));
    }
    /// <summary>Adjust the font sizes in the bookmarked selection by a signed
    /// number of points; every selected size is clamped in point space before
    /// conversion back to DIPs.</summary>
    public bool TryChangeTextFontSize(double deltaPoints)
    {
        // Requires a stored selection and a finite delta; the absolute setters above require
        // neither.
        if (!CanEdit || Model.Locked
            || _pendingTextFormatting is null
            || !double.IsFinite(deltaPoints)) return false;

        return ApplyCharacterFormatting(range => ChangeRangeFontSizes(range, deltaPoints));
    }

    /// <remarks><c>TextRange.GetPropertyValue(FontSizeProperty)</c> returns
    /// <c>DependencyProperty.UnsetValue</c> when a selected range is mixed, so
    /// each text run is sampled and adjusted independently. A value that is not
    /// a usable size falls back to the object size.</remarks>
    private void ChangeRangeFontSizes(TextRange range, double deltaPoints)
    {
        // Adjust reads a run's size in DIPs and falls back to the object's point size when the
        // value is unset, mixed or not positive. It adds the delta and clamps to 3..400 pt: a 12
        // pt run with +2 becomes 14 pt, and 399 pt with +5 becomes 400.
        double Adjust(object? value)
        {
            double points = value is double dip && double.IsFinite(dip) && dip > 0
                ? Units.DipToPt(dip) : Model.FontSizePt;
            return Units.PtToDip(Math.Clamp(points + deltaPoints, 3, 400));
        }

        // An empty range, a bare caret, gets one adjusted size based on its current value.
        if (range.IsEmpty)
        {
            range.ApplyPropertyValue(TextElement.FontSizeProperty,
                Adjust(range.GetPropertyValue(TextElement.FontSizeProperty)));
            return;
        }

        // Walks the range run by run. Non-text positions such as element edges are stepped over,
        // and each text run is cut at the range end and sized from its own current value.
        var updates = new List<(TextRange Range, double Size)>();
        var runStart = range.Start;
        while (runStart.CompareTo(range.End) < 0)
        {
            if (runStart.GetPointerContext(LogicalDirection.Forward)
                != TextPointerContext.Text)
            {
                var next = runStart.GetNextContextPosition(LogicalDirection.Forward);
                // Stops on a null or non-advancing position, which would otherwise loop forever.
                if (next is null || next.CompareTo(runStart) <= 0) break;
                runStart = next;
                continue;
            }

            var runEnd = runStart.GetPositionAtOffset(
                runStart.GetTextRunLength(LogicalDirection.Forward),
                LogicalDirection.Forward);
            if (runEnd.CompareTo(range.End) > 0) runEnd = range.End;
            var sample = new TextRange(runStart, runEnd);
            updates.Add((sample, Adjust(sample.GetPropertyValue(
                TextElement.FontSizeProperty))));
            runStart = runEnd;
        }

        // Sizes are applied only after every run has been sampled, so each new size is based on
        // that run's original value.
        foreach (var (sampledRange, size) in updates)
            sampledRange.ApplyPropertyValue(TextElement.FontSizeProperty, size);
    }

    /// <summary>
    /// A toggle reads the range's current value. A fully bold range becomes normal; a mixed or
    /// non-bold range becomes bold, because a mixed value is not a FontWeight. Italic works the
    /// same way.
    /// </summary>
    public bool TryToggleTextBold() => ApplyCharacterFormatting(range =>
        range.ApplyPropertyValue(TextElement.FontWeightProperty,
            range.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight weight
            && weight == FontWeights.Bold ? FontWeights.Normal : FontWeights.Bold));
    public bool TryToggleTextItalic() => ApplyCharacterFormatting(range =>
        range.ApplyPropertyValue(TextElement.FontStyleProperty,
            range.GetPropertyValue(TextElement.FontStyleProperty) is FontStyle style
            && style == FontStyles.Italic ? FontStyles.Normal : FontStyles.Italic));
    public bool TryToggleTextUnderline() => ApplyCharacterFormatting(range =>
        ToggleDecoration(range, TextDecorationLocation.Underline));
    public bool TryToggleTextStrikethrough() => ApplyCharacterFormatting(range =>
        ToggleDecoration(range, TextDecorationLocation.Strikethrough));
    /// <summary>
    /// Black is passed to Units.BrushFromHex as the fallback brush.
    /// </summary>
    public bool TryApplyTextForeground(string colour)
    {
        if (!CanEdit || Model.Locked) return false;
        var brush = Units.BrushFromHex(colour, Brushes.Black);
        return ApplyCharacterFormatting(range => range.ApplyPropertyValue(
            TextElement.ForegroundProperty, brush));
    }

    /// <summary>Replace the bookmarked selected characters with a transformed
    /// version, mutating through the active TextBox/RichTextBox so the change
    /// stays in one editing batch.</summary>
    public bool TryTransformSelectedText(Func<string, string> transform)
    {
        // Needs a non-empty stored range. That range is restored into the editor and then cleared.
        // _sizingText is raised for the whole edit and restored in finally, even if the transform
        // throws.
        if (!CanEdit || Model.Locked || !_editingText || TextEditor is not { } editor)
            return false;
        ArgumentNullException.ThrowIfNull(transform);
        var saved = _pendingTextFormatting;
        if (saved is null || saved.Length <= 0) return false;

        RestorePreparedInlineTextSelection();
        _pendingTextFormatting = null;
        bool previousResizeState = _sizingText;
        _sizingText = true; // suppress live reflow while the replacement is applied
        editor.BeginChange();
        int finalSelectionLength;
        try
        {
            if (editor is TextBox textBox)
            {
                // The TextBox path replaces the selection in one assignment; the new selection
                // length follows the replacement, so a transform that turns 5 characters into 7
                // leaves a length of 7.
                string replacement = transform(textBox.SelectedText);
                textBox.SelectedText = replacement;
                finalSelectionLength = replacement.Length;
            }
            else if (editor is RichTextBox rich)
            {
                // The RichTextBox path rewrites each overlapping Run's Text instead of replacing
                // the selection, so each run keeps its own formatting.
                var selected = rich.Selection;
                string originalSelection = selected.Text;
                string replacement = transform(originalSelection);
                var replacements = new List<(Run Run, int Start, int Length, string Text)>();
                foreach (Block block in rich.Document.Blocks)
                foreach (Paragraph paragraph in EnumerateParagraphs(block))
                foreach (Run run in FindRunsForTransform(paragraph.Inlines))
                {
                    var overlapStart = run.ContentStart.CompareTo(selected.Start) < 0
                        ? selected.Start : run.ContentStart;
                    var overlapEnd = run.ContentEnd.CompareTo(selected.End) > 0
                        ? selected.End : run.ContentEnd;
                    // Runs outside the selection give an empty or reversed overlap and are
                    // skipped.
                    if (overlapStart.CompareTo(overlapEnd) >= 0) continue;

                    // A transform may change the text's length, so map by
                    // logical selection offset rather than assuming the
                    // replacement mirrors the selected string's segmentation.
                    int runRelativeStart = run.ContentStart.GetOffsetToPosition(overlapStart);
                    int overlapLength = overlapStart.GetOffsetToPosition(overlapEnd);
                    // Counts the selected plain text before this run, using the same Text form as
                    // the whole selection, so the prefix offsets line up with originalSelection.
                    int beforeSelectionLength = new TextRange(
                        selected.Start, overlapStart).Text.Length;
                    // A run's slice is the length difference between the transformed prefix before
                    // the overlap and the transformed prefix through it. For example, with
                    // selection "abcd" split as "ab|cd" and a transform that doubles each
                    // character, the prefixes give 4 and 8, so the second run receives
                    // replacement[4..8].
                    int replacementStart = transform(originalSelection[
                        ..beforeSelectionLength]).Length;
                    int replacementEnd = transform(originalSelection[
                        ..(beforeSelectionLength + overlapLength)]).Length;
                    replacements.Add((run, runRelativeStart, overlapLength,
                        replacement[replacementStart..replacementEnd]));
                }
                // All slices are computed from the unchanged document first; each run then has its
                // overlap cut out and its slice inserted at run-relative offsets.
                foreach (var item in replacements.AsEnumerable().Reverse())
                {
                    item.Run.Text = item.Run.Text[..item.Start] + item.Text
                        + item.Run.Text[(item.Start + item.Length)..];
                }
                _richTextDirty = true;
                finalSelectionLength = replacement.Length;
            }
            else return false;
        }
        finally
        {
            editor.EndChange();
            _sizingText = previousResizeState;
        }

        // After the change batch closes, the content is synchronized and editing resumes at the
        // saved start with the replacement's length.
        SynchronizeTextContent();
        ResumeRichTextEditingAt(saved.Start, finalSelectionLength);
        _trackedTextPresenter?.InvalidateTracking();
        QueueTextCaretRefresh(true);
        return true;
    }

    /// <summary>Replace the whole text body run by run. This is intended for
    /// case commands which are not tied to a saved partial selection.</summary>
    public bool TryTransformWholeText(Func<string, string> transform)
    {
        // Drops any stored range and ends editing first, then works on a document from
        // CreateFormattingDocument instead of the live editor. Each run is transformed on its own,
        // so text split as "hel|lo" reaches the transform as "hel" and "lo". Returns false without
        // saving when no run changes under ordinal comparison.
        if (!CanEdit || Model.Locked) return false;
        ArgumentNullException.ThrowIfNull(transform);
        CancelPreparedInlineTextFormatting();
        if (_editingText) EndTextEdit();
        var document = CreateFormattingDocument();
        var runs = new List<Run>();
        foreach (Block block in document.Blocks)
        foreach (Paragraph paragraph in EnumerateParagraphs(block))
            runs.AddRange(FindRunsForTransform(paragraph.Inlines));
        bool changed = false;
        foreach (Run run in runs)
        {
            var replacement = transform(run.Text);
            if (string.Equals(replacement, run.Text, StringComparison.Ordinal)) continue;
            run.Text = replacement;
            changed = true;
        }
        if (!changed) return false;
        SaveFormattingDocument(document);
        RefreshFromModel(true);
        return true;
    }

    /// <summary>
    /// Yields Runs in document order and recurses into Spans, which include Bold, Italic, Underline
    /// and Hyperlink; other inlines, such as line breaks, yield nothing.
    /// </summary>
    private static IEnumerable<Run> FindRunsForTransform(InlineCollection inlines)
    {
        foreach (Inline inline in inlines)
        {
            if (inline is Run run)
            {
                yield return run;
                continue;
            }
            if (inline is Span span)
                foreach (Run child in FindRunsForTransform(span.Inlines))
                    yield return child;
        }
    }

    /// <summary>
    /// Each call increments a generation counter and queues work at Render priority. A queued
    /// callback whose generation is no longer current returns at once, so a burst of calls is
    /// applied once, for the latest. The applying flag is cleared in finally.
    /// </summary>
    private void QueueLetterSpacingVisualRefresh()
    {
        _trackedTextPresenter?.InvalidateTracking();
        if (_richTextBox is null) return;
        int generation = ++_letterSpacingVisualGeneration;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            if (generation != _letterSpacingVisualGeneration || _richTextBox is null) return;
            _applyingLetterSpacingVisuals = true;
            try { ClearTextEffects(_richTextBox, Model.LetterSpacingPt); }
            finally { _applyingLetterSpacingVisuals = false; }
        });
    }

    /// <summary>
    /// Assigns an empty collection only to paragraphs and runs that have effects; those without any
    /// are left untouched.
    /// </summary>
    private static void ClearTextEffects(RichTextBox rich, double points)
    {
        // Clear any text effects left on paragraphs and runs.
        foreach (Block block in rich.Document.Blocks)
            foreach (Paragraph paragraph in EnumerateParagraphs(block))
            {
                var paragraphEffects = paragraph.TextEffects;
                if (paragraphEffects is not null && paragraphEffects.Count > 0)
                    paragraph.TextEffects = [];
                foreach (Run run in FindRunsForTransform(paragraph.Inlines))
                {
                    var effects = run.TextEffects;
                    if (effects is not null && effects.Count > 0) run.TextEffects = [];
                }
            }
    }

    /// <summary>
    /// Drops the stored range first, then calls ApplyCharacterFormatting with true as its second
    /// argument.
    /// </summary>
    private bool ApplyWholeCharacterFormatting(Action<TextRange> change)
    {
        CancelPreparedInlineTextFormatting();
        return ApplyCharacterFormatting(change, true);
    }
}
