/*
 * Applies whole-text character formatting, paragraph alignment, letter spacing and bullet or
 * numbered lists to the item's text, and mirrors each successful change into Model. Most public
 * methods first check CanEdit and Model.Locked, hand the document change to
 * ApplyWholeCharacterFormatting or ApplyParagraphFormatting, and write the Model field only when
 * that call reports success. Toggle methods read the current state through GetWholeTextStyles and
 * apply its opposite. Letter spacing and list toggles each have two paths. While editing with a
 * captured selection, they change the live RichTextBox and restore the selection from plain-text
 * or paragraph offsets. Otherwise they end the edit, format a detached document or Model, refresh,
 * and resume editing at the captured offsets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DrawingColor = System.Drawing.Color;
using WpfCursors = System.Windows.Input.Cursors;

namespace CaldeVio;

public sealed partial class DesignerItem : ContentControl
{
    // TryApplyWholeTextProperties deliberately writes only non-null
    // arguments, leaving the family, size or colour that was not passed
    // exactly as it is.
    //
    // It ends any live edit first and formats the plain-text document --
    // never the live RichTextBox -- then writes the snapped values back
    // to the Model.
    public bool TryApplyWholeTextProperties(string? family, double? sizePoints, string? colour)
    {
        // Every public mutator starts with this same guard, so a locked or non-editable item is
        // left untouched and false is returned.
        if (!CanEdit || Model.Locked) return false;
        // NaN or infinity must be rejected before clamping, because Math.Clamp passes NaN straight
        // through and 3..400 would not catch it.
        if (sizePoints is { } requested && !double.IsFinite(requested)) return false;

        string? normalizedFamily = string.IsNullOrWhiteSpace(family) ? null : family.Trim();
        // Sizes are clamped to 3..400 points: a request of 2 becomes 3, 500 becomes 400, and 12.5
        // stays 12.5.
        double? normalizedSize = sizePoints is { } requestedSize ? Math.Clamp(requestedSize, 3, 400) : null;
        string? normalizedColour = string.IsNullOrWhiteSpace(colour) ? null : Units.NormalizeHex(colour, "#FF202124");
        // When every argument is null or blank, the method returns false before any live edit is
        // ended or Model is touched.
        if (normalizedFamily is null && normalizedSize is null && normalizedColour is null)
        {
            return false;
        }

        // Any prepared inline selection is discarded, since this method formats the whole document
        // regardless of selection.
        CancelPreparedInlineTextFormatting();
        if (_editingText)
        {
            EndTextEdit();
        }
        FlowDocument document = CreateFormattingDocument();
        // The range spans the entire document, so every run receives each value that was passed,
        // replacing any per-run difference.
        TextRange range = new(document.ContentStart, document.ContentEnd);
        if (normalizedFamily is not null)
        {
            range.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(normalizedFamily));
        }

        if (normalizedSize is { } snappedSize)
        {
            // The document holds font size in device-independent units, while Model.FontSizePt
            // keeps the clamped point value.
            range.ApplyPropertyValue(TextElement.FontSizeProperty, Units.PtToDip(snappedSize));
        }

        if (normalizedColour is not null)
        {
            range.ApplyPropertyValue(TextElement.ForegroundProperty, Units.BrushFromHex(normalizedColour, Brushes.Black));
        }

        // The formatted document is saved before the Model fields change, and RefreshFromModel
        // then rebuilds the display from both.
        SaveFormattingDocument(document);
        if (normalizedFamily is not null)
        {
            Model.FontFamily = normalizedFamily;
            // OriginalFontFamily is reset to null whenever a family is explicitly applied, here
            // and in TryApplyWholeTextFontFamily.
            Model.OriginalFontFamily = null;
        }

        if (normalizedSize is { } persistedSize)
        {
            Model.FontSizePt = persistedSize;
        }

        if (normalizedColour is not null)
        {
            Model.TextColor = normalizedColour;
        }

        RefreshFromModel(reapplyMapping: true);
        return true;
    }

    public bool TryApplyWholeTextFontFamily(string? family)
    {
        if (!CanEdit || Model.Locked) return false;
        if (string.IsNullOrWhiteSpace(family)) return false;
        string chosen = family.Trim();
        // The lambda receives the range chosen by ApplyWholeCharacterFormatting. Model is updated
        // only when that call returns true, so a failed apply leaves Model unchanged.
        bool applied = ApplyWholeCharacterFormatting(range => range.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(chosen)));
        if (applied)
        {
            Model.FontFamily = chosen;
            Model.OriginalFontFamily = null;
        }

        return applied;
    }

    public bool TryApplyWholeTextFontSize(double points)
    {
        if (!CanEdit || Model.Locked) return false;
        if (!double.IsFinite(points)) return false;
        // The finite check comes first because Math.Clamp would keep NaN. The DIP value is
        // computed once, outside the lambda.
        points = Math.Clamp(points, 3, 400);
        double dip = Units.PtToDip(points);
        bool applied = ApplyWholeCharacterFormatting(range => range.ApplyPropertyValue(TextElement.FontSizeProperty, dip));
        if (applied)
        {
            Model.FontSizePt = points;
        }

        return applied;
    }

    public bool TryChangeWholeTextFontSize(double deltaPoints)
    {
        if (!CanEdit || Model.Locked) return false;
        if (!double.IsFinite(deltaPoints)) return false;
        // The starting point is Model's size, clamped in case the stored value lies outside
        // 3..400.
        double current = Math.Clamp(Model.FontSizePt, 3, 400);
        try
        {
            FlowDocument document = CreateFormattingDocument();
            // WPF returns a double here only when the whole document has a single font size. With
            // mixed sizes it returns an unset marker, and Model's size is kept instead.
            if (new TextRange(document.ContentStart, document.ContentEnd).GetPropertyValue(TextElement.FontSizeProperty) is double dip && double.IsFinite(dip) && dip > 0)
            {
                current = Units.DipToPt(dip);
            }
        }
        catch { }

        // Example: Model says 12, the document is uniformly at the DIP size for 14 pt, and the
        // delta is +2, so every run becomes 16 pt. With mixed sizes the result is 12 + 2 = 14 pt.
        return TryApplyWholeTextFontSize(Math.Clamp(current + deltaPoints, 3, 400));
    }

    public (bool Bold, bool Italic, bool Underline, bool Strikethrough) GetWholeTextStyles()
    {
        // Without a live RichTextBox, the stored Model flags are the only source.
        if (_richTextBox is null)
        {
            return (Model.Bold, Model.Italic, Model.Underline, Model.Strikethrough);
        }

        TextRange whole = new(_richTextBox.Document.ContentStart, _richTextBox.Document.ContentEnd);
        // When the storage finds no character ranges, Model's flags are reported. Otherwise the
        // document is read. A mixed property yields an unset value and reports false, so text that
        // is half bold reads as not bold.
        return RichTextDecorationStorage.CharacterRanges(whole).Count == 0
            ? (Model.Bold, Model.Italic, Model.Underline, Model.Strikethrough)
            : (whole.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight weight && weight == FontWeights.Bold,
                whole.GetPropertyValue(TextElement.FontStyleProperty) is FontStyle style && style == FontStyles.Italic,
                HasDecoration(whole, TextDecorationLocation.Underline), HasDecoration(whole, TextDecorationLocation.Strikethrough));
    }

    public bool TryToggleWholeTextBold()
    {
        // Because mixed bold reads as false, toggling partly bold text makes all of it bold rather
        // than clearing it.
        return TryApplyWholeTextBold(!GetWholeTextStyles().Bold);
    }

    public bool TryApplyWholeTextBold(bool enabled)
    {
        if (!CanEdit || Model.Locked) return false;
        // Disabling writes FontWeights.Normal explicitly, so every run is set rather than only the
        // bold ones.
        bool applied = ApplyWholeCharacterFormatting(range => range.ApplyPropertyValue(TextElement.FontWeightProperty, enabled ? FontWeights.Bold : FontWeights.Normal));
        if (applied)
        {
            Model.Bold = enabled;
        }

        return applied;
    }

    public bool TryToggleWholeTextItalic()
    {
        // As with bold, mixed italic reads as false, so the toggle applies italic to all of the
        // text.
        return TryApplyWholeTextItalic(!GetWholeTextStyles().Italic);
    }

    public bool TryApplyWholeTextItalic(bool enabled)
    {
        if (!CanEdit || Model.Locked) return false;
        bool applied = ApplyWholeCharacterFormatting(range => range.ApplyPropertyValue(TextElement.FontStyleProperty, enabled ? FontStyles.Italic : FontStyles.Normal));
        if (applied)
        {
            Model.Italic = enabled;
        }

        return applied;
    }

    public bool TryToggleWholeTextUnderline()
    {
        // Mixed underline depends on HasDecoration's result for the whole range, and the toggle
        // applies the opposite of that result.
        return TryApplyWholeTextUnderline(!GetWholeTextStyles().Underline);
    }

    public bool TryApplyWholeTextUnderline(bool enabled)
    {
        if (!CanEdit || Model.Locked) return false;
        // SetDecoration adds or removes only the underline location, so the opposite decoration
        // kind is passed through separately.
        bool applied = ApplyWholeCharacterFormatting(range => SetDecoration(range, TextDecorationLocation.Underline, enabled));
        if (applied)
        {
            Model.Underline = enabled;
        }

        return applied;
    }

    public bool TryToggleWholeTextStrikethrough()
    {
        // The strikethrough toggle follows the same read-then-apply-opposite pattern as the other
        // decorations.
        return TryApplyWholeTextStrikethrough(!GetWholeTextStyles().Strikethrough);
    }

    public bool TryApplyWholeTextStrikethrough(bool enabled)
    {
        if (!CanEdit || Model.Locked) return false;
        bool applied = ApplyWholeCharacterFormatting(range => SetDecoration(range, TextDecorationLocation.Strikethrough, enabled));
        if (applied)
        {
            Model.Strikethrough = enabled;
        }

        return applied;
    }

    public bool TryApplyWholeTextForeground(string colour)
    {
        if (!CanEdit || Model.Locked) return false;
        // The normalized hex is both turned into the brush and stored in Model, so the document
        // and Model receive the same colour string.
        string normalized = Units.NormalizeHex(colour, "#FF202124");
        Brush brush = Units.BrushFromHex(normalized, Brushes.Black);
        bool applied = ApplyWholeCharacterFormatting(range => range.ApplyPropertyValue(TextElement.ForegroundProperty, brush));
        if (applied)
        {
            Model.TextColor = normalized;
        }

        return applied;
    }

    public bool TryApplyTextAlignment(string alignment)
    {
        if (!CanEdit || Model.Locked) return false;
        // ParseTextAlignment maps the string for the paragraphs, while Model.TextAlignment stores
        // the string exactly as passed.
        TextAlignment parsed = ParseTextAlignment(alignment);
        bool applied = ApplyParagraphFormatting((document, target) =>
        {
            // The delegate receives the document and target from ApplyParagraphFormatting, and
            // only paragraphs that intersect the target are changed.
            foreach (Paragraph paragraph in ParagraphsIntersecting(document, target))
            {
                paragraph.TextAlignment = parsed;
            }
        });
        if (applied)
        {
            Model.TextAlignment = alignment;
        }

        return applied;
    }

    public bool TryApplyWholeTextAlignment(string alignment)
    {
        if (!CanEdit || Model.Locked) return false;
        // This differs from TryApplyTextAlignment only in discarding any prepared inline
        // formatting first.
        CancelPreparedInlineTextFormatting();
        return TryApplyTextAlignment(alignment);
    }

    public double? GetActiveTextLetterSpacingPt()
    {
        RichTextBox? liveRichTextBox = _richTextBox; // Local snapshot.
        if (liveRichTextBox is null)
        {
            return Model.LetterSpacingPt;
        }

        // While editing, the user's selection is measured. Otherwise the whole document is
        // measured.
        TextRange formatting = _editingText ? liveRichTextBox.Selection : new TextRange(liveRichTextBox.Document.ContentStart, liveRichTextBox.Document.ContentEnd);
        if (formatting.IsEmpty)
        {
            // A caret-only letter-spacing choice is kept in _pendingCaretTracking and reported
            // only while the caret stays at the plain offset where it was set.
            if (_pendingCaretTracking is { } pending && PlainOffset(liveRichTextBox.Document, formatting.Start) == _pendingCaretTrackingOffset)
            {
                return pending;
            }

            // For an empty range, the spacing of the element around the caret is used, falling
            // back to the item-wide Model value.
            return RichTextTracking.Read(formatting.Start.Parent) ?? Model.LetterSpacingPt;
        }

        double? value = null;
        // The walk steps over context positions and reads spacing only where the next symbol is
        // text, so element boundaries between runs are skipped.
        for (TextPointer position = formatting.Start; position is not null && position.CompareTo(formatting.End) < 0; position = position.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (position.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text)
            {
                continue;
            }

            double runValue = RichTextTracking.Read(position.Parent) ?? Model.LetterSpacingPt;
            // Values differing by at least 0.0001 count as mixed and return null. Runs at 0.5 and
            // 0.5 give 0.5, but runs at 0.5 and 1.0 give null.
            if (value is { } previous && Math.Abs(previous - runValue) >= 0.0001)
            {
                return null;
            }

            value = runValue;
        }

        // A range that holds no text falls back to Model's value.
        return value ?? Model.LetterSpacingPt;
    }

    public bool TryApplyLetterSpacing(double points)
    {
        if (!CanEdit || Model.Locked) return false;
        if (!double.IsFinite(points)) return false;
        // Spacing is limited to -5..20 points. Zero passes the next check even when custom layout
        // is unsupported, so spacing can always be reset.
        points = Math.Clamp(points, -5, 20);
        if (Math.Abs(points) >= 0.0001 && CustomTextLayoutUnsupportedReason is not null) return false;

        // Capturing the live selection as plain offsets lets it survive the edit being ended and
        // resumed below.
        if (_editingText && _pendingTextFormatting is null)
        {
            PrepareInlineTextFormatting();
        }

        PendingTextFormatting? formatting = _pendingTextFormatting;
        if (formatting?.WasEditing == true)
        {
            // With a captured edit but no live box, the edit is rebuilt: the current document is
            // saved and refreshed, and editing resumes at the captured offsets before the box is
            // read again.
            if (_richTextBox is null)
            {
                if (Math.Abs(Model.LetterSpacingPt - points) < 0.0001) return false;
                EndTextEdit();
                SaveFormattingDocument(CreateFormattingDocument());
                RefreshFromModel(reapplyMapping: false);
                ResumeRichTextEditingAt(formatting.Start, formatting.Length);
            }

            RichTextBox? richTextBox = _richTextBox;
            if (richTextBox is null) return false;
            // The captured formatting is consumed here, so a later call must prepare a new one.
            _pendingTextFormatting = null;
            // For a bare caret, the document is not changed. The value is remembered with its
            // offset, and GetActiveTextLetterSpacingPt reports it until the caret moves away.
            if (formatting.Length == 0)
            {
                if (GetActiveTextLetterSpacingPt() is { } previousEmptyCaretValue && Math.Abs(previousEmptyCaretValue - points) < 0.0001)
                {
                    return false;
                }

                _pendingCaretTracking = points;
                _pendingCaretTrackingOffset = formatting.Start;
                _preserveTextSelectionAcrossFocus = true;
                QueueTextCaretRefresh(false);
                return true;
            }

            // The selection is rebuilt from plain offsets because the edit may have been resumed,
            // which invalidates older TextPointers.
            TextPointer formattingStart = PointerAtPlainOffset(richTextBox.Document, formatting.Start);
            TextPointer formattingEnd = PointerAtPlainOffset(richTextBox.Document, formatting.Start + formatting.Length);
            richTextBox.Selection.Select(formattingStart, formattingEnd);
            // When the selection already has this uniform spacing, nothing changes and false is
            // returned. Mixed spacing yields null and always proceeds.
            if (GetActiveTextLetterSpacingPt() is { } previousValue)
            {
                if (Math.Abs(previousValue - points) < 0.0001)
                {
                    return false;
                }
            }

            // The layout origin is captured before spacing changes whenever the result is non-zero
            // or custom layout is requested.
            if (Math.Abs(points) >= 0.0001 || RequestsCustomTextLayout)
            {
                CaptureTextLayoutOrigin();
            }

            PrepareCaretInputLanguage(richTextBox);
            // BeginChange and EndChange wrap the apply, the reselection and the sync in one change
            // block, and finally ensures the block is closed even if something throws.
            richTextBox.BeginChange();
            try
            {
                RichTextTracking.Apply(richTextBox.Selection, points, baselineValue: Model.LetterSpacingPt);
                if (formatting.Length > 0)
                {
                    // After Apply, the captured offsets are selected again so the user's highlight
                    // covers the same characters.
                    richTextBox.Selection.Select(PointerAtPlainOffset(richTextBox.Document, formatting.Start), PointerAtPlainOffset(richTextBox.Document, formatting.Start + formatting.Length));
                }

                _richTextDirty = true;
                _textEditDirty = true;
                SynchronizeTextContent();
            }
            finally
            {
                richTextBox.EndChange();
            }

            // At this point the range is non-empty, so caret tracking is cleared to null and
            // offset -1.
            _pendingCaretTracking = formatting.Length == 0 ? points : null;
            _pendingCaretTrackingOffset = formatting.Length == 0 ? formatting.Start : -1;
            _preserveTextSelectionAcrossFocus = true;
            FitTextToContent();
            QueueLetterSpacingVisualRefresh();
            QueueTextCaretRefresh(false);
            return true;
        }

        // Both flags use the same 0.0001 tolerance. Example: Model is 0, the request is 0, and one
        // span stores 1.5, so overlaysChanged alone lets the reset proceed.
        bool plainChanged = Math.Abs(Model.LetterSpacingPt - points) >= 0.0001;
        bool overlaysChanged = Model.RichTextDecorations?.Any(span => span.LetterSpacingPt is not null) ?? false;
        if (!plainChanged && !overlaysChanged)
        {
            return false;
        }

        if (Math.Abs(points) >= 0.0001 || RequestsCustomTextLayout)
        {
            CaptureTextLayoutOrigin();
        }

        if (_editingText && _pendingTextFormatting is null)
        {
            PrepareInlineTextFormatting();
        }
        // The selection is read before cancelling, so the edit can be resumed at the same offsets
        // after the refresh.
        PendingTextFormatting? restoreFormatting = _pendingTextFormatting;
        CancelPreparedInlineTextFormatting();
        if (_editingText)
        {
            EndTextEdit();
        }
        Model.LetterSpacingPt = points;
        if (Model.RichTextDecorations is { } styles)
        {
            // Per-span spacing is cleared so the single Model value governs all of the text.
            foreach (RichTextDecorationSpanModel style in styles)
            {
                style.LetterSpacingPt = null;
            }
        }
        RefreshFromModel(reapplyMapping: true);
        if (restoreFormatting?.WasEditing == true)
        {
            ResumeRichTextEditingAt(restoreFormatting.Start, restoreFormatting.Length);
        }

        QueueLetterSpacingVisualRefresh();
        return true;
    }

    public bool TryToggleList(bool numbered)
    {
        if (!CanEdit || Model.Locked) return false;

        // A previously prepared selection is preferred, and one is captured from the live edit
        // only when none exists.
        PendingTextFormatting? formatting = _pendingTextFormatting;
        if (formatting is null && _editingText)
        {
            PrepareInlineTextFormatting();
            formatting = _pendingTextFormatting;
        }
        // The field is cleared before any early return, so the capture is used at most once even
        // when the command cannot run.
        _pendingTextFormatting = null;

        RoutedUICommand command = numbered ? EditingCommands.ToggleNumbering : EditingCommands.ToggleBullets;
        if (_editingText && _richTextBox is not null && formatting is not null)
        {
            TextPointer start = PointerAtPlainOffset(_richTextBox.Document, formatting.Start);
            TextPointer end = PointerAtPlainOffset(_richTextBox.Document, formatting.Start + formatting.Length);
            _richTextBox.Selection.Select(start, end);
            // The selection is recorded as a paragraph index plus an offset within that paragraph,
            // taken from the flattened paragraph sequence, because the list command rewraps
            // paragraphs.
            List<Paragraph> beforeParagraphs = _richTextBox.Document.Blocks.SelectMany(EnumerateParagraphs).ToList();
            Paragraph? startParagraph = FindParagraph(_richTextBox.Selection.Start);
            Paragraph? endParagraph = FindParagraph(_richTextBox.Selection.End);
            int startParagraphIndex = startParagraph is null ? -1 : beforeParagraphs.IndexOf(startParagraph);
            int endParagraphIndex = endParagraph is null ? -1 : beforeParagraphs.IndexOf(endParagraph);
            int startParagraphOffset = startParagraph is null ? 0 : TextOffsetWithinParagraph(startParagraph, _richTextBox.Selection.Start);
            int endParagraphOffset = endParagraph is null ? 0 : TextOffsetWithinParagraph(endParagraph, _richTextBox.Selection.End);
            // Run formatting is snapshotted before executing, so RestoreRunFormatting can put each
            // run's character properties back afterwards.
            List<RunFormattingSnapshot> runFormatting = CaptureRunFormatting(_richTextBox.Document);
            if (!command.CanExecute(null, _richTextBox))
            {
                return false;
            }

            command.Execute(null, _richTextBox);
            // Restoring happens before the persisted paragraph settings and the marker typography,
            // so the markers copy the restored run values.
            RestoreRunFormatting(_richTextBox.Document, runFormatting);
            ApplyPersistedParagraphSettings(_richTextBox.Document);
            ApplyListMarkerTypography(_richTextBox.Document);
            _richTextDirty = true;
            _textEditDirty = true;
            FitTextToContent();
            List<Paragraph> afterParagraphs = _richTextBox.Document.Blocks.SelectMany(EnumerateParagraphs).ToList();
            // The selection is restored only when both indices still exist in the new sequence and
            // keep their order. Otherwise the selection is left where the command put it.
            if (startParagraphIndex >= 0 && endParagraphIndex >= startParagraphIndex && startParagraphIndex < afterParagraphs.Count && endParagraphIndex < afterParagraphs.Count)
            {
                TextPointer restoredStart = PointerAtParagraphTextOffset(afterParagraphs[startParagraphIndex], startParagraphOffset);
                TextPointer restoredEnd = PointerAtParagraphTextOffset(afterParagraphs[endParagraphIndex], endParagraphOffset);
                _richTextBox.Selection.Select(restoredStart, restoredEnd);
            }
            _preserveTextSelectionAcrossFocus = true;
            QueueTextCaretRefresh(false);
            QueueLetterSpacingVisualRefresh();
            return true;
        }

        if (_editingText)
        {
            EndTextEdit();
        }
        FlowDocument formattedDocument = CreateFormattingDocument();
        // Editing commands need a RichTextBox target, so the detached document is hosted in a
        // LayoutOriginRichTextBox that reads Model through the provider.
        LayoutOriginRichTextBox formattingBox = new() { ModelProvider = () => Model, Document = formattedDocument };
        // Without a captured selection, the whole document becomes a list. Otherwise only the
        // captured plain-offset range does.
        TextRange target = formatting is null ? new TextRange(formattedDocument.ContentStart, formattedDocument.ContentEnd) : RangeAtPlainOffsets(formattedDocument, formatting.Start, formatting.Length);
        formattingBox.Selection.Select(target.Start, target.End);
        List<RunFormattingSnapshot> fallbackRunFormatting = CaptureRunFormatting(formattedDocument);
        if (!command.CanExecute(null, formattingBox))
        {
            return false;
        }

        command.Execute(null, formattingBox);
        RestoreRunFormatting(formattedDocument, fallbackRunFormatting);
        ApplyPersistedParagraphSettings(formattedDocument);
        SaveFormattingDocument(formattedDocument);
        RefreshFromModel(reapplyMapping: true);
        // Marker typography is applied to the live box after the refresh has rebuilt its document,
        // not to the saved detached document.
        if (_richTextBox is not null)
        {
            ApplyListMarkerTypography(_richTextBox.Document);
        }
        if (formatting?.WasEditing == true)
        {
            ResumeRichTextEditingAt(formatting.Start, formatting.Length);
        }

        return true;
    }

    private static List<RunFormattingSnapshot> CaptureRunFormatting(FlowDocument document)
    {
        // Paragraphs are indexed in flattened order, the same order RestoreRunFormatting reads
        // back, so a snapshot's index refers to the matching paragraph.
        List<Paragraph> paragraphs = document.Blocks.SelectMany(EnumerateParagraphs).ToList();
        List<RunFormattingSnapshot> snapshots = [];
        for (int paragraphIndex = 0; paragraphIndex < paragraphs.Count; paragraphIndex++)
        {
            Paragraph paragraph = paragraphs[paragraphIndex];
            foreach (Run run in FindRunsForTransform(paragraph.Inlines))
            {
                int start = TextOffsetWithinParagraph(paragraph, run.ContentStart);
                int end = TextOffsetWithinParagraph(paragraph, run.ContentEnd);
                // Offsets are relative to the paragraph, and the length is clamped to at least 0
                // in case the end offset comes before the start.
                int length = Math.Max(0, end - start);
                TextDecorationCollection decorations = [];
                if (run.TextDecorations is not null)
                {
                    foreach (System.Windows.TextDecoration decoration in run.TextDecorations)
                    {
                        // Each decoration is cloned into a new collection, so later changes to the
                        // run's decorations do not alter the snapshot.
                        decorations.Add(decoration.Clone());
                    }
                }

                // The brush is stored as a CloneCurrentValue copy, so the snapshot keeps the
                // colour even if the run's brush is later changed.
                snapshots.Add(new RunFormattingSnapshot(paragraphIndex, start, length, run.FontFamily, run.FontSize, run.FontWeight, run.FontStyle, run.Foreground.CloneCurrentValue(), decorations));
            }
        }

        return snapshots;
    }

    private static void RestoreRunFormatting(FlowDocument document, IReadOnlyList<RunFormattingSnapshot> snapshots)
    {
        List<Paragraph> paragraphs = document.Blocks.SelectMany(EnumerateParagraphs).ToList();
        foreach (RunFormattingSnapshot snapshot in snapshots)
        {
            // Snapshots whose paragraph index no longer exists are skipped rather than applied to
            // the wrong paragraph.
            if (snapshot.ParagraphIndex < 0 || snapshot.ParagraphIndex >= paragraphs.Count)
            {
                continue;
            }

            Paragraph paragraph = paragraphs[snapshot.ParagraphIndex];
            // Example: a snapshot for paragraph 1 with Start 4 and Length 3 formats characters 4
            // to 7 of the second flattened paragraph.
            TextPointer start = PointerAtParagraphTextOffset(paragraph, snapshot.Start);
            TextPointer end = PointerAtParagraphTextOffset(paragraph, snapshot.Start + snapshot.Length);
            TextRange range = new(start, end);
            range.ApplyPropertyValue(TextElement.FontFamilyProperty, snapshot.FontFamily);
            range.ApplyPropertyValue(TextElement.FontSizeProperty, snapshot.FontSize);
            range.ApplyPropertyValue(TextElement.FontWeightProperty, snapshot.FontWeight);
            range.ApplyPropertyValue(TextElement.FontStyleProperty, snapshot.FontStyle);
            range.ApplyPropertyValue(TextElement.ForegroundProperty, snapshot.Foreground);
            range.ApplyPropertyValue(Inline.TextDecorationsProperty, snapshot.Decorations);
        }
    }

    // WPF creates the generated ListMarker run with its own paragraph
    // TextElement.FontSize value. Make that generated run follow the list
    // item's content so a 14 pt body does not keep a default 12 pt marker.
    private void ApplyListMarkerTypography(FlowDocument document)
    {
        foreach (List list in EnumerateLists(document.Blocks))
        {
            // List-level values come from the first non-empty run in the first paragraph of the
            // first item.
            Paragraph? markerSource = list.ListItems.FirstListItem?.Blocks.OfType<Paragraph>().FirstOrDefault();
            Run? visibleSource = markerSource is null
                ? null
                : FindRunsForTransform(markerSource.Inlines).FirstOrDefault(run => !string.IsNullOrEmpty(run.Text));
            if (visibleSource is not null)
            {
                list.SetValue(TextElement.FontFamilyProperty, visibleSource.FontFamily);
                // The size is copied only when it is finite and positive, leaving the inherited
                // size otherwise.
                if (double.IsFinite(visibleSource.FontSize) && visibleSource.FontSize > 0)
                {
                    list.SetValue(TextElement.FontSizeProperty, visibleSource.FontSize);
                }
                list.SetValue(TextElement.FontWeightProperty, visibleSource.FontWeight);
                list.SetValue(TextElement.FontStyleProperty, visibleSource.FontStyle);
                list.SetValue(TextElement.ForegroundProperty, visibleSource.Foreground);
            }

            // Each item then gets values from its own first non-empty run, and items without text
            // keep whatever values they had.
            foreach (ListItem item in list.ListItems)
            {
                Paragraph? itemParagraph = item.Blocks.OfType<Paragraph>().FirstOrDefault();
                Run? itemRun = itemParagraph is null
                    ? null
                    : FindRunsForTransform(itemParagraph.Inlines).FirstOrDefault(run => !string.IsNullOrEmpty(run.Text));
                if (itemRun is null)
                {
                    continue;
                }

                item.SetValue(TextElement.FontFamilyProperty, itemRun.FontFamily);
                if (double.IsFinite(itemRun.FontSize) && itemRun.FontSize > 0)
                {
                    item.SetValue(TextElement.FontSizeProperty, itemRun.FontSize);
                }
                item.SetValue(TextElement.FontWeightProperty, itemRun.FontWeight);
                item.SetValue(TextElement.FontStyleProperty, itemRun.FontStyle);
                item.SetValue(TextElement.ForegroundProperty, itemRun.Foreground);
            }
        }
    }

    private static IEnumerable<List> EnumerateLists(BlockCollection blocks)
    {
        // The search is depth-first, yielding each list before the lists nested in its items.
        // Blocks that are not lists are skipped without descending into them.
        foreach (Block block in blocks)
        {
            if (block is not List list)
            {
                continue;
            }

            yield return list;
            foreach (ListItem item in list.ListItems)
            {
                foreach (List nested in EnumerateLists(item.Blocks))
                {
                    yield return nested;
                }
            }
        }
    }
}
