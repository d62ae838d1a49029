/*
 * Applies line spacing, paragraph spacing and character formatting to a text frame's rich text and
 * writes the result back into the model. A formatting call takes the pending selection from
 * `_pendingTextFormatting` and clears that field. If a live `RichTextBox` is being edited, the
 * change goes straight into its document and the selection is restored. Otherwise a `FlowDocument`
 * is rebuilt from the model's base64 RTF or plain text, changed, saved back as RTF plus plain text
 * and captured metadata, and editing resumes if it was active. Selections travel as plain-text
 * offsets in which each paragraph end or line break counts as two characters, so they still
 * resolve after the document is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Markup;
using System.Text.Json;

namespace CaldeVio;

public sealed partial class DesignerItem : ContentControl
{
    /// <summary>
    /// Rejects frames that cannot be edited or are locked, and rejects non-finite input. The
    /// multiple is clamped to 0.8–4.0, so 5 becomes 4.0. Formatting is reapplied even when the
    /// stored value is unchanged; the return value only reports whether the model value moved.
    /// </summary>
    public bool TryApplyLineSpacing(double multiple)
    {
        if (!CanEdit || Model.Locked) return false;
        if (!double.IsFinite(multiple)) return false;
        multiple = Math.Clamp(multiple, 0.8, 4.0);
        // A missing stored value counts as a change, and so does any difference above 0.0001. So
        // 1.50001 against a stored 1.5 reports no change.
        bool changed = Model.TextLineSpacingMultiple is not double current || Math.Abs(current - multiple) > 0.0001;
        Model.TextLineSpacingMultiple = multiple;
        // The lambda ignores the range and formats every paragraph. The pending selection is still
        // consumed and restored around the change.
        ApplyParagraphFormatting((document, _) => ApplyPersistedParagraphSettings(document));
        return changed;
    }

    /// <summary>
    /// A null side leaves that spacing untouched; when both are null, nothing is written and false
    /// is returned. A non-finite value on either side rejects the whole call before any model field
    /// is written.
    /// </summary>
    public bool TryApplyParagraphSpacing(double? beforePoints, double? afterPoints)
    {
        if (!CanEdit || Model.Locked
            || beforePoints is { } before && !double.IsFinite(before)
            || afterPoints is { } after && !double.IsFinite(after)) return false;
        if (beforePoints == null && afterPoints == null) return false;
        bool changed = false;
        if (beforePoints is { } pendingBefore)
        {
            // Clamped in points before storing, so -3 becomes 0 and 720 becomes 500; the same
            // clamp is repeated when the margins are applied.
            double value = Math.Clamp(pendingBefore, 0d, 500d);
            changed |= Model.TextParagraphBeforePt is not double current || Math.Abs(current - value) > 0.0001;
            Model.TextParagraphBeforePt = value;
        }
        if (afterPoints is { } pendingAfter)
        {
            double value = Math.Clamp(pendingAfter, 0d, 500d);
            changed |= Model.TextParagraphAfterPt is not double current || Math.Abs(current - value) > 0.0001;
            Model.TextParagraphAfterPt = value;
        }

        ApplyParagraphFormatting((document, _) => ApplyPersistedParagraphSettings(document));
        return changed;
    }

    /// <summary>
    /// Returns early when none of the three settings is stored, so documents without them keep
    /// their own paragraph metrics. A multiple of exactly 1.0 resets the paragraph to natural line
    /// height. Any other multiple gives a fixed line height of largest font size × 1.2 × multiple:
    /// a paragraph whose largest run is 20 DIP with multiple 1.5 gets 36 DIP. Only the top and
    /// bottom margins are changed, and only for the sides that are stored.
    /// </summary>
    private void ApplyPersistedParagraphSettings(FlowDocument document)
    {
        double? lineSpacing = Model.TextLineSpacingMultiple;
        double? beforePoints = Model.TextParagraphBeforePt;
        double? afterPoints = Model.TextParagraphAfterPt;
        if (lineSpacing == null && beforePoints == null && afterPoints == null) return;

        // This is the fallback size for paragraphs without a usable size of their own; it is
        // clamped to 3–400 pt like the plain-text build.
        double baseFontSizeDip = Units.PtToDip(Math.Clamp(Model.FontSizePt, 3, 400));
        foreach (Block rootBlock in document.Blocks)
        {
            foreach (Paragraph paragraph in EnumerateParagraphs(rootBlock))
            {
                if (lineSpacing is { } spacing)
                {
                    spacing = Math.Clamp(spacing, 0.8, 4.0);
                    if (Math.Abs(spacing - 1.0) < 0.0001)
                    {
                        paragraph.LineStackingStrategy = LineStackingStrategy.MaxHeight;
                        paragraph.ClearValue(Block.LineHeightProperty);
                    }
                    else
                    {
                        double runFontSize = baseFontSizeDip;
                        // Starts from the paragraph's effective size, which may be inherited, when
                        // it is finite and positive.
                        if (paragraph.GetValue(TextElement.FontSizeProperty) is double paragraphFontSize
                            && double.IsFinite(paragraphFontSize) && paragraphFontSize > 0d)
                        {
                            runFontSize = paragraphFontSize;
                        }

                        // Raises the size to the largest font among text-bearing elements. A
                        // paragraph mixing 16 and 24 DIP runs therefore spaces its lines from 24.
                        for (TextPointer pointer = paragraph.ContentStart;
                            pointer != null && pointer.CompareTo(paragraph.ContentEnd) < 0;
                            pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
                        {
                            if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text
                                && pointer.Parent is TextElement element)
                            {
                                double elementSize = element.FontSize;
                                if (double.IsFinite(elementSize) && elementSize > runFontSize)
                                    runFontSize = elementSize;
                            }

                            // Stops the walk if the next position is null or does not move
                            // forward, so the loop cannot spin on a position that fails to
                            // advance.
                            TextPointer next = pointer.GetNextContextPosition(LogicalDirection.Forward);
                            if (next == null || next.CompareTo(pointer) <= 0) break;
                        }
                        paragraph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                        // With `BlockLineHeight` every line takes exactly this height; the floor
                        // of 1 DIP keeps the value positive.
                        paragraph.LineHeight = Math.Max(1d, runFontSize * 1.2d * spacing);
                    }
                }

                // Left and right margins are copied unchanged. Each of top and bottom is replaced
                // only when its point value is stored.
                if (beforePoints != null || afterPoints != null)
                {
                    Thickness margin = paragraph.Margin;
                    paragraph.Margin = new Thickness(
                        margin.Left,
                        beforePoints is { } before ? Units.PtToDip(Math.Clamp(before, 0d, 500d)) : margin.Top,
                        margin.Right,
                        afterPoints is { } after ? Units.PtToDip(Math.Clamp(after, 0d, 500d)) : margin.Bottom);
                }
            }
        }
    }

    /// <summary>
    /// Returns false when the frame cannot be edited, or when there is no pending selection and
    /// plain conversion was not requested. An empty pending range is an insertion point: in the
    /// live path the change applies to the caret. In the rebuilt path the document is saved
    /// unchanged, and the change is applied to the caret only after editing resumes.
    /// </summary>
    private bool ApplyCharacterFormatting(Action<TextRange> change, bool convertPlainWithoutSelection = false)
    {
        if (!CanEdit || Model.Locked) return false;
        PendingTextFormatting pending = _pendingTextFormatting;
        _pendingTextFormatting = null;
        if (pending == null && !convertPlainWithoutSelection) return false;
        // Stays false when `pending` is null, because a null length never equals zero.
        bool insertionPoint = pending?.Length == 0;
        if (_editingText && _richTextBox != null && pending != null)
        {
            TextPointer selectionStart = PointerAtPlainOffset(_richTextBox.Document, pending.Start);
            TextPointer selectionEnd = PointerAtPlainOffset(
                _richTextBox.Document, pending.Start + pending.Length);
            // The selection is reset only when it differs from the pending offsets.
            if (_richTextBox.Selection.Start.CompareTo(selectionStart) != 0
                || _richTextBox.Selection.End.CompareTo(selectionEnd) != 0)
            {
                _richTextBox.Selection.Select(selectionStart, selectionEnd);
            }
            PrepareCaretInputLanguage(_richTextBox);
            // `BeginChange`/`EndChange` group the formatting and the typography update into one
            // change block; the `finally` closes the block even if `change` throws.
            _richTextBox.BeginChange();
            try
            {
                change(_richTextBox.Selection);
                SourceKerningStorage.UpdateNativeTypography(_richTextBox.Document);
            }
            finally { _richTextBox.EndChange(); }
            // Marks the rich content as modified and pushes it toward the model before the caret
            // and letter-spacing visuals are refreshed.
            _richTextDirty = true;
            _textEditDirty = true;
            SynchronizeTextContent();
            // `OriginalFontFamily` is cleared after every successful formatting call, in both
            // paths.
            Model.OriginalFontFamily = null;
            _preserveTextSelectionAcrossFocus = true;
            QueueTextCaretRefresh(false);
            QueueLetterSpacingVisualRefresh();
            return true;
        }
        // The document is rebuilt from the model, so live editing is ended first.
        if (_editingText) EndTextEdit();
        FlowDocument document = CreateFormattingDocument();
        // Without a pending selection the change covers the whole document, which is the
        // `convertPlainWithoutSelection` case.
        TextRange target = pending != null
            ? RangeAtPlainOffsets(document, pending.Start, pending.Length)
            : new TextRange(document.ContentStart, document.ContentEnd);
        if (!insertionPoint) change(target);
        SaveFormattingDocument(document);
        Model.OriginalFontFamily = null;
        RefreshFromModel(true);
        // Editing resumes only if it was active when the selection was recorded. An
        // insertion-point change then goes to the caret of the new editor, so formatting applies
        // to the next typed text.
        if (pending?.WasEditing == true)
        {
            ResumeRichTextEditingAt(pending.Start, pending.Length);
            if (insertionPoint && _richTextBox != null)
            {
                PrepareCaretInputLanguage(_richTextBox);
                change(_richTextBox.Selection);
            }
        }
        return true;
    }

    /// <summary>
    /// Does nothing for a non-empty selection, or when the caret already sits in an element whose
    /// language matches the current keyboard input language. Otherwise it inserts an empty `Run` at
    /// the caret that carries the input language and copies the selection's formatting, then moves
    /// the caret into that run so typed text picks up both.
    /// </summary>
    private static void PrepareCaretInputLanguage(RichTextBox rich)
    {
        if (!rich.Selection.IsEmpty) return;

        XmlLanguage inputLanguage = XmlLanguage.GetLanguage(
            InputLanguageManager.Current.CurrentInputLanguage.IetfLanguageTag);
        // The caret parent's language is compared with the input language before any element is
        // inserted.
        if (Equals(rich.CaretPosition.Parent.GetValue(FrameworkElement.LanguageProperty), inputLanguage))
            return;

        (DependencyProperty Property, object Value)[] inherited = new DependencyProperty[]
        {
            TextElement.FontFamilyProperty, TextElement.FontSizeProperty,
            TextElement.FontWeightProperty, TextElement.FontStyleProperty,
            TextElement.FontStretchProperty, TextElement.ForegroundProperty,
            TextElement.BackgroundProperty, Inline.TextDecorationsProperty,
            Inline.BaselineAlignmentProperty, FrameworkElement.FlowDirectionProperty
        }
        .Select(property => (property, Value: rich.Selection.GetPropertyValue(property)))
        .ToArray();

        // The constructor inserts the run at the caret position. Properties reported as
        // `UnsetValue` are not copied, so the run inherits them instead.
        var carrier = new Run(string.Empty, rich.CaretPosition) { Language = inputLanguage };
        foreach ((DependencyProperty property, object value) in inherited)
            if (!ReferenceEquals(value, DependencyProperty.UnsetValue)) carrier.SetValue(property, value);
        rich.CaretPosition = carrier.ContentStart;
    }

    /// <summary>
    /// Does not check `CanEdit` or the lock itself. In the live path the change runs on the
    /// editor's own document and the box is refitted to its content. In the rebuilt path the result
    /// is saved to the model and editing resumes if it was active.
    /// </summary>
    private bool ApplyParagraphFormatting(Action<FlowDocument, TextRange> change)
    {
        PendingTextFormatting pending = _pendingTextFormatting;
        _pendingTextFormatting = null;
        if (_editingText && _richTextBox != null)
        {
            FlowDocument liveDocument = _richTextBox.Document;
            TextRange selected;
            if (pending != null)
            {
                TextPointer start = PointerAtPlainOffset(liveDocument, pending.Start);
                TextPointer end = PointerAtPlainOffset(liveDocument, pending.Start + pending.Length);
                _richTextBox.Selection.Select(start, end);
                selected = _richTextBox.Selection;
            }
            else selected = new TextRange(liveDocument.ContentStart, liveDocument.ContentEnd);
            change(liveDocument, selected);
            _richTextDirty = true;
            _textEditDirty = true;
            SynchronizeTextContent();
            FitTextToContent();
            if (pending != null)
            {
                // Pointers are recomputed from the same offsets after the change, because
                // paragraph formatting leaves the text unchanged while the element structure
                // around the old pointers may differ.
                TextPointer start = PointerAtPlainOffset(liveDocument, pending.Start);
                TextPointer end = PointerAtPlainOffset(liveDocument, pending.Start + pending.Length);
                _richTextBox.Selection.Select(start, end);
                _preserveTextSelectionAcrossFocus = true;
            }
            QueueTextCaretRefresh(false);
            QueueLetterSpacingVisualRefresh();
            return true;
        }

        if (_editingText) EndTextEdit();
        FlowDocument document = CreateFormattingDocument();
        TextRange selected2 = pending != null
            ? RangeAtPlainOffsets(document, pending.Start, pending.Length)
            : new TextRange(document.ContentStart, document.ContentEnd);

        change(document, selected2);
        SaveFormattingDocument(document);
        Model.OriginalFontFamily = null;
        RefreshFromModel(true);
        if (pending?.WasEditing == true) ResumeRichTextEditingAt(pending.Start, pending.Length);
        return true;
    }

    /// <summary>
    /// Prefers the stored RTF and reapplies decorations, paragraph metrics, page padding, layout
    /// origin and spacing settings on top of it. If decoding or loading throws, the error is logged
    /// and the document is built from plain text instead.
    /// </summary>
    private FlowDocument CreateFormattingDocument()
    {
        var document = new FlowDocument { PagePadding = new Thickness(0) };
        if (!string.IsNullOrWhiteSpace(Model.RichTextRtfBase64))
        {
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(Model.RichTextRtfBase64));
                new TextRange(document.ContentStart, document.ContentEnd)
                    .Load(stream, DataFormats.Rtf);
                RichTextDecorationStorage.Apply(document, Model.RichTextDecorations);
                RichTextParagraphMetricStorage.Apply(document, Model.RichTextParagraphMetrics);
                RichTextParagraphMetricStorage.ApplyPagePadding(
                    document, Model.RichTextPagePaddingMm);
                TextLayoutOriginStorage.Apply(document, Model.TextLayoutOrigin);
                ApplyPersistedParagraphSettings(document);
                return document;
            }
            catch (Exception ex) { ErrorLogger.Log("Prepare rich text formatting", ex); }
        }

        // Clears whatever a failed RTF load may have left behind, so the plain-text build starts
        // from an empty document.
        document.Blocks.Clear();
        // Line endings are normalised before splitting, so "a\r\nb\rc" becomes three lines and
        // three paragraphs.
        string[] lines = (Model.Text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        if (lines.Length == 0) lines = [string.Empty];
        foreach (string line in lines)
        {
            var run = new Run(line)
            {
                FontFamily = new FontFamily(string.IsNullOrWhiteSpace(Model.FontFamily) ? "Segoe UI" : Model.FontFamily),
                FontSize = Units.PtToDip(Math.Clamp(Model.FontSizePt, 3, 400)),
                FontWeight = Model.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = Model.Italic ? FontStyles.Italic : FontStyles.Normal,
                Foreground = Units.BrushFromHex(Model.TextColor, Brushes.Black)
            };
            // Each decoration is cloned, so the run gets its own collection instead of sharing the
            // static underline and strikethrough sets.
            var decorations = new TextDecorationCollection();
            if (Model.Underline)
                foreach (TextDecoration decoration in TextDecorations.Underline) decorations.Add(decoration.Clone());
            if (Model.Strikethrough)
                foreach (TextDecoration decoration in TextDecorations.Strikethrough) decorations.Add(decoration.Clone());
            if (decorations.Count > 0) run.TextDecorations = decorations;
            document.Blocks.Add(new Paragraph(run)
            {
                Margin = new Thickness(0),
                TextAlignment = ParseTextAlignment(Model.TextAlignment)
            });
        }
        // These storages are applied in the same order as in the RTF path, and the spacing
        // settings are applied last.
        RichTextParagraphMetricStorage.Apply(document, Model.RichTextParagraphMetrics);
        RichTextParagraphMetricStorage.ApplyPagePadding(document, Model.RichTextPagePaddingMm);
        TextLayoutOriginStorage.Apply(document, Model.TextLayoutOrigin);
        ApplyPersistedParagraphSettings(document);
        return document;
    }

    /// <summary>
    /// Only family, size, weight, style and foreground are written. A size that is not finite and
    /// positive is left as it is.
    /// </summary>
    private static void MaterializeEffectiveRunFormatting(FlowDocument document)
    {
        foreach (Block root in document.Blocks)
            foreach (Paragraph paragraph in EnumerateParagraphs(root))
                foreach (Run run in FindRunsForTransform(paragraph.Inlines))
                {
                    FontFamily family = run.FontFamily;
                    double size = run.FontSize;
                    FontWeight weight = run.FontWeight;
                    FontStyle style = run.FontStyle;
                    Brush foreground = run.Foreground;
                    // Writing the currently inherited values down keeps each run's
                    // effective formatting fixed for the saved document.
                    run.SetValue(TextElement.FontFamilyProperty, family);
                    if (double.IsFinite(size) && size > 0) run.SetValue(TextElement.FontSizeProperty, size);
                    run.SetValue(TextElement.FontWeightProperty, weight);
                    run.SetValue(TextElement.FontStyleProperty, style);
                    run.SetValue(TextElement.ForegroundProperty, foreground);
                }
    }

    private void SaveFormattingDocument(FlowDocument document)
    {
        // The layout origin is captured only for a frame that has no stored RTF yet, is editable
        // and has no unsupported-layout reason. It is computed before any model field changes.
        TextLayoutOriginModel origin = string.IsNullOrWhiteSpace(Model.RichTextRtfBase64)
            && CanEdit && CustomTextLayoutUnsupportedReason == null
            ? CreateTextLayoutOrigin()
            : null;
        SourceKerningStorage.UpdateNativeTypography(document);
        MaterializeEffectiveRunFormatting(document);
        var range = new TextRange(document.ContentStart, document.ContentEnd);
        string plain = range.Text;
        // FlowDocument's TextRange.Text always ends with a paragraph separator.
        // That sentinel is not user content, so it is not stored in Model.Text.
        if (plain.EndsWith("\r\n", StringComparison.Ordinal)) plain = plain[..^2];
        // The limit throws before any model field is assigned, so the model keeps its previous
        // text.
        if (plain.Length > 5_000_000)
            throw new InvalidDataException("This text frame exceeds the five-million-character safety limit.");
        // Decorations and paragraph metrics are captured from the same prepared document that is
        // serialised to RTF.
        List<RichTextDecorationSpanModel> persistedDecorations = RichTextDecorationStorage.Capture(document);
        List<RichTextParagraphMetricModel> paragraphMetrics = RichTextParagraphMetricStorage.Capture(document);
        // The RTF is written into a stream whose size is bounded at 15,000,000.
        using var rtf = new BoundedWriteStream(15_000_000);
        range.Save(rtf, DataFormats.Rtf);
        // Replace the model only after RTF serialization succeeds.
        if (origin != null) Model.TextLayoutOrigin = origin;
        Model.Text = plain;
        Model.RichTextRtfBase64 = Convert.ToBase64String(rtf.ToArray());
        Model.RichTextDecorations = persistedDecorations;
        Model.RichTextParagraphMetrics = paragraphMetrics;
    }

    /// <summary>
    /// Offsets refer to the saved plain text. For a plain `TextBox` they are clamped, so with 10
    /// characters a start of 12 and length 3 becomes start 10, length 0. For a `RichTextBox` they
    /// are mapped to pointers, and an empty range puts the caret at the end pointer.
    /// </summary>
    private void ResumeRichTextEditingAt(int start, int length)
    {
        BeginTextEdit(false, false);
        if (_textBox != null)
        {
            int clampedStart = Math.Clamp(start, 0, _textBox.Text.Length);
            _textBox.Select(clampedStart, Math.Clamp(length, 0, _textBox.Text.Length - clampedStart));
            _preserveTextSelectionAcrossFocus = true;
            _textBox.Focus();
            QueueTextCaretRefresh(true);
        }
        else if (_richTextBox != null)
        {
            TextPointer startPointer = PointerAtPlainOffset(_richTextBox.Document, start);
            TextPointer endPointer = PointerAtPlainOffset(_richTextBox.Document, start + length);
            _richTextBox.Selection.Select(startPointer, endPointer);
            if (length <= 0) _richTextBox.CaretPosition = endPointer;
            _preserveTextSelectionAcrossFocus = true;
            _richTextBox.Focus();
            QueueTextCaretRefresh(true);
        }
    }

    /// <summary>
    /// Counts only text characters between the paragraph start and `pointer`; element tags,
    /// including line breaks, add nothing. With runs "ab" and "cde", a pointer after "d" gives 2 +
    /// 2 = 4. A pointer past the paragraph gives its full text length.
    /// </summary>
    private static int TextOffsetWithinParagraph(Paragraph paragraph, TextPointer pointer)
    {
        int offset = 0;
        TextPointer cursor = paragraph.ContentStart;
        TextPointer end = paragraph.ContentEnd;
        while (cursor.CompareTo(end) < 0 && cursor.CompareTo(pointer) < 0)
        {
            if (cursor.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                string runText = cursor.GetTextInRun(LogicalDirection.Forward);
                TextPointer next = cursor.GetPositionAtOffset(runText.Length, LogicalDirection.Forward) ?? end;
                if (next.CompareTo(pointer) >= 0)
                {
                    int insideRun = cursor.GetOffsetToPosition(pointer);
                    return offset + Math.Clamp(insideRun, 0, runText.Length);
                }
                offset += runText.Length;
                cursor = next;
            }
            else cursor = cursor.GetNextContextPosition(LogicalDirection.Forward) ?? end;
        }
        return offset;
    }

    /// <summary>
    /// This is the inverse of `TextOffsetWithinParagraph`. A negative offset becomes 0. An offset
    /// on a run boundary resolves to the end of the earlier run. An offset beyond the text returns
    /// the last insertion position of the paragraph.
    /// </summary>
    private static TextPointer PointerAtParagraphTextOffset(Paragraph paragraph, int requestedOffset)
    {
        int target = Math.Max(0, requestedOffset);
        int consumed = 0;
        TextPointer cursor = paragraph.ContentStart;
        TextPointer end = paragraph.ContentEnd;

        while (cursor.CompareTo(end) < 0)
        {
            if (cursor.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                string runText = cursor.GetTextInRun(LogicalDirection.Forward);
                if (target <= consumed + runText.Length)
                {
                    return cursor.GetPositionAtOffset(target - consumed, LogicalDirection.Forward) ?? cursor;
                }
                consumed += runText.Length;
                cursor = cursor.GetPositionAtOffset(runText.Length, LogicalDirection.Forward)
                    ?? cursor.GetNextContextPosition(LogicalDirection.Forward) ?? end;
            }
            else
            {
                cursor = cursor.GetNextContextPosition(LogicalDirection.Forward) ?? end;
            }
        }

        return paragraph.ContentEnd.GetInsertionPosition(LogicalDirection.Backward) ?? paragraph.ContentEnd;
    }

    /// <summary>
    /// The count includes the "\r\n" that `TextRange.Text` emits for each paragraph passed.
    /// </summary>
    private static int PlainOffset(FlowDocument document, TextPointer pointer)
        => new TextRange(document.ContentStart, pointer).Text.Length;

    /// <summary>
    /// Negative inputs are clamped, so start -5 with length 3 gives 0..3. If start + length
    /// overflows to a negative number, `Math.Max` falls back to an empty range at the start.
    /// </summary>
    private static TextRange RangeAtPlainOffsets(FlowDocument document, int start, int length)
    {
        int safeStart = Math.Max(0, start);
        int safeEndOffset = Math.Max(safeStart, safeStart + Math.Max(0, length));
        return new TextRange(PointerAtPlainOffset(document, safeStart),
            PointerAtPlainOffset(document, safeEndOffset));
    }

    /// <summary>
    /// Walks the document, adding run text plus two characters for each line break or paragraph
    /// end, to match `TextRange.Text`. For "ab" and "cd" in two paragraphs the text is
    /// "ab\r\ncd\r\n", so offset 4 resolves to the start of "cd". Offsets inside a separator
    /// resolve to the next insertion position. Offsets past the end resolve to the last insertion
    /// position.
    /// </summary>
    private static TextPointer PointerAtPlainOffset(FlowDocument document, int requestedOffset)
    {
        int target = Math.Max(0, requestedOffset);
        TextPointer cursor = document.ContentStart;
        TextPointer end = document.ContentEnd;
        int consumed = 0;
        Paragraph nextSeparatorParagraph = null;
        while (cursor.CompareTo(end) < 0)
        {
            TextPointerContext context = cursor.GetPointerContext(LogicalDirection.Forward);
            if (context == TextPointerContext.Text)
            {
                // On the first text of each paragraph, the offset before that paragraph is
                // measured with `TextRange` and `consumed` is raised to it, never lowered.
                // Separators this walk does not count itself are therefore still included.
                // `nextSeparatorParagraph` ensures each paragraph is measured only once.
                Paragraph paragraph = FindParagraph(cursor);
                if (paragraph != null && !ReferenceEquals(paragraph, nextSeparatorParagraph))
                {
                    int beforeParagraph = new TextRange(document.ContentStart, paragraph.ContentStart).Text.Length;
                    // A target at or before the paragraph's start resolves to its first insertion
                    // position, not to a position inside an earlier element.
                    if (target <= beforeParagraph)
                    {
                        return paragraph.ContentStart.GetInsertionPosition(LogicalDirection.Forward)
                            ?? paragraph.ContentStart;
                    }
                    consumed = Math.Max(consumed, beforeParagraph);
                    nextSeparatorParagraph = paragraph;
                }
                string runText = cursor.GetTextInRun(LogicalDirection.Forward);
                if (target <= consumed + runText.Length)
                {
                    return cursor.GetPositionAtOffset(target - consumed, LogicalDirection.Forward) ?? cursor;
                }
                consumed += runText.Length;
                cursor = cursor.GetPositionAtOffset(runText.Length, LogicalDirection.Forward)
                    ?? cursor.GetNextContextPosition(LogicalDirection.Forward) ?? end;
            }
            else
            {
                if (context == TextPointerContext.ElementEnd && cursor.Parent is LineBreak)
                {
                    if (target <= consumed + 2) return cursor.GetNextInsertionPosition(LogicalDirection.Forward) ?? cursor;
                    consumed += 2;
                }
                else if (context == TextPointerContext.ElementEnd && cursor.Parent is Paragraph)
                {
                    if (target <= consumed + 2) return cursor.GetNextInsertionPosition(LogicalDirection.Forward) ?? cursor;
                    consumed += 2;
                    // Clearing the marker at a paragraph end lets the next paragraph be measured
                    // again when its first text is reached.
                    nextSeparatorParagraph = null;
                }
                cursor = cursor.GetNextContextPosition(LogicalDirection.Forward) ?? end;
            }
        }
        return document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward) ?? document.ContentEnd;
    }

    /// <summary>
    /// Yields every paragraph whose content touches the range, with inclusive bounds, so paragraphs
    /// meeting either end of the range are included. If none match, the paragraph holding the range
    /// start is yielded, or nothing when there is none.
    /// </summary>
    private static IEnumerable<Paragraph> ParagraphsIntersecting(FlowDocument document, TextRange target)
    {
        bool yielded = false;
        foreach (Block block in document.Blocks)
            foreach (Paragraph paragraph in EnumerateParagraphs(block))
                if (paragraph.ContentEnd.CompareTo(target.Start) >= 0
                    && paragraph.ContentStart.CompareTo(target.End) <= 0)
                {
                    yielded = true;
                    yield return paragraph;
                }
        if (!yielded)
        {
            Paragraph paragraph = FindParagraph(target.Start);
            if (paragraph != null) yield return paragraph;
        }
    }

    /// <summary>
    /// Descends through sections and list items depth first. Other block kinds, such as tables,
    /// yield no paragraphs.
    /// </summary>
    private static IEnumerable<Paragraph> EnumerateParagraphs(Block block)
    {
        if (block is Paragraph paragraph)
        {
            yield return paragraph;
            yield break;
        }
        if (block is Section section)
        {
            foreach (Block child in section.Blocks)
                foreach (Paragraph nested in EnumerateParagraphs(child)) yield return nested;
            yield break;
        }
        if (block is List list)
            foreach (ListItem item in list.ListItems)
                foreach (Block child in item.Blocks)
                    foreach (Paragraph nested in EnumerateParagraphs(child)) yield return nested;
    }

    /// <summary>
    /// Walks logical parents from the pointer's parent and returns null when no enclosing paragraph
    /// exists.
    /// </summary>
    private static Paragraph FindParagraph(TextPointer pointer)
    {
        for (DependencyObject current = pointer.Parent; current != null; current = LogicalTreeHelper.GetParent(current))
            if (current is Paragraph paragraph) return paragraph;
        return null;
    }

    /// <summary>
    /// True only if every character range carries a decoration at `location`; an empty split falls
    /// back to checking the whole range. A range with mixed decoration values does not yield a
    /// `TextDecorationCollection`, so it counts as false.
    /// </summary>
    private static bool HasDecoration(TextRange range, TextDecorationLocation location)
    {
        System.Collections.Generic.List<TextRange> parts = RichTextDecorationStorage.CharacterRanges(range);
        if (parts.Count == 0) parts.Add(range);
        return parts.All(part => part.GetPropertyValue(Inline.TextDecorationsProperty) is TextDecorationCollection decorations
            && decorations.Any(decoration => decoration.Location == location));
    }

    private static void SetDecoration(TextRange range, TextDecorationLocation location, bool enabled)
        => RichTextDecorationStorage.SetDecoration(range, location, enabled);

    /// <summary>
    /// A range that is only partly decorated is not reported as decorated, so toggling it turns the
    /// decoration on throughout.
    /// </summary>
    private static void ToggleDecoration(TextRange range, TextDecorationLocation location)
        => SetDecoration(range, location, !HasDecoration(range, location));
}
