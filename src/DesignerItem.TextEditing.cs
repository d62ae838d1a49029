/*
 * Provides in-place text editing for a design canvas item: it enters edit mode from a click or a
 * call, carries letter spacing and source kerning through typing and clipboard copy/paste, re-fits
 * the frame height or flags overflow, and writes the edited text back to the model. Edits flow
 * from TextContentChanged, which sets dirty flags and queues a Render-priority layout pass that
 * calls FitTextToContent, which in turn calls SynchronizeTextContent. Typed characters are tracked
 * in two steps: BeginTrackedTextInput snapshots the document before input, and
 * FinishTrackedTextInput checks and styles the insertion when TextChanged fires. EndTextEdit
 * clears all tracking state, fits and synchronizes the text, restores the read-only editor and
 * raises ModelChanged and OperationCompleted only when something changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace CaldeVio;

public sealed partial class DesignerItem : ContentControl
{
    /// <summary>
    /// Returns true only when the point lies on rendered glyphs, not merely inside the editor's
    /// bounds. For a TextBox it checks whether the point falls within the snapped character's box,
    /// between its leading and trailing edges and between its top and bottom. For the custom
    /// presenter it checks the caret line and the gap to a neighbouring text position. For a plain
    /// RichTextBox it relies on the unsnapped hit test.
    /// </summary>
    private bool IsPointOverVisibleText(Point itemPoint)
    {
        TextBoxBase? editor = TextEditor;
        if (editor is null) return false;
        Point editorPoint = TranslatePoint(itemPoint, editor);
        if (editor is TextBox textBox)
        {
            int index = textBox.GetCharacterIndexFromPoint(editorPoint, snapToText: true);
            if (index < 0 || textBox.Text.Length == 0) return false;
            // A click past the final character snaps to index == Length, which has no glyph of its
            // own; with text length 5 the index becomes 4, so the test uses the last real
            // character.
            index = Math.Min(index, textBox.Text.Length - 1);
            Rect leading = textBox.GetRectFromCharacterIndex(index);
            Rect trailing = textBox.GetRectFromCharacterIndex(index, trailingEdge: true);
            // Taking Min/Max of the two X values keeps the span valid even when the trailing edge
            // lies left of the leading edge.
            return !leading.IsEmpty && !trailing.IsEmpty
                && editorPoint.Y >= leading.Top && editorPoint.Y <= leading.Bottom
                && editorPoint.X >= Math.Min(leading.X, trailing.X)
                && editorPoint.X <= Math.Max(leading.X, trailing.X);
        }
        if (editor is not RichTextBox richTextBox) return false;
        if (UsesCustomTextLayout && _trackedTextPresenter is TrackedTextPresenter presenter)
        {
            // The presenter does its own hit testing, so the point is translated into the
            // presenter's coordinate space rather than the editor's.
            editorPoint = TranslatePoint(itemPoint, presenter);
            TextPointer? position = presenter.HitTestTextPosition(editorPoint);
            Rect caret = position is not null ? presenter.CaretRectangle(position) : default;
            // A point above or below the caret rectangle of the hit position is on a different
            // line or in empty frame space.
            if (position is null || caret.IsEmpty || editorPoint.Y < caret.Top || editorPoint.Y > caret.Bottom) return false;
            // Do not treat ordinary trailing blank frame space as text.
            foreach (var direction in new[] { LogicalDirection.Backward, LogicalDirection.Forward })
            {
                // A hit counts only if a neighbouring insertion position on the same line (Y
                // within 1 DIP) holds real text and the point's X lies between the two caret
                // positions, that is, over that character's cell.
                TextPointer? neighbour = position.GetNextInsertionPosition(direction);
                if (neighbour is null) continue;
                TextRange adjacent = direction == LogicalDirection.Forward ? new TextRange(position, neighbour) : new TextRange(neighbour, position);
                // An empty range between insertion positions is an element boundary, not a glyph,
                // so it cannot prove a hit.
                if (adjacent.Text.Length == 0) continue;
                Rect neighbourRect = presenter.CaretRectangle(neighbour);
                if (!neighbourRect.IsEmpty && Math.Abs(neighbourRect.Y - caret.Y) < 1
                    && editorPoint.X >= Math.Min(caret.X, neighbourRect.X)
                    && editorPoint.X <= Math.Max(caret.X, neighbourRect.X)) return true;
            }
            return false;
        }
        // Without snapping, GetPositionFromPoint returns null when the point is not over a
        // character.
        return richTextBox.GetPositionFromPoint(editorPoint, snapToText: false) is not null;
    }

    /// <summary>
    /// The presenter hit test runs before BeginTextEdit calls UpdateTrackedTextPresentation, so it
    /// uses the layout the user actually clicked on. fitToContent is false so the frame is not
    /// resized between the click and caret placement.
    /// </summary>
    private void BeginTextEditFromPointer(Point itemPoint)
    {
        var presenter = UsesCustomTextLayout ? _trackedTextPresenter : null;
        TextPointer? hitPosition = presenter?.HitTestTextPosition(TranslatePoint(itemPoint, presenter));
        BeginTextEdit(selectAll: false, fitToContent: false);
        // BeginTextEdit can return without entering edit mode (no edit rights, locked, a table, or
        // a request for the external rich editor), so the flag is checked again here.
        if (!_editingText || TextEditor is not TextBoxBase textEditor) return;
        // Forces a layout pass so the editor's new editable state is reflected in its geometry
        // before the point is translated and hit-tested.
        UpdateLayout();
        Point editorPoint = TranslatePoint(itemPoint, textEditor);
        if (textEditor is TextBox textBox)
        {
            int index = textBox.GetCharacterIndexFromPoint(editorPoint, snapToText: true);
            if (index >= 0) textBox.Select(index, 0);
        }
        else if (textEditor is RichTextBox richTextBox
            && (hitPosition ?? richTextBox.GetPositionFromPoint(editorPoint, snapToText: true)) is { } position)
        {
            // GetPositionFromPoint snaps to the nearest insertion point;
            // prefer the actually clicked glyph run when it is known.
            richTextBox.Selection.Select(position, position);
            richTextBox.CaretPosition = position;
        }

        textEditor.Focus();
        // Focus comes after the caret is placed, and the caret refresh is queued last so it shows
        // the final position.
        QueueTextCaretRefresh(true);
    }

    /// <summary>
    /// Tables hand editing to their table view. Text frames without an inline editor raise
    /// RichTextEditRequested instead. Otherwise per-session flags are reset, the editor is made
    /// writable and spell-checked, the item is selected, the frame is optionally fitted, and the
    /// caret goes to the end unless selectAll is set.
    /// </summary>
    public void BeginTextEdit(bool selectAll = false, bool fitToContent = true)
    {
        if (!CanEdit) return;
        if (Model.Type == DesignObjectType.Table) { _tableView?.BeginEditing(); return; }
        if (Model.Type != DesignObjectType.Text || Model.Locked || _editingText) return;
        if (TextEditor is not TextBoxBase textEditor)
        {
            RichTextEditRequested?.Invoke(this);
            return;
        }

        // The flag is set only for the duration of the SelectionRequested call so handlers can
        // tell that this selection comes from entering edit mode. The finally block resets it even
        // if a handler throws.
        _selectingTextForEdit = true;
        try { SelectionRequested?.Invoke(this, false); }
        finally { _selectingTextForEdit = false; }
        LastOperationWasMove = false;
        _pendingTextFormatting = null;

        _preserveTextSelectionAcrossFocus = false;
        _textContextMenuOpen = false;
        _textEditDirty = false;
        _editingText = true;
        // _editingText is set before the presentation update so that the update sees the editing
        // state.
        UpdateTrackedTextPresentation();
        // CanEdit was checked at the top, so this makes the editor writable; EndTextEdit sets it
        // back to read-only.
        textEditor.IsReadOnly = !CanEdit;
        textEditor.Focusable = true;
        textEditor.Language = System.Windows.Markup.XmlLanguage.GetLanguage(GetSpellCheckLanguageTag());
        System.Windows.Controls.SpellCheck.SetIsEnabled(textEditor, true);
        SetSelected(true);
        // Any resize is OR-ed into the dirty flag, so it is reported through LiveEditChanged below
        // and committed by EndTextEdit.
        if (fitToContent) _textEditDirty |= FitTextToContent();
        textEditor.Focus();
        if (selectAll) textEditor.SelectAll();
        else if (textEditor is TextBox inlineTextBox) inlineTextBox.CaretIndex = inlineTextBox.Text.Length;
        else if (textEditor is RichTextBox inlineRichTextBox) inlineRichTextBox.CaretPosition = inlineRichTextBox.Document.ContentEnd;
        StartTextCaretPresentation();
        if (_textEditDirty) LiveEditChanged?.Invoke(this);
    }

    /// <summary>
    /// Offsets are plain-text offsets, clamped for a TextBox. Example: text length 10, start 8,
    /// length 5 selects 8..10 (length 2); start 12 becomes 10 with length 0, so edit mode starts
    /// but the call returns false. A non-positive length returns false before edit mode begins.
    /// </summary>
    public bool SelectTextRange(int start, int length)
    {
        if (Model.Type != DesignObjectType.Text || Model.Locked || TextEditor is null || length <= 0) return false;
        BeginTextEdit(selectAll: false, fitToContent: false);
        if (!_editingText) return false;
        int boundedStart = Math.Max(0, start);
        int boundedLength = Math.Max(0, length);
        if (_textBox is not null)
        {
            boundedStart = Math.Min(boundedStart, _textBox.Text.Length);
            boundedLength = Math.Min(boundedLength, _textBox.Text.Length - boundedStart);
            _textBox.Select(boundedStart, boundedLength);
            _preserveTextSelectionAcrossFocus = true;
            _textBox.Focus();
            int line = _textBox.GetLineIndexFromCharacterIndex(boundedStart);
            if (line >= 0) _textBox.ScrollToLine(line);
            QueueTextCaretRefresh(true);
            return boundedLength > 0;
        }
        if (_richTextBox is not null)
        {
            // For rich text the offsets are converted to document positions by
            // PointerAtPlainOffset without being clamped here, and the call returns true whatever
            // range results.
            TextPointer begin = PointerAtPlainOffset(_richTextBox.Document, boundedStart);
            TextPointer finish = PointerAtPlainOffset(_richTextBox.Document, boundedStart + boundedLength);
            _richTextBox.Selection.Select(begin, finish);
            _preserveTextSelectionAcrossFocus = true;
            _richTextBox.Focus();
            QueueTextCaretRefresh(true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tracking state is cleared even when no edit is in progress, so a pending typing or paste
    /// snapshot can never be applied to a later change.
    /// </summary>
    public void EndTextEdit()
    {
        _trackingPaste = null; _trackingInputEditor = null; _trackingInputBefore = _trackingInputText = null;
        _trackingInputFormatting = Array.Empty<(DependencyProperty Property, object Value)>();
        _pendingCaretTracking = null; _pendingCaretTrackingOffset = -1;
        _tableView?.EndEditing();
        _pendingTextFormatting = null;
        _preserveTextSelectionAcrossFocus = false;
        if (!_editingText || TextEditor is not TextBoxBase textEditor) return;
        // Layout is refitted only when changes are pending. SynchronizeTextContent runs afterwards
        // in every case, so a TextBox's text always reaches the model.
        if (_textEditDirty || _textLayoutPending || _richTextDirty) _textEditDirty |= FitTextToContent();
        SynchronizeTextContent();
        // Editing ends only after the content is committed, and before the presentation update and
        // SetSelected, so both see the non-editing state.
        _editingText = false;
        StopTextCaretPresentation();
        _textContextMenuOpen = false;
        if (textEditor is TextBox textBox && textBox.SelectionLength > 0)
        {
            // Normalise the transient WPF selection to a zero-length caret after
            // edit mode closes.
            int index = Math.Min(textBox.Text.Length, textBox.SelectionStart + textBox.SelectionLength);
            textBox.Select(index, 0);
        }
        else if (textEditor is RichTextBox textEditorRichText && !textEditorRichText.Selection.IsEmpty)
        {
            // The rich selection collapses to the forward insertion position at its end, or to the
            // raw end when none exists.
            TextPointer after = textEditorRichText.Selection.End.GetInsertionPosition(LogicalDirection.Forward)
                ?? textEditorRichText.Selection.End;
            textEditorRichText.Selection.Select(after, after);
            textEditorRichText.CaretPosition = after;
        }
        System.Windows.Controls.SpellCheck.SetIsEnabled(textEditor, false);
        textEditor.IsReadOnly = true;
        textEditor.Focusable = false;
        UpdateTrackedTextPresentation();
        // Scrolls back to the origin so the read-only frame shows its text from the top.
        textEditor.ScrollToVerticalOffset(0);
        textEditor.ScrollToHorizontalOffset(0);
        SetSelected(_selected);
        // The dirty flag is cleared before the events are raised, so handlers that re-enter see a
        // clean edit state.
        if (!_textEditDirty) return;
        _textEditDirty = false;
        ModelChanged?.Invoke(this);
        OperationCompleted?.Invoke(this);
    }

    /// <summary>
    /// Changes made while visual letter spacing is applied, during frame sizing, outside edit mode
    /// or by another editor are ignored. For rich text, tracked typing and pasting are finished
    /// first so their styling is part of the same change.
    /// </summary>
    private void TextContentChanged(object sender, TextChangedEventArgs e)
    {
        if (_applyingLetterSpacingVisuals) return;
        if (!_editingText || _sizingText || !ReferenceEquals(sender, TextEditor)) return;
        if (sender is RichTextBox finishingRichText) { FinishTrackedTextInput(finishingRichText, e); FinishTrackedPaste(finishingRichText, e); }
        _textEditDirty = true;
        if (sender is RichTextBox) _richTextDirty = true;
        _textLayoutPending = true;
        QueueTextLayout();
        // While this flag is set, SynchronizeTextContent updates only Model.Text and skips RTF
        // serialization; _richTextDirty stays set so the full save happens later.
        _handlingTextChange = true;
        try { LiveEditChanged?.Invoke(this); }
        finally { _handlingTextChange = false; }
    }

    /// <summary>
    /// Snapshots state before a composition is inserted into the inline rich editor. Tracking comes
    /// from the last tracked insertion when the caret is still at the offset where it ended;
    /// otherwise it is read from the element after the caret. When neither tracking nor source
    /// kerning is found, nothing is recorded and the insertion stays unstyled.
    /// </summary>
    private void BeginTrackedTextInput(object sender, TextCompositionEventArgs e)
    {
        _trackingPaste = null; _trackingInputEditor = null; _trackingInputBefore = _trackingInputText = null;
        _trackingInputFormatting = Array.Empty<(DependencyProperty Property, object Value)>();
        if (!_editingText || sender is not RichTextBox rich || !ReferenceEquals(rich, _richTextBox) || string.IsNullOrEmpty(e.Text)) return;
        int offset = PlainOffset(rich.Document, rich.Selection.Start);
        double? tracking = _pendingCaretTrackingOffset == offset ? _pendingCaretTracking : null;
        tracking ??= RichTextTracking.Read(rich.Selection.Start.GetInsertionPosition(LogicalDirection.Forward)?.Parent ?? rich.Selection.Start.Parent);
        var sourceKerning = SourceKerningStorage.Read(rich.Selection.Start.GetInsertionPosition(LogicalDirection.Forward)?.Parent ?? rich.Selection.Start.Parent);
        if (!tracking.HasValue && sourceKerning is null) return;
        // When only source kerning was found, the frame's letter spacing is used as the tracking
        // value.
        double points = tracking ?? Model.LetterSpacingPt;
        _trackingInputSourceKerning = sourceKerning;
        // WPF reports UnsetValue for a property with mixed values across the selection; those
        // entries are dropped, so only uniform formatting is copied onto the inserted characters.
        _trackingInputFormatting = new DependencyProperty[]
        {
            TextElement.FontFamilyProperty, TextElement.FontSizeProperty, TextElement.FontWeightProperty,
            TextElement.FontStyleProperty, TextElement.FontStretchProperty,
            TextElement.ForegroundProperty, TextElement.BackgroundProperty,
            Inline.TextDecorationsProperty, Inline.BaselineAlignmentProperty
        }.Select(property => (Property: property, Value: rich.Selection.GetPropertyValue(property)))
            .Where(entry => entry.Value != DependencyProperty.UnsetValue)
            .ToArray();
        _trackingInputEditor = rich; _trackingInputOffset = offset;
        _trackingInputSelectionLength = rich.Selection.Text.Length;
        _trackingInputPoints = points;
        // The full plain text is kept so FinishTrackedTextInput can check that the change was
        // exactly this insertion.
        _trackingInputBefore = new TextRange(rich.Document.ContentStart, rich.Document.ContentEnd).Text;
        _trackingInputText = e.Text;
    }

    /// <summary>
    /// The snapshot is consumed once. Nothing is applied on undo or redo, or when the document
    /// differs from the expected result. Example: before "abcd", offset 1, selection length 2,
    /// inserted "X" gives the expected text "aXd"; any other result skips styling.
    /// </summary>
    private void FinishTrackedTextInput(RichTextBox rich, TextChangedEventArgs e)
    {
        if (!ReferenceEquals(_trackingInputEditor, rich) || _trackingInputBefore is not { } before || _trackingInputText is not { } inserted) return;
        int index = _trackingInputOffset; double points = _trackingInputPoints;
        var sourceKerning = _trackingInputSourceKerning;
        _trackingInputSourceKerning = null;
        var formatting = _trackingInputFormatting;
        _trackingInputFormatting = Array.Empty<(DependencyProperty Property, object Value)>();
        _trackingInputEditor = null; _trackingInputBefore = _trackingInputText = null;
        if (e.UndoAction is UndoAction.Undo or UndoAction.Redo || index < 0 || index > before.Length) return;
        string after = new TextRange(rich.Document.ContentStart, rich.Document.ContentEnd).Text;
        if (index + _trackingInputSelectionLength > before.Length
            || after != before.Remove(index, _trackingInputSelectionLength).Insert(index, inserted)) return;
        var insertedRange = RangeAtPlainOffsets(rich.Document, index, inserted.Length);
        // The layout origin is captured only when the tracking is effectively non-zero (at least
        // 0.0001 pt).
        if (Math.Abs(points) >= .0001)
        {
            CaptureTextLayoutOrigin(false);
        }
        foreach (var format in formatting) insertedRange.ApplyPropertyValue(format.Property, format.Value);
        // Typed text passes the frame's letter spacing as the third argument, while pasted spans
        // pass 0.
        RichTextTracking.Apply(insertedRange, points, Model.LetterSpacingPt);
        // The range is resolved again from plain offsets after tracking was applied, so it refers
        // to the document as it stands after that step.
        SourceKerningStorage.Apply(RangeAtPlainOffsets(rich.Document, index, inserted.Length), sourceKerning);
        int caret = index + inserted.Length;
        rich.CaretPosition = PointerAtPlainOffset(rich.Document, caret);
        // Remembering the tracking at the new caret offset lets the next keystroke continue with
        // the same value (see BeginTrackedTextInput).
        _pendingCaretTracking = points; _pendingCaretTrackingOffset = caret;
    }


    /// <summary>
    /// Adds a custom clipboard entry holding the copied text plus per-run tracking and source
    /// kerning. Drag-drop, empty selections and selections longer than 5,000,000 characters are
    /// skipped. A TextBox yields a single span with the frame's spacing.
    /// </summary>
    private void CopyTextTracking(object sender, DataObjectCopyingEventArgs e)
    {
        if (!_editingText || !ReferenceEquals(sender, TextEditor) || e.IsDragDrop) return;
        string selected = sender is RichTextBox copiedRich ? copiedRich.Selection.Text : ((TextBox)sender).SelectedText;
        if (selected.Length == 0 || selected.Length > 5_000_000) return;
        List<ClipboardTrackingSpan> spans = new();
        if (sender is RichTextBox rich)
        {
            TextPointer pointer = rich.Selection.Start;
            while (pointer is not null && pointer.CompareTo(rich.Selection.End) < 0)
            {
                if (pointer.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) { pointer = pointer.GetNextContextPosition(LogicalDirection.Forward); continue; }
                // The run length is capped at the distance to the selection end, so a run that
                // crosses the end is cut off.
                int length = Math.Min(pointer.GetTextRunLength(LogicalDirection.Forward), pointer.GetOffsetToPosition(rich.Selection.End));
                // The span start is the plain-text length from the selection start to this run,
                // the same unit used by the selected string.
                int start = new TextRange(rich.Selection.Start, pointer).Text.Length;
                // Only spans that fit within the selected plain text are stored. Beyond 100,000
                // spans the method returns without setting the custom entry.
                if (length > 0 && start <= selected.Length - length)
                {
                    spans.Add(new(start, length, RichTextTracking.Read(pointer.Parent) ?? Model.LetterSpacingPt, SourceKerningStorage.Read(pointer.Parent)));
                    if (spans.Count > 100_000) return;
                }
                // Skip the logical characters represented by this run. Do not step a
                // single source character at a time.
                pointer = pointer.GetPositionAtOffset(Math.Max(1, length), LogicalDirection.Forward);
            }
        }
        else spans.Add(new(0, selected.Length, Model.LetterSpacingPt, null));
        string json = System.Text.Json.JsonSerializer.Serialize(new ClipboardTracking(selected, spans.ToArray()));
        // The JSON is stored only when it is within MaxTrackingClipboardChars, with autoConvert
        // disabled.
        if (json.Length <= MaxTrackingClipboardChars) e.DataObject.SetData(TrackingClipboardFormat, json, false);
    }

    /// <summary>
    /// The pending paste record is consumed once. The inserted length is derived from the length
    /// change: before "hello world" (11), with "world" (5 removed) at start 6 replaced by "there!",
    /// gives after length 12 and inserted = 12 - 11 + 5 = 6. The text before and after the
    /// insertion must match the snapshot, or nothing is applied.
    /// </summary>
    private void FinishTrackedPaste(RichTextBox rich, TextChangedEventArgs e)
    {
        var pending = _trackingPaste; if (pending is null || !ReferenceEquals(pending.Editor, rich)) return; _trackingPaste = null;
        if (e.UndoAction is UndoAction.Undo or UndoAction.Redo || pending.Start < 0 || pending.Start > pending.Before.Length - pending.Removed) return;
        string after = new TextRange(rich.Document.ContentStart, rich.Document.ContentEnd).Text;
        int insertedLength = after.Length - pending.Before.Length + pending.Removed;
        if (insertedLength < 0 || !after.AsSpan(0, pending.Start).SequenceEqual(pending.Before.AsSpan(0, pending.Start))
            || !after.AsSpan(pending.Start + insertedLength).SequenceEqual(pending.Before.AsSpan(pending.Start + pending.Removed))) return;
        string inserted = after.Substring(pending.Start, insertedLength);
        // Styling is applied only when the inserted text maps character by character onto the
        // clipboard text.
        if (!TryMapClipboardText(pending.Data.Text, inserted, out int[]? clipboardOffsets)
            || clipboardOffsets is null) return;
        // Only traverse the whole frame for a paste that really changes inline
        // metrics; clipboard payloads can be large or contain many formatting runs.
        if (pending.Data.Spans.Any(span => Math.Abs(span.Points) >= .0001 || span.SourceKerning is not null) && CustomTextLayoutUnsupportedReason is null)
        {
            CaptureTextLayoutOrigin(false);
        }
        foreach (var span in pending.Data.Spans)
        {
            // Clipboard span bounds are translated into offsets in the inserted text, then shifted
            // by the paste start.
            int index = clipboardOffsets[span.Start], length = clipboardOffsets[span.Start + span.Length] - index;
            if (length > 0) { RichTextTracking.Apply(RangeAtPlainOffsets(rich.Document, pending.Start + index, length), span.Points, 0); SourceKerningStorage.Apply(RangeAtPlainOffsets(rich.Document, pending.Start + index, length), span.SourceKerning); }
        }
        rich.CaretPosition = PointerAtPlainOffset(rich.Document, pending.Start + insertedLength);
        // Pending caret tracking is cleared so the next typed character takes its tracking from
        // the document rather than from an earlier keystroke.
        _pendingCaretTracking = null; _pendingCaretTrackingOffset = -1;
    }

    /// <summary>
    /// Builds offsets[i], the position in inserted that corresponds to original index i, with an
    /// entry for the end. Any line break (\r, \n or \r\n) matches any line break on the other side.
    /// Example: original "a\r\nb" and inserted "a\nb" give [0,1,1,2,3].
    /// </summary>
    private static bool TryMapClipboardText(string original, string inserted, out int[]? offsets)
    {
        offsets = new int[original.Length + 1];
        int originalIndex = 0, insertedIndex = 0;
        while (originalIndex < original.Length)
        {
            offsets[originalIndex] = insertedIndex;
            char originalCharacter = original[originalIndex];
            bool lineBreak = originalCharacter is '\r' or '\n';
            int originalUnits = originalCharacter == '\r' && originalIndex + 1 < original.Length && original[originalIndex + 1] == '\n' ? 2 : 1;
            if (insertedIndex == inserted.Length)
            {
                // A trailing line break of the original may be missing from the
                // inserted text only at its very end.
                if (!lineBreak || originalIndex + originalUnits != original.Length) return false;
                if (originalUnits == 2) offsets[originalIndex + 1] = insertedIndex;
                offsets[original.Length] = insertedIndex; return true;
            }
            char insertedCharacter = inserted[insertedIndex];
            if (lineBreak ? insertedCharacter is not ('\r' or '\n') : insertedCharacter != originalCharacter) return false;
            int insertedUnits = insertedCharacter == '\r' && insertedIndex + 1 < inserted.Length && inserted[insertedIndex + 1] == '\n' ? 2 : 1;
            if (originalUnits == 2) offsets[originalIndex + 1] = insertedIndex;
            originalIndex += originalUnits; insertedIndex += insertedUnits; offsets[originalIndex] = insertedIndex;
        }
        // Extra characters left over in inserted mean the texts do not correspond.
        return insertedIndex == inserted.Length;
    }
    /// <summary>
    /// Coalesces layout requests into a single Render-priority dispatch. The callback checks
    /// _textLayoutPending again because a direct FitTextToContent call (from EndTextEdit, for
    /// example) may already have done the work.
    /// </summary>
    private void QueueTextLayout()
    {
        if (_textLayoutDispatchQueued) return;
        _textLayoutDispatchQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            _textLayoutDispatchQueued = false;
            if (!_textLayoutPending || TextEditor is null) return;
            bool changed = FitTextToContent();
            QueueLetterSpacingVisualRefresh();
            // Fitting changes count as edits only while editing is still active when the callback
            // runs.
            if (_editingText && changed) { _textEditDirty = true; LiveEditChanged?.Invoke(this); }
        });
    }

    /// <summary>
    /// A TextBox writes plain text and clears all stored rich-text data, but only when some of it
    /// exists. A RichTextBox writes only when it is dirty, storing plain text, RTF (as base64),
    /// decorations and paragraph metrics.
    /// </summary>
    private void SynchronizeTextContent()
    {
        if (_textBox is not null)
        {
            Model.Text = _textBox.Text;
            if (!string.IsNullOrWhiteSpace(Model.RichTextRtfBase64)
                || Model.RichTextDecorations is { Count: > 0 }
                || Model.RichTextParagraphMetrics is { Count: > 0 }
                || Model.RichTextPagePaddingMm.HasValue)
            {
                Model.RichTextRtfBase64 = null;
                Model.RichTextDecorations = null;
                Model.RichTextParagraphMetrics = null;
                Model.RichTextPagePaddingMm = null;
                Model.RichTextCompleteLineFit = null;
                Model.TextLayoutOrigin = null;
            }
        }
        else if (_richTextBox is not null && _richTextDirty)
        {
            var text = new TextRange(_richTextBox.Document.ContentStart, _richTextBox.Document.ContentEnd);
            string plain = text.Text;
            // WPF always exposes the RichTextBox's FlowDocument terminator.
            if (plain.EndsWith("\r\n", StringComparison.Ordinal)) plain = plain[..^2];
            Model.Text = plain;
            if (_handlingTextChange) return;
            try
            {
                if (plain.Length > 5_000_000)
                    throw new InvalidDataException("This text frame exceeds the five-million-character safety limit.");
                var decorations = RichTextDecorationStorage.Capture(_richTextBox.Document);
                var paragraphMetrics = RichTextParagraphMetricStorage.Capture(_richTextBox.Document);
                using var payload = new BoundedWriteStream(15_000_000L);
                text.Save(payload, DataFormats.Rtf);
                // The model's rich fields are assigned only after capture and serialization
                // succeed. On failure _richTextDirty stays true, so the next synchronization tries
                // again, and the error is logged and rethrown as InlineTextCommitException.
                Model.RichTextRtfBase64 = Convert.ToBase64String(payload.ToArray());
                Model.RichTextDecorations = decorations;
                Model.RichTextParagraphMetrics = paragraphMetrics;
                _richTextDirty = false;
            }
            catch (Exception exception)
            {
                ErrorLogger.Log("Save inline rich text", exception);
                throw new InlineTextCommitException(exception);
            }
        }
    }

    /// <summary>
    /// Returns whether anything changed. A fixed frame only re-checks overflow (more than 0.5 DIP
    /// over its height). An auto frame grows or shrinks to clamp(max(minimum, measured), 8,
    /// MaximumTextHeightDip). Example: with a minimum of 80 DIP, measured 120 gives 120 and
    /// measured 50 gives 80. Locked frames are fitted only in fixed mode.
    /// </summary>
    public bool FitTextToContent()
    {
        if (!CanEdit) return false;
        if (Model.Type != DesignObjectType.Text || (Model.Locked && Model.TextFrameMode != TextFrameMode.FixedFrame) || TextEditor is null || _sizingText) return false;
        // The pending flag is cleared first so an already-queued layout callback skips duplicate
        // work. _sizingText makes TextContentChanged ignore edits caused by sizing and blocks
        // re-entry.
        _textLayoutPending = false;
        _sizingText = true;
        try
        {
            if (Model.TextFrameMode == TextFrameMode.FixedFrame)
            {
                bool previousOverflow = HasTextOverflow;
                HasTextOverflow = MeasureTextHeight(Width) > Height + .5;
                UpdateHandleLayout(); SynchronizeTextContent(); SetTextScrollPolicy();
                UpdateTemplateAdornments(); QueueTextCaretRefresh(false);
                return previousOverflow != HasTextOverflow;
            }
            bool heightChanged = false;
            bool minimumHeightChanged = Model.TextMinimumHeightMm <= 0;
            // A frame without a minimum height takes its current height as the minimum the first
            // time it is fitted, and that counts as a change.
            if (minimumHeightChanged) Model.TextMinimumHeightMm = Units.DipToMm(Height);
            bool previousHasTextOverflow = HasTextOverflow;
            double measuredHeight = MeasureTextHeight(Width);
            HasTextOverflow = measuredHeight > MaximumTextHeightDip;
            double requestedHeight = Math.Clamp(
                Math.Max(Units.MmToDip(Model.TextMinimumHeightMm), measuredHeight), 8, MaximumTextHeightDip);
            if (Math.Abs(requestedHeight - Height) > .05)
            {
                // The height is changed only when the difference exceeds 0.05 DIP. The position is
                // recomputed so the anchor stays in place under rotation and flipping.
                TextFrameBounds bounds = TextFrameGeometry.ResizeKeepingAnchor(
                    new TextFrameBounds(GetLeft(), GetTop(), Width, Height), Width, requestedHeight, 0, 0,
                    Model.Rotation, Model.FlipHorizontal, Model.FlipVertical);
                Canvas.SetLeft(this, bounds.Left);
                Canvas.SetTop(this, bounds.Top);
                Height = requestedHeight;
                heightChanged = true;
            }
            UpdateHandleLayout(); SynchronizeTextContent();
            // The model geometry is written back in millimetres after any resize.
            Model.Xmm = Units.DipToMm(GetLeft()); Model.Ymm = Units.DipToMm(GetTop());
            Model.WidthMm = Units.DipToMm(Width); Model.HeightMm = Units.DipToMm(Height);
            SetTextScrollPolicy();
            QueueTextCaretRefresh(false);
            return minimumHeightChanged || heightChanged || previousHasTextOverflow != HasTextOverflow;
        }
        finally { _sizingText = false; }
    }

    public double MeasureRequiredTextHeight()
    {
        if (Model.Type != DesignObjectType.Text) return 0;
        return MeasureTextHeight(Width);
    }

    /// <summary>
    /// The custom presenter measures directly. Otherwise the editor is temporarily set to the
    /// target width with automatic height and no vertical scrollbar, then measured against infinite
    /// height. Its settings are restored in finally. Example: a desired height of 57.3 gives
    /// ceil(57.3) + 2 = 60.
    /// </summary>
    private double MeasureTextHeight(double width)
    {
        if (UsesCustomTextLayout && _trackedTextPresenter is not null)
            return _trackedTextPresenter.MeasureRequiredHeight(Math.Max(8, width));
        // With no editor the current height is returned, so fitting sees no change.
        if (TextEditor is not TextBoxBase textEditor) return Height;
        double previousWidth = textEditor.Width, previousHeight = textEditor.Height;
        ScrollBarVisibility previousVertical = textEditor.VerticalScrollBarVisibility;
        try
        {
            textEditor.Width = Math.Max(8, width); textEditor.Height = double.NaN;
            textEditor.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            textEditor.ApplyTemplate();
            textEditor.InvalidateMeasure();
            textEditor.Measure(new Size(Math.Max(8, width), double.PositiveInfinity));
            double requiredHeight = textEditor.DesiredSize.Height;
            // A non-finite measurement returns a value just above the maximum so the frame is
            // flagged as overflowing.
            if (!double.IsFinite(requiredHeight)) return MaximumTextHeightDip + 1;
            return Math.Max(8, Math.Ceiling(requiredHeight) + 2);
        }
        finally
        {
            textEditor.Width = previousWidth; textEditor.Height = previousHeight;
            textEditor.VerticalScrollBarVisibility = previousVertical;
        }
    }

    /// <summary>
    /// A vertical scrollbar appears only while an overflowing frame is being edited. Outside
    /// editing, with no overflow, the view is scrolled back to the origin.
    /// </summary>
    private void SetTextScrollPolicy()
    {
        if (TextEditor is not TextBoxBase textEditor) return;
        textEditor.VerticalScrollBarVisibility = _editingText && HasTextOverflow
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;
        UpdateTemplateAdornments();
        if (!_editingText && !HasTextOverflow)
        {
            textEditor.ScrollToVerticalOffset(0);
            textEditor.ScrollToHorizontalOffset(0);
        }
    }
}
