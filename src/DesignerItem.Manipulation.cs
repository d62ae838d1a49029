/*
 * Handles direct manipulation of one canvas element: dragging its body, resizing from eight
 * handles, rotating around its centre, and keyboard entry into text, crop or table editing. Each
 * gesture records its starting geometry when it begins. Every later pointer event is measured
 * against that snapshot rather than against the previous event, and the result is written back to
 * the model through SyncModelFromVisual. Local vectors go through TransformLocalVector and
 * CanvasVectorToLocal, which apply flip before rotation in the same order as the render transform.
 * That keeps handle maths, cursors and the size badge consistent with what is drawn.
 * OperationStarted and OperationCompleted bracket each gesture for listeners.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace CaldeVio;

public sealed partial class DesignerItem : ContentControl
{
    /// <summary>
    /// Called on each pointer move during a body drag; returns true only once the item has actually
    /// been moved.
    /// </summary>
    private bool UpdateBodyMove(Point current, Point screen)
    {
        if (!_dragging || !IsMouseCaptured || Parent is not Canvas)
        {
            return false;
        }

        // Nothing moves until the pointer leaves the system drag box. The box is given in DIPs
        // while screen points are physical pixels, so it is scaled by the DPI factor; at 150% a 4
        // DIP box becomes 6 pixels. OperationStarted fires once, when the threshold is crossed, so
        // a plain click never opens an operation.
        if (!_moveHasStarted)
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            if (Math.Abs(screen.X - _moveStartScreen.X) < SystemParameters.MinimumHorizontalDragDistance * dpi.DpiScaleX &&
                Math.Abs(screen.Y - _moveStartScreen.Y) < SystemParameters.MinimumVerticalDragDistance * dpi.DpiScaleY)
            {
                return false;
            }

            _moveHasStarted = true;
            LastOperationWasMove = true;
            OperationStarted?.Invoke(this);
        }

        // The target position comes from the start position plus the total pointer travel, so
        // snapping cannot accumulate drift across events.
        var x = _startLeft + current.X - _dragStart.X;
        var y = _startTop + current.Y - _dragStart.Y;
        if (SnapPositionRequested is not null)
        {
            (x, y) = SnapPositionRequested(this, x, y);
        }

        // The move is applied as a delta from the current position. For example, with a start left
        // of 50, 20 DIP of pointer travel and a current left of 65, the delta is 5. MovedDelta
        // listeners therefore receive increments rather than absolute positions.
        var deltaX = x - GetLeft();
        var deltaY = y - GetTop();
        MoveBy(deltaX, deltaY, keepGroup: false);
        MovedDelta?.Invoke(this, deltaX, deltaY);
        return true;
    }

    void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        CompleteBodyMove();
        e.Handled = true;
    }

    /// <summary>
    /// _dragging is cleared before capture is released. ReleaseMouseCapture raises
    /// LostMouseCapture, which calls back in here, and the guard above then makes that nested call
    /// return at once instead of completing twice.
    /// </summary>
    private void CompleteBodyMove()
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        _bodyMoveSawPressedButton = false;
        var didMove = _moveHasStarted;
        _moveHasStarted = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        UpdateBodyCursor();
        Mouse.UpdateCursor();
        SyncModelFromVisual();
        // OperationCompleted is raised only when UpdateBodyMove crossed the drag threshold and
        // raised OperationStarted, so started and completed stay paired.
        if (didMove)
        {
            OperationCompleted?.Invoke(this);
        }
    }

    void OnMoveLostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture can be taken away without a mouse-up. Finishing the move here keeps _dragging
        // from staying set and commits the position reached so far.
        if (_dragging && !IsMouseCaptured)
        {
            CompleteBodyMove();
        }
    }

    void ResizeStarted(object sender, DragStartedEventArgs e)
    {
        if (!CanEdit) return;
        if (Model.Locked || sender is not Thumb { Tag: ResizeHandle handle }) return;
        EndTextEdit();
        LastOperationWasMove = false;
        // Every ResizeDelta is computed from these start values and the start pointer, not from
        // the previous event.
        _startLeft = GetLeft();
        _startTop = GetTop();
        _startWidth = Width;
        _startHeight = Height;
        _startRotation = Model.Rotation;
        if (Parent is Canvas canvas)
        {
            _resizeStartMouse = Mouse.GetPosition(canvas);
            // A sign of -1 marks the left or top side being dragged. The anchor is the opposite
            // corner or edge, found by rotating the half-size offset around the layout centre. The
            // diagonal points from that anchor to the dragged corner in canvas space.
            var horizontalSign = handle is ResizeHandle.TopLeft or ResizeHandle.BottomLeft or ResizeHandle.Left ? -1.0 : 1.0;
            var verticalSign = handle is ResizeHandle.TopLeft or ResizeHandle.TopRight or ResizeHandle.Top ? -1.0 : 1.0;
            var layoutCenter = new Point(_startLeft + _startWidth / 2, _startTop + _startHeight / 2);
            var anchorOffsetFromVisualCenter = TransformLocalVector(-horizontalSign * _startWidth / 2, -verticalSign * _startHeight / 2, _startRotation);
            _resizeAnchorCanvas = layoutCenter + anchorOffsetFromVisualCenter;
            _resizeDiagonalCanvas = TransformLocalVector(horizontalSign * _startWidth, verticalSign * _startHeight, _startRotation);
        }
        _sizeBadge.Visibility = Visibility.Visible;
        UpdateSizeBadge(_startWidth, _startHeight, handle);
        OperationStarted?.Invoke(this);
        e.Handled = true;
    }

    void ResizeDelta(object sender, DragDeltaEventArgs e)
    {
        if (!CanEdit) return;
        if (sender is not Thumb { Tag: ResizeHandle handle } || Model.Locked || Parent is not Canvas canvas) return;
        // The pointer is read in canvas space and compared with the start point. That delta is
        // also rotated back into the item's unflipped local axes for the edge handles.
        var mouse = Mouse.GetPosition(canvas);
        var canvasDelta = mouse - _resizeStartMouse;
        var delta = CanvasVectorToLocal(canvasDelta, _startRotation);
        // The upper limit is three times the movement bounds or 500 mm, whichever is larger.
        var maxWidth = Math.Max(MovementBounds.Width * 3.0, Units.MmToDip(500));
        var maxHeight = Math.Max(MovementBounds.Height * 3.0, Units.MmToDip(500));
        // For built-in elements the lower limit follows the stroke: its width in DIPs plus 0.25,
        // kept between 1 and 8. A stroke of 2 DIP gives 2.25. Other elements use 8.
        var minimumDip = ElementCatalog.IsBuiltInElement(Model)
            ? Math.Min(8.0, Math.Max(1.0, Units.PtToDip(Model.StrokeWidthPt) + 0.25))
            : 8.0;
        double width = _startWidth, height = _startHeight, left, top;

        if (Model.Type == DesignObjectType.Text)
        {
            // Text uses a boundary/frame.
            ResizeTextFrame(
                handle,
                delta,
                Math.Min(Units.MmToDip(5000), Math.Max(maxWidth, _startWidth)),
                Math.Min(MaximumTextHeightDip, Math.Max(maxHeight, _startHeight)));
            e.Handled = true;
            return;
        }

        if (IsCornerHandle(handle))
        {
            // Use a constant screen-space diagonal. Opposite corners are collinear,
            // so the projection below preserves both the aspect ratio and the opposite anchor.
            var diagonalLengthSquared = _resizeDiagonalCanvas.X * _resizeDiagonalCanvas.X +
                                        _resizeDiagonalCanvas.Y * _resizeDiagonalCanvas.Y;
            // The pointer delta is projected onto the diagonal as a fraction of its length. At
            // rotation 0 with a 100×50 bottom-right drag, the diagonal is (100,50) and its squared
            // length is 12500. A delta of (20,10) gives 2500/12500 = 0.2, so the scale is 1.2 and
            // the result is 120×60. Holding Ctrl makes it 1.05.
            var diagonalProjection = diagonalLengthSquared > 0.0001
                ? (canvasDelta.X * _resizeDiagonalCanvas.X + canvasDelta.Y * _resizeDiagonalCanvas.Y) / diagonalLengthSquared
                : 0.0;
            var scale = 1.0 + diagonalProjection;
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                scale = 1.0 + ((scale - 1.0) * 0.25); // Fine adjustment while preserving direction.
            }
            // The lower scale bound is whichever side reaches the minimum first; for 100×50 with a
            // minimum of 8 that is 0.16. The upper bound is passed through Math.Max because
            // Math.Clamp throws when the upper bound is below the lower.
            var minimumScale = Math.Max(minimumDip / Math.Max(_startWidth, 0.001), minimumDip / Math.Max(_startHeight, 0.001));
            var maximumScale = Math.Min(maxWidth / Math.Max(_startWidth, 0.001), maxHeight / Math.Max(_startHeight, 0.001));
            scale = Math.Clamp(scale, minimumScale, Math.Max(minimumScale, maximumScale));
            width = _startWidth * scale;
            height = _startHeight * scale;
            var horizontalSign = handle is ResizeHandle.TopLeft or ResizeHandle.BottomLeft ? -1.0 : 1.0;
            var verticalSign = handle is ResizeHandle.TopLeft or ResizeHandle.TopRight ? -1.0 : 1.0;
            // The new centre is the fixed anchor plus half the new diagonal. At rotation 0 this
            // leaves the anchored corner's canvas position unchanged.
            var anchorOffsetFromCenter = TransformLocalVector(horizontalSign * width / 2, verticalSign * height / 2, _startRotation);
            var center = _resizeAnchorCanvas + anchorOffsetFromCenter;
            left = center.X - width / 2;
            top = center.Y - height / 2;
        }
        else
        {
            if (handle is ResizeHandle.Right or ResizeHandle.Left)
            {
                // Side handles move only the centre of the selected edge. The opposite
                // edge therefore remains fixed. The local handle direction is
                // converted back into canvas space so horizontal and vertical mirrors,
                // as well as arbitrary rotations, are handled consistently.
                var side = handle == ResizeHandle.Left ? -1.0 : 1.0;
                // Only the component of the delta along the dragged side's outward normal counts,
                // and height keeps its start value. Example at rotation 0 with the Right handle,
                // start left 10 and width 100, dragged 30: width becomes 130, the centre moves
                // from 60 to 10 + 65 = 75, and left stays 10.
                var projectedDelta = side * delta.X;
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    projectedDelta *= 0.25;
                }
                width = Math.Clamp(_startWidth + projectedDelta, minimumDip, maxWidth);
                ApplyFreeStretchForEdgeResize();
                var oldCenter = new Point(_startLeft + _startWidth / 2, _startTop + _startHeight / 2);
                var anchorFromOldCenter = TransformLocalVector(-side * _startWidth / 2, 0, _startRotation);
                var newCenter = oldCenter + anchorFromOldCenter + TransformLocalVector(side * width / 2, 0, _startRotation);
                left = newCenter.X - width / 2;
                top = newCenter.Y - height / 2;
            }
            else
            {
                var side = handle == ResizeHandle.Top ? -1.0 : 1.0;
                // Mirrors the horizontal case on the Y axis, and width keeps its start value.
                var projectedDelta = side * delta.Y;
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    projectedDelta *= 0.25;
                }
                height = Math.Clamp(_startHeight + projectedDelta, minimumDip, maxHeight);
                ApplyFreeStretchForEdgeResize();
                var oldCenter = new Point(_startLeft + _startWidth / 2, _startTop + _startHeight / 2);
                var anchorFromOldCenter = TransformLocalVector(0, -side * _startHeight / 2, _startRotation);
                var newCenter = oldCenter + anchorFromOldCenter + TransformLocalVector(0, side * height / 2, _startRotation);
                left = newCenter.X - width / 2;
                top = newCenter.Y - height / 2;
            }
        }

        // Canvas.Left and Top position the unrotated layout box, so they are derived from the
        // computed centre minus half the new size.
        Canvas.SetLeft(this, left);
        Canvas.SetTop(this, top);
        Width = width;
        Height = height;

        UpdateHandleLayout();
        UpdateSizeBadge(width, height, handle);
        SyncModelFromVisual();
        e.Handled = true;
    }


    /// <summary>
    /// Edge handles are explicitly free-stretch controls. The toolbar selection
    /// can be Best Fit or Fit, but a single-edge resize intentionally switches
    /// the selected object to Stretch so the XAML Uniform/UniformToFill rule
    /// cannot preserve the previous image ratio while the box changes.
    /// Corner handles continue to scale image width and height by one factor.
    /// </summary>
    private void ApplyFreeStretchForEdgeResize()
    {
        if (Model.Type != DesignObjectType.Image)
        {
            return;
        }

        if (Model.ImageFit != ImageFitMode.Stretch)
        {
            Model.ImageFit = ImageFitMode.Stretch;
        }

        if (_contentElement is System.Windows.Controls.Image image)
        {
            image.Stretch = System.Windows.Media.Stretch.Fill;
            image.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            image.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        }
    }
    /// <summary>
    /// Maps an offset from the item's local axes into canvas space. Flip is applied first, then a
    /// standard counter-clockwise rotation matrix in degrees, matching the scale-then-rotate order
    /// of the render transform.
    /// </summary>
    private Vector TransformLocalVector(double x, double y, double rotationDegrees)
    {
        if (Model.FlipHorizontal) x = -x;
        if (Model.FlipVertical) y = -y;
        var radians = rotationDegrees * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return new Vector(x * cos - y * sin, x * sin + y * cos);
    }

    /// <summary>
    /// Inverse of TransformLocalVector: rotates by the negative angle first, then undoes the flip,
    /// so local-to-canvas-to-local returns the original vector.
    /// </summary>
    private Vector CanvasVectorToLocal(Vector vector, double rotationDegrees)
    {
        var radians = -rotationDegrees * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var x = vector.X * cos - vector.Y * sin;
        var y = vector.X * sin + vector.Y * cos;
        if (Model.FlipHorizontal) x = -x;
        if (Model.FlipVertical) y = -y;
        return new Vector(x, y);
    }

    private static bool IsCornerHandle(ResizeHandle handle)
        => handle is ResizeHandle.TopLeft or ResizeHandle.TopRight or ResizeHandle.BottomRight or ResizeHandle.BottomLeft;

    /// <summary>
    /// Maps a handle to a fixed axis cursor without regard to rotation.
    /// </summary>
    private static Cursor DefaultCursorForHandle(ResizeHandle handle)
        => handle switch
        {
            ResizeHandle.TopLeft or ResizeHandle.BottomRight => Cursors.SizeNWSE,
            ResizeHandle.TopRight or ResizeHandle.BottomLeft => Cursors.SizeNESW,
            ResizeHandle.Top or ResizeHandle.Bottom => Cursors.SizeNS,
            _ => Cursors.SizeWE
        };

    private void UpdateResizeCursors()
    {
        // The direction table below assumes exactly eight thumbs, indexed in the same order as it.
        if (_resizeThumbs.Count != 8)
        {
            return;
        }

        // Each pair of opposite handles shares one axis, so the four directions repeat. Each
        // direction is passed through CursorForTransformedVector, and RotateDelta calls this
        // method after every angle change.
        var localDirections = new[]
        {
            new Vector(1, 1), new Vector(0, 1), new Vector(1, -1), new Vector(1, 0),
            new Vector(1, 1), new Vector(0, 1), new Vector(1, -1), new Vector(1, 0)
        };

        for (var index = 0; index < localDirections.Length; index++)
        {
            _resizeThumbs[index].Cursor = CursorForTransformedVector(localDirections[index]);
        }
    }

    private void UpdateSizeBadge(double widthDip, double heightDip, ResizeHandle handle)
    {
        // Sizes are converted from DIPs to millimetres with one decimal place.
        _sizeBadgeText.Text = $"{Units.DipToMm(widthDip):0.0} × {Units.DipToMm(heightDip):0.0} mm";
        // The badge is counter-rotated about its own centre by the item's rotation, so its text
        // stays level on the canvas while the item turns.
        _sizeBadge.RenderTransformOrigin = new Point(0.5, 0.5);
        _sizeBadge.RenderTransform = new RotateTransform(-Model.Rotation);
        // The badge is measured with unbounded space so its DesiredSize is known before layout,
        // which the offsets below need.
        _sizeBadge.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        var badgeWidth = _sizeBadge.DesiredSize.Width;
        var badgeHeight = _sizeBadge.DesiredSize.Height;
        // The badge sits 12 DIP beyond the dragged side on each axis the handle moves, and is
        // centred on any axis the handle does not move. The Right handle, for example, gives left
        // = Width + 12 and a vertically centred top.
        var left = handle switch
        {
            ResizeHandle.TopLeft or ResizeHandle.BottomLeft or ResizeHandle.Left => -badgeWidth - 12,
            ResizeHandle.TopRight or ResizeHandle.Right or ResizeHandle.BottomRight => Width + 12,
            _ => (Width - badgeWidth) / 2
        };
        var top = handle switch
        {
            ResizeHandle.TopLeft or ResizeHandle.TopRight or ResizeHandle.Top => -badgeHeight - 12,
            ResizeHandle.BottomLeft or ResizeHandle.BottomRight or ResizeHandle.Bottom => Height + 12,
            _ => (Height - badgeHeight) / 2
        };
        Canvas.SetLeft(_sizeBadge, left);
        Canvas.SetTop(_sizeBadge, top);
    }

    void ResizeCompleted(object sender, DragCompletedEventArgs e)
    {
        // The final size and position are committed and announced once, at the end of the drag.
        _sizeBadge.Visibility = Visibility.Collapsed;
        SyncModelFromVisual();
        ModelChanged?.Invoke(this);
        OperationCompleted?.Invoke(this);
        e.Handled = true;
    }

    void RotateStarted(object sender, DragStartedEventArgs e)
    {
        if (!CanEdit) return;
        EndTextEdit();
        LastOperationWasMove = false;
        _startRotation = Model.Rotation;
        if (Parent is Canvas canvas)
        {
            var pointer = Mouse.GetPosition(canvas);
            // The pointer's angle about the layout centre is stored so RotateDelta can apply only
            // the change in angle. Grabbing the handle off-axis therefore does not make the item
            // jump.
            var center = new Point(GetLeft() + Width / 2, GetTop() + Height / 2);
            _rotateStartPointerAngle = Math.Atan2(pointer.Y - center.Y, pointer.X - center.X) * 180 / Math.PI;
        }
        OperationStarted?.Invoke(this);
        e.Handled = true;
    }

    void RotateDelta(object sender, DragDeltaEventArgs e)
    {
        if (!CanEdit) return;
        if (Parent is not Canvas canvas || Model.Locked) return;
        var pointer = Mouse.GetPosition(canvas);
        var center = new Point(GetLeft() + Width / 2, GetTop() + Height / 2);
        var currentPointerAngle = Math.Atan2(pointer.Y - center.Y, pointer.X - center.X) * 180 / Math.PI;
        // Example: with a start rotation of 30 and a pointer angle that moves from 90 to 135, the
        // angle is 75. Shift rounds to the nearest 15 degrees, so 80 becomes 75.
        var angle = _startRotation + currentPointerAngle - _rotateStartPointerAngle;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            angle = Math.Round(angle / 15.0) * 15.0;
        // Model.Rotation is updated live so TransformLocalVector, cursors and the badge use the
        // current angle.
        Model.Rotation = angle;
        // The transform is rebuilt with flip before rotation, the same order TransformLocalVector
        // assumes.
        var transformGroup = new TransformGroup();
        transformGroup.Children.Add(new ScaleTransform(Model.FlipHorizontal ? -1 : 1, Model.FlipVertical ? -1 : 1));
        transformGroup.Children.Add(new RotateTransform(angle));
        RenderTransform = transformGroup;
        UpdateResizeCursors();
        e.Handled = true;
    }

    void RotateCompleted(object sender, DragCompletedEventArgs e)
    {
        SyncModelFromVisual();
        ModelChanged?.Invoke(this);
        OperationCompleted?.Invoke(this);
        e.Handled = true;
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!CanEdit)
        {
            return;
        }
        // Table keys take precedence, then crop confirm or cancel; only after those do the
        // text-editing keys apply.
        if (HandleTableKey(e))
        {
            return;
        }
        if (_cropEditing && e.Key == Key.Enter) { FinishCropEdit(true); e.Handled = true; return; }
        if (_cropEditing && e.Key == Key.Escape) { FinishCropEdit(false); e.Handled = true; return; }
        if (Model.Type != DesignObjectType.Text || Model.Locked)
        {
            return;
        }

        // Escape leaves text editing and returns keyboard focus to the item, so it keeps receiving
        // keys such as Enter or F2.
        if (_editingText && e.Key == Key.Escape)
        {
            EndTextEdit();
            Focus();
            e.Handled = true;
            return;
        }

        if (!_editingText && e.Key is Key.Enter or Key.F2)
        {
            // Enter or F2 opens the editor without selecting or clearing the existing text.
            BeginTextEdit(selectAll: false);
            e.Handled = true;
            return;
        }

        if (_editingText)
        {
            HandlePlainTextFormattingShortcut(e);
        }
    }

    /// <summary>
    /// Canvas.Left is NaN when it has never been set; 0 is returned instead so position arithmetic
    /// never turns into NaN.
    /// </summary>
    private double GetLeft()
    {
        var value = Canvas.GetLeft(this);
        return double.IsNaN(value) ? 0 : value;
    }

    private double GetTop()
    {
        var value = Canvas.GetTop(this);
        return double.IsNaN(value) ? 0 : value;
    }

    internal static TextDecorationCollection BuildTextDecorations(DesignObjectModel model)
    {
        // Copies the entries of the shared underline and strikethrough collections into one new
        // collection. The result is empty when neither flag is set.
        var decorations = new TextDecorationCollection();
        if (model.Underline)
        {
            foreach (var decoration in TextDecorations.Underline)
            {
                decorations.Add(decoration);
            }
        }

        if (model.Strikethrough)
        {
            foreach (var decoration in TextDecorations.Strikethrough)
            {
                decorations.Add(decoration);
            }
        }

        return decorations;
    }


    private static string GetSpellCheckLanguageTag()
    {
        // Settings are loaded on every call. Any language code other than fr, de or es falls back
        // to en-GB.
        var settings = SettingsStore.Load();
        return settings.LanguageCode switch
        {
            "fr" => "fr-FR",
            "de" => "de-DE",
            "es" => "es-ES",
            _ => "en-GB"
        };
    }

    internal static TextAlignment ParseTextAlignment(string value)
    {
        // Matching ignores case; null or an unrecognised value gives Center.
        return value?.ToLowerInvariant() switch
        {
            "left" => TextAlignment.Left,
            "right" => TextAlignment.Right,
            "justify" => TextAlignment.Justify,
            _ => TextAlignment.Center
        };
    }

    /// <summary>
    /// Null or an unrecognised value gives Center.
    /// </summary>
    private static VerticalAlignment ParseVerticalContentAlignment(string value)
    {
        return value?.ToLowerInvariant() switch
        {
            "top" => VerticalAlignment.Top,
            "bottom" => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Center
        };
    }

    private static Thickness TextPadding(DesignObjectModel model)
    {
        // Negative margins are treated as 0 before the conversion from millimetres to DIPs.
        return new Thickness(
            Units.MmToDip(Math.Max(0d, model.TextMarginLeftMm)),
            Units.MmToDip(Math.Max(0d, model.TextMarginTopMm)),
            Units.MmToDip(Math.Max(0d, model.TextMarginRightMm)),
            Units.MmToDip(Math.Max(0d, model.TextMarginBottomMm)));
    }

    public TableEditorView? TableView => _tableView;
    public bool IsTableEditing => _tableView?.IsEditing ?? false;
    public event Action<DesignerItem, string>? TableCommandRequested;
    public event Action<DesignerItem>? TableSelectionChanged;
    public event Action<DesignerItem, string>? TableNotice;

    private FrameworkElement BuildTableContent()
    {
        // Throws when a table-type model has no table data; the created view is kept so other
        // members can reach it.
        var view = new TableEditorView(Model.Table ?? throw new InvalidOperationException("The native table data is missing."));
        _tableView = view;
        // Row and column resize cursors go through the same rotation-aware mapping as the resize
        // handles.
        view.ResizeCursor = rows => CursorForTransformedVector(rows ? new Vector(0, 1) : new Vector(1, 0));
        // Live changes are reported without closing an operation; a completed edit raises both
        // ModelChanged and OperationCompleted.
        view.LiveChanged += () => { LastOperationWasMove = false; LiveEditChanged?.Invoke(this); };
        view.EditCompleted += () => { LastOperationWasMove = false; ModelChanged?.Invoke(this); OperationCompleted?.Invoke(this); };
        view.SelectionChanged += () => TableSelectionChanged?.Invoke(this);
        view.CommandRequested += command => TableCommandRequested?.Invoke(this, command);
        view.Notice += message => TableNotice?.Invoke(this, message);
        // When editing ends, focus returns to the item and its current selection state is applied
        // again to refresh handles.
        view.LeaveEditing += () =>
        {
            Focus();
            SetSelected(_selected);
        };
        return view;
    }

    /// <summary>
    /// Returns true when the table path has dealt with the press, and false to let the normal item
    /// handling run.
    /// </summary>
    private bool HandleTablePointer(MouseButtonEventArgs e, bool ctrl)
    {
        if (Model.Type != DesignObjectType.Table || _tableView is null) return false;
        // Manipulation grips are Thumbs of their own; let them move/resize/rotate the table.
        if (IsInsideThumb(e.OriginalSource as DependencyObject))
        {
            // Only thumbs inside the table view are handled here; the item's own manipulation
            // thumbs fall through. When editing is allowed the event is left unhandled so the
            // thumb still receives it.
            if (e.OriginalSource is not DependencyObject source || !IsInsideTableView(source)) return false;
            if (Model.Locked || _suppressHandles)
            {
                e.Handled = true;
                return true;
            }
            if (!_selected) SelectionRequested?.Invoke(this, ctrl);
            return true;
        }
        // Edge clicks, Ctrl-clicks and clicks on grouped or suppressed items are left to the container.
        var local = e.GetPosition(this);
        // The 3 DIP border band matches the one OnTableQueryCursor uses for the move cursor.
        if (!(local.X > 3 && local.Y > 3 && local.X < Width - 3 && local.Y < Height - 3) || ctrl ||
            !string.IsNullOrWhiteSpace(Model.GroupId) || _suppressHandles) return false;
        if (!_selected) SelectionRequested?.Invoke(this, false);
        if (Model.Locked || _suppressHandles || !string.IsNullOrWhiteSpace(Model.GroupId))
        {
            e.Handled = true;
            return true;
        }
        // A plain interior click selects this item alone and then enables cell interaction in the
        // table.
        _tableView.SetInteraction(true);
        return true;
    }

    private bool IsInsideTableView(DependencyObject child)
    {
        var current = child;
        while (current is not null)
        {
            if (ReferenceEquals(current, _tableView)) return true;
            // VisualTreeHelper.GetParent throws for elements that are not visuals, such as text
            // content elements; the logical parent is used for those.
            try { current = VisualTreeHelper.GetParent(current); }
            catch { current = LogicalTreeHelper.GetParent(current); }
        }
        return false;
    }

    private void RefreshTableInteraction()
    {
        // Cell interaction is on only while the item is editable, selected, unlocked, ungrouped
        // and showing handles.
        _tableView?.SetInteraction(CanEdit && _selected && !_suppressHandles && !Model.Locked &&
            string.IsNullOrWhiteSpace(Model.GroupId));
    }

    public void SetTableSelection(TableRange range)
    {
        if (_tableView is null || Model.Table is null) return;
        var rows = Model.Table.Rows;
        var columns = Model.Table.Columns;
        // The range is clamped into the table, with bottom kept at or below top's row and right at
        // or past left's column. In a 3-row table, Top 5 and Bottom 1 both become row 2. At least
        // one row and one column are assumed.
        var top = Math.Clamp(range.Top, 0, rows - 1);
        var left = Math.Clamp(range.Left, 0, columns - 1);
        var bottom = Math.Clamp(range.Bottom, top, rows - 1);
        var right = Math.Clamp(range.Right, left, columns - 1);
        _tableView.SelectRange(new TableRange(top, left, bottom, right), false);
    }

    private void OnTableQueryCursor(object sender, QueryCursorEventArgs e)
    {
        // A cursor already set by an inner element is kept, and thumbs keep their own cursors.
        if (Model.Type != DesignObjectType.Table || _tableView is null || e.Handled) return;
        if (_dragging && IsMouseCaptured)
        {
            e.Cursor = Cursors.SizeAll;
            e.Handled = true;
            return;
        }
        if (IsInsideThumb(e.OriginalSource as DependencyObject)) return;
        if (Model.Locked)
        {
            e.Cursor = Cursors.Arrow;
            e.Handled = true;
            return;
        }
        var local = Mouse.GetPosition(this);
        // The border band and grouped or handle-less items show the move cursor; the interior
        // shows a text cursor for cell editing.
        var edge = local.X <= 3 || local.Y <= 3 || local.X >= Width - 3 || local.Y >= Height - 3;
        e.Cursor = edge || _suppressHandles || !string.IsNullOrWhiteSpace(Model.GroupId) ? Cursors.SizeAll : Cursors.IBeam;
        e.Handled = true;
    }

    internal bool CanMoveTableWithHandle => Model.Type == DesignObjectType.Table && _tableView is not null &&
        CanEdit && _selected && !_suppressHandles && !Model.Locked && string.IsNullOrWhiteSpace(Model.GroupId) &&
        IsLoaded && IsVisible && IsEnabled && Parent is Canvas;

    internal bool BeginTableMoveFromHandle(Point canvasPoint, Point screenPoint)
    {
        // Non-finite points are rejected, as is any existing capture, since BeginBodyMove relies
        // on capturing the mouse.
        if (!CanMoveTableWithHandle || _dragging || Mouse.Captured is not null ||
            !double.IsFinite(canvasPoint.X) || !double.IsFinite(canvasPoint.Y) ||
            !double.IsFinite(screenPoint.X) || !double.IsFinite(screenPoint.Y)) return false;
        EndTextEdit();
        Focus();
        // The conditions are checked again because EndTextEdit and Focus run other code that can
        // change selection or capture before the move starts.
        if (!CanMoveTableWithHandle || Mouse.Captured is not null) return false;
        return BeginBodyMove(canvasPoint, screenPoint);
    }

    internal IEnumerable<Rect> TableManipulationGripBounds(Visual relativeTo)
    {
        // Bounds are produced lazily, at enumeration time. Thumbs that are hidden, unloaded or not
        // yet laid out are skipped.
        foreach (var thumb in _resizeThumbs.Concat([_rotateThumb]))
        {
            if (!thumb.IsVisible || !thumb.IsLoaded || thumb.ActualWidth <= 0 || thumb.ActualHeight <= 0) continue;
            yield return thumb.TransformToVisual(relativeTo).TransformBounds(new Rect(thumb.RenderSize));
        }
    }

    private bool HandleTableKey(KeyEventArgs e)
    {
        if (!CanEdit || Model.Type != DesignObjectType.Table || _tableView is null || !_selected || Model.Locked || _suppressHandles)
            return false;
        // Enter or F2 starts cell editing only when it is not already active; other keys fall
        // through to the item's own handling.
        if (e.Key is Key.Enter or Key.F2 && !IsTableEditing)
        {
            _tableView.BeginEditing();
            e.Handled = true;
            return true;
        }
        return false;
    }
}
