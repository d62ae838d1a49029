/*
 * Provides the interactive editing for one placed canvas element: crop editing, handle layout,
 * cursors, thin-stroke hit testing and the pointer logic for selection, text editing and moving.
 * During crop editing, an overlay canvas draws shades, a frame, a pan area and eight grips from
 * the model's four fractional crop edges. A mouse down on that overlay snapshots those edges, and
 * each later move rebuilds them from the snapshot plus the total pointer delta. Fit and Fill reset
 * the crop to the pre-crop frame, and FinishCropEdit either commits the result or restores the
 * saved values. Mouse presses on the item itself select it, start text editing or begin a captured
 * body move.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace CaldeVio;

public sealed partial class DesignerItem : ContentControl
{
    /// <summary>
    /// Hides the overlay when not cropping. Otherwise it converts each crop fraction, clamped to
    /// 0..0.98, into pixels of the item's current size and lays out the shades, frame, pan area and
    /// grips around that visible rectangle. For example, width 200 with CropLeft 0.1 and CropRight
    /// 0.25 gives left 20, right 50 and a visible width of 130. Each drag delta and
    /// UpdateContentLayout call this again.
    /// </summary>
    private void UpdateCropOverlayLayout()
    {
        if (!_cropEditing)
        {
            _cropCanvas.Visibility = Visibility.Collapsed;
            return;
        }

        UpdateCropCursors();
        var width = Math.Max(1.0, Width);
        var height = Math.Max(1.0, Height);
        _cropCanvas.Width = width;
        _cropCanvas.Height = height;
        _cropCanvas.Visibility = Visibility.Visible;
        var left = Math.Clamp(Model.CropLeft, 0, 0.98) * width;
        var top = Math.Clamp(Model.CropTop, 0, 0.98) * height;
        var right = Math.Clamp(Model.CropRight, 0, 0.98) * width;
        var bottom = Math.Clamp(Model.CropBottom, 0, 0.98) * height;
        // The 8 px floor keeps a frame visible even when the edges overlap: width 100 with left
        // and right at 0.6 gives 100 - 60 - 60 = -20, which becomes 8.
        var visibleWidth = Math.Max(8.0, width - left - right);
        var visibleHeight = Math.Max(8.0, height - top - bottom);
        PlaceRect(_cropShadeTop, 0, 0, width, top);
        // The bottom and right shades start at the far side of the floored visible size, not at
        // height - bottom, so they stay next to the drawn frame when the floor applies.
        PlaceRect(_cropShadeBottom, 0, top + visibleHeight, width, Math.Max(0, height - top - visibleHeight));
        PlaceRect(_cropShadeLeft, 0, top, left, visibleHeight);
        PlaceRect(_cropShadeRight, left + visibleWidth, top, Math.Max(0, width - left - visibleWidth), visibleHeight);
        Canvas.SetLeft(_cropFrame, left);
        Canvas.SetTop(_cropFrame, top);
        _cropFrame.Width = visibleWidth;
        _cropFrame.Height = visibleHeight;
        // The pan area is inset from the frame edges by 14% of the shorter side, clamped to 5..16.
        // For example, 100x60 gives an inset of 8.4 and a pan thumb of 83.2x43.2.
        var panInset = Math.Clamp(Math.Min(visibleWidth, visibleHeight) * 0.14, 5.0, 16.0);
        Canvas.SetLeft(_cropPanThumb, left + panInset);
        Canvas.SetTop(_cropPanThumb, top + panInset);
        _cropPanThumb.Width = Math.Max(1.0, visibleWidth - (panInset * 2.0));
        _cropPanThumb.Height = Math.Max(1.0, visibleHeight - (panInset * 2.0));
        // The grips are placed clockwise from top-left, the same order UpdateCropCursors uses for
        // their cursors.
        if (_cropThumbs.Count == 8)
        {
            var grip = CropGeometry.GripSize(visibleWidth, visibleHeight);
            var gripHalf = grip / 2.0;
            // Each grip is scaled by grip/28, so a grip size of 14 halves every thumb.
            var scale = grip / 28.0;
            foreach (var thumb in _cropThumbs)
            {
                thumb.LayoutTransform = new ScaleTransform(scale, scale);
            }
            PlaceThumb(_cropThumbs[0], left, top);
            PlaceThumb(_cropThumbs[1], left + visibleWidth / 2.0 - gripHalf, top);
            // Math.Max(0, visibleWidth - grip) stops the right-side grips from moving left of the
            // frame's left edge when the frame is narrower than a grip.
            PlaceThumb(_cropThumbs[2], left + Math.Max(0.0, visibleWidth - grip), top);
            PlaceThumb(_cropThumbs[3], left + Math.Max(0.0, visibleWidth - grip), top + visibleHeight / 2.0 - gripHalf);
            PlaceThumb(_cropThumbs[4], left + Math.Max(0.0, visibleWidth - grip), top + Math.Max(0.0, visibleHeight - grip));
            PlaceThumb(_cropThumbs[5], left + visibleWidth / 2.0 - gripHalf, top + Math.Max(0.0, visibleHeight - grip));
            PlaceThumb(_cropThumbs[6], left, top + Math.Max(0.0, visibleHeight - grip));
            PlaceThumb(_cropThumbs[7], left, top + visibleHeight / 2.0 - gripHalf);
        }
    }

    /// <summary>
    /// Negative sizes are clamped to zero because WPF rejects a negative Width or Height.
    /// </summary>
    private static void PlaceRect(FrameworkElement element, double x, double y, double width, double height)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        element.Width = Math.Max(0, width);
        element.Height = Math.Max(0, height);
    }

    /// <summary>
    /// Repeats the overlay's clamp and 8 px floor in overlay-canvas coordinates, so hit testing and
    /// hover cursors match the drawn frame.
    /// </summary>
    private Rect CurrentCropRect()
    {
        var width = Math.Max(1.0, Width);
        var height = Math.Max(1.0, Height);
        var left = Math.Clamp(Model.CropLeft, 0, 0.98) * width;
        var top = Math.Clamp(Model.CropTop, 0, 0.98) * height;
        var right = Math.Clamp(Model.CropRight, 0, 0.98) * width;
        var bottom = Math.Clamp(Model.CropBottom, 0, 0.98) * height;
        return new Rect(left, top, Math.Max(8.0, width - left - right), Math.Max(8.0, height - top - bottom));
    }

    private static CropHandle? HitTestCropHandle(Point point, Rect rect) =>
        CropGeometry.HitTest(point.X, point.Y, rect.Left, rect.Top, rect.Width, rect.Height);

    /// <summary>
    /// Later moves are computed from these start values plus the total delta, not step by step.
    /// Rounding therefore never builds up, and moving the pointer back to its start restores the
    /// starting edges.
    /// </summary>
    private void SnapshotCanvasCropDrag(Point pointer)
    {
        _cropDragStartPointer = pointer;
        _cropDragStartLeft = Math.Clamp(Model.CropLeft, 0, 0.98);
        _cropDragStartTop = Math.Clamp(Model.CropTop, 0, 0.98);
        _cropDragStartRight = Math.Clamp(Model.CropRight, 0, 0.98);
        _cropDragStartBottom = Math.Clamp(Model.CropBottom, 0, 0.98);
        _cropDragActive = true;
    }

    /// <summary>
    /// A grip hit takes priority. A point inside the frame but off every grip starts a pan, and any
    /// other point is ignored and left unhandled. If capture fails, the drag state is cleared and
    /// the event stays unhandled.
    /// </summary>
    private void CropCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_cropEditing || e.ChangedButton != MouseButton.Left) return;
        var point = e.GetPosition(_cropCanvas);
        var rect = CurrentCropRect();
        var handle = HitTestCropHandle(point, rect);
        var pan = handle is null && rect.Contains(point);
        if (handle is null && !pan) return;
        // This runs before the snapshot, so the snapshot records the edges after the fit preview
        // is left.
        LeaveCropFitPreviewForManualEditing();
        _canvasCropHandle = handle;
        _canvasCropPan = pan;
        SnapshotCanvasCropDrag(e.GetPosition(_cropCanvas));
        if (!_cropCanvas.CaptureMouse())
        {
            EndCanvasCropDrag();
            return;
        }
        e.Handled = true;
    }

    private void CropCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (!_cropEditing) return;
        var point = e.GetPosition(_cropCanvas);
        // With no drag active, this only updates the hover cursor from the same hit test that
        // mouse down uses.
        if (!_cropDragActive)
        {
            var previewHandle = HitTestCropHandle(point, CurrentCropRect());
            _cropCanvas.Cursor = previewHandle is { } handle
                ? CropCursor(handle)
                : CurrentCropRect().Contains(point) ? Cursors.SizeAll : Cursors.Arrow;
            return;
        }
        // If the button is found released during a drag, the drag ends here without raising
        // ModelChanged.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndCanvasCropDrag();
            return;
        }

        var delta = point - _cropDragStartPointer;
        // Any movement larger than 0.001 px marks the crop as changed, which decides whether
        // FinishCropEdit commits or restores.
        if (delta.LengthSquared > 0.000001) _cropHasChanges = true;
        if (_canvasCropHandle is { } dragHandle) ApplyCropHandleDelta(dragHandle, delta);
        else if (_canvasCropPan) ApplyCropPanDelta(delta);
        e.Handled = true;
    }

    private void CropCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        // ModelChanged is raised once per completed drag, not on every move.
        if (!_cropDragActive || e.ChangedButton != MouseButton.Left) return;
        EndCanvasCropDrag();
        ModelChanged?.Invoke(this);
        e.Handled = true;
    }

    /// <summary>
    /// Capture was already lost, so this only clears the drag state and raises no model change.
    /// </summary>
    private void CropCanvasLostMouseCapture(object sender, MouseEventArgs e)
    {
        _cropDragActive = false;
        _canvasCropHandle = null;
        _canvasCropPan = false;
    }

    private void EndCanvasCropDrag()
    {
        // Fields are cleared before release because ReleaseMouseCapture raises LostMouseCapture,
        // which resets the same fields again without harm.
        _cropDragActive = false;
        _canvasCropHandle = null;
        _canvasCropPan = false;
        if (_cropCanvas.IsMouseCaptured) _cropCanvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// Turns the pixel delta into fractions of the item's size. Left and top edges add the delta,
    /// while right and bottom subtract it, so dragging the right grip rightward shrinks the right
    /// crop. Only one horizontal and one vertical edge change per handle.
    /// </summary>
    private void ApplyCropHandleDelta(CropHandle handle, Vector localDelta)
    {
        var width = Math.Max(1.0, Width);
        var height = Math.Max(1.0, Height);
        var deltaX = localDelta.X / width;
        var deltaY = localDelta.Y / height;
        // The minimum visible fraction is 28 px of the item's size, clamped to 0.02..0.12, but
        // never more than the visible fraction at drag start. For example, width 400 gives 0.07;
        // with left and right at 0.1, dragging the left grip by +350 px asks for 0.975 but is
        // capped at 1 - 0.1 - 0.07 = 0.83.
        var minWidthRatio = Math.Min(Math.Clamp(28.0 / width, 0.02, 0.12), Math.Max(0.02, 1.0 - _cropDragStartLeft - _cropDragStartRight));
        var minHeightRatio = Math.Min(Math.Clamp(28.0 / height, 0.02, 0.12), Math.Max(0.02, 1.0 - _cropDragStartTop - _cropDragStartBottom));
        var nextLeft = _cropDragStartLeft;
        var nextTop = _cropDragStartTop;
        var nextRight = _cropDragStartRight;
        var nextBottom = _cropDragStartBottom;

        if (handle is CropHandle.Left or CropHandle.TopLeft or CropHandle.BottomLeft)
            nextLeft = Math.Clamp(_cropDragStartLeft + deltaX, 0, Math.Max(0, Math.Min(0.98, 1.0 - nextRight - minWidthRatio)));
        if (handle is CropHandle.Right or CropHandle.TopRight or CropHandle.BottomRight)
            nextRight = Math.Clamp(_cropDragStartRight - deltaX, 0, Math.Max(0, Math.Min(0.98, 1.0 - nextLeft - minWidthRatio)));
        if (handle is CropHandle.Top or CropHandle.TopLeft or CropHandle.TopRight)
            nextTop = Math.Clamp(_cropDragStartTop + deltaY, 0, Math.Max(0, Math.Min(0.98, 1.0 - nextBottom - minHeightRatio)));
        if (handle is CropHandle.Bottom or CropHandle.BottomLeft or CropHandle.BottomRight)
            nextBottom = Math.Clamp(_cropDragStartBottom - deltaY, 0, Math.Max(0, Math.Min(0.98, 1.0 - nextTop - minHeightRatio)));

        Model.CropLeft = nextLeft;
        Model.CropTop = nextTop;
        Model.CropRight = nextRight;
        Model.CropBottom = nextBottom;
        UpdateCropOverlayLayout();
    }

    private void ApplyCropPanDelta(Vector localDelta)
    {
        var width = Math.Max(1.0, Width);
        var height = Math.Max(1.0, Height);
        var requestedX = localDelta.X / width;
        var requestedY = localDelta.Y / height;
        // Panning moves the visible window over the source without changing its size.
        requestedX = Math.Clamp(requestedX, -_cropDragStartLeft, _cropDragStartRight);
        requestedY = Math.Clamp(requestedY, -_cropDragStartTop, _cropDragStartBottom);
        Model.CropLeft = Math.Clamp(_cropDragStartLeft + requestedX, 0, 0.98);
        Model.CropRight = Math.Clamp(_cropDragStartRight - requestedX, 0, 0.98);
        Model.CropTop = Math.Clamp(_cropDragStartTop + requestedY, 0, 0.98);
        Model.CropBottom = Math.Clamp(_cropDragStartBottom - requestedY, 0, 0.98);
        UpdateCropOverlayLayout();
    }

    private void ResetCropPreview() => SetCropFit(ImageFitMode.Fit);

    /// <summary>
    /// Does nothing unless cropping is active and the stored image decodes. The Fill frame is
    /// resolved before any state changes, so a failure only shows a warning and leaves the crop
    /// untouched. Both modes then zero the edges and restore the pre-crop position and size.
    /// </summary>
    private void SetCropFit(ImageFitMode fit)
    {
        if (!_cropEditing || !TryGetImagePixelSize(out var imagePixelWidth, out var imagePixelHeight)) return;
        SourceCropFrame? fill = null;
        if (fit == ImageFitMode.Fill)
        {
            try
            {
                fill = CropGeometry.ResolveSourceFrame(
                    _cropOriginalVisualWidth, _cropOriginalVisualHeight,
                    imagePixelWidth, imagePixelHeight,
                    new CropEdges(0, 0, 0, 0), ImageFitMode.Fill);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "Fill Frame", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        EndCanvasCropDrag();
        _cropHasChanges = true;
        Model.CropLeft = 0;
        Model.CropTop = 0;
        Model.CropRight = 0;
        Model.CropBottom = 0;
        Canvas.SetLeft(this, _cropOriginalVisualLeft);
        Canvas.SetTop(this, _cropOriginalVisualTop);
        Width = _cropOriginalVisualWidth;
        Height = _cropOriginalVisualHeight;
        if (fit == ImageFitMode.Fill)
        {
            var frame = fill!.Value;
            // The center is taken after the original position and size are restored, so the Fill
            // frame is placed around the centre of the pre-crop frame.
            var imageCenter = new Point(GetLeft() + Width / 2.0, GetTop() + Height / 2.0);
            SetFullSourceFrame(imageCenter, frame);
            Model.ImageFit = ImageFitMode.Stretch;
            // Fill clears the fit-preview flag; Fit sets it, and it stays set until manual editing
            // or FinishCropEdit clears it.
            _cropFitPreviewActive = false;
        }
        else
        {
            Model.ImageFit = ImageFitMode.Fit;
            _cropFitPreviewActive = true;
        }

        // Rebuilds the content first so layout and the overlay use the new element. ModelChanged
        // is raised last.
        BuildContent();
        UpdateContentLayout();
        UpdateCropOverlayLayout();
        ModelChanged?.Invoke(this);
    }

    /// <summary>
    /// Reads the pixel size by decoding the stored PNG. It returns false, with both outputs at 0,
    /// for blank data, a non-positive size or any decode exception.
    /// </summary>
    private bool TryGetImagePixelSize(out double width, out double height)
    {
        width = 0;
        height = 0;
        if (string.IsNullOrWhiteSpace(Model.ImagePngBase64)) return false;
        try
        {
            var source = ImageHelpers.FromPngBase64(Model.ImagePngBase64);
            if (source.PixelWidth <= 0 || source.PixelHeight <= 0) return false;
            width = source.PixelWidth;
            height = source.PixelHeight;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Cancelling, or applying with no recorded change, restores the saved edges, fit and pre-crop
    /// frame. Only applying with changes commits the visible region. The change flag is read before
    /// it is reset, so CropEditFinished reports true only for an applied change, while ModelChanged
    /// is raised on both paths.
    /// </summary>
    private void FinishCropEdit(bool apply)
    {
        if (!_cropEditing) return;
        EndCanvasCropDrag();
        var hadCrop = _cropHasChanges;
        if (!apply || !hadCrop)
        {
            Model.CropLeft = _cropOriginalLeft;
            Model.CropTop = _cropOriginalTop;
            Model.CropRight = _cropOriginalRight;
            Model.CropBottom = _cropOriginalBottom;
            Model.ImageFit = _cropOriginalFit;
            RestorePreCropVisualFrame();
        }
        else
        {
            CommitCropFrameToVisibleRegion();
        }
        _cropEditing = false;
        _cropFitPreviewActive = false;
        _cropCanvas.Visibility = Visibility.Collapsed;
        BuildContent();
        UpdateHandleLayout();
        SetSelected(_selected);
        ModelChanged?.Invoke(this);
        _cropHasChanges = false;
        CropEditFinished?.Invoke(this, apply && hadCrop);
    }

    // --- cursors / custom template affordances ---
    private Cursor CropCursor(CropHandle handle)
    {
        // Maps each handle to its drag axis in unrotated local coordinates with y pointing down.
        // TopLeft and BottomRight use (1,1); TopRight and BottomLeft fall to (1,-1).
        var local = handle switch
        {
            CropHandle.Top or CropHandle.Bottom => new Vector(0, 1),
            CropHandle.Right or CropHandle.Left => new Vector(1, 0),
            CropHandle.TopLeft or CropHandle.BottomRight => new Vector(1, 1),
            _ => new Vector(1, -1)
        };
        return CursorForTransformedVector(local);
    }

    /// <summary>
    /// Rotates the axis by Model.Rotation, folds its angle into [0,180) and picks the nearest 45
    /// degree sector. For example, 30 degrees gives 30/45, which rounds to 1 and selects SizeNWSE.
    /// Angles of 157.5 or more round to 4, which &amp; 3 turns into 0, the horizontal cursor.
    /// </summary>
    private Cursor CursorForTransformedVector(Vector local)
    {
        var v = TransformLocalVector(local.X, local.Y, Model.Rotation);
        var angle = Math.Atan2(v.Y, v.X) * 180.0 / Math.PI;
        angle %= 180.0;
        if (angle < 0) angle += 180.0;
        var sector = (int)Math.Round(angle / 45.0) & 3;
        return sector switch
        {
            0 => Cursors.SizeWE,
            1 => Cursors.SizeNWSE,
            2 => Cursors.SizeNS,
            _ => Cursors.SizeNESW
        };
    }

    private void UpdateCropCursors()
    {
        // Called from each overlay layout, so the grip cursors follow the item's rotation.
        if (_cropThumbs.Count != 8) return;
        var handles = new[] { CropHandle.TopLeft, CropHandle.Top, CropHandle.TopRight, CropHandle.Right, CropHandle.BottomRight, CropHandle.Bottom, CropHandle.BottomLeft, CropHandle.Left };
        for (var i = 0; i < handles.Length; i++) _cropThumbs[i].Cursor = CropCursor(handles[i]);
    }

    /// <summary>
    /// The transparent Grid fills the whole thumb and is hit-testable, unlike a null background.
    /// This keeps the hit area larger than the visible 9 or 12 px dot centred inside it.
    /// </summary>
    private static ControlTemplate MakeResizeThumbTemplate(bool emphasised = false)
    {
        var grid = new FrameworkElementFactory(typeof(Grid));
        grid.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        var handle = new FrameworkElementFactory(typeof(Border));
        var size = emphasised ? 12.0 : 9.0;
        handle.SetValue(FrameworkElement.WidthProperty, size);
        handle.SetValue(FrameworkElement.HeightProperty, size);
        handle.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        handle.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // A radius of 10 is at least half the dot size, so the border draws as a circle.
        handle.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        handle.SetValue(Border.BackgroundProperty, emphasised
            ? new SolidColorBrush(Color.FromRgb(232, 244, 255))
            : Brushes.White);
        handle.SetValue(Border.BorderBrushProperty, emphasised
            ? new SolidColorBrush(Color.FromRgb(20, 103, 220))
            : new SolidColorBrush(Color.FromRgb(36, 120, 246)));
        handle.SetValue(Border.BorderThicknessProperty, emphasised ? new Thickness(2.1) : new Thickness(1.35));
        grid.AppendChild(handle);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = grid };
    }

    private static ControlTemplate MakeRoundThumbTemplate(
        Color borderColor,
        Brush fallbackFill,
        Brush? fill = null)
    {
        // A radius of 20 rounds any thumb up to 40 px into a circle or pill. The fill argument
        // overrides fallbackFill when given.
        var ellipse = new FrameworkElementFactory(typeof(Border));
        ellipse.SetValue(Border.CornerRadiusProperty, new CornerRadius(20));
        ellipse.SetValue(Border.BackgroundProperty, fill ?? fallbackFill);
        ellipse.SetValue(Border.BorderBrushProperty, new SolidColorBrush(borderColor));
        ellipse.SetValue(Border.BorderThicknessProperty, new Thickness(1.6));
        return new ControlTemplate(typeof(Thumb)) { VisualTree = ellipse };
    }

    /// <summary>
    /// Lays out the content first, which also refreshes the crop overlay, then sizes the selection
    /// border and handle canvas to match. Text items get 14 px thumbs placed just outside their
    /// bounds; other items get 22 px thumbs centred on their edges. For example, a non-text item
    /// 100 wide puts its right thumbs at x 89, spanning 89..111, while a text item puts them at
    /// 100..114.
    /// </summary>
    private void UpdateHandleLayout()
    {
        UpdateContentLayout();
        _selectionBorder.Width = Math.Max(0, Width);
        _selectionBorder.Height = Math.Max(0, Height);
        _handlesCanvas.Width = Math.Max(0, Width);
        _handlesCanvas.Height = Math.Max(0, Height);
        if (_resizeThumbs.Count == 8)
        {
            var isText = Model.Type == DesignObjectType.Text;
            var size = isText ? 14.0 : 22.0;
            foreach (var t in _resizeThumbs) t.Width = t.Height = size;
            var half = size / 2.0;
            var outerLeft = isText ? -size : -half;
            var outerTop = isText ? -size : -half;
            var outerRight = isText ? Width : Width - half;
            var outerBottom = isText ? Height : Height - half;
            PlaceThumb(_resizeThumbs[0], outerLeft, outerTop);
            PlaceThumb(_resizeThumbs[1], Width / 2 - half, outerTop);
            PlaceThumb(_resizeThumbs[2], outerRight, outerTop);
            PlaceThumb(_resizeThumbs[3], outerRight, Height / 2 - half);
            PlaceThumb(_resizeThumbs[4], outerRight, outerBottom);
            PlaceThumb(_resizeThumbs[5], Width / 2 - half, outerBottom);
            PlaceThumb(_resizeThumbs[6], outerLeft, outerBottom);
            PlaceThumb(_resizeThumbs[7], outerLeft, Height / 2 - half);
        }
        var rotateLabelSize = 18.0;
        // The rotate thumb is centred horizontally using an assumed 18 px width and sits 28 px
        // above the top edge.
        PlaceThumb(_rotateThumb, Width / 2 - (rotateLabelSize / 2.0), -28.0);
        UpdateTextMoveEdges();
        UpdateTemplateAdornments();
    }

    private void UpdateContentLayout()
    {
        var width = Math.Max(0, Width);
        var height = Math.Max(0, Height);
        _root.Width = width;
        _root.Height = height;
        if (_contentElement is null) return;
        _contentElement.Width = width;
        _contentElement.Height = height;
        // Image stretch is resolved again from the model on every layout, so fit changes apply
        // without rebuilding.
        if (_contentElement is Image image) image.Stretch = ResolveImageStretch();
        // Safe to call at any time, because the overlay collapses itself when crop editing is off.
        UpdateCropOverlayLayout();
    }

    private static void PlaceThumb(Thumb thumb, double left, double top)
    {
        Canvas.SetLeft(thumb, left);
        Canvas.SetTop(thumb, top);
    }

    private static bool IsInsideThumb(DependencyObject? source)
    {
        // Uses the visual parent for visuals and the logical parent otherwise, so elements that
        // are not visuals, such as text runs, can still reach an enclosing Thumb.
        for (var current = source; current is not null; current = current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (current is Thumb)
                return true;
        return false;
    }

    internal bool TryHandleNearStrokePointer(MouseButtonEventArgs e)
    {
        // Only handles left presses on a visible item that is not being dragged or cropped.
        if (e.ChangedButton != MouseButton.Left || !IsVisible || Opacity <= 0 || _dragging || _cropEditing) return false;
        if (Model.Type != DesignObjectType.Line && !ElementCatalog.IsBuiltInElement(Model)) return false;
        // A missing, zero-width or fully transparent solid stroke gives nothing to hit.
        if (_contentElement is not Shape shape || shape.Stroke is null || shape.StrokeThickness <= 0
            || (shape.Stroke is SolidColorBrush { Color.A: 0 })) return false;
        var source = PresentationSource.FromVisual(shape);
        if (source?.RootVisual is not Visual root || source.CompositionTarget is null) return false;
        var shapeToRoot = shape.TransformToAncestor(root);
        var devicePerRoot = source.CompositionTarget.TransformToDevice;
        var origin = shapeToRoot.Transform(new Point(0, 0));
        var horizontal = devicePerRoot.Transform(shapeToRoot.Transform(new Point(1, 0)) - origin);
        var vertical = devicePerRoot.Transform(shapeToRoot.Transform(new Point(0, 1)) - origin);
        // pixels is the number of device pixels per shape unit along the less-magnified axis,
        // taking in zoom, transforms and DPI.
        var pixels = Math.Min(horizontal.Length, vertical.Length);
        if (!double.IsFinite(pixels) || pixels <= 0) return false;
        // Keep at least an 8 device-pixel hit envelope regardless of zoom,
        // never shrinking a naturally larger stroke.
        var devicePen = Math.Max(shape.StrokeThickness, 8.0 / pixels);
        // WPF dash lengths are multiples of the stroke thickness, so scaling them by the thickness
        // ratio keeps dashes the same length. For example, stroke 2 with dashes {4,2} at 0.5 zoom
        // gives a 16-unit pen, and the scaled dashes 0.5 and 0.25 times 16 still come to 8 and 4
        // units. Round caps extend the envelope past the line ends as well.
        var dashScale = shape.StrokeThickness / devicePen;
        var hitPen = new Pen(shape.Stroke, devicePen)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
            DashStyle = shape.StrokeDashArray is { Count: > 0 } dashes
                ? new DashStyle(dashes.Select(v => v * dashScale), shape.StrokeDashOffset * dashScale)
                : DashStyles.Solid
        };
        if (!shape.RenderedGeometry.StrokeContains(hitPen, e.GetPosition(shape))) return false;

        // Raised to the item, not the tiny visible stroke.
        OnMouseDown(this, e);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Items that cannot be edited only request selection, when not already selected or when a
    /// modifier is held, and take focus. Presses are ignored during crop editing. Ctrl is additive
    /// and Shift exclusive, and either one counts as a multiple selection.
    /// </summary>
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanEdit)
        {
            if (!_selected || Keyboard.Modifiers != ModifierKeys.None)
                SelectionRequested?.Invoke(this, Keyboard.Modifiers != ModifierKeys.None);
            Focus();
            e.Handled = true;
            return;
        }
        if (_cropEditing) return;
        var additive = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var exclusive = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        var multiple = additive || exclusive;
        if (HandleTablePointer(e, additive)) return;
        // A press on a thumb is swallowed if the item is locked. Otherwise the item is selected
        // and the event is left unhandled so the thumb can start its own drag.
        if (IsInsideThumb(e.OriginalSource as DependencyObject))
        {
            if (Model.Locked)
                 e.Handled = true;
            else
            {
                EndTextEdit();
                if (!_selected || multiple) SelectionRequested?.Invoke(this, multiple);
                Focus();
            }
            return;
        }
        var pointerAtStart = e.GetPosition(this);
        var pointerOnTextBorder = IsPointOnTextBorder(pointerAtStart);
        // A text item enters editing on click unless the press lands on its border away from
        // visible text.
        var canClickToEditText = Model.Type == DesignObjectType.Text && (!pointerOnTextBorder || IsPointOverVisibleText(pointerAtStart));
        // While already editing, a plain click only drops prepared inline formatting and leaves
        // the press to the editor.
        if (_editingText && canClickToEditText && !additive)
        {
            CancelPreparedInlineTextFormatting();
            return;
        }
        if (canClickToEditText && !Model.Locked && !multiple)
        {
            BeginTextEditFromPointer(e.GetPosition(this));
            if (UsesCustomTextLayout && _richTextBox is { } textEditor) CustomTextMouseDown(textEditor, e);
            return;
        }
        EndTextEdit();
        if (!_selected || multiple) SelectionRequested?.Invoke(this, multiple);
        Focus();
        if (Model.Locked || Parent is not Canvas canvas) return;

        // The canvas point drives the move, and the screen point is stored with it as the move's
        // start.
        if (BeginBodyMove(e.GetPosition(canvas), base.PointToScreen(e.GetPosition(this)))) e.Handled = true;
    }

    /// <summary>
    /// Starts a body move from the given canvas and screen points and captures the mouse.
    /// </summary>
    private bool BeginBodyMove(Point canvasPoint, Point screenPoint)
    {
        if (!CanEdit) return false;
        LastOperationWasMove = false;
        _dragging = true;
        // If the button is already up when the move begins, later unpressed moves do not complete
        // it until a pressed move has been seen or the move has started.
        _bodyMoveSawPressedButton = Mouse.LeftButton == MouseButtonState.Pressed;
        _moveHasStarted = false;
        _dragStart = canvasPoint;
        _moveStartScreen = screenPoint;
        _startLeft = GetLeft();
        _startTop = GetTop();
        // A capture failure rolls back the dragging flag so the item does not stay in a
        // half-started move.
        if (!CaptureMouse())
        {
            _dragging = false;
            UpdateBodyCursor();
            return false;
        }
        UpdateBodyCursor();
        // Forces the move cursor to appear now instead of on the next pointer event.
        Mouse.UpdateCursor();
        return true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Ignored unless a body move is active and the item is parented by a Canvas.
        if (!_dragging || Parent is not Canvas canvas) return;
        // Once the button has been released, complete the move instead of
        // interpreting further captured motion.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            if (_bodyMoveSawPressedButton || _moveHasStarted) CompleteBodyMove();
            return;
        }
        // A pressed move is recorded so that a later release completes the move, and it is then
        // passed to UpdateBodyMove.
        _bodyMoveSawPressedButton = true;
        if (UpdateBodyMove(e.GetPosition(canvas), base.PointToScreen(e.GetPosition(this)))) e.Handled = true;
    }
}
