/*
 * Applies edits from the properties panel and toolbar to the current page and its selected
 * objects, writing directly into the shared models (item models, CurrentPage.Items,
 * CurrentPage.Guides and _document). Most handlers first check RequireEditing and leave locked
 * objects alone. After a model change they refresh the affected views, invalidate the page
 * thumbnail and call RecordHistory, so a completed edit becomes one history step. Stacking order
 * exists only as the order of CurrentPage.Items, which ApplyZOrder maps onto view z-indexes.
 * Alignment and distribution move objects by deltas measured on their rotated visual bounds, and
 * page-level changes reload the page through LoadPage with the zoom kept.
 */
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SystemFonts = System.Windows.SystemFonts;
using FontFamily = System.Windows.Media.FontFamily;

namespace CaldeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Edits exactly one object. Every numeric field and colour is validated before any model
    /// property is written, so one bad entry leaves the object unchanged. The view is refreshed
    /// before the thumbnail, layers and inspector are updated, and RecordHistory runs last, after
    /// all model writes.
    /// </summary>
    private void ApplyObjectProperties_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing())
        {
            return;
        }

        // With no selection or a multiple selection, the handler does nothing and shows no
        // message.
        if (_selected.Count != 1)
        {
            return;
        }

        var itemView = _selected.First();
        var item = itemView.Model;
        // While an object is locked, no other field is applied even if it was edited. Unticking
        // Lock and applying only unlocks the object, so a second Apply is needed to edit it.
        if (item.Locked)
        {
            if (LockedCheck.IsChecked == false)
            {
                item.Locked = false;
                itemView.RefreshFromModel();
                RecordHistory();
                UpdateInspector();
                StatusText.Text = "Object unlocked. Apply properties again to edit it.";
            }
            else
            {
                StatusText.Text = "This object is locked. Untick Lock object before editing its properties.";
            }
            return;
        }
        // All six fields must parse. A failure on any of them returns before the lock, name or
        // position is touched.
        if (!Units.TryNumber(XBox.Text, out var newX) || !Units.TryNumber(YBox.Text, out var newY) || !Units.TryNumber(WidthBox.Text, out var newWidth) || !Units.TryNumber(HeightBox.Text, out var newHeight) || !Units.TryNumber(RotationBox.Text, out var newRotation) || !Units.TryNumber(OpacityBox.Text, out var newOpacity))
        {
            MessageBox.Show("Enter valid numbers for position, size, rotation and opacity.", "Properties", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The normalised colour is discarded here. NormalizeHex later does the real conversion,
        // and its fallback is only reached for input that passed this check.
        if (item.Type == DesignObjectType.Text && !DocumentColourService.TryNormalize(TextColorBox.Text, out _)) { MessageBox.Show(this, "Enter a valid text colour (#RRGGBB or #AARRGGBB).", "Properties", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (IsShapeType(item.Type) && (!DocumentColourService.TryNormalize(FillColorBox.Text, out _) || !DocumentColourService.TryNormalize(StrokeColorBox.Text, out _))) { MessageBox.Show(this, "Enter valid fill and outline colours (#RRGGBB or #AARRGGBB).", "Properties", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // For text, a width or height difference of 0.02 mm or less counts as unchanged. For
        // example, a stored 50.004 and an entered 50 differ by 0.004, so the size is not treated
        // as edited.
        var sizeChanged = item.Type == DesignObjectType.Text && (Math.Abs(newWidth - item.WidthMm) > 0.02 || Math.Abs(newHeight - item.HeightMm) > 0.02);
        // Only an edited height becomes the text's minimum height, clamped to 0.5–5000 mm. A
        // width-only edit leaves TextMinimumHeightMm as it was.
        if (item.Type == DesignObjectType.Text && Math.Abs(newHeight - item.HeightMm) > 0.02) item.TextMinimumHeightMm = Math.Clamp(newHeight, 0.5, 5000);

        // The old size is captured in DIPs before WidthMm and HeightMm are overwritten, because
        // wasVectorFrame must describe the object as it was before this edit.
        var oldWidthDip = Units.MmToDip(item.WidthMm);
        var oldHeightDip = Units.MmToDip(item.HeightMm);
        // A vector frame needs a rectangle with frame metadata, non-blank path data and a finite
        // positive size. The flag is passed to ResolvePropertyDimension for both dimensions.
        var wasVectorFrame = item.Type == DesignObjectType.Rectangle && item.VectorFrameMetadata != null && !string.IsNullOrWhiteSpace(item.VectorPathData) && double.IsFinite(oldWidthDip) && double.IsFinite(oldHeightDip) && oldWidthDip > 0 && oldHeightDip > 0;
        // A blank name falls back to the type name, for example "Text" or "Image".
        item.Name = string.IsNullOrWhiteSpace(ObjectNameBox.Text) ? item.Type.ToString() : ObjectNameBox.Text.Trim();
        // Positions are clamped to ±10000 mm rather than to the page, so objects may sit partly or
        // fully off the page.
        item.Xmm = Math.Clamp(newX, -10000, 10000);
        item.Ymm = Math.Clamp(newY, -10000, 10000);
        item.WidthMm = ResolvePropertyDimension(item.WidthMm, newWidth, WidthBox.Text, wasVectorFrame);
        item.HeightMm = ResolvePropertyDimension(item.HeightMm, newHeight, HeightBox.Text, wasVectorFrame);
        item.Rotation = NormalizeAngle(newRotation);
        item.Opacity = ResolvePropertyOpacity(item.Opacity, newOpacity, OpacityBox.Text);
        // Lock is set only when the box is explicitly ticked. Visibility is cleared only when its
        // box is explicitly unticked, so an indeterminate box keeps the object visible.
        item.Locked = LockedCheck.IsChecked == true;
        item.Visible = VisibleCheck.IsChecked != false;

        if (item.Type == DesignObjectType.Text)
        {
            var newText = TextContentBox.Text;
            // The inspector deliberately keeps numeric controls filled with the current
            // value. Re-applying 12 pt for a heading would otherwise destroy its
            // InDesign 20 pt hierarchy as soon as the text content changed.
            var newTextFontSize = item.FontSizePt;
            // An unparseable font size keeps the current size instead of rejecting the edit. A
            // parsed size is clamped to 3–400 pt.
            if (Units.TryNumber(TextFontSizeBox.Text, out var editedFontSize))
            {
                newTextFontSize = Math.Clamp(editedFontSize, 3, 400);
            }

            var newTextColor = Units.NormalizeHex(TextColorBox.Text, "#FF202124");
            var newFontFamily = string.IsNullOrWhiteSpace(FontFamilyCombo.Text) ? item.FontFamily : FontFamilyCombo.Text.Trim();
            // A null stored text is compared as empty, so leaving an empty box on such an object
            // is not a change. The ordinal comparison treats a change of letter case as a text
            // change.
            var textChanged = !string.Equals(newText, item.Text ?? string.Empty, StringComparison.Ordinal);
            var fontSizeChanged = Math.Abs(newTextFontSize - item.FontSizePt) > 0.0001;
            // Font families differ only when they differ ignoring case. A case-only edit therefore
            // does not count as a font change, although the plain-text path below still stores the
            // new spelling.
            var fontFamilyChanged = !string.Equals(newFontFamily, item.FontFamily, StringComparison.OrdinalIgnoreCase);
            // Both sides go through the same normalisation and fallback, so two spellings that
            // normalise to the same value do not count as a colour change.
            var textColorChanged = newTextColor != Units.NormalizeHex(item.TextColor, "#FF202124");
            // Any change to text, size or family makes RefreshFromModel receive true, even when
            // the box dimensions were left alone.
            sizeChanged |= textChanged || fontSizeChanged || fontFamilyChanged;
            // With rich text and unchanged content, styling goes through the view as whole-text
            // overrides. Each unchanged attribute is passed as null, and the model's FontSizePt,
            // TextColor and FontFamily are not assigned in this branch.
            if (!string.IsNullOrWhiteSpace(item.RichTextRtfBase64) && !textChanged)
            {
                itemView.TryApplyWholeTextProperties(fontFamilyChanged ? newFontFamily : null, fontSizeChanged ? newTextFontSize : null, textColorChanged ? newTextColor : null);
                item.Text = newText;
            }
            else
            {
                if (textChanged && !string.IsNullOrWhiteSpace(item.RichTextRtfBase64))
                {
                    // The rich model is generated from the original IDML story. Once the
                    // text changes, the retained rich metrics would be misleading and could
                    // drive a much larger or vertically mis-anchored character cap. The
                    // designer keeps the plain paragraph style and summary attributes,
                    // while measured layout origins and page-local metrics belong solely
                    // to the original story.
                    item.RichTextRtfBase64 = null;
                    item.RichTextDecorations = null;
                    item.RichTextParagraphMetrics = null;
                    item.RichTextPagePaddingMm = null;
                    item.RichTextCompleteLineFit = null;
                    item.TextLayoutOrigin = null;
                }

                // Plain text, or rich text whose content was edited and has just been stripped,
                // takes every inspector value directly.
                item.Text = newText;
                item.FontSizePt = newTextFontSize;
                item.TextColor = newTextColor;
                if (fontFamilyChanged)
                {
                    // An inspector edit becomes the new authoritative font. Removing the
                    // remembered source family prevents later property refreshes or save
                    // cycles from silently substituting the object with its original font.
                    item.OriginalFontFamily = null;
                }

                item.FontFamily = newFontFamily;
            }
        }
        else if (IsShapeType(item.Type))
        {
            // Shapes take fill and outline colours with their own fallbacks. An unparseable
            // outline width or corner radius keeps the existing value, and parsed values are
            // clamped to 0–100 pt and 0–100 mm.
            item.FillColor = Units.NormalizeHex(FillColorBox.Text, "#FFFFFFFF");
            item.StrokeColor = Units.NormalizeHex(StrokeColorBox.Text, "#FF202124");
            if (Units.TryNumber(StrokeWidthBox.Text, out var outline))
            {
                item.StrokeWidthPt = Math.Clamp(outline, 0, 100);
            }

            if (Units.TryNumber(CornerRadiusBox.Text, out var corner))
            {
                item.CornerRadiusMm = Math.Clamp(corner, 0, 100);
            }
        }
        else if (item.Type == DesignObjectType.Image)
        {
            // The combo index is clamped to 0–2, so no selection (index -1) stores value 0, the
            // first ImageFitMode member.
            item.ImageFit = (ImageFitMode)Math.Clamp(ImageFitCombo.SelectedIndex, 0, 2);
        }

        // Refresh the directly edited view immediately, even when the document
        // collection remains the same. RefreshFromModel is what applies the
        // new coordinates, size, rotation, styling and text content to the visual.
        itemView.RefreshFromModel(sizeChanged);

        InvalidateCurrentThumbnail();
        RebuildLayers();
        UpdateInspector();
        RecordHistory();
        StatusText.Text = "Properties applied.";
    }

    private void RebuildLayers()
    {
        // The PageView already renders PageModel.Items from ItemsControl. Rebuilding it here
        // would duplicate every object and make import/drag unnecessarily slow for large IDML files.
        ApplyZOrder();
    }

    /// <summary>
    /// Maps list position to z-index as index + 1. For example, three items get 1, 2 and 3, and the
    /// last item in CurrentPage.Items draws on top. Items without an entry in _itemViews are
    /// skipped.
    /// </summary>
    private void ApplyZOrder()
    {
        for (var i = 0; i < CurrentPage.Items.Count; i++)
        {
            if (_itemViews.TryGetValue(CurrentPage.Items[i].Id, out var view))
            {
                Panel.SetZIndex(view, i + 1);
            }
        }
    }

    /// <summary>
    /// Scans downward from the second-topmost item and swaps a selected item with an unselected
    /// item directly above it. The downward walk moves each item at most one step and keeps
    /// adjacent selected items together. For example, [A, B*, C*, D] becomes [A, D, B, C]. Locked
    /// members of the selection stay in place but can be stepped over.
    /// </summary>
    private void BringForward_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        if (_selected.Count == 0) return;
        var ids = _selected.Where(x => !x.Model.Locked).Select(x => x.Model.Id).ToHashSet();
        if (ids.Count == 0) { StatusText.Text = "The selection is locked."; return; }
        for (var i = CurrentPage.Items.Count - 2; i >= 0; i--)
        {
            if (ids.Contains(CurrentPage.Items[i].Id) && !ids.Contains(CurrentPage.Items[i + 1].Id))
            {
                (CurrentPage.Items[i], CurrentPage.Items[i + 1]) = (CurrentPage.Items[i + 1], CurrentPage.Items[i]);
            }
        }
        RebuildLayers();
        InvalidateCurrentThumbnail();
        RecordHistory();
    }

    /// <summary>
    /// Mirror of BringForward. It scans upward from index 1, so [A, B*, C*, D] becomes [B, C, A,
    /// D], and an item already at the bottom stays there.
    /// </summary>
    private void SendBackward_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        if (_selected.Count == 0) return;
        var ids = _selected.Where(x => !x.Model.Locked).Select(x => x.Model.Id).ToHashSet();
        if (ids.Count == 0) { StatusText.Text = "The selection is locked."; return; }
        for (var i = 1; i < CurrentPage.Items.Count; i++)
        {
            if (ids.Contains(CurrentPage.Items[i].Id) && !ids.Contains(CurrentPage.Items[i - 1].Id))
            {
                (CurrentPage.Items[i], CurrentPage.Items[i - 1]) = (CurrentPage.Items[i - 1], CurrentPage.Items[i]);
            }
        }
        RebuildLayers();
        InvalidateCurrentThumbnail();
        RecordHistory();
    }

    /// <summary>
    /// Pulls the unlocked selected items out in their current list order and appends them, which
    /// keeps their relative stacking. For example, [A*, B, C*, D] becomes [B, D, A, C].
    /// </summary>
    private void BringToFront_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        if (_selected.Count == 0) return;
        var ids = _selected.Where(x => !x.Model.Locked).Select(x => x.Model.Id).ToHashSet();
        if (ids.Count == 0) { StatusText.Text = "The selection is locked."; return; }
        var selectedObjects = CurrentPage.Items.Where(x => ids.Contains(x.Id)).ToList();
        CurrentPage.Items.RemoveAll(x => ids.Contains(x.Id));
        CurrentPage.Items.AddRange(selectedObjects);
        RebuildLayers();
        InvalidateCurrentThumbnail();
        RecordHistory();
        StatusText.Text = "Brought selection to front.";
    }

    /// <summary>
    /// Same as BringToFront, but the items are inserted at index 0. For example, [A, B*, C, D*]
    /// becomes [B, D, A, C].
    /// </summary>
    private void SendToBack_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        if (_selected.Count == 0) return;
        var ids = _selected.Where(x => !x.Model.Locked).Select(x => x.Model.Id).ToHashSet();
        if (ids.Count == 0) { StatusText.Text = "The selection is locked."; return; }
        var selectedObjects = CurrentPage.Items.Where(x => ids.Contains(x.Id)).ToList();
        CurrentPage.Items.RemoveAll(x => ids.Contains(x.Id));
        CurrentPage.Items.InsertRange(0, selectedObjects);
        RebuildLayers();
        InvalidateCurrentThumbnail();
        RecordHistory();
        StatusText.Text = "Sent selection to back.";
    }

    private void ToggleLock_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing())
        {
            return;
        }

        if (_selected.Count == 0)
        {
            return;
        }

        // The selection is unlocked only when every selected object is already locked. A mixed
        // selection becomes fully locked.
        var newState = !_selected.All(item => item.Model.Locked);
        foreach (var selectedItem in _selected)
        {
            selectedItem.Model.Locked = newState;
            selectedItem.RefreshFromModel();
        }

        RecordHistory();
        UpdateInspector();
        StatusText.Text = newState ? "Selection locked." : "Selection unlocked.";
    }

    /// <summary>
    /// Each unlocked object flips its own visibility, so a mixed selection stays mixed with the
    /// states swapped. When nothing is unlocked, no refresh or history entry happens.
    /// </summary>
    private void ToggleVisibility_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing())
        {
            return;
        }
        var unlocked = _selected.Where(x => !x.Model.Locked).ToList();
        foreach (var item in unlocked)
        {
            item.Model.Visible = !item.Model.Visible;
            item.RefreshFromModel();
        }
        if (unlocked.Count > 0)
        {
            InvalidateCurrentThumbnail();
            RecordHistory();
            RebuildLayers();
            UpdateInspector();
        }
    }

    private void AlignLeft_Click(object sender, RoutedEventArgs e) => AlignSelection(AlignKind.Left);
    private void AlignCenter_Click(object sender, RoutedEventArgs e) => AlignSelection(AlignKind.CenterHorizontal);
    private void AlignRight_Click(object sender, RoutedEventArgs e) => AlignSelection(AlignKind.Right);
    private void AlignTop_Click(object sender, RoutedEventArgs e) => AlignSelection(AlignKind.Top);
    private void AlignMiddle_Click(object sender, RoutedEventArgs e) => AlignSelection(AlignKind.CenterVertical);
    private void AlignBottom_Click(object sender, RoutedEventArgs e) => AlignSelection(AlignKind.Bottom);

    /// <summary>
    /// One unlocked object aligns to the page edges or centre. Several align to their combined
    /// visual bounds. The count covers unlocked objects only, so one unlocked object selected
    /// together with locked ones still aligns to the page.
    /// </summary>
    private void AlignSelection(AlignKind kind)
    {
        if (!RequireEditing()) return;
        if (_selected.Count == 0) return;
        var items = _selected.Where(i => !i.Model.Locked).ToList(); if (items.Count == 0) return;

        // Bounds are taken once, before any object moves, so earlier moves cannot shift the target
        // area. For example, lefts of 10 and 30 give area.Left 10, and the second object moves by
        // -20.
        var bounds = items.ToDictionary(i => i, i => GetObjectVisualBoundsMm(i.Model));
        var area = GetSelectionVisualBoundsMm(items);

        foreach (var item in items)
        {
            var localBounds = bounds[item];

            var deltaX = 0d;
            var deltaY = 0d;

            switch (kind)
            {
                case AlignKind.Left:
                    deltaX = (items.Count == 1 ? 0 : area.Left) - localBounds.Left;
                    break;
                case AlignKind.Right:
                    // For one object on a 210 mm wide page, a right edge at 150 gives deltaX = 60.
                    deltaX = (items.Count == 1 ? CurrentPage.WidthMm : area.Right) - localBounds.Right;
                    break;
                case AlignKind.Top:
                    deltaY = (items.Count == 1 ? 0 : area.Top) - localBounds.Top;
                    break;
                case AlignKind.Bottom:
                    deltaY = (items.Count == 1 ? CurrentPage.HeightMm : area.Bottom) - localBounds.Bottom;
                    break;
                case AlignKind.CenterHorizontal:
                    deltaX = (items.Count == 1 ? CurrentPage.WidthMm / 2 : area.Left + area.Width / 2) - (localBounds.Left + localBounds.Width / 2);
                    break;
                case AlignKind.CenterVertical:
                    deltaY = (items.Count == 1 ? CurrentPage.HeightMm / 2 : area.Top + area.Height / 2) - (localBounds.Top + localBounds.Height / 2);
                    break;
            }

            // Alignment is a transform operation on the object. Changing local
            // Left/Top by the world delta ensures rotated objects use their
            // visual bounds instead of only their unrotated layout box.
            item.Model.Xmm += deltaX;
            item.Model.Ymm += deltaY;
            item.RefreshFromModel();
        }

        InvalidateCurrentThumbnail();
        UpdateInspector();
        RecordHistory();
    }
    /// <summary>
    /// Keeps the left edge of the leftmost object and the right edge of the last object in
    /// left-edge order fixed, then lays the objects out with equal gaps. For example, lefts 0, 20
    /// and 90 with widths of 10 give a gap of (100 - 0 - 30) / 2 = 35 and new lefts 0, 45 and 90.
    /// Overlapping objects can produce a negative gap.
    /// </summary>
    private void DistributeHorizontal_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        var items = _selected.Where(i => !i.Model.Locked).Select(i => (View: i, Bounds: GetObjectVisualBoundsMm(i.Model))).OrderBy(x => x.Bounds.Left).ToList();
        // Fewer than three unlocked objects have no inner gap to equalise, so nothing changes.
        if (items.Count < 3) return;
        var left = items.First().Bounds.Left;
        var right = items.Last().Bounds.Right;
        var totalWidth = items.Sum(x => x.Bounds.Width);
        var gap = (right - left - totalWidth) / (items.Count - 1);
        var nextLeft = left;

        foreach (var entry in items)
        {
            // Distribution must work from the visual bounding box rather than
            // the unrotated layout rectangle; otherwise rotated objects are
            // spaced correctly in their coordinates but not on the page.
            entry.View.Model.Xmm += nextLeft - entry.Bounds.Left;
            entry.View.RefreshFromModel();
            nextLeft += entry.Bounds.Width + gap;
        }

        InvalidateCurrentThumbnail();
        UpdateInspector();
        RecordHistory();
    }

    /// <summary>
    /// Vertical counterpart of DistributeHorizontal. Objects are ordered by top edge, and the top
    /// of the first and the bottom of the last stay fixed.
    /// </summary>
    private void DistributeVertical_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        var items = _selected.Where(i => !i.Model.Locked).Select(i => (View: i, Bounds: GetObjectVisualBoundsMm(i.Model))).OrderBy(x => x.Bounds.Top).ToList();
        if (items.Count < 3) return;
        var top = items.First().Bounds.Top;
        var bottom = items.Last().Bounds.Bottom;
        var totalHeight = items.Sum(x => x.Bounds.Height);
        var gap = (bottom - top - totalHeight) / (items.Count - 1);
        var nextTop = top;

        foreach (var entry in items)
        {
            // Distribution must work from the visual bounding box rather than
            // the unrotated layout rectangle; otherwise rotated objects are
            // spaced correctly in their coordinates but not on the page.
            entry.View.Model.Ymm += nextTop - entry.Bounds.Top;
            entry.View.RefreshFromModel();
            nextTop += entry.Bounds.Height + gap;
        }

        InvalidateCurrentThumbnail();
        UpdateInspector();
        RecordHistory();
    }

    /// <summary>
    /// Only fills the width and height boxes from a "width,height" tag. The page itself changes
    /// when document setup is applied. Nothing happens while _updatingUi is set, for the "custom"
    /// entry, or when the tag does not parse as two numbers.
    /// </summary>
    private void PageSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingUi || PageSizeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag || tag == "custom")
        {
            return;
        }

        var parts = tag.Split(',');
        if (parts.Length == 2 && Units.TryNumber(parts[0], out var width) && Units.TryNumber(parts[1], out var height))
        {
            PageWidthBox.Text = width.ToString("0.##");
            PageHeightBox.Text = height.ToString("0.##");
        }
    }

    private void Portrait_Click(object sender, RoutedEventArgs e)
    {
        ApplyPageOrientation(portrait: true);
    }

    private void Landscape_Click(object sender, RoutedEventArgs e)
    {
        ApplyPageOrientation(portrait: false);
    }

    /// <summary>
    /// Portrait puts the shorter side across and landscape the longer one. For example, 297 x 210
    /// becomes 210 x 297. A page already in the requested orientation, including any square page,
    /// only has its size boxes synced.
    /// </summary>
    private void ApplyPageOrientation(bool portrait)
    {
        if (!RequireEditing())
        {
            return;
        }

        var currentWidth = CurrentPage.WidthMm;
        var currentHeight = CurrentPage.HeightMm;
        if (currentWidth <= 0 || currentHeight <= 0)
        {
            return;
        }

        var targetWidth = portrait ? Math.Min(currentWidth, currentHeight) : Math.Max(currentWidth, currentHeight);
        var targetHeight = portrait ? Math.Max(currentWidth, currentHeight) : Math.Min(currentWidth, currentHeight);
        if (Math.Abs(targetWidth - currentWidth) < 0.001 && Math.Abs(targetHeight - currentHeight) < 0.001)
        {
            PageWidthBox.Text = currentWidth.ToString("0.##");
            PageHeightBox.Text = currentHeight.ToString("0.##");
            StatusText.Text = portrait ? "Page is already portrait." : "Page is already landscape.";
            return;
        }

        // Fold guides are noted before rescaling, skipped by it, and re-set through SetFoldGuide
        // only after the new page size is stored.
        var hadFoldGuide = CurrentPage.Guides.Any(g => g.IsFold);

        // Keep the same point on the page in the same relative place, while
        // fitting it into the new page size.
        foreach (var item in CurrentPage.Items)
        {
            // Worked example, from 297 x 210 to portrait: a 50 x 20 object at (10, 10) has
            // relative centre (0.118, 0.095). That gives x = 24.75 - 25, clamped to 0, and y =
            // 28.29 - 10 = 18.29. Object sizes never change, and an object larger than the new
            // page is pinned at 0.
            var relativeCenterX = (item.Xmm + item.WidthMm / 2) / currentWidth;
            var relativeCenterY = (item.Ymm + item.HeightMm / 2) / currentHeight;
            var centeredX = relativeCenterX * targetWidth - item.WidthMm / 2;
            var centeredY = relativeCenterY * targetHeight - item.HeightMm / 2;
            item.Xmm = Math.Clamp(centeredX, 0, Math.Max(0, targetWidth - item.WidthMm));
            item.Ymm = Math.Clamp(centeredY, 0, Math.Max(0, targetHeight - item.HeightMm));
        }

        foreach (var guide in CurrentPage.Guides.Where(g => !g.IsFold))
        {
            if (guide.Orientation == GuideOrientation.Vertical)
            {
                // Ordinary guides keep their relative position along the axis they measure and are
                // clamped onto the new page.
                guide.PositionMm = Math.Clamp(guide.PositionMm / currentWidth * targetWidth, 0, targetWidth);
            }
            else
            {
                guide.PositionMm = Math.Clamp(guide.PositionMm / currentHeight * targetHeight, 0, targetHeight);
            }
        }

        CurrentPage.WidthMm = targetWidth;
        CurrentPage.HeightMm = targetHeight;

        if (hadFoldGuide)
        {
            // Re-centre the fold guide perpendicular to the new fold direction.
            SetFoldGuide(portrait ? GuideOrientation.Horizontal : GuideOrientation.Vertical);
        }

        // The document margin is re-clamped to half of the shorter side, so it cannot exceed the
        // smaller page dimension.
        _document.MarginMm = Math.Clamp(_document.MarginMm, 0, Math.Min(targetWidth, targetHeight) / 2);
        PageWidthBox.Text = targetWidth.ToString("0.##");
        PageHeightBox.Text = targetHeight.ToString("0.##");
        MarginBox.Text = _document.MarginMm.ToString("0.##");

        InvalidateCurrentThumbnail();
        LoadPage(_currentPageIndex, preserveZoom: true);
        RecordHistory();
        StatusText.Text = portrait
            ? $"Portrait applied: {targetWidth:0.##} x {targetHeight:0.##} mm."
            : $"Landscape applied: {targetWidth:0.##} x {targetHeight:0.##} mm.";
    }
    /// <summary>
    /// Page width and height are clamped to 20–2000 mm. Unlike an orientation switch, objects and
    /// guides are not moved or rescaled. Margin and grid are stored on the document, while size and
    /// background are stored on the current page only.
    /// </summary>
    private void ApplyDocumentSetup_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing())
        {
            return;
        }

        // All four measurements must parse before anything is written.
        if (!Units.TryNumber(PageWidthBox.Text, out var pageWidth) || !Units.TryNumber(PageHeightBox.Text, out var pageHeight) || !Units.TryNumber(MarginBox.Text, out var margin) || !Units.TryNumber(GridBox.Text, out var grid))
        {
            MessageBox.Show("Enter valid page, margin and grid measurements.", "Document setup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        CurrentPage.WidthMm = Math.Clamp(pageWidth, 20, 2000);
        CurrentPage.HeightMm = Math.Clamp(pageHeight, 20, 2000);
        CurrentPage.BackgroundColor = Units.NormalizeHex(PageBackgroundBox.Text, "#FFFFFFFF");
        // The normalised background is written back so the box shows the stored value.
        PageBackgroundBox.Text = CurrentPage.BackgroundColor;
        // The margin limit uses the clamped page size. For example, a 20 x 100 page allows at most
        // 10 mm.
        _document.MarginMm = Math.Clamp(margin, 0, Math.Min(CurrentPage.WidthMm, CurrentPage.HeightMm) / 2);
        _document.GridMm = Math.Clamp(grid, 0.5, 100);
        // Each display and snapping option is on only when its box is explicitly ticked. An
        // indeterminate box turns the option off.
        _document.ShowRulers = ShowRulersCheck.IsChecked == true;
        _document.ShowMargins = ShowMarginsCheck.IsChecked == true;
        _document.ShowGrid = ShowGridCheck.IsChecked == true;
        _document.SnapToGrid = SnapGridCheck.IsChecked == true;
        _document.SnapToGuides = SnapGuidesCheck.IsChecked == true;
        InvalidateCurrentThumbnail();
        LoadPage(_currentPageIndex, preserveZoom: true);
        RecordHistory();
        StatusText.Text = "Document setup applied.";
    }
}
