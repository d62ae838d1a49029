/*
 * Handles the text ribbon's list, alignment and spacing commands, and refills the object inspector
 * from the current selection. Each command first checks RequireEditing. The spacing commands also
 * skip while _updatingUi is set, because UpdateInspector sets that flag while writing into the
 * same combos. Where offered, a single-item path through TryApplySingleTextFormatting runs first.
 * Otherwise the change goes to every unlocked text item in the selection. When anything changed,
 * the thumbnail is invalidated, one history step is recorded and the inspector is refreshed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CaldeVio;

public partial class MainWindow
{
    private void Bullets_Click(object sender, RoutedEventArgs e) => ToggleNativeList(false);
    private void Numbering_Click(object sender, RoutedEventArgs e) => ToggleNativeList(true);

    private void ToggleNativeList(bool numbered)
    {
        // Returns when editing is refused or nothing is selected; locked and non-text objects are
        // filtered out next.
        if (!RequireEditing() || _selected.Count == 0) return;
        var textItems = _selected.Where(x => x.Model.Type == DesignObjectType.Text && !x.Model.Locked).ToArray();
        bool changed = false;
        foreach (DesignerItem item in textItems)
        {
            // Unlike the text colour menu, this prepares inline formatting on every call for items
            // in editing mode, even if it was already prepared.
            if (item.IsTextEditing) item.PrepareInlineTextFormatting();
            // The non-short-circuit |= makes every item toggle even after one has reported a
            // change, and a single history entry covers them all.
            changed |= item.TryToggleList(numbered);
        }

        if (changed)
        {
            InvalidateCurrentThumbnail();
            RecordHistory();
            UpdateInspector();
            StatusText.Text = numbered ? "Numbered list applied." : "Bulleted list applied.";
        }
    }

    /// <summary>
    /// True when the line, after leading whitespace, starts with one or more digits followed
    /// directly by ". ". "  12. Item" finds index 2 and "12" is all digits, so it is true. ". x"
    /// finds index 0, so it is false. "1.5 kg" has no ". ", so it is false. "Step 3. Go" is false
    /// because "Step 3" is not all digits.
    /// </summary>
    private static bool HasNumberPrefix(string line)
    {
        string trimmed = line.TrimStart();
        int index = trimmed.IndexOf(". ", StringComparison.Ordinal);
        return index > 0 && trimmed[..index].All(char.IsDigit);
    }

    private static string RemoveNumberPrefix(string line)
    {
        // Slices off the leading whitespace so it can be restored after the prefix is dropped: "
        // 3. Apples" keeps "  " and becomes "  Apples". Lines without a valid prefix come back
        // unchanged.
        string indent = line[..^line.TrimStart().Length];
        string trimmed = line.TrimStart();
        int index = trimmed.IndexOf(". ", StringComparison.Ordinal);
        if (index > 0 && trimmed[..index].All(char.IsDigit)) trimmed = trimmed[(index + 2)..];
        return indent + trimmed;
    }

    private void TextAlign_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the alignment string that is handed to every formatting call
        // below.
        if (!RequireEditing() || sender is not System.Windows.Controls.Button { Tag: string align }) return;
        // Selected table cells take priority; when that path handles the click, nothing else is
        // aligned.
        if (TryFormatTableCells(cell => cell.Alignment = align)) return;

        // When the single-item path handles the click, it supplies the status message and the loop
        // below is skipped.
        if (TryApplySingleTextFormatting(item => item.TryApplyTextAlignment(align), "Paragraph alignment applied.")) return;
        bool changedPage = false;
        foreach (DesignerItem item in SelectedTextItems().ToList())
        {
            // Items holding rich text are aligned as a whole and count as changed only if that
            // call reports a change. Plain items get the model field set and a refresh, and always
            // count as changed.
            if (!string.IsNullOrWhiteSpace(item.Model.RichTextRtfBase64))
            {
                changedPage |= item.TryApplyWholeTextAlignment(align);
            }
            else
            {
                item.Model.TextAlignment = align;
                item.RefreshFromModel(true);
                changedPage = true;
            }
        }
        if (changedPage)
        {
            InvalidateCurrentThumbnail();
            RecordHistory();
            UpdateInspector();
        }
    }

    /// <summary>
    /// Takes the chosen dropdown item's content, or the typed text when there is no selected
    /// ComboBoxItem, so both picking and typing reach Units.TryNumber.
    /// </summary>
    private static string ComboValue(System.Windows.Controls.ComboBox combo)
        => (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? combo.Text;

    private void LineSpacingCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplyLineSpacingFromControl();

    private void LetterSpacingCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplyLetterSpacingFromControl();

    private void ParagraphBeforeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplyParagraphBeforeFromControl();

    private void ParagraphAfterCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplyParagraphAfterFromControl();

    private void SpacingCombo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter in a closed combo applies the value and is marked handled; other keys, and
        // Enter while the dropdown is open, pass through.
        if (e.Key != System.Windows.Input.Key.Enter || sender is not System.Windows.Controls.ComboBox { IsDropDownOpen: false }) return;
        if (ReferenceEquals(sender, LineSpacingCombo)) ApplyLineSpacingFromControl();
        else if (ReferenceEquals(sender, LetterSpacingCombo)) ApplyLetterSpacingFromControl();
        else if (ReferenceEquals(sender, ParagraphBeforeCombo)) ApplyParagraphBeforeFromControl();
        else if (ReferenceEquals(sender, ParagraphAfterCombo)) ApplyParagraphAfterFromControl();
        e.Handled = true;
    }

    private void ApplyLineSpacingFromControl()
    {
        // Text that is not a number is ignored without any message.
        if (!RequireEditing() || _updatingUi || _selected.Count == 0 || !Units.TryNumber(ComboValue(LineSpacingCombo), out double multiple)) return;
        // Multiples are clamped to 0.8–4.0, so "5" applies 4 and "0.5" applies 0.8.
        multiple = Math.Clamp(multiple, 0.8, 4.0);
        if (TryApplySingleTextFormatting(item => item.TryApplyLineSpacing(multiple), $"Line spacing set to {multiple:0.##}.")) return;
        bool changed = false;
        foreach (DesignerItem item in _selected.Where(v => v.Model.Type == DesignObjectType.Text && !v.Model.Locked))
            changed |= item.TryApplyLineSpacing(multiple);
        if (changed)
        {
            InvalidateCurrentThumbnail();
            UpdateInspector();
            RecordHistory();
            StatusText.Text = $"Line spacing set to {multiple:0.##}.";
        }
    }

    private void ApplyLetterSpacingFromControl()
    {
        if (!RequireEditing() || _updatingUi || _selected.Count == 0 || !Units.TryNumber(ComboValue(LetterSpacingCombo), out double value)) return;
        value = Math.Clamp(value, -5.0, 20.0);
        // A value of zero (within 0.0001) skips the check below, so spacing can always be reset to
        // 0, even on items that cannot take custom spacing.
        if (Math.Abs(value) >= 0.0001)
        {
            // Any unlocked selected text item with an unsupported reason blocks the whole change.
            // Its reason is shown, and the inspector is refreshed from the models.
            DesignerItem? unsupported = _selected.FirstOrDefault(v => v.Model.Type == DesignObjectType.Text && !v.Model.Locked && v.CustomTextLayoutUnsupportedReason is not null);
            if (unsupported is not null)
            {
                StatusText.Text = unsupported.CustomTextLayoutUnsupportedReason!;
                UpdateInspector();
                return;
            }
        }
        bool changed = false;
        // There is no single-item path here; each unlocked text item gets the clamped value, which
        // lies between -5 and 20 pt.
        foreach (DesignerItem item in _selected.Where(v => v.Model.Type == DesignObjectType.Text && !v.Model.Locked).ToList())
            changed |= item.TryApplyLetterSpacing(value);
        if (changed)
        {
            InvalidateCurrentThumbnail();
            UpdateInspector();
            RecordHistory();
            StatusText.Text = $"Letter spacing set to {value:0.##} pt.";
        }
    }

    private void ApplyParagraphBeforeFromControl()
    {
        if (!RequireEditing() || _updatingUi || _selected.Count == 0 || !Units.TryNumber(ComboValue(ParagraphBeforeCombo), out double points)) return;
        // Clamped to 0–500 pt. Only the before value is passed, with null in the after slot.
        points = Math.Clamp(points, 0, 500);
        if (TryApplySingleTextFormatting(item => item.TryApplyParagraphSpacing(points, null), $"Paragraph spacing before set to {points:0.##} pt.")) return;
        bool changed = false;
        foreach (DesignerItem item in _selected.Where(v => v.Model.Type == DesignObjectType.Text && !v.Model.Locked))
            changed |= item.TryApplyParagraphSpacing(points, null);
        if (changed)
        {
            InvalidateCurrentThumbnail();
            UpdateInspector();
            RecordHistory();
            StatusText.Text = $"Paragraph spacing before set to {points:0.##} pt.";
        }
    }

    private void ApplyParagraphAfterFromControl()
    {
        if (!RequireEditing() || _updatingUi || _selected.Count == 0 || !Units.TryNumber(ComboValue(ParagraphAfterCombo), out double points)) return;
        points = Math.Clamp(points, 0, 500);
        // Mirrors the before handler: the value goes in the second argument and null in the first.
        if (TryApplySingleTextFormatting(item => item.TryApplyParagraphSpacing(null, points), $"Paragraph spacing after set to {points:0.##} pt.")) return;
        bool changed = false;
        foreach (DesignerItem item in _selected.Where(v => v.Model.Type == DesignObjectType.Text && !v.Model.Locked))
            changed |= item.TryApplyParagraphSpacing(null, points);
        if (changed)
        {
            InvalidateCurrentThumbnail();
            UpdateInspector();
            RecordHistory();
            StatusText.Text = $"Paragraph spacing after set to {points:0.##} pt.";
        }
    }

    /// <summary>
    /// Table tools and the multi-selection overlay are refreshed before _updatingUi is raised, so
    /// they run with the flag clear.
    /// </summary>
    private void UpdateInspector()
    {
        RefreshTableTools();
        UpdateMultiSelectionOverlay();
        // While this is true, the spacing handlers ignore the selection changes raised by the
        // writes below. The finally block clears the flag and refreshes the colour inspector, even
        // after the early returns.
        _updatingUi = true;
        try
        {
            if (_selected.Count == 0)
            {
                ObjectTitleText.Text = "Nothing selected";
                ObjectHintText.Text = "Select an object on the page to edit its exact position, size and appearance.";
                ObjectPropertiesPanel.IsEnabled = false;
                SelectionInfoText.Text = "No selection";
                return;
            }
            SelectionInfoText.Text = _selected.Count == 1 ? _selected.First().Model.DisplayName : $"{_selected.Count} objects selected";
            // With several objects selected, the properties panel is disabled; exact geometry is
            // edited only for a single object.
            if (_selected.Count > 1)
            {
                ObjectTitleText.Text = $"{_selected.Count} objects selected";
                ObjectHintText.Text = "Use Colours to recolour matching objects in this selection or group. Exact geometry properties are available for single objects.";
                ObjectPropertiesPanel.IsEnabled = false;
                return;
            }
            DesignerItem item = _selected.First();
            DesignObjectModel m = item.Model;
            ObjectTitleText.Text = m.DisplayName;
            // The hint names a substituted font only for text whose OriginalFontFamily is set;
            // otherwise it shows the type name.
            ObjectHintText.Text = m.Type == DesignObjectType.Text && !string.IsNullOrWhiteSpace(m.OriginalFontFamily)
                ? $"Text · Imported font '{m.OriginalFontFamily}' was unavailable; using installed font '{m.FontFamily}'."
                : m.Type.ToString();
            ObjectPropertiesPanel.IsEnabled = true;
            ObjectNameBox.Text = m.Name;
            XBox.Text = m.Xmm.ToString("0.##"); YBox.Text = m.Ymm.ToString("0.##");
            WidthBox.Text = m.WidthMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture); HeightBox.Text = m.HeightMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            // Opacity is written as a "0.#" percentage and width and height as "0.##", all in the
            // current culture. These are the same formats ResolvePropertyOpacity and
            // ResolvePropertyDimension compare against to tell an untouched box from an edit.
            RotationBox.Text = m.Rotation.ToString("0.##"); OpacityBox.Text = (m.Opacity * 100).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
            LockedCheck.IsChecked = m.Locked; VisibleCheck.IsChecked = m.Visible;
            TextPropertiesPanel.Visibility = m.Type == DesignObjectType.Text ? Visibility.Visible : Visibility.Collapsed;
            ShapePropertiesPanel.Visibility = IsShapeType(m.Type) ? Visibility.Visible : Visibility.Collapsed;
            ImagePropertiesPanel.Visibility = m.Type == DesignObjectType.Image ? Visibility.Visible : Visibility.Collapsed;
            if (m.Type == DesignObjectType.Text)
            {
                // Index 1 means fixed frame and 0 means auto-grow, so the combo's item order must
                // match.
                TextFrameModeCombo.SelectedIndex = m.TextFrameMode == TextFrameMode.FixedFrame ? 1 : 0;
                TextFrameModeHint.Text = m.TextFrameMode == TextFrameMode.FixedFrame ? "Fixed size. Red ! means overflow; all text is retained. Enlarge the frame or switch explicitly to Auto-grow." : "Grows vertically while typing; your font size stays unchanged.";
                TextContentBox.Text = m.Text; TextFontSizeBox.Text = m.FontSizePt.ToString("0.##"); TextColorBox.Text = m.TextColor;
                RefreshTextRibbonFormatting(item);
            }
            if (IsShapeType(m.Type))
            {
                FillColorBox.Text = m.FillColor; StrokeColorBox.Text = m.StrokeColor; StrokeWidthBox.Text = m.StrokeWidthPt.ToString("0.##"); CornerRadiusBox.Text = m.CornerRadiusMm.ToString("0.##");
            }
            // The enum's numeric value is used as the index, so the combo items must stay in
            // ImageFit order.
            if (m.Type == DesignObjectType.Image) ImageFitCombo.SelectedIndex = (int)m.ImageFit;
        }
        finally { _updatingUi = false; RefreshColourInspector(); }
    }
}
