/*
 * Handles the editor's picture, rich-text and character-formatting commands, plus the font list
 * and legacy-import status that load after startup. The picture handlers find the first selected
 * unlocked image with PNG data, make sure crop mode is active, and then call a preview or commit
 * method on that DesignerItem. Font, size, style and case commands are tried in a fixed order:
 * selected table cells first, then a single text box being edited inline, then the whole text of
 * every selected unlocked text box. In that last step, rich-text boxes are changed through their
 * RTF methods and plain boxes through their model fields. A successful change is followed by
 * thumbnail invalidation, a history record and an inspector refresh. The font-family handlers
 * share _fontFamilySelectionPending and _updatingUi so that a font is applied only once, after the
 * dropdown closes or on Enter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CaldeVio.Rendering;

namespace CaldeVio;

public partial class MainWindow
{
    /// <summary>
    /// The same button both enters crop mode and commits it: the first click starts crop editing
    /// and a later click on the same picture applies the crop.
    /// </summary>
    private void CropPicture_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;

        var imageItem = GetSelectedEditableImage();
        if (imageItem is null)
        {
            StatusText.Text = "Select an unlocked picture to crop.";
            return;
        }

        // A picture already in crop mode is committed here rather than restarted, so a second
        // click never discards the crop adjusted so far.
        if (imageItem.IsCropEditing)
        {
            imageItem.ApplyCropEdit();
            StatusText.Text = "Crop applied.";
            return;
        }

        // BeginCropEdit reports through its return value whether the picture entered crop mode; a
        // false result only changes the status message.
        if (imageItem.BeginCropEdit())
            StatusText.Text = "Crop Mode: drag the black grips; drag inside to reposition. Click Crop again, press Enter, or click away to keep. Esc cancels.";
        else
            StatusText.Text = "This picture cannot enter Crop Mode.";
    }

    /// <summary>
    /// Returns the first selected object that is an image, is not locked and has non-blank PNG
    /// data; other selected objects are ignored, and null is returned when none match.
    /// </summary>
    private DesignerItem? GetSelectedEditableImage() => _selected.FirstOrDefault(x => x.Model.Type == DesignObjectType.Image && !x.Model.Locked && !string.IsNullOrWhiteSpace(x.Model.ImagePngBase64));

    /// <summary>
    /// Short-circuits, so BeginCropEdit is not called again on a picture already in crop mode. The
    /// three preview handlers below call their WhileEditing methods only when this returns true.
    /// </summary>
    private bool EnsureCropMode(DesignerItem imageItem) => imageItem.IsCropEditing || imageItem.BeginCropEdit();

    private void ResetCropPicture_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;

        var imageItem = GetSelectedEditableImage();
        if (imageItem is null) { StatusText.Text = "Select an unlocked picture first."; return; }
        if (!EnsureCropMode(imageItem)) { StatusText.Text = "This picture cannot enter Crop Mode."; return; }

        // This changes only the crop preview. The picture stays in crop mode until
        // CropPicture_Click calls ApplyCropEdit.
        imageItem.ResetCropWhileEditing();
        StatusText.Text = "Crop reset preview. Click Crop again, press Enter, or click away to keep.";
    }

    private void ShowWholePicture_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;

        var imageItem = GetSelectedEditableImage();
        if (imageItem is null) { StatusText.Text = "Select an unlocked picture first."; return; }
        if (!EnsureCropMode(imageItem)) { StatusText.Text = "This picture cannot enter Crop Mode."; return; }

        // Like the reset, this is a preview that is kept only when the crop is later applied.
        imageItem.ShowWholeWhileEditing();
        StatusText.Text = "Whole picture preview. Click Crop again, press Enter, or click away to keep.";
    }

    private void FillFramePicture_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;

        var imageItem = GetSelectedEditableImage();
        if (imageItem is null) { StatusText.Text = "Select an unlocked picture first."; return; }
        if (!EnsureCropMode(imageItem)) { StatusText.Text = "This picture cannot enter Crop Mode."; return; }

        // Same pattern as the other previews: crop mode must already be active or have just been
        // started by EnsureCropMode.
        imageItem.FillFrameWhileEditing();
        StatusText.Text = "Fill frame preview. Click Crop again, press Enter, or click away to keep.";
    }

    private void ResetImageAspect_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;

        // Uses the same filter as GetSelectedEditableImage, written inline. When no picture
        // qualifies, the click does nothing and shows no message.
        var imageItem = _selected.FirstOrDefault(x => x.Model.Type == DesignObjectType.Image && !x.Model.Locked && !string.IsNullOrWhiteSpace(x.Model.ImagePngBase64));
        if (imageItem is null) return;
        try
        {
            // Decodes the stored PNG only to read its pixel size. A decoding failure goes to the
            // catch block, which logs it and leaves the model unchanged.
            var image = ImageHelpers.FromPngBase64(imageItem.Model.ImagePngBase64);
            // A zero-sized image would give no usable ratio, so the frame is left as it is and no
            // message is shown.
            if (image.PixelWidth <= 0 || image.PixelHeight <= 0) return;
            // One minus both crop fractions is the visible share of the source, floored at 0.02 so
            // that crops adding up to 1 or more still give a positive size. Example: 2000 px wide,
            // CropLeft 0.1 and CropRight 0.15 gives 2000 × 0.75 = 1500 px.
            var sourceW = image.PixelWidth * Math.Max(0.02, 1 - imageItem.Model.CropLeft - imageItem.Model.CropRight);
            var sourceH = image.PixelHeight * Math.Max(0.02, 1 - imageItem.Model.CropTop - imageItem.Model.CropBottom);
            // The divisor is at least 1 px, so the division cannot be by zero. Example: 1500 px
            // visible width over 1000 px visible height gives a ratio of 1.5.
            var ratio = sourceW / Math.Max(1, sourceH);
            // Landscape or square crops keep the frame width and recompute the height; portrait
            // crops keep the height and recompute the width. Example: WidthMm 90 with ratio 1.5
            // gives HeightMm 60; HeightMm 80 with ratio 0.5 gives WidthMm 40.
            if (ratio >= 1) imageItem.Model.HeightMm = imageItem.Model.WidthMm / ratio;
            else imageItem.Model.WidthMm = imageItem.Model.HeightMm * ratio;
            // The fit mode is set to Fit whatever it was before, along with the new frame size.
            imageItem.Model.ImageFit = ImageFitMode.Fit;
            imageItem.RefreshFromModel(false);
            // These are the same follow-up calls used after other successful edits here:
            // thumbnail, inspector and undo history.
            InvalidateCurrentThumbnail();
            UpdateInspector();
            RecordHistory();
            StatusText.Text = "Picture proportions restored.";
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Restore picture proportions", ex);
            StatusText.Text = "Picture proportions could not be restored.";
        }
    }

    /// <summary>
    /// Picks the first unlocked text box in the selection. The editing-permission check happens
    /// inside EditRichTextItem.
    /// </summary>
    private void RichText_Click(object sender, RoutedEventArgs e)
    {
        var item = _selected.FirstOrDefault(x => x.Model.Type == DesignObjectType.Text && !x.Model.Locked);
        if (item is null) { StatusText.Text = "Select an unlocked text box first."; return; }
        EditRichTextItem(item);
    }

    /// <summary>
    /// Re-checks the type and lock itself, so it is safe to call with any DesignerItem and not only
    /// with the one RichText_Click found.
    /// </summary>
    private void EditRichTextItem(DesignerItem item)
    {
        if (!RequireEditing()) return;
        if (item.Model.Type != DesignObjectType.Text || item.Model.Locked) return;
        // Ends inline editing and copies the visual into the model before the dialog reads
        // item.Model, so the dialog starts from the latest typed text.
        item.EndTextEdit();
        item.SyncModelFromVisual();
        var dlg = new RichTextEditorDialog(item.Model) { Owner = this };
        // A cancelled or closed dialog leaves the model untouched. RequireEditing is checked again
        // after the modal dialog returns, so the result is dropped if editing is no longer allowed
        // at that point.
        if (dlg.ShowDialog() != true || !RequireEditing()) return;
        // All four dialog outputs are written together, so the plain text, RTF, decorations and
        // paragraph metrics describe the same content.
        item.Model.Text = dlg.PlainText;
        item.Model.RichTextRtfBase64 = dlg.RtfBase64;
        item.Model.RichTextDecorations = dlg.Decorations;
        item.Model.RichTextParagraphMetrics = dlg.ParagraphMetrics;
        // OriginalFontFamily is cleared here, as the whole-box font path in
        // ApplyFontFamilyToSelection also does.
        item.Model.OriginalFontFamily = null;
        item.RefreshFromModel(true);
        InvalidateCurrentThumbnail();
        UpdateInspector();
        RecordHistory();
        StatusText.Text = "Rich text formatting applied.";
    }

    /// <summary>
    /// Runs two stages, each in its own try block, so a failure while loading fonts still lets the
    /// import status load. Each stage checks the lifetime cancellation after its await and before
    /// touching any control.
    /// </summary>
    private async Task CompleteDeferredStartupWorkAsync()
    {
        // Let the main window and the first page preview paint before enumerating
        // printers, fonts, or checking Publisher interop. These are non-essential
        // for the first render but can otherwise compete with it.
        try
        {
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            // The window may already be closing by the time the idle yield resumes, and then no
            // further startup work is done.
            if (_lifetimeCancellation.IsCancellationRequested) return;

            PopulatePrinterList(force: false);
            // The combo text is read before the await so the font shown to the user can be put
            // back after ItemsSource is replaced.
            var currentFont = FontFamilyCombo.Text;
            // Enumerates installed font families on a pool thread. Names are de-duplicated
            // case-insensitively and sorted by the current culture, so "Arial" and "arial" become
            // one entry.
            var fonts = await Task.Run(() => Fonts.SystemFontFamilies
                .Select(f => f.Source)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray());

            if (!_lifetimeCancellation.IsCancellationRequested)
            {
                // While _updatingUi is true, the font combo handlers return early, so filling the
                // list does not apply a font to the selection. The previous value is restored
                // rather than reset to false, so an outer update stays guarded.
                var wasUpdating = _updatingUi;
                _updatingUi = true;
                try
                {
                    FontFamilyCombo.ItemsSource = fonts;
                    // An empty or whitespace combo text falls back to "Segoe UI".
                    FontFamilyCombo.Text = string.IsNullOrWhiteSpace(currentFont) ? "Segoe UI" : currentFont;
                }
                finally { _updatingUi = wasUpdating; }
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Deferred font catalogue", ex);
        }

        try
        {
            // The availability check runs off the UI thread, and only the resulting text is posted
            // back to the status control.
            var pubStatus = await Task.Run(LegacyPubImportService.AvailabilityText);
            if (!_lifetimeCancellation.IsCancellationRequested) PubImportStatusText.Text = pubStatus;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Deferred Publisher availability", ex);
            // On failure, a fallback message replaces the status, but only while the window is
            // still alive.
            if (!_lifetimeCancellation.IsCancellationRequested)
                PubImportStatusText.Text = "Publisher import availability will be checked when you choose a .pub file.";
        }
    }

    /// <summary>
    /// A synchronous version of the deferred font catalogue that runs on the calling thread. It
    /// uses the same filtering, de-duplication and ordering, and the same _updatingUi guard and
    /// "Segoe UI" fallback.
    /// </summary>
    private void PopulateFonts()
    {
        var current = FontFamilyCombo.Text;
        var all = Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var wasUpdating = _updatingUi;
        _updatingUi = true;
        try
        {
            FontFamilyCombo.ItemsSource = all;
            FontFamilyCombo.Text = !string.IsNullOrWhiteSpace(current) ? current : "Segoe UI";
        }
        finally { _updatingUi = wasUpdating; }
    }

    private void RefreshFonts_Click(object sender, RoutedEventArgs e)
    {
        PopulateFonts();
        StatusText.Text = "Font list refreshed from fonts installed for the current Windows user.";
    }

    /// <summary>
    /// Runs at mouse-down, before the clicked control takes focus. It walks up from the original
    /// source to the nearest ComboBox and forwards only when that combo is one of the six
    /// text-formatting combos.
    /// </summary>
    private void CaptureTextFormattingBeforeControlFocus(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
            return;

        var combo = FindVisualAncestor<ComboBox>(source);
        if (combo is null)
            return;

        if (combo == FontFamilyCombo || combo == FontSizeCombo || combo == LetterSpacingCombo || combo == LineSpacingCombo || combo == ParagraphBeforeCombo || combo == ParagraphAfterCombo)
            TextFormattingControl_PreviewMouseDown(combo, e);
    }

    /// <summary>
    /// Fills the font list on demand if it still holds one item or none, for example when deferred
    /// startup has not finished. It then prepares inline formatting for a single text box in inline
    /// editing, before the combo takes focus.
    /// </summary>
    private void TextFormattingControl_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ReferenceEquals(sender, FontFamilyCombo) && (FontFamilyCombo.ItemsSource is null || FontFamilyCombo.Items.Count <= 1))
            PopulateFonts();

        if (_selected.Count != 1)
            return;

        var item = _selected.First();
        if (item.Model.Type == DesignObjectType.Text && !item.Model.Locked && item.IsTextEditing)
            item.PrepareInlineTextFormatting();
    }

    /// <summary>
    /// Returns true only when exactly one unlocked text box is selected and the action reports a
    /// change. A false result lets callers fall through to their whole-text path.
    /// </summary>
    private bool TryApplySingleTextFormatting(Func<DesignerItem, bool> action, string status)
    {
        if (!RequireEditing()) return false;
        if (_selected.Count != 1)
            return false;

        var item = _selected.First();
        if (item.Model.Type != DesignObjectType.Text || item.Model.Locked)
            return false;

        // Prepares inline formatting when no earlier mouse-down did so, as can happen on a
        // keyboard path.
        if (item.IsTextEditing && !item.HasPreparedInlineTextFormatting)
            item.PrepareInlineTextFormatting();

        if (!action(item))
            return false;

        // The visual is copied into the model only after the action succeeded, and the history
        // entry follows that copy.
        item.SyncModelFromVisual();
        InvalidateCurrentThumbnail();
        UpdateInspector();
        RecordHistory();
        StatusText.Text = status;
        return true;
    }

    /// <summary>
    /// A lazy iterator: EndTextEdit runs on each item only as enumeration reaches it. Callers call
    /// ToList first, so every inline edit has ended before any style is read.
    /// </summary>
    private IEnumerable<DesignerItem> SelectedTextItems()
    {
        foreach (var item in _selected.Where(x => x.Model.Type == DesignObjectType.Text && !x.Model.Locked))
        {
            item.EndTextEdit();
            yield return item;
        }
    }

    /// <summary>
    /// A selection change from code (with _updatingUi set) or with nothing selected is ignored.
    /// </summary>
    private void FontFamilyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingUi || _selected.Count == 0) return;

        // Keep the inline text preparation in place while the dropdown is open.
        // Mouse clicks and keyboard movement can both move the real caret, so
        // restore the prepared selection immediately and then defer the actual
        // formatting until the user chooses an item.
        if (FontFamilyCombo.IsDropDownOpen)
        {
            _fontFamilySelectionPending = true;
            if (_selected.Count == 1)
                _selected.First().RestorePreparedInlineTextSelection(focusEditor: false);
            return;
        }

        // A chosen list item takes precedence, and the typed combo text is used when nothing is
        // selected.
        var font = FontFamilyCombo.SelectedItem?.ToString() ?? FontFamilyCombo.Text;
        ApplyFontFamilyToSelection(font);
    }

    /// <summary>
    /// Applies a typed font name when focus leaves the combo.
    /// </summary>
    private void FontFamilyCombo_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (_updatingUi || _selected.Count == 0) return;

        // Never let focus being transferred to the dropdown list overwrite the
        // text model.
        if (FontFamilyCombo.IsDropDownOpen || _fontFamilySelectionPending)
            return;

        ApplyFontFamilyToSelection(FontFamilyCombo.Text);
    }

    private void FontFamilyCombo_DropDownOpened(object sender, EventArgs e)
    {
        // The pending flag is cleared each time the dropdown opens, so a choice left over from an
        // earlier session cannot be applied on close.
        _fontFamilySelectionPending = false;
        if (_selected.Count != 1) return;
        var item = _selected.First();
        // Only a single unlocked text box in inline editing needs its selection kept while the
        // list is open.
        if (item.Model.Type != DesignObjectType.Text || item.Model.Locked || !item.IsTextEditing) return;

        if (!item.HasPreparedInlineTextFormatting)
            item.PrepareInlineTextFormatting();

        // Some editing commands can leave the selection at the beginning after
        // the visual tree changes. Re-apply the prepared selection once the
        // popup is open, so the first displayed font shows the formatting that
        // will be replaced if the user chooses another font.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            item.RestorePreparedInlineTextSelection(focusEditor: false);
        }));
    }

    private void FontFamilyCombo_DropDownClosed(object sender, EventArgs e)
    {
        // Closing the dropdown applies a font only when a selection change or Enter flagged one
        // while it was open. Any other close clears the flag and changes nothing.
        if (_updatingUi || !_fontFamilySelectionPending || _selected.Count == 0)
        {
            _fontFamilySelectionPending = false;
            return;
        }

        // The flag is cleared before applying, so a focus change during the apply cannot see it
        // still set.
        _fontFamilySelectionPending = false;
        var font = FontFamilyCombo.SelectedItem?.ToString() ?? FontFamilyCombo.Text;
        ApplyFontFamilyToSelection(font);
    }

    /// <summary>
    /// Only Enter is handled. With the dropdown closed, the typed name is applied and the key is
    /// marked handled.
    /// </summary>
    private void FontFamilyCombo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || _updatingUi || _selected.Count == 0) return;

        // While the dropdown is open, ENTER may arrive before ComboBox publishes
        // SelectionChanged. Defer until the popup closes in that case.
        if (FontFamilyCombo.IsDropDownOpen)
        {
            _fontFamilySelectionPending = true;
            return;
        }

        ApplyFontFamilyToSelection(FontFamilyCombo.Text);
        e.Handled = true;
    }

    /// <summary>
    /// Empty or whitespace names are ignored, and surrounding spaces are trimmed before use.
    /// </summary>
    private void ApplyFontFamilyToSelection(string font)
    {
        if (!RequireEditing()) return;
        if (string.IsNullOrWhiteSpace(font)) return;
        var chosenFont = font.Trim();

        // If the pointer has focus over a table, formatting changes the selected
        // cells even if an object elsewhere still has keyboard focus.
        if (TryFormatTableCells(c => c.FontFamily = chosenFont))
            return;

        // Reached when no table cells took the change. A single text box that is being edited
        // inline, or whose own method accepts the font, is changed here with its own status
        // message.
        if (TryApplySingleTextFormatting(item => item.TryApplyTextFontFamily(chosenFont), "Font applied to the selected text."))
            return;

        // Whole-box path for several selected boxes, or when the single-box action reported no
        // change.
        var changed = false;
        foreach (var item in _selected.Where(x => x.Model.Type == DesignObjectType.Text && !x.Model.Locked))
        {
            item.EndTextEdit();
            // A box already in this font (compared case-insensitively, so "arial" equals "Arial")
            // is skipped, unless it has an OriginalFontFamily or rich text; those always go
            // through.
            if (!item.Model.FontFamily.Equals(chosenFont, StringComparison.OrdinalIgnoreCase) || item.Model.OriginalFontFamily != null || !string.IsNullOrWhiteSpace(item.Model.RichTextRtfBase64))
            {
                // Rich-text boxes change through their RTF method, whose result feeds changed.
                // Their model FontFamily is not set directly.
                if (!string.IsNullOrWhiteSpace(item.Model.RichTextRtfBase64))
                {
                    changed |= item.TryApplyWholeTextFontFamily(chosenFont);
                    continue;
                }

                item.Model.FontFamily = chosenFont;
                // Setting a font directly clears OriginalFontFamily, as the rich-text dialog does.
                item.Model.OriginalFontFamily = null;
                item.RefreshFromModel(true);
                changed = true;
            }
        }

        // When no box changed, no history entry is recorded and nothing is refreshed.
        if (changed)
        {
            InvalidateCurrentThumbnail();
            RecordHistory();
            UpdateInspector();
        }
    }

    private void FontSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingUi || _selected.Count == 0) return;

        // Preset sizes come as ComboBoxItem content, and a typed size comes from the combo text. A
        // null content becomes an empty string, which fails parsing.
        var text = FontSizeCombo.SelectedItem is ComboBoxItem item
            ? item.Content?.ToString() ?? ""
            : FontSizeCombo.Text;

        ApplyFontSizeToSelection(text);
    }

    private void FontSizeCombo_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (_updatingUi || _selected.Count == 0) return;
        // While the list is open, SelectionChanged applies the choice, so losing focus to the list
        // applies nothing.
        if (FontSizeCombo.IsDropDownOpen) return;
        ApplyFontSizeToSelection(FontSizeCombo.Text);
    }

    private void FontSizeCombo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || _updatingUi || _selected.Count == 0) return;
        ApplyFontSizeToSelection(FontSizeCombo.Text);
        e.Handled = true;
    }

    private void ApplyFontSizeToSelection(string text)
    {
        if (!RequireEditing()) return;
        // Text that Units.TryNumber cannot parse is ignored. Sizes are clamped to 3 to 400 points,
        // so "500" becomes 400 and "1" becomes 3.
        if (!Units.TryNumber(text, out var size)) return;
        size = Math.Clamp(size, 3, 400);

        if (TryFormatTableCells(c => c.FontSizePt = size))
            return;

        if (TryApplySingleTextFormatting(item => item.TryApplyTextFontSize(size), "Font size applied to the selected text."))
            return;

        var changed = false;
        foreach (var item in _selected.Where(x => x.Model.Type == DesignObjectType.Text && !x.Model.Locked))
        {
            item.EndTextEdit();
            if (!string.IsNullOrWhiteSpace(item.Model.RichTextRtfBase64))
            {
                changed |= item.TryApplyWholeTextFontSize(size);
                continue;
            }

            // Sizes within 0.0001 points count as equal, so reapplying the current size records no
            // history.
            if (!(Math.Abs(item.Model.FontSizePt - size) < 0.0001))
            {
                item.Model.FontSizePt = size;
                item.RefreshFromModel(true);
                changed = true;
            }
        }

        if (changed)
        {
            InvalidateCurrentThumbnail();
            RecordHistory();
            UpdateInspector();
        }
    }

    private void Bold_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;

        // Table cells take the toggle first, and TryToggleTableStyle receives both a reader and a
        // setter for the bold flag.
        if (TryToggleTableStyle(c => c.Bold, (c, enabled) => c.Bold = enabled))
            return;

        if (TryApplySingleTextFormatting(item => item.TryToggleTextBold(), "Bold formatting applied to the selected text."))
            return;

        var items = SelectedTextItems().ToList();
        if (items.Count == 0) return;
        // Bold is turned on unless every box is already bold. Example: two boxes with one bold
        // gives enabled = true, so both become bold; a second click then clears both.
        var enabled = !items.All(x => x.GetWholeTextStyles().Bold);
        foreach (var item in items)
        {
            if (!string.IsNullOrWhiteSpace(item.Model.RichTextRtfBase64))
                item.TryApplyWholeTextBold(enabled);
            else
            {
                item.Model.Bold = enabled;
                item.RefreshFromModel(true);
            }
        }
        // Once at least one box was found, the follow-up calls run even if a rich-text method
        // reported no change.
        InvalidateCurrentThumbnail();
        RecordHistory();
        UpdateInspector();
    }

    private void Italic_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;

        // Same toggle pattern as Bold_Click, for italic.
        if (TryToggleTableStyle(c => c.Italic, (c, enabled) => c.Italic = enabled))
            return;

        if (TryApplySingleTextFormatting(item => item.TryToggleTextItalic(), "Italic formatting applied to the selected text."))
            return;

        var items = SelectedTextItems().ToList();
        if (items.Count == 0) return;
        // Italic is turned on unless every collected box already reports it for its whole text.
        var enabled = !items.All(x => x.GetWholeTextStyles().Italic);
        foreach (var item in items)
        {
            if (!string.IsNullOrWhiteSpace(item.Model.RichTextRtfBase64))
                item.TryApplyWholeTextItalic(enabled);
            else
            {
                item.Model.Italic = enabled;
                item.RefreshFromModel(true);
            }
        }
        InvalidateCurrentThumbnail();
        RecordHistory();
        UpdateInspector();
    }

    private void Underline_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;

        // Same toggle pattern, for underline.
        if (TryToggleTableStyle(c => c.Underline, (c, enabled) => c.Underline = enabled))
            return;

        if (TryApplySingleTextFormatting(item => item.TryToggleTextUnderline(), "Underline formatting applied to the selected text."))
            return;

        var items = SelectedTextItems().ToList();
        if (items.Count == 0) return;
        // Mixed underline states resolve to turning underline on for all boxes.
        var enabled = !items.All(x => x.GetWholeTextStyles().Underline);
        foreach (var item in items)
        {
            if (!string.IsNullOrWhiteSpace(item.Model.RichTextRtfBase64))
                item.TryApplyWholeTextUnderline(enabled);
            else
            {
                item.Model.Underline = enabled;
                item.RefreshFromModel(true);
            }
        }
        InvalidateCurrentThumbnail();
        RecordHistory();
        UpdateInspector();
    }

    private void Strikethrough_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;

        // Same toggle pattern, for strikethrough.
        if (TryToggleTableStyle(c => c.Strikethrough, (c, enabled) => c.Strikethrough = enabled))
            return;

        if (TryApplySingleTextFormatting(item => item.TryToggleTextStrikethrough(), "Strikethrough formatting applied to the selected text."))
            return;

        var items = SelectedTextItems().ToList();
        if (items.Count == 0) return;
        // Strikethrough is cleared only when every box already has it on its whole text.
        var enabled = !items.All(x => x.GetWholeTextStyles().Strikethrough);
        foreach (var item in items)
        {
            if (!string.IsNullOrWhiteSpace(item.Model.RichTextRtfBase64))
                item.TryApplyWholeTextStrikethrough(enabled);
            else
            {
                item.Model.Strikethrough = enabled;
                item.RefreshFromModel(true);
            }
        }
        InvalidateCurrentThumbnail();
        RecordHistory();
        UpdateInspector();
    }

    private void AdvancedText_Click(object sender, RoutedEventArgs e)
    {
        // Each click flips the popup between open and closed.
        AdvancedTextPopup.IsOpen = !AdvancedTextPopup.IsOpen;
    }

    private void IncreaseFont_Click(object sender, RoutedEventArgs e)
    {
        // Grows the selected text by 2 points per click, within the 3 to 400 point range.
        ChangeSelectedFontSize(2);
    }

    private void DecreaseFont_Click(object sender, RoutedEventArgs e)
    {
        // Shrinks the selected text by 2 points per click, stopping at 3 points.
        ChangeSelectedFontSize(-2);
    }

    private void ChangeSelectedFontSize(double delta)
    {
        if (!RequireEditing()) return;

        // Each table cell is clamped separately, so cells at 399 and 12 points become 400 and 14.
        if (TryFormatTableCells(c => c.FontSizePt = Math.Clamp(c.FontSizePt + delta, 3, 400)))
            return;

        if (TryApplySingleTextFormatting(item => item.TryChangeTextFontSize(delta), "Font size changed for the selected text."))
            return;

        var items = SelectedTextItems().ToList();
        if (items.Count == 0) return;
        foreach (var item in items)
        {
            if (!string.IsNullOrWhiteSpace(item.Model.RichTextRtfBase64))
                item.TryChangeWholeTextFontSize(delta);
            else
            {
                // Plain boxes are clamped to 3 to 400 points. Example: 4 points with delta -2
                // gives 3, and the next click stays at 3.
                item.Model.FontSizePt = Math.Clamp(item.Model.FontSizePt + delta, 3, 400);
                item.RefreshFromModel(true);
            }
        }
        // The size combo shows the first box's model size with at most two decimals, so 12.5 is
        // shown as "12.5" and 14 as "14".
        FontSizeCombo.Text = items[0].Model.FontSizePt.ToString("0.##");
        InvalidateCurrentThumbnail();
        RecordHistory();
        UpdateInspector();
    }

    private void TextCaseMenu_Click(object sender, RoutedEventArgs e)
    {
        // A single text box in inline editing gets its formatting prepared before the menu opens,
        // and its selection is restored once the menu appears.
        DesignerItem? activeText = null;
        if (_selected.Count == 1)
        {
            var item = _selected.First();
            if (item.Model.Type == DesignObjectType.Text && !item.Model.Locked && item.IsTextEditing)
            {
                if (!item.HasPreparedInlineTextFormatting)
                    item.PrepareInlineTextFormatting();
                activeText = item;
            }
        }

        // The menu is rebuilt on each click and placed below the clicked button. A sender that is
        // not a Button gives a null target.
        var menu = new ContextMenu { PlacementTarget = sender as Button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Opened += (_, _) =>
        {
            if (activeText is not null)
                activeText.RestorePreparedInlineTextSelection(focusEditor: false);
        };

        // Each entry's Tag holds the mode key that TextCase_Click reads. Every entry shares that
        // one click handler.
        void AddCaseMenuItem(string header, string mode)
        {
            var item = new MenuItem { Header = header };
            item.Click += TextCase_Click;
            item.Tag = mode;
            menu.Items.Add(item);
        }

        AddCaseMenuItem("Sentence case", "sentence");
        AddCaseMenuItem("lowercase", "lower");
        AddCaseMenuItem("UPPERCASE", "upper");
        AddCaseMenuItem("Capitalize Each Word", "title");
        AddCaseMenuItem("Toggle Case", "toggle");
        menu.IsOpen = true;
    }

    private void TextCase_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        // Menu items without a string Tag are ignored.
        if (sender is not MenuItem menuItem || menuItem.Tag is not string mode) return;
        if (TryApplySingleTextFormatting(item => item.TryApplyTextCase(mode), "Case changed for the selected text."))
            return;

        // If the single-box path made no change and any selected box is still being edited inline,
        // nothing is changed.
        if (_selected.Any(item => item.IsTextEditing))
            return;

        var changed = false;
        // Each unlocked text box is transformed whole. "sentence" and any unrecognised mode use
        // SentenceCase. Title case lowercases first, because ToTitleCase leaves all-capital words
        // as they are, so "HELLO world" becomes "Hello World". Toggle turns "Abc" into "aBC".
        foreach (var item in _selected.Where(x => x.Model.Type == DesignObjectType.Text && !x.Model.Locked))
            changed |= item.TryTransformWholeText(text => ChangeTextCase(text, mode));

        if (changed)
        {
            InvalidateCurrentThumbnail();
            RecordHistory();
            UpdateInspector();
        }
    }

    /// <summary>Changes the case of text: lower, upper, title, toggle, or sentence for anything else.</summary>
    internal static string ChangeTextCase(string text, string mode) => mode switch
    {
        "lower" => text.ToLower(),
        "upper" => text.ToUpper(),
        "title" => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLower()),
        "toggle" => new string(text.Select(ch => char.IsLower(ch) ? char.ToUpper(ch) : char.ToLower(ch)).ToArray()),
        _ => SentenceCase(text)
    };

    /// <summary>
    /// Lowercases the whole text and capitalises only the first letter, skipping any leading digits
    /// or punctuation. Example: "3 APPLES. GREEN" becomes "3 Apples. green". Text with no letters
    /// comes back lowercased, and null or empty text comes back unchanged.
    /// </summary>
    private static string SentenceCase(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var lower = text.ToLower();
        for (var i = 0; i < lower.Length; i++)
        {
            if (char.IsLetter(lower[i]))
                return lower[..i] + char.ToUpper(lower[i]) + lower[(i + 1)..];
        }
        return lower;
    }
}
