/*
 * Builds and rebuilds the on-canvas visual for one design object and runs its interactive picture
 * cropping. BuildContent swaps the single content element in _root according to Model.Type, and
 * rebuilding it is how crop, fit and style changes reach the screen. Crop editing goes in a fixed
 * order. BeginCropEdit records the current crop and frame, then widens the item to the whole
 * source picture around the visible centre. The user then adjusts the crop, and the result is
 * either reduced back to the visible region or restored. Handles and the crop overlay are built
 * once onto their own canvases, and their ZIndex values set which elements draw and receive input
 * above which.
 */
using System;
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
    /// Clears the per-content state left by the previous element before anything new is built. The
    /// old element is also removed from _root here, because the new one is inserted later and would
    /// otherwise sit alongside it.
    /// </summary>
    private void BuildContent()
    {
        ContentLoadError = null;
        StopTextCaretPresentation();
        _tableView = null;
        if (_contentElement is not null) _root.Children.Remove(_contentElement);
        _textBox = null;
        _richTextBox = null;
        _trackedTextHost = null;
        _trackedTextPresenter = null;

        switch (Model.Type)
        {
            case DesignObjectType.Table:
                _contentElement = BuildTableContent();
                break;
            case DesignObjectType.Text:
                _contentElement = BuildTextContent();
                break;
            case DesignObjectType.Image:
                BitmapSource? source = null;
                // A missing or blank picture string leaves source null, so an Image with no
                // picture is still created. A decode failure is recorded in ContentLoadError
                // instead of being thrown.
                if (!string.IsNullOrWhiteSpace(Model.ImagePngBase64))
                {
                    try { source = ImageHelpers.FromPngBase64(Model.ImagePngBase64); }
                    catch (Exception ex) { ContentLoadError = "Picture could not be decoded: " + ex.Message; }
                }
                // The stored crop is applied to the bitmap only outside crop editing. While
                // editing, the whole bitmap is shown inside the widened frame so the crop
                // fractions line up with the frame.
                if (source is not null && !_cropEditing) source = ApplyImageCrop(source, Model);
                _contentElement = new Image
                {
                    Source = source,
                    Stretch = ResolveImageStretch(),
                    ClipToBounds = true,
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetBitmapScalingMode(_contentElement, BitmapScalingMode.HighQuality);
                break;
            case DesignObjectType.Line:
                // The line runs across the vertical middle of the item. X2 is at least 1, and the
                // stroke is at least 1 DIP thick whatever StrokeWidthPt holds.
                _contentElement = new Line
                {
                    X1 = 0,
                    Y1 = Height / 2,
                    X2 = Math.Max(1, Width),
                    Y2 = Height / 2,
                    Stroke = Units.BrushFromHex(Model.StrokeColor, Brushes.Black),
                    StrokeThickness = Math.Max(1, Units.PtToDip(Model.StrokeWidthPt)),
                    Stretch = Stretch.Fill,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                break;
            case DesignObjectType.Ellipse:
                _contentElement = new Ellipse
                {
                    Fill = Units.BrushFromHex(Model.FillColor, Brushes.Transparent),
                    Stroke = Units.BrushFromHex(Model.StrokeColor, Brushes.Black),
                    StrokeThickness = Units.PtToDip(Model.StrokeWidthPt)
                };
                break;
            case DesignObjectType.Rectangle:
                // The rectangle picks its visual in this order: vector path data with frame
                // metadata uses FrameEdgeVectorPresenter, path data alone becomes a Path, and
                // anything else is a plain square-cornered Border.
                _contentElement = !string.IsNullOrWhiteSpace(Model.VectorPathData)
                    ? Model.VectorFrameMetadata != null
                        ? new FrameEdgeVectorPresenter(Model)
                        : MakePathShape(Model.VectorPathData)
                    : new Border
                    {
                        Background = Units.BrushFromHex(Model.FillColor, Brushes.Transparent),
                        BorderBrush = Units.BrushFromHex(Model.StrokeColor, Brushes.Black),
                        BorderThickness = new Thickness(Units.PtToDip(Model.StrokeWidthPt)),
                        CornerRadius = new CornerRadius(0)
                    };
                break;
            case DesignObjectType.RoundedRectangle:
                _contentElement = new Border
                {
                    Background = Units.BrushFromHex(Model.FillColor, Brushes.Transparent),
                    BorderBrush = Units.BrushFromHex(Model.StrokeColor, Brushes.Black),
                    BorderThickness = new Thickness(Units.PtToDip(Model.StrokeWidthPt)),
                    CornerRadius = new CornerRadius(Math.Max(8, Units.MmToDip(Model.CornerRadiusMm <= 0 ? 5 : Model.CornerRadiusMm)))
                };
                break;
            case DesignObjectType.Triangle:
                // The shape strings use coordinates of roughly 0 to 100. MakePathShape sets
                // Stretch.Fill, so the geometry's bounding box is scaled to the element and only
                // the proportions between these points matter.
                _contentElement = MakePathShape("M50,4 L97,96 L3,96 Z");
                break;
            case DesignObjectType.Diamond:
                _contentElement = MakePathShape("M50,3 L97,50 L50,97 L3,50 Z");
                break;
            case DesignObjectType.Pentagon:
                _contentElement = MakePathShape("M50,3 L97,38 L79,96 L21,96 L3,38 Z");
                break;
            case DesignObjectType.Hexagon:
                _contentElement = MakePathShape("M25,4 L75,4 L98,50 L75,96 L25,96 L2,50 Z");
                break;
            case DesignObjectType.Star:
                _contentElement = MakePathShape("M50,3 L61,36 L96,36 L68,56 L79,91 L50,70 L21,91 L32,56 L4,36 L39,36 Z");
                break;
            case DesignObjectType.ArrowRight:
                _contentElement = MakePathShape("M4,32 L60,32 L60,10 L97,50 L60,90 L60,68 L4,68 Z");
                break;
            case DesignObjectType.ArrowLeft:
                _contentElement = MakePathShape("M96,32 L40,32 L40,10 L3,50 L40,90 L40,68 L96,68 Z");
                break;
            case DesignObjectType.Plus:
                _contentElement = MakePathShape("M36,4 L64,4 L64,36 L96,36 L96,64 L64,64 L64,96 L36,96 L36,64 L4,64 L4,36 L36,36 Z");
                break;
            case DesignObjectType.Heart:
                _contentElement = MakePathShape("M50,92 C38,82 6,60 6,32 C6,12 28,4 42,18 C46,22 49,27 50,32 C51,27 54,22 58,18 C72,4 94,12 94,32 C94,60 62,82 50,92 Z");
                break;
            case DesignObjectType.SpeechBubble:
                _contentElement = MakePathShape("M6,8 L94,8 L94,70 L58,70 L40,92 L44,70 L6,70 Z");
                break;
            // Any type not listed falls back to a Border that uses the model's own corner radius,
            // with no minimum.
            default:
                _contentElement = new Border
                {
                    Background = Units.BrushFromHex(Model.FillColor, Brushes.Transparent),
                    BorderBrush = Units.BrushFromHex(Model.StrokeColor, Brushes.Black),
                    BorderThickness = new Thickness(Units.PtToDip(Model.StrokeWidthPt)),
                    CornerRadius = new CornerRadius(Units.MmToDip(Model.CornerRadiusMm))
                };
                break;
        }

        // Every content kind is forced to fill the item with no margin, so the frame size alone
        // decides the drawn size.
        _contentElement.Margin = new Thickness(0);
        _contentElement.HorizontalAlignment = HorizontalAlignment.Stretch;
        _contentElement.VerticalAlignment = VerticalAlignment.Stretch;
        Panel.SetZIndex(_contentElement, 1);
        // Inserting at index 0 keeps the content first among _root's children, and its ZIndex of 1
        // decides how it stacks against the others.
        _root.Children.Insert(0, _contentElement);
        UpdateBodyCursor();
        // Reset because the content element has just been replaced.
        _fixedFrameMeasured = false;
        UpdateTemplateAdornments();
    }

    private Stretch ResolveImageStretch()
    {
        // During manual crop editing the full bitmap must map exactly onto the widened frame, so
        // Fill is forced. The fit preview instead shows the model's own fit mode.
        if (_cropEditing && !_cropFitPreviewActive) return Stretch.Fill;
        // Maps fit modes to WPF stretch values: Fill crops to cover the frame (UniformToFill),
        // Stretch distorts (Fill), and every other value letterboxes (Uniform).
        return Model.ImageFit switch
        {
            ImageFitMode.Fill => Stretch.UniformToFill,
            ImageFitMode.Stretch => Stretch.Fill,
            _ => Stretch.Uniform
        };
    }

    private void LeaveCropFitPreviewForManualEditing()
    {
        // Does nothing unless the fit preview is showing.
        if (!_cropFitPreviewActive) return;

        // The frame is widened back to the whole source first, and only then is the preview flag
        // cleared and the stretch re-resolved, which gives Fill. The synchronous UpdateLayout
        // makes the new size take effect before the next pointer event.
        ExpandToFullCropFrameForEditing();
        _cropFitPreviewActive = false;
        if (_contentElement is Image preview) preview.Stretch = ResolveImageStretch();
        UpdateContentLayout();
        UpdateLayout();
    }

    private static BitmapSource ApplyImageCrop(BitmapSource source, DesignObjectModel model)
    {
        // Each fraction is clamped to 0 to 0.98. If opposite sides together leave almost nothing
        // visible, or no side is cropped at all, the uncropped source is returned.
        double left = Math.Clamp(model.CropLeft, 0, 0.98);
        double top = Math.Clamp(model.CropTop, 0, 0.98);
        double right = Math.Clamp(model.CropRight, 0, 0.98);
        double bottom = Math.Clamp(model.CropBottom, 0, 0.98);
        if (left + right >= 0.999 || top + bottom >= 0.999) return source;
        if (left <= 0 && top <= 0 && right <= 0 && bottom <= 0) return source;

        // Fractions become a pixel rectangle. For a 1000×500 bitmap with left 0.1, right 0.2 and
        // bottom 0.5: x = 100, y = 0, width = 1000 − 100 − 200 = 700, height = 500 − 0 − 250 =
        // 250.
        int x = Math.Clamp((int)Math.Round(source.PixelWidth * left), 0, Math.Max(0, source.PixelWidth - 1));
        int y = Math.Clamp((int)Math.Round(source.PixelHeight * top), 0, Math.Max(0, source.PixelHeight - 1));
        int width = Math.Max(1, source.PixelWidth - x - (int)Math.Round(source.PixelWidth * right));
        int height = Math.Max(1, source.PixelHeight - y - (int)Math.Round(source.PixelHeight * bottom));
        // Caps the size so the rectangle never runs past the bitmap's right or bottom edge after
        // rounding.
        width = Math.Min(width, source.PixelWidth - x);
        height = Math.Min(height, source.PixelHeight - y);
        try
        {
            var cropped = new CroppedBitmap(source, new Int32Rect(x, y, width, height));
            // The cropped bitmap is frozen before it is returned. If building it throws, the
            // uncropped source is used instead.
            cropped.Freeze();
            return cropped;
        }
        catch
        {
            return source;
        }
    }

    private FrameworkElement MakePathShape(string geometryData)
    {
        // Elements that ElementCatalog reports as built in get round stroke ends and other paths
        // get flat ones, while joins are always round.
        bool isBuiltInElement = ElementCatalog.IsBuiltInElement(Model);
        return new Path
        {
            Data = Geometry.Parse(geometryData),
            Stretch = Stretch.Fill,
            Fill = Units.BrushFromHex(Model.FillColor, Brushes.Transparent),
            Stroke = Units.BrushFromHex(Model.StrokeColor, Brushes.Black),
            StrokeThickness = Units.PtToDip(Model.StrokeWidthPt),
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = isBuiltInElement ? PenLineCap.Round : PenLineCap.Flat,
            StrokeEndLineCap = isBuiltInElement ? PenLineCap.Round : PenLineCap.Flat
        };
    }

    private void BuildHandles()
    {
        _handlesCanvas.IsHitTestVisible = true;
        BuildTextMoveEdges();
        // Eight resize thumbs are created, going clockwise from top-left. All of them share the
        // same drag handlers, and the ResizeHandle stored in Tag tells them apart.
        foreach (var handle in new[] { ResizeHandle.TopLeft, ResizeHandle.Top, ResizeHandle.TopRight, ResizeHandle.Right, ResizeHandle.BottomRight, ResizeHandle.Bottom, ResizeHandle.BottomLeft, ResizeHandle.Left })
        {
            var thumb = new Thumb
            {
                Width = 22,
                Height = 22,
                Cursor = DefaultCursorForHandle(handle),
                Tag = handle,
                Visibility = Visibility.Collapsed,
                ToolTip = Model.Type == DesignObjectType.Text ? "Resize text frame · text reflows · Shift keeps proportions" : IsCornerHandle(handle) ? "Resize proportionally" : "Resize width / height",
                Template = MakeResizeThumbTemplate(Model.Type == DesignObjectType.Text)
            };
            thumb.DragStarted += ResizeStarted;
            thumb.DragDelta += ResizeDelta;
            thumb.DragCompleted += ResizeCompleted;
            _resizeThumbs.Add(thumb);
            _handlesCanvas.Children.Add(thumb);
        }

        _sizeBadgeText.Foreground = Brushes.White;
        _sizeBadgeText.FontSize = 11;
        _sizeBadgeText.FontWeight = FontWeights.SemiBold;
        _sizeBadgeText.Margin = new Thickness(7, 3, 7, 3);
        _sizeBadge.Child = _sizeBadgeText;
        // The size badge ignores hit testing and draws with ZIndex 1100, above the rotate thumb's
        // 1000, so it never blocks a drag.
        _sizeBadge.Background = new SolidColorBrush(Color.FromArgb(225, 32, 36, 43));
        _sizeBadge.CornerRadius = new CornerRadius(4);
        _sizeBadge.Visibility = Visibility.Collapsed;
        _sizeBadge.IsHitTestVisible = false;
        Panel.SetZIndex(_sizeBadge, 1100);
        _handlesCanvas.Children.Add(_sizeBadge);

        _rotateThumb.Width = 18;
        _rotateThumb.Height = 18;
        _rotateThumb.Cursor = Cursors.Hand;
        _rotateThumb.ToolTip = "Drag to rotate · hold Shift to snap to 15°";
        Panel.SetZIndex(_rotateThumb, 1000);
        _rotateThumb.Visibility = Visibility.Collapsed;
        _rotateThumb.Template = MakeRoundThumbTemplate(Color.FromRgb(196, 45, 58), Brushes.White, new SolidColorBrush(Color.FromRgb(224, 66, 78)));
        _rotateThumb.DragStarted += RotateStarted;
        _rotateThumb.DragDelta += RotateDelta;
        _rotateThumb.DragCompleted += RotateCompleted;
        _handlesCanvas.Children.Add(_rotateThumb);

        // Handle positions are recomputed whenever the item's size changes, including the frame
        // changes that crop editing makes.
        SizeChanged += (_, _) => UpdateHandleLayout();
    }

    public bool BeginCropEdit()
    {
        // Crop editing is refused when editing is disabled, an edit is already in progress, the
        // item is not a picture, it is locked, or it has no picture data.
        if (!CanEdit || _cropEditing || Model.Type != DesignObjectType.Image || Model.Locked || string.IsNullOrWhiteSpace(Model.ImagePngBase64)) return false;

        // Records the crop fractions, fit mode and on-canvas frame as they were before editing, so
        // RestorePreCropVisualFrame and the cancel path can put them back.
        _cropOriginalLeft = Model.CropLeft;
        _cropOriginalTop = Model.CropTop;
        _cropOriginalRight = Model.CropRight;
        _cropOriginalBottom = Model.CropBottom;
        _cropOriginalFit = Model.ImageFit;
        _cropOriginalVisualLeft = GetLeft();
        _cropOriginalVisualTop = GetTop();
        _cropOriginalVisualWidth = Width;
        _cropOriginalVisualHeight = Height;

        try
        {
            // Widening the frame can throw InvalidOperationException. Its message is shown to the
            // user and the edit does not start, so _cropEditing stays false.
            ExpandToFullCropFrameForEditing();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "Crop picture", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        _cropHasChanges = false;
        _cropFitPreviewActive = false;
        // _cropEditing is set before BuildContent, so the rebuild skips ApplyImageCrop and
        // ResolveImageStretch returns Fill for the full bitmap.
        _cropEditing = true;
        LastOperationWasMove = false;
        BuildContent();
        UpdateCropCursors();
        UpdateCropOverlayLayout();
        SetSelected(true);
        Focus();
        return true;
    }

    private void ExpandToFullCropFrameForEditing()
    {
        // If the picture's pixel size cannot be found, the frame is left as it is.
        if (!TryGetImagePixelSize(out double pixelWidth, out double pixelHeight)) return;

        var edges = new CropEdges(Model.CropLeft, Model.CropTop, Model.CropRight, Model.CropBottom);
        // CropGeometry works out the size of the full source frame from the current visible size,
        // the pixel size, the crop edges and the fit mode. The visible centre on the canvas is
        // then kept fixed while the frame grows around it.
        var sourceFrame = CropGeometry.ResolveSourceFrame(Width, Height, pixelWidth, pixelHeight, edges, Model.ImageFit);
        var visibleCentre = new Point(GetLeft() + Width / 2, GetTop() + Height / 2);
        SetFullSourceFrame(visibleCentre, sourceFrame);
    }

    private void SetFullSourceFrame(Point visibleCentre, SourceCropFrame source)
    {
        Model.CropLeft = source.Edges.Left;
        Model.CropTop = source.Edges.Top;
        Model.CropRight = source.Edges.Right;
        Model.CropBottom = source.Edges.Bottom;

        // The offset from the full frame's centre to the visible region's centre is worked out in
        // local units and converted with TransformLocalVector using Model.Rotation. For a 200-wide
        // source with left 0.5 and VisibleX 0.5: (0.5 + 0.25 − 0.5) × 200 = 50.
        Vector visibleOffset = TransformLocalVector(
            (source.Edges.Left + source.Edges.VisibleX / 2 - .5) * source.Width,
            (source.Edges.Top + source.Edges.VisibleY / 2 - .5) * source.Height,
            Model.Rotation);
        // Subtracting that offset places the full frame so the visible region stays where it was
        // on the canvas. In the example above at rotation 0, the frame centre lands 50 units left
        // of the visible centre.
        Point centre = visibleCentre - visibleOffset;
        Canvas.SetLeft(this, centre.X - source.Width / 2);
        Canvas.SetTop(this, centre.Y - source.Height / 2);
        Width = source.Width;
        Height = source.Height;
    }

    /// <summary>
    /// Reverses SetFullSourceFrame: it shrinks the frame from the whole source down to the visible
    /// crop region while keeping that region in place on the canvas.
    /// </summary>
    private void CommitCropFrameToVisibleRegion()
    {
        double left = Math.Clamp(Model.CropLeft, 0, .98);
        double top = Math.Clamp(Model.CropTop, 0, .98);
        double right = Math.Clamp(Model.CropRight, 0, .98);
        double bottom = Math.Clamp(Model.CropBottom, 0, .98);
        // Visible fractions are at least 0.02, and frame sizes at least 8, so a near-total crop
        // still leaves a frame that can be grabbed.
        double visibleX = Math.Max(.02, 1 - left - right);
        double visibleY = Math.Max(.02, 1 - top - bottom);
        double sourceWidth = Math.Max(8, Width);
        double sourceHeight = Math.Max(8, Height);
        double visibleWidth = Math.Max(8, sourceWidth * visibleX);
        double visibleHeight = Math.Max(8, sourceHeight * visibleY);
        // Example at rotation 0: a 400×300 frame at (100, 50) with left and right 0.25 and bottom
        // 0.5 gives a 200×150 visible region. Its offset is (0, (0 + 0.25 − 0.5) × 300) = (0,
        // −75), so the centre is (300, 125) and the new frame starts at (200, 50).
        var sourceCentre = new Point(GetLeft() + sourceWidth / 2, GetTop() + sourceHeight / 2);
        var centerOffset = new Vector(
            (left + visibleX / 2 - .5) * sourceWidth,
            (top + visibleY / 2 - .5) * sourceHeight);
        var localOffset = TransformLocalVector(centerOffset.X, centerOffset.Y, Model.Rotation);
        Point visibleCentre = sourceCentre + localOffset;
        Canvas.SetLeft(this, visibleCentre.X - visibleWidth / 2);
        Canvas.SetTop(this, visibleCentre.Y - visibleHeight / 2);
        Width = visibleWidth;
        Height = visibleHeight;
        // Once any side is cropped, the fit becomes Stretch, so the cropped bitmap fills the
        // reduced frame exactly through Stretch.Fill.
        if (left > 0 || top > 0 || right > 0 || bottom > 0) Model.ImageFit = ImageFitMode.Stretch;
        // The new on-canvas frame is written back into the model.
        SyncModelFromVisual();
    }

    private void RestorePreCropVisualFrame()
    {
        Canvas.SetLeft(this, _cropOriginalVisualLeft);
        Canvas.SetTop(this, _cropOriginalVisualTop);
        // Restores the frame recorded by BeginCropEdit, with sizes held to at least 8.
        Width = Math.Max(8, _cropOriginalVisualWidth);
        Height = Math.Max(8, _cropOriginalVisualHeight);
        SyncModelFromVisual();
    }

    public void CancelCropEdit()
    {
        // Both public entry points ignore calls made outside crop editing. They go through
        // FinishCropEdit and differ only in the flag they pass.
        if (_cropEditing) FinishCropEdit(false);
    }

    public void ApplyCropEdit()
    {
        if (_cropEditing) FinishCropEdit(true);
    }

    /// <summary>
    /// Thin public wrappers for toolbar actions during editing. Showing the whole picture maps to
    /// Fit, and filling the frame maps to Fill.
    /// </summary>
    public void ResetCropWhileEditing() => ResetCropPreview();
    public void ShowWholeWhileEditing() => SetCropFit(ImageFitMode.Fit);
    public void FillFrameWhileEditing() => SetCropFit(ImageFitMode.Fill);

    private void BuildCropOverlay()
    {
        // The overlay stays collapsed until an edit begins. Its transparent background lets the
        // whole canvas take mouse input, and with ClipToBounds off, handles can draw outside the
        // item.
        _cropCanvas.Visibility = Visibility.Collapsed;
        _cropCanvas.Background = Brushes.Transparent;
        _cropCanvas.ClipToBounds = false;
        Panel.SetZIndex(_cropCanvas, 2000);
        // Pointer input for cropping is handled by these preview handlers on the canvas. Losing
        // mouse capture is handled too, so a drag interrupted from outside still ends.
        _cropCanvas.PreviewMouseLeftButtonDown += CropCanvasMouseDown;
        _cropCanvas.PreviewMouseMove += CropCanvasMouseMove;
        _cropCanvas.PreviewMouseLeftButtonUp += CropCanvasMouseUp;
        _cropCanvas.LostMouseCapture += CropCanvasLostMouseCapture;

        // The four shade rectangles share one brush with alpha 88 out of 255, which dims the area
        // outside the crop without hiding it. They ignore hit testing so clicks reach the canvas.
        Brush shade = new SolidColorBrush(Color.FromArgb(88, 20, 22, 28));
        foreach (var rect in new[] { _cropShadeTop, _cropShadeBottom, _cropShadeLeft, _cropShadeRight })
        {
            rect.Fill = shade;
            rect.IsHitTestVisible = false;
            Panel.SetZIndex(rect, 1);
            _cropCanvas.Children.Add(rect);
        }

        _cropFrame.BorderBrush = Brushes.Transparent;
        _cropFrame.BorderThickness = new Thickness(0);
        _cropFrame.Background = Brushes.Transparent;
        _cropFrame.IsHitTestVisible = false;
        // Stacking order on the overlay: shades at 1, pan area at 2, frame at 3, crop thumbs at 5.
        Panel.SetZIndex(_cropFrame, 3);
        _cropCanvas.Children.Add(_cropFrame);
        _cropPanThumb.Background = Brushes.Transparent;
        _cropPanThumb.Cursor = Cursors.SizeAll;
        _cropPanThumb.ToolTip = "Drag inside the crop area to reposition the picture";
        _cropPanThumb.Template = MakeTransparentThumbTemplate();
        // The pan thumb and the crop thumbs are created with hit testing off and no drag handlers
        // attached, so pointer work falls to the canvas preview handlers above.
        _cropPanThumb.IsHitTestVisible = false;
        Panel.SetZIndex(_cropPanThumb, 2);
        _cropCanvas.Children.Add(_cropPanThumb);

        foreach (var handle in new[] { CropHandle.TopLeft, CropHandle.Top, CropHandle.TopRight, CropHandle.Right, CropHandle.BottomRight, CropHandle.Bottom, CropHandle.BottomLeft, CropHandle.Left })
        {
            var thumb = new Thumb
            {
                Width = 28,
                Height = 28,
                Tag = handle,
                Cursor = CropCursor(handle),
                Visibility = Visibility.Visible,
                ToolTip = "Drag to crop",
                Template = MakeCropThumbTemplate(handle)
            };
            thumb.IsHitTestVisible = false;
            Panel.SetZIndex(thumb, 5);
            _cropThumbs.Add(thumb);
            _cropCanvas.Children.Add(thumb);
        }
    }

    private static ControlTemplate MakeTransparentThumbTemplate()
    {
        // A transparent Grid gives the thumb an area that can be hit without drawing anything.
        var grid = new FrameworkElementFactory(typeof(Grid));
        grid.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = grid };
    }

    private static ControlTemplate MakeCropThumbTemplate(CropHandle handle)
    {
        var grid = new FrameworkElementFactory(typeof(Grid));
        grid.SetValue(Panel.BackgroundProperty, Brushes.Transparent);

        // horizontalEdge means the Left or Right handle and gives a bar 6 wide and 22 tall.
        // verticalEdge means Top or Bottom and gives a bar 22 wide and 6 tall.
        bool horizontalEdge = handle is CropHandle.Right or CropHandle.Left;
        bool verticalEdge = handle is CropHandle.Top or CropHandle.Bottom;
        if (horizontalEdge || verticalEdge)
        {
            var edgeMark = new FrameworkElementFactory(typeof(Border));
            edgeMark.SetValue(FrameworkElement.WidthProperty, horizontalEdge ? 6.0 : 22.0);
            edgeMark.SetValue(FrameworkElement.HeightProperty, verticalEdge ? 6.0 : 22.0);
            edgeMark.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            edgeMark.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            edgeMark.SetValue(Border.BackgroundProperty, Brushes.Black);
            edgeMark.SetValue(Border.BorderBrushProperty, Brushes.White);
            edgeMark.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            grid.AppendChild(edgeMark);
            return new ControlTemplate(typeof(Thumb)) { VisualTree = grid };
        }

        var cornerMarks = new FrameworkElementFactory(typeof(Grid));
        cornerMarks.SetValue(FrameworkElement.WidthProperty, 18.0);
        cornerMarks.SetValue(FrameworkElement.HeightProperty, 18.0);
        cornerMarks.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cornerMarks.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        // Corner handles draw an L shape from an 18×5 bar and a 5×18 bar, each pushed to the
        // handle's sides. For example, TopLeft puts one bar along the top and the other on the
        // left.
        bool left = handle is CropHandle.TopLeft or CropHandle.BottomLeft;
        bool top = handle is CropHandle.TopLeft or CropHandle.TopRight;

        var horizontal = new FrameworkElementFactory(typeof(Border));
        horizontal.SetValue(FrameworkElement.WidthProperty, 18.0);
        horizontal.SetValue(FrameworkElement.HeightProperty, 5.0);
        horizontal.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        horizontal.SetValue(FrameworkElement.VerticalAlignmentProperty, top ? VerticalAlignment.Top : VerticalAlignment.Bottom);
        horizontal.SetValue(Border.BackgroundProperty, Brushes.Black);
        horizontal.SetValue(Border.BorderBrushProperty, Brushes.White);
        horizontal.SetValue(Border.BorderThicknessProperty, new Thickness(1));

        var vertical = new FrameworkElementFactory(typeof(Border));
        vertical.SetValue(FrameworkElement.WidthProperty, 5.0);
        vertical.SetValue(FrameworkElement.HeightProperty, 18.0);
        // Left-side corners align the vertical bar to the left, and all other corners align it to
        // the right.
        vertical.SetValue(FrameworkElement.HorizontalAlignmentProperty, left ? HorizontalAlignment.Left : HorizontalAlignment.Right);
        vertical.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        vertical.SetValue(Border.BackgroundProperty, Brushes.Black);
        vertical.SetValue(Border.BorderBrushProperty, Brushes.White);
        vertical.SetValue(Border.BorderThicknessProperty, new Thickness(1));

        cornerMarks.AppendChild(horizontal);
        cornerMarks.AppendChild(vertical);
        grid.AppendChild(cornerMarks);

        return new ControlTemplate(typeof(Thumb)) { VisualTree = grid };
    }
}
