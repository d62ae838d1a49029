/*
 * Handles file drops onto the editor window and runs the on-canvas transform of a whole selected
 * group. A drop goes first to publication conversion or opening, then to other supported
 * documents, and only then to placing pictures, which needs RequireEditing to pass. When the
 * selection is exactly one complete group, UpdateMultiSelectionOverlay hides each item's own
 * handles and draws a shared outline, eight resize thumbs, a rotate thumb and a size badge on
 * SelectionOverlayCanvas. The drag handlers save each member's geometry in _groupResizeSnapshots
 * when a drag starts and recompute every member from those snapshots on each delta. On completion
 * they clear the snapshots, refresh the panels and record one history entry.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Microsoft.Win32;

namespace CaldeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drops are refused while the new-document backstage panel is showing. Otherwise publication
    /// files and folders are handled first, then any other supported document, then pictures. Only
    /// the picture path calls RequireEditing, so a refusal there does not block opening documents.
    /// </summary>
    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (BackstageNewPanel.Visibility == Visibility.Visible)
        {
            // Setting Effects to None and marking the event handled tells WPF the drop was not
            // accepted.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        // Drops without a file list are ignored, and the status text is left unchanged.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetData(DataFormats.FileDrop) is not string[] files)
        {
            return;
        }

        // Handle document formats before image handling, so dropping a .pub
        // opens/imports the document instead of trying to paste it as a bitmap.
        string[] publisherFiles = files.Where(File.Exists).Where(LegacyPubImportService.IsPubPath).ToArray();
        // Any existing folder counts as conversion input, so a drop that includes one folder goes
        // to batch conversion even when it holds no .pub file.
        string[] publisherDirectories = files.Where(Directory.Exists).ToArray();
        // Two or more .pub files, or any folder, go to batch conversion. If conversion returns
        // false, the drop falls through to the document and picture handling below. Exactly one
        // .pub file with no folder opens directly in a document window.
        if (publisherFiles.Length > 1 || publisherDirectories.Length > 0)
        {
            if (await ConvertPublisherInputsAsync(publisherFiles, publisherDirectories))
            {
                return;
            }
        }
        else if (publisherFiles.Length == 1)
        {
            ((App)System.Windows.Application.Current).OpenDocumentWindow(publisherFiles[0]);
            return;
        }

        // Only the first existing file that IsSupportedDocumentPath accepts is opened, and once it
        // is found the rest of the drop is ignored.
        string? document = files.Where(File.Exists).FirstOrDefault(IsSupportedDocumentPath);
        if (document is not null)
        {
            ((App)System.Windows.Application.Current).OpenDocumentWindow(document);
            return;
        }

        // Extensions are compared case-insensitively below, so "Photo.JPG" matches ".jpg". Files
        // with other extensions are skipped silently and are not counted as rejected.
        string[] allowed = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];
        if (!RequireEditing())
        {
            return;
        }

        // Each picture is loaded and added on its own, so one unreadable file is logged and
        // counted without stopping the rest.
        int added = 0;
        int rejected = 0;
        foreach (string file in files.Where(f => allowed.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)))
        {
            try
            {
                AddBitmapAsImage(ImageHelpers.LoadBitmap(file), Path.GetFileNameWithoutExtension(file));
                added++;
            }
            catch (Exception ex)
            {
                rejected++;
                ErrorLogger.Log("Dropped image: " + Path.GetFileName(file), ex);
            }
        }

        // One history entry covers the whole drop, and only when at least one picture was added.
        // With 2 added and 1 rejected the status reads "Dropped 2 pictures; 1 image could not be
        // opened."
        if (added > 0)
        {
            RecordHistory();
            StatusText.Text = $"Dropped {added} picture{(added == 1 ? "" : "s")}" + (rejected == 0 ? " onto the page." : $"; {rejected} image{(rejected == 1 ? "" : "s")} could not be opened.");
        }
        else if (rejected > 0)
        {
            // Reached only when every matching picture failed. If no file matched the picture
            // extensions, the status text is left unchanged.
            StatusText.Text = "The dropped image" + (rejected == 1 ? "" : "s") + " could not be opened. See the diagnostic log.";
        }
    }

    /// <summary>Creates the visible group outline, eight resize handles, the rotate handle and the size badge.</summary>
    private void InitializeMultiSelectionOverlay()
    {
        // The outline is not hit-testable, so clicks pass through it to the objects beneath. The
        // outline, thumbs and badge all start collapsed until UpdateMultiSelectionOverlay shows
        // them.
        _multiSelectionBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(36, 120, 246));
        _multiSelectionBorder.BorderThickness = new Thickness(1.6);
        _multiSelectionBorder.Background = Brushes.Transparent;
        _multiSelectionBorder.IsHitTestVisible = false;
        _multiSelectionBorder.Visibility = Visibility.Collapsed;
        SelectionOverlayCanvas.Children.Add(_multiSelectionBorder);

        // This clockwise order from top-left fixes the thumb order in _multiSelectionThumbs.
        // UpdateMultiSelectionOverlay pairs those thumbs by index with its positions array, so the
        // two lists must stay in the same order.
        GroupResizeHandle[] handles =
        [
            GroupResizeHandle.TopLeft, GroupResizeHandle.Top, GroupResizeHandle.TopRight,
            GroupResizeHandle.Right, GroupResizeHandle.BottomRight, GroupResizeHandle.Bottom,
            GroupResizeHandle.BottomLeft, GroupResizeHandle.Left
        ];
        foreach (GroupResizeHandle handle in handles)
        {
            // Each thumb is 22 DIPs square, a larger grab target than the 10 DIP dot its template
            // draws in the centre. Tag carries the handle kind, which MultiResizeStarted reads
            // back.
            Thumb thumb = new()
            {
                Width = 22,
                Height = 22,
                Tag = handle,
                Cursor = handle switch
                {
                    GroupResizeHandle.TopLeft or GroupResizeHandle.BottomRight => Cursors.SizeNWSE,
                    GroupResizeHandle.TopRight or GroupResizeHandle.BottomLeft => Cursors.SizeNESW,
                    GroupResizeHandle.Top or GroupResizeHandle.Bottom => Cursors.SizeNS,
                    _ => Cursors.SizeWE
                },
                Visibility = Visibility.Collapsed,
                Template = MakeGroupResizeThumbTemplate()
            };
            thumb.DragStarted += MultiResizeStarted;
            thumb.DragDelta += MultiResizeDelta;
            thumb.DragCompleted += MultiResizeCompleted;
            _multiSelectionThumbs.Add(thumb);
            SelectionOverlayCanvas.Children.Add(thumb);
        }

        // Group rotation is drawn above the group outline. The existing single-object
        // rotate thumb remains dedicated to one object; this one transforms every selected
        // item together around the group's outer bounds centre.
        _multiRotateThumb.Width = 18;
        _multiRotateThumb.Height = 18;
        _multiRotateThumb.Cursor = Cursors.Hand;
        _multiRotateThumb.ToolTip = "Drag to rotate the whole selection · Shift snaps to 15°";
        _multiRotateThumb.Visibility = Visibility.Collapsed;
        _multiRotateThumb.Template = MakeGroupRotateThumbTemplate();
        // The rotate thumb has its own start, delta and completed handlers, but it shares
        // _groupResizeSnapshots with the resize thumbs.
        _multiRotateThumb.DragStarted += MultiRotateStarted;
        _multiRotateThumb.DragDelta += MultiRotateDelta;
        _multiRotateThumb.DragCompleted += MultiRotateCompleted;
        SelectionOverlayCanvas.Children.Add(_multiRotateThumb);

        // The badge is a dark, translucent, rounded box with white text. It is not hit-testable,
        // so it never catches a drag. MultiResizeDelta fills in its text and position.
        _groupSizeBadgeText.Foreground = Brushes.White;
        _groupSizeBadgeText.FontSize = 11;
        _groupSizeBadgeText.FontWeight = FontWeights.SemiBold;
        _groupSizeBadgeText.Margin = new Thickness(7, 3, 7, 3);
        _groupSizeBadge.Child = _groupSizeBadgeText;
        _groupSizeBadge.Background = new SolidColorBrush(Color.FromArgb(225, 32, 36, 43));
        _groupSizeBadge.CornerRadius = new CornerRadius(4);
        _groupSizeBadge.Visibility = Visibility.Collapsed;
        _groupSizeBadge.IsHitTestVisible = false;
        SelectionOverlayCanvas.Children.Add(_groupSizeBadge);
    }

    private static ControlTemplate MakeGroupResizeThumbTemplate()
    {
        // The transparent Grid fills the whole thumb, so the full 22 DIP square takes mouse input
        // rather than only the visible dot.
        FrameworkElementFactory root = new(typeof(Grid));
        root.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        FrameworkElementFactory handle = new(typeof(Border));
        handle.SetValue(FrameworkElement.WidthProperty, 10d);
        handle.SetValue(FrameworkElement.HeightProperty, 10d);
        handle.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        handle.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        handle.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        handle.SetValue(Border.BackgroundProperty, Brushes.White);
        handle.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(36, 120, 246)));
        handle.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
        root.AppendChild(handle);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = root };
    }

    private static ControlTemplate MakeGroupRotateThumbTemplate()
    {
        // The rotate handle is a single Border whose corner radius exceeds half its 18 DIP size,
        // so it renders as a circle.
        FrameworkElementFactory handle = new(typeof(Border));
        handle.SetValue(Border.CornerRadiusProperty, new CornerRadius(20));
        handle.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(224, 66, 78)));
        handle.SetValue(Border.BorderBrushProperty, Brushes.White);
        handle.SetValue(Border.BorderThicknessProperty, new Thickness(1.6));
        return new ControlTemplate(typeof(Thumb)) { VisualTree = handle };
    }

    /// <summary>
    /// True only when at least two items are selected, all share one non-blank GroupId (compared
    /// ordinally), and every view with that id is selected. For a three-member group with two
    /// selected, members.Count is 3 against 2, so the result is false.
    /// </summary>
    private bool SelectionIsSingleCompleteGroup()
    {
        if (_selected.Count < 2)
        {
            return false;
        }
        string groupId = _selected.First().Model.GroupId;
        if (string.IsNullOrWhiteSpace(groupId) || _selected.Any(item => !string.Equals(item.Model.GroupId, groupId, StringComparison.Ordinal)))
        {
            return false;
        }
        var members = _itemViews.Values
            .Where(view => string.Equals(view.Model.GroupId, groupId, StringComparison.Ordinal))
            .ToList();
        // Equal counts, with every group member in the selection, means nothing from the group is
        // left out.
        return members.Count == _selected.Count && members.All(_selected.Contains);
    }

    /// <summary>
    /// Rebuilds the group overlay from the current selection. The drag handlers call this on every
    /// delta so the outline follows the members.
    /// </summary>
    private void UpdateMultiSelectionOverlay()
    {
        // This can run before the XAML canvas exists, so a null canvas skips the update.
        if (SelectionOverlayCanvas is null)
        {
            return;
        }

        // While any selected item is editing or selecting text, the group overlay stays hidden so
        // that item's own handles remain usable.
        bool deferHandlesToText = _selected.Any(item => item.IsTextEditing || item.IsSelectingTextForEdit);
        bool show = !deferHandlesToText && SelectionIsSingleCompleteGroup();
        // Item handles are suppressed exactly while the group overlay shows, and unselected items
        // always get theirs back. An item that leaves the selection therefore never keeps hidden
        // handles.
        foreach (DesignerItem item in _selected)
        {
            item.SetSuppressHandles(show);
        }
        foreach (DesignerItem unselected in _itemViews.Values.Where(v => !_selected.Contains(v)))
        {
            unselected.SetSuppressHandles(false);
        }
        if (!show)
        {
            _multiSelectionBorder.Visibility = Visibility.Collapsed;
            foreach (Thumb thumb in _multiSelectionThumbs)
            {
                thumb.Visibility = Visibility.Collapsed;
            }
            _multiRotateThumb.Visibility = Visibility.Collapsed;
            _groupSizeBadge.Visibility = Visibility.Collapsed;
            return;
        }

        Rect bounds = GetSelectionVisualBoundsMm(_selected);
        // Degenerate bounds return early, leaving the outline and thumbs at their previous
        // position and visibility.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // Keep handles visually unchanged by translating model millimetres to WPF DIPs.
        double left = Units.MmToDip(bounds.Left);
        double top = Units.MmToDip(bounds.Top);
        double width = Units.MmToDip(bounds.Width);
        double height = Units.MmToDip(bounds.Height);
        Canvas.SetLeft(_multiSelectionBorder, left);
        Canvas.SetTop(_multiSelectionBorder, top);
        _multiSelectionBorder.Width = width;
        _multiSelectionBorder.Height = height;
        _multiSelectionBorder.Visibility = Visibility.Visible;

        // The handles and rotate thumb show only when no selected item is locked. A single locked
        // member hides them all, while the outline stays visible.
        bool anyEditable = _selected.All(item => !item.Model.Locked);
        (double x, double y)[] positions =
        [
            (left - 11, top - 11), (left + width / 2 - 11, top - 11), (left + width - 11, top - 11),
            (left + width - 11, top + height / 2 - 11), (left + width - 11, top + height - 11),
            (left + width / 2 - 11, top + height - 11), (left - 11, top + height - 11),
            (left - 11, top + height / 2 - 11)
        ];
        // Each 22 DIP thumb is offset by 11 so its centre sits on a corner or edge midpoint. For
        // bounds at left 100 with width 200, the Top thumb goes to x 189, which puts its centre at
        // 200.
        for (int i = 0; i < _multiSelectionThumbs.Count; i++)
        {
            Canvas.SetLeft(_multiSelectionThumbs[i], positions[i].x);
            Canvas.SetTop(_multiSelectionThumbs[i], positions[i].y);
            _multiSelectionThumbs[i].Visibility = anyEditable ? Visibility.Visible : Visibility.Collapsed;
        }

        // The rotate thumb is centred by subtracting half its 18 DIP width and is placed 34 DIPs
        // above the outline's top edge.
        Canvas.SetLeft(_multiRotateThumb, left + width / 2 - 9);
        Canvas.SetTop(_multiRotateThumb, top - 34);
        _multiRotateThumb.Visibility = anyEditable ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Refuses when editing is not allowed, fewer than two items are selected, or any item is
    /// locked. A refusal leaves the snapshots empty, so the delta and completed handlers do
    /// nothing.
    /// </summary>
    private void MultiRotateStarted(object sender, DragStartedEventArgs e)
    {
        if (!RequireEditing())
        {
            return;
        }

        if (_selected.Count < 2 || _selected.Any(item => item.Model.Locked))
        {
            return;
        }

        // Exit active text editors before any rotation can begin outside their own bounds.
        foreach (DesignerItem item in _selected.ToList())
        {
            // The loop runs over a copy of the selection, so a change to the set during
            // EndTextEdit does not disturb the iteration.
            item.EndTextEdit();
        }

        // Rotate about the shared visual bounds centre, which matches the outline
        // and handles the user sees as the group's bounds.
        Rect bounds = GetSelectionVisualBoundsMm(_selected);
        // The centre is captured once, in DIPs, for the whole drag, and the starting pointer angle
        // is measured from it. Later deltas subtract this angle, so the rotation starts at zero
        // wherever the thumb was grabbed.
        _groupRotateCenterDip = new Point(Units.MmToDip(bounds.Left + bounds.Width / 2), Units.MmToDip(bounds.Top + bounds.Height / 2));
        Point current = Mouse.GetPosition(SelectionOverlayCanvas);
        _groupRotateStartPointerAngle = Math.Atan2(current.Y - _groupRotateCenterDip.Y, current.X - _groupRotateCenterDip.X) * 180 / Math.PI;
        // Every selected item is recorded here. A non-empty dictionary is what tells the delta and
        // completed handlers that a drag is under way.
        _groupResizeSnapshots.Clear();
        foreach (DesignerItem item in _selected)
        {
            DesignObjectModel model = item.Model;
            _groupResizeSnapshots[model.Id] = new GroupResizeSnapshot(model.Xmm, model.Ymm, model.WidthMm, model.HeightMm, model.FontSizePt, model.Rotation, model.TextMinimumHeightMm);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Each delta applies the total angle since the drag started to the snapshots, rather than
    /// adding a step to the current pose.
    /// </summary>
    private void MultiRotateDelta(object sender, DragDeltaEventArgs e)
    {
        if (!RequireEditing())
        {
            return;
        }

        if (_groupResizeSnapshots.Count == 0)
        {
            return;
        }

        Point pointer = Mouse.GetPosition(SelectionOverlayCanvas);
        // Screen Y grows downward, so a positive angle from Atan2 is a clockwise turn on screen.
        double deltaAngle = Math.Atan2(pointer.Y - _groupRotateCenterDip.Y, pointer.X - _groupRotateCenterDip.X) * 180 / Math.PI - _groupRotateStartPointerAngle;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Shift rounds to the nearest 15°: a 22° drag becomes 15°, and a 23° drag becomes 30°.
            deltaAngle = Math.Round(deltaAngle / 15.0) * 15.0;
        }

        double radians = deltaAngle * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        // The rotation maths runs in millimetres, so the stored DIP centre is converted back to
        // model units.
        double centerX = Units.DipToMm(_groupRotateCenterDip.X);
        double centerY = Units.DipToMm(_groupRotateCenterDip.Y);

        foreach (DesignerItem item in _selected)
        {
            if (!_groupResizeSnapshots.TryGetValue(item.Model.Id, out GroupResizeSnapshot snapshot))
            {
                continue;
            }

            // Each item rotates about its own centre like the single-object transform,
            // while its centre orbits the shared bounds centre. All translations are
            // deltas from each item's original pose, so repeated mouse events never
            // compound error.
            double originalCenterX = snapshot.X + snapshot.Width / 2;
            double originalCenterY = snapshot.Y + snapshot.Height / 2;
            double offsetX = originalCenterX - centerX;
            double offsetY = originalCenterY - centerY;
            // The centre's offset from the group centre is rotated with the usual 2D formula. For
            // a group centre at (50, 50) mm, an item centre at (80, 50) and 90° (cos 0, sin 1),
            // the new centre is (50, 80). Width and height are unchanged, so X and Y follow from
            // the new centre.
            double rotatedCenterX = centerX + offsetX * cos - offsetY * sin;
            double rotatedCenterY = centerY + offsetX * sin + offsetY * cos;

            item.Model.Xmm = rotatedCenterX - snapshot.Width / 2;
            item.Model.Ymm = rotatedCenterY - snapshot.Height / 2;
            // The item's own angle is its snapshot angle plus the group delta, passed through
            // NormalizeAngle.
            item.Model.Rotation = NormalizeAngle(snapshot.Rotation + deltaAngle);
            item.RefreshFromModel(false);
        }

        // The outline is rebuilt from the rotated items each time, while the rotation centre stays
        // at the value captured when the drag started.
        UpdateMultiSelectionOverlay();
        e.Handled = true;
    }

    /// <summary>
    /// An empty snapshot dictionary means the drag never started, so nothing is recorded. Otherwise
    /// the snapshots are cleared first, the panels are rebuilt, and one history entry covers the
    /// whole rotation.
    /// </summary>
    private void MultiRotateCompleted(object sender, DragCompletedEventArgs e)
    {
        if (_groupResizeSnapshots.Count == 0)
        {
            return;
        }
        _groupResizeSnapshots.Clear();
        UpdateMultiSelectionOverlay();
        InvalidateCurrentThumbnail();
        RebuildLayers();
        UpdateInspector();
        RecordHistory();
        StatusText.Text = "Selection rotated.";
        e.Handled = true;
    }

    /// <summary>
    /// Starts a group resize from one of the eight thumbs. The handle kind is read from the thumb's
    /// Tag.
    /// </summary>
    private void MultiResizeStarted(object sender, DragStartedEventArgs e)
    {
        if (!RequireEditing())
        {
            return;
        }

        if (sender is not Thumb thumb || thumb.Tag is not GroupResizeHandle handle || _selected.Count < 2)
        {
            return;
        }

        // Direct selection can leave text objects in edit mode. A group resize must run
        // before any of those editors are allowed to reclaim their own bounds.
        foreach (DesignerItem item in _selected.ToList())
        {
            item.EndTextEdit();
        }
        _groupResizeHandle = handle;
        // The start bounds and start pointer are the fixed reference for every delta. Each delta
        // measures total pointer travel from here, not the per-event change reported by DragDelta.
        _groupResizeStartBoundsMm = GetSelectionVisualBoundsMm(_selected);
        _groupResizeStartMouse = Mouse.GetPosition(SelectionOverlayCanvas);
        _groupResizeSnapshots.Clear();
        // Only unlocked items get a snapshot, so MultiResizeDelta leaves locked members in place.
        foreach (DesignerItem item in _selected.Where(i => !i.Model.Locked))
        {
            DesignObjectModel model = item.Model;
            _groupResizeSnapshots[model.Id] = new GroupResizeSnapshot(model.Xmm, model.Ymm, model.WidthMm, model.HeightMm, model.FontSizePt, model.Rotation, model.TextMinimumHeightMm);
        }
        // The size badge appears only during a resize, and MultiResizeDelta gives it text and a
        // position on the first movement.
        _groupSizeBadge.Visibility = Visibility.Visible;
        e.Handled = true;
    }

    private void MultiResizeDelta(object sender, DragDeltaEventArgs e)
    {
        if (!RequireEditing())
        {
            return;
        }

        if (_groupResizeSnapshots.Count == 0 || _groupResizeStartBoundsMm.IsEmpty)
        {
            return;
        }

        // Pointer travel is converted from DIPs to millimetres and added to the edges the handle
        // moves. An edge handle such as Top moves only one edge.
        Vector delta = Mouse.GetPosition(SelectionOverlayCanvas) - _groupResizeStartMouse;
        double dx = Units.DipToMm(delta.X);
        double dy = Units.DipToMm(delta.Y);
        double left = _groupResizeStartBoundsMm.Left;
        double top = _groupResizeStartBoundsMm.Top;
        double right = _groupResizeStartBoundsMm.Right;
        double bottom = _groupResizeStartBoundsMm.Bottom;
        bool moveLeft = _groupResizeHandle is GroupResizeHandle.TopLeft or GroupResizeHandle.Left or GroupResizeHandle.BottomLeft;
        bool moveRight = _groupResizeHandle is GroupResizeHandle.TopRight or GroupResizeHandle.Right or GroupResizeHandle.BottomRight;
        bool moveTop = _groupResizeHandle is GroupResizeHandle.TopLeft or GroupResizeHandle.Top or GroupResizeHandle.TopRight;
        bool moveBottom = _groupResizeHandle is GroupResizeHandle.BottomLeft or GroupResizeHandle.Bottom or GroupResizeHandle.BottomRight;
        if (moveLeft) left += dx;
        if (moveRight) right += dx;
        if (moveTop) top += dy;
        if (moveBottom) bottom += dy;

        // Keep the geometry editable on tiny or very large objects. Arbitrary canvas-size
        // ceilings no longer interrupt resizing; only the generous safety bound remains.
        double maxWidth = Math.Max(CurrentPage.WidthMm * 3, 500);
        double maxHeight = Math.Max(CurrentPage.HeightMm * 3, 500);

        // A 3 mm minimum is kept by pulling back whichever edge the handle drags. When neither
        // horizontal edge moves, as with Top or Bottom, the right edge is set from the left.
        if (right - left < 3)
        {
            if (moveLeft)
            {
                left = right - 3;
            }
            else
            {
                right = left + 3;
            }
        }
        if (bottom - top < 3)
        {
            if (moveTop)
            {
                top = bottom - 3;
            }
            else
            {
                bottom = top + 3;
            }
        }

        // Corners scale together, preserving the original selection's aspect ratio.
        // Holding Ctrl provides a temporary low-sensitivity handle for precision work,
        // so the designer can make a fine correction without changing its current proportion.
        bool proportional = (moveLeft || moveRight) && (moveTop || moveBottom);
        if (proportional)
        {
            double sourceWidth = Math.Max(0.001, _groupResizeStartBoundsMm.Width);
            double sourceHeight = Math.Max(0.001, _groupResizeStartBoundsMm.Height);
            double draggedStartX = moveLeft ? _groupResizeStartBoundsMm.Left : _groupResizeStartBoundsMm.Right;
            double draggedStartY = moveTop ? _groupResizeStartBoundsMm.Top : _groupResizeStartBoundsMm.Bottom;
            double anchorX = moveLeft ? _groupResizeStartBoundsMm.Right : _groupResizeStartBoundsMm.Left;
            double anchorY = moveTop ? _groupResizeStartBoundsMm.Bottom : _groupResizeStartBoundsMm.Top;
            // The dragged corner starts diagonally opposite the fixed anchor corner. Projecting
            // the pointer onto that diagonal gives one scale factor. For start bounds at left 10,
            // top 20, 100 × 50, a BottomRight drag of dx 20, dy 0 gives
            // (120·100 + 50·50) / 12500 = 1.16, so the bounds become 116 × 58 with the top-left
            // corner fixed.
            double sourceAnchorX = draggedStartX - anchorX;
            double sourceAnchorY = draggedStartY - anchorY;
            double draggedX = draggedStartX + dx;
            double draggedY = draggedStartY + dy;
            double draggedAnchorX = draggedX - anchorX;
            double draggedAnchorY = draggedY - anchorY;
            double sourceLengthSquared = sourceAnchorX * sourceAnchorX + sourceAnchorY * sourceAnchorY;
            double uniformScale = sourceLengthSquared > 0.0001
                ? (draggedAnchorX * sourceAnchorX + draggedAnchorY * sourceAnchorY) / sourceLengthSquared
                : 1.0;
            // A floor of 0.02 keeps a drag past the anchor from flipping or collapsing the
            // selection.
            uniformScale = Math.Max(0.02, uniformScale);
            // Ctrl is applied before the clamp below, so the quartered scale still respects the
            // size limits. A raw scale of 1.16 becomes 1.04.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // At one quarter sensitivity, 100 mm of mouse travel changes the scale
                // by approximately one quarter of the current selection, not 100%.
                uniformScale = 1 + (uniformScale - 1) * 0.25;
            }
            // minScale keeps both sides at least 3 mm, and maxScale keeps both within the ceiling.
            // For 100 × 50 mm on a 210 × 297 page they are 0.06 and 6.3. If the minimum exceeds
            // the maximum, the minimum wins.
            double minScale = Math.Max(3 / sourceWidth, 3 / sourceHeight);
            double maxScale = Math.Min(maxWidth / sourceWidth, maxHeight / sourceHeight);
            uniformScale = Math.Clamp(uniformScale, minScale, Math.Max(minScale, maxScale));
            double width = sourceWidth * uniformScale;
            double height = sourceHeight * uniformScale;
            // The new bounds are rebuilt outward from the anchor corner, so that corner stays
            // where it was.
            if (moveLeft)
            {
                left = anchorX - width;
            }
            else
            {
                right = anchorX + width;
            }
            if (moveTop)
            {
                top = anchorY - height;
            }
            else
            {
                bottom = anchorY + height;
            }
        }

        // Enforce the absolute maximum on the moving handle, without changing the opposite edge.
        if (right - left > maxWidth)
        {
            if (moveLeft)
            {
                left = right - maxWidth;
            }
            else
            {
                right = left + maxWidth;
            }
        }
        if (bottom - top > maxHeight)
        {
            if (moveTop)
            {
                top = bottom - maxHeight;
            }
            else
            {
                bottom = top + maxHeight;
            }
        }

        // The 3 mm floor is applied again before the scale factors are computed. For an edge
        // handle, scaleX and scaleY differ, so members stretch on one axis only.
        double newWidth = Math.Max(3, right - left);
        double newHeight = Math.Max(3, bottom - top);
        double scaleX = newWidth / Math.Max(0.001, _groupResizeStartBoundsMm.Width);
        double scaleY = newHeight / Math.Max(0.001, _groupResizeStartBoundsMm.Height);

        // Scale every unlocked member relative to the new bounds, starting from its
        // original snapshot.
        foreach (DesignerItem item in _selected.Where(i => !i.Model.Locked))
        {
            if (!_groupResizeSnapshots.TryGetValue(item.Model.Id, out GroupResizeSnapshot snapshot))
            {
                continue;
            }

            // Each member's centre keeps its relative place in the bounds. With start left 10 and
            // scaleX 1.16, a centre at 50 (40 mm in) moves to 10 + 46.4 = 56.4 after a
            // bottom-right drag. Sizes scale by the same factors with a 0.5 mm floor, and X and Y
            // are then set from the new centre.
            double originalCenterX = snapshot.X + snapshot.Width / 2;
            double originalCenterY = snapshot.Y + snapshot.Height / 2;
            double childCenterX = left + (originalCenterX - _groupResizeStartBoundsMm.Left) * scaleX;
            double childCenterY = top + (originalCenterY - _groupResizeStartBoundsMm.Top) * scaleY;
            item.Model.WidthMm = Math.Max(0.5, snapshot.Width * scaleX);
            item.Model.HeightMm = Math.Max(0.5, snapshot.Height * scaleY);
            item.Model.Xmm = childCenterX - item.Model.WidthMm / 2;
            item.Model.Ymm = childCenterY - item.Model.HeightMm / 2;
            // A positive text minimum height scales with the vertical factor, clamped to 0.5–5000
            // mm. A zero or negative value is left as it is.
            if (item.Model.Type == DesignObjectType.Text && snapshot.TextMinimumHeightMm > 0)
            {
                item.Model.TextMinimumHeightMm = Math.Clamp(snapshot.TextMinimumHeightMm * scaleY, 0.5, 5000);
            }
            // Font size follows the smaller of the two factors and is kept between 3 and 400 pt,
            // so text grows no faster than either side of its box.
            if (proportional && item.Model.Type == DesignObjectType.Text)
            {
                // A proportional resize scales the type with the outer bounds instead of
                // reflowing the same glyphs into a smaller or larger box.
                item.Model.FontSizePt = Math.Clamp(
                    snapshot.FontSizePt * Math.Min(scaleX, scaleY),
                    3,
                    400);
            }
            // The fit mode is not part of the snapshot, so it stays Stretch after the drag ends.
            if (!proportional && item.Model.Type == DesignObjectType.Image)
            {
                // A non-uniform drag stretches images to their new frames.
                item.Model.ImageFit = ImageFitMode.Stretch;
            }
            // Only the item's own view is refreshed on each delta. The layers, inspector and
            // thumbnail wait for MultiResizeCompleted.
            item.RefreshFromModel(false);
        }

        // The size badge sits just beyond the bottom-right corner of the new bounds.
        _groupSizeBadgeText.Text = $"{newWidth:0.0} × {newHeight:0.0} mm";
        _groupSizeBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(_groupSizeBadge, Units.MmToDip(right) + 12);
        Canvas.SetTop(_groupSizeBadge, Units.MmToDip(bottom) + 12);
        UpdateMultiSelectionOverlay();
        e.Handled = true;
    }

    /// <summary>
    /// Skipped when the drag never started. Otherwise it hides the badge, rebuilds the panels, and
    /// records one history entry for the whole resize.
    /// </summary>
    private void MultiResizeCompleted(object sender, DragCompletedEventArgs e)
    {
        if (_groupResizeSnapshots.Count == 0)
        {
            return;
        }

        _groupResizeSnapshots.Clear();
        _groupSizeBadge.Visibility = Visibility.Collapsed;
        UpdateMultiSelectionOverlay();
        InvalidateCurrentThumbnail();
        RebuildLayers();
        UpdateInspector();
        RecordHistory();
        StatusText.Text = "Selection resized.";
        e.Handled = true;
    }

    private void Item_SelectionRequested(DesignerItem item, bool additive)
    {
        // A non-additive click replaces the selection. Clicking a grouped object selects
        // the whole group, unless the click is additive or begins a text selection.
        if (!additive)
        {
            // Active crop edits are applied before a replacing click clears the selection.
            ApplyActiveCropEdits();
            ClearSelection();
        }
        // Group members are matched by plain string equality on GroupId and each is added with
        // additive true, so none clears the others. An additive click on a grouped object adds
        // only that object, which can leave a partial group that SelectionIsSingleCompleteGroup
        // rejects.
        if (!string.IsNullOrWhiteSpace(item.Model.GroupId) && !additive && !item.IsSelectingTextForEdit)
        {
            foreach (DesignerItem member in _itemViews.Values.Where(v => v.Model.GroupId == item.Model.GroupId))
            {
                SelectItem(member, additive: true);
            }
        }
        else
        {
            SelectItem(item, additive: true);
        }
        UpdateInspector();
    }

    /// <summary>
    /// SetSelected runs only when Add reports the item as new, so a repeated request changes
    /// nothing visible. UpdateInspector runs on every call, including once for each member added
    /// for a group.
    /// </summary>
    private void SelectItem(DesignerItem item, bool additive)
    {
        if (!additive)
        {
            ClearSelection();
        }
        if (_selected.Add(item))
        {
            item.SetSelected(true);
        }
        UpdateInspector();
    }

}
