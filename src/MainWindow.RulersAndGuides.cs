/*
 * Manages the page's workspace rulers, grid, margin frame and guides. Settings handlers copy
 * control values into _document, then redraw with DrawRulersAndGuides and call RecordHistory. A
 * guide drag starts from a ruler mouse-down or from TryBeginExistingGuideDrag and keeps its state
 * in the _guideDrag fields. WorkspaceGrid holds mouse capture while a preview line in
 * GuideDragOverlay follows the pointer. The drag ends in CompleteGuideDrag, which adds, moves or
 * removes a guide, or in CancelGuideDrag; both reset state through EndGuideDragVisualState. Ruler
 * ticks are placed from DesignCanvas's current transform, so they follow zoom and scrolling.
 */
using System.IO.Packaging;
using System.Net.Http;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Xps.Serialization;
using Microsoft.Win32;

namespace CaldeVio;

    public partial class MainWindow
    {
        /// <summary>
        /// Copies all five checkboxes on every call, whichever one changed. Text that does not
        /// parse leaves the old margin or grid value unchanged. The margin is clamped to half the
        /// shorter page side: on a 210 × 297 mm page the maximum is 105, so entering 150 stores
        /// 105. The grid spacing is held between 0.5 and 100 mm.
        /// </summary>
        private void GuideSettingsChanged_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireEditing()) return;
            if (_updatingUi) return;
            _document.ShowRulers = ShowRulersCheck.IsChecked == true;
            _document.ShowMargins = ShowMarginsCheck.IsChecked == true;
            _document.ShowGrid = ShowGridCheck.IsChecked == true;
            _document.SnapToGrid = SnapGridCheck.IsChecked == true;
            _document.SnapToGuides = SnapGuidesCheck.IsChecked == true;
            if (Units.TryNumber(MarginBox.Text, out var margin)) _document.MarginMm = Math.Clamp(margin, 0, Math.Min(CurrentPage.WidthMm, CurrentPage.HeightMm)/2);
            if (Units.TryNumber(GridBox.Text, out var grid)) _document.GridMm = Math.Clamp(grid, 0.5, 100);
            DrawRulersAndGuides();
            RecordHistory();
        }
        private void UnitCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!RequireEditing()) return;
            if (_updatingUi || UnitCombo.SelectedItem is not ComboBoxItem item) return;
            // Any tag other than "in", including a missing tag, becomes "mm", so this handler only
            // ever stores "in" or "mm".
            _document.Unit = item.Tag?.ToString() == "in" ? "in" : "mm";
            DrawRulersAndGuides();
            RecordHistory();
        }
        /// <summary>
        /// The pointer is translated into DesignCanvas coordinates, so the value is measured from
        /// the page origin, as guide positions are. The top ruler creates a vertical guide and
        /// passes X. On an exception the drag is cancelled, so no capture or preview line is left
        /// behind.
        /// </summary>
        private void TopRulerCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_document.ShowRulers || e.ChangedButton != MouseButton.Left) return;
            try
            {
                var canvasPoint = TopRulerCanvas.TranslatePoint(e.GetPosition(TopRulerCanvas), DesignCanvas);
                BeginGuideDrag(GuideOrientation.Vertical, null, true, canvasPoint.X);
                e.Handled = true;
            }
            catch (Exception ex) { ErrorLogger.Log("Top ruler guide", ex); CancelGuideDrag("The guide could not be started from the ruler."); }
        }
        /// <summary>
        /// Mirrors the top ruler: the left ruler creates a horizontal guide and passes the Y
        /// coordinate in DesignCanvas space.
        /// </summary>
        private void LeftRulerCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_document.ShowRulers || e.ChangedButton != MouseButton.Left) return;
            try
            {
                var canvasPoint = LeftRulerCanvas.TranslatePoint(e.GetPosition(LeftRulerCanvas), DesignCanvas);
                BeginGuideDrag(GuideOrientation.Horizontal, null, true, canvasPoint.Y);
                e.Handled = true;
            }
            catch (Exception ex) { ErrorLogger.Log("Left ruler guide", ex); CancelGuideDrag("The guide could not be started from the ruler."); }
        }
        /// <summary>
        /// pointerDocumentDip is the pointer coordinate along the guide's axis in DesignCanvas
        /// units. A leftover drag is cleared first. For an existing guide, the offset keeps the
        /// guide from jumping to the pointer. With a guide at 100 dip pressed at 103, the offset is
        /// 3, so moving the pointer to 150 places the guide at 147. A new guide has an offset of 0.
        /// </summary>
        private void BeginGuideDrag(GuideOrientation orientation, GuideModel? existing, bool startedFromRuler, double pointerDocumentDip)
        {
            if (!RequireEditing()) return;
            CancelGuideDrag(null);
            _guideDragActive = true;
            _guideDragOrientation = orientation;
            _guideDragExisting = existing;
            _guideDragStartedFromRuler = startedFromRuler;
            _guideDragMoved = false;
            // The start point in WorkspaceGrid coordinates is what the 2-dip move test in
            // WorkspaceGrid_PreviewMouseMove measures against.
            _guideDragStartWorkspace = Mouse.GetPosition(WorkspaceGrid);
            var initialDip = existing is null ? pointerDocumentDip : Units.MmToDip(existing.PositionMm);
            _guideDragPointerOffsetDip = pointerDocumentDip - initialDip;
            _guideDragPendingPositionMm = Units.DipToMm(initialDip);
            _guideDragPreviewLine = new Line
            {
                Stroke = Units.BrushFromHex("#FF1599CF", Brushes.DeepSkyBlue),
                StrokeThickness = 1.8,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            GuideDragOverlay.Children.Add(_guideDragPreviewLine);
            // Capture makes move and release events reach WorkspaceGrid even after the pointer
            // leaves the ruler or the page. It is released in EndGuideDragVisualState.
            WorkspaceGrid.CaptureMouse();
            UpdateGuideDragPreview();
            StatusText.Text = existing is null
                ? $"Drag to place a {orientation.ToString().ToLowerInvariant()} guide. Release to place; Esc cancels."
                : "Drag the guide to reposition it. Drag it back to a ruler or outside the page to remove it; Esc cancels.";
        }
        /// <summary>
        /// Returns true only when it began a drag. Clicks outside the page rectangle are ignored.
        /// The nearest non-fold guide is chosen, with distance measured across its own axis. Fold
        /// guides are excluded, so they cannot be dragged.
        /// </summary>
        private bool TryBeginExistingGuideDrag(MouseButtonEventArgs e)
        {
            if (_guideDragActive || e.ChangedButton != MouseButton.Left || CurrentPage.Guides.Count == 0) return false;
            var point = e.GetPosition(DesignCanvas);
            var widthDip = Units.MmToDip(CurrentPage.WidthMm);
            var heightDip = Units.MmToDip(CurrentPage.HeightMm);
            if (point.X < 0 || point.Y < 0 || point.X > widthDip || point.Y > heightDip) return false;
            // The hit threshold stays at 6 screen pixels at any zoom: at zoom 2 it is 3 dip.
            // Flooring the zoom at 0.05 caps the threshold at 120 dip and prevents division by
            // zero.
            var zoom = Math.Max(0.05, ZoomTransform.ScaleX);
            var thresholdDip = 6.0 / zoom;
            var hit = CurrentPage.Guides.Where(g => !g.IsFold).Select(g => new { Guide = g, Distance = g.Orientation == GuideOrientation.Vertical ? Math.Abs(point.X - Units.MmToDip(g.PositionMm)) : Math.Abs(point.Y - Units.MmToDip(g.PositionMm)) }).OrderBy(x => x.Distance).FirstOrDefault();
            if (hit is null || hit.Distance > thresholdDip) return false;
            var pointer = hit.Guide.Orientation == GuideOrientation.Vertical ? point.X : point.Y;
            BeginGuideDrag(hit.Guide.Orientation, hit.Guide, false, pointer);
            return true;
        }
        /// <summary>
        /// A left press on the page view goes first to an existing guide, then to the topmost
        /// thin stroke near the pointer at or above the item hit, and otherwise to the marquee.
        /// Scrollbars and handles keep their own presses; BeginMarquee makes its own checks.
        /// </summary>
        private void WorkspaceGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject origin && IsVisualDescendantOf(origin, CanvasScroller)
                && FindVisualAncestor<ScrollBar>(origin) is null && FindVisualAncestor<Thumb>(origin) is null)
            {
                if (TryBeginExistingGuideDrag(e)) { e.Handled = true; return; }
                int floor = FindVisualAncestor<DesignerItem>(origin) is { } hit ? Panel.GetZIndex(hit) : int.MinValue;
                if (_itemViews.Values.Where(v => Panel.GetZIndex(v) >= floor).OrderByDescending(Panel.GetZIndex).Any(v => v.TryHandleNearStrokePointer(e))) return;
            }
            BeginMarquee(e);
        }
        private void WorkspaceGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // An active marquee takes precedence over any guide drag.
            if (_marqueeActive) { UpdateMarquee(e); return; }
            if (!_guideDragActive) return;
            // If the left button is found released here, the drag is finished as a drop, covering
            // a release event that was not seen.
            if (e.LeftButton != MouseButtonState.Pressed) { CompleteGuideDrag(); return; }
            var current = e.GetPosition(WorkspaceGrid);
            // The drag counts as moved once the pointer travels 2 dip on either axis from where it
            // started. After that the flag stays set until the drag ends.
            if (!_guideDragMoved && (Math.Abs(current.X - _guideDragStartWorkspace.X) >= 2 || Math.Abs(current.Y - _guideDragStartWorkspace.Y) >= 2))
                _guideDragMoved = true;
            UpdateGuideDragPreview();
            e.Handled = true;
        }
        private void WorkspaceGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_marqueeActive) { EndMarquee(e); return; }
            if (!_guideDragActive || e.ChangedButton != MouseButton.Left) return;
            // Refreshing first makes the pending position match the pointer at release, not the
            // last move event.
            UpdateGuideDragPreview();
            CompleteGuideDrag();
            e.Handled = true;
        }
        /// <summary>
        /// Reads the pointer from Mouse instead of event arguments, so BeginGuideDrag and the
        /// release handler can also call it. The pending millimetre value set here is what
        /// CompleteGuideDrag commits. Subtracting the grab offset keeps an existing guide where it
        /// was gripped.
        /// </summary>
        private void UpdateGuideDragPreview()
        {
            if (!_guideDragActive || _guideDragPreviewLine is null) return;
            var canvasPoint = Mouse.GetPosition(DesignCanvas);
            var rawDocumentValue = _guideDragOrientation == GuideOrientation.Vertical ? canvasPoint.X : canvasPoint.Y;
            var positionDip = rawDocumentValue - _guideDragPointerOffsetDip;
            _guideDragPendingPositionMm = Units.DipToMm(positionDip);
            if (_guideDragOrientation == GuideOrientation.Vertical)
            {
                // The preview is drawn in overlay coordinates. It runs from below the ruler rail
                // to the overlay's far edge, so it crosses the whole workspace, not just the page.
                var line = DesignCanvas.TranslatePoint(new Point(positionDip, 0), GuideDragOverlay);
                _guideDragPreviewLine.X1 = line.X; _guideDragPreviewLine.X2 = line.X;
                _guideDragPreviewLine.Y1 = WorkspaceRulerRow.ActualHeight; _guideDragPreviewLine.Y2 = GuideDragOverlay.ActualHeight;
            }
            else
            {
                var line = DesignCanvas.TranslatePoint(new Point(0, positionDip), GuideDragOverlay);
                _guideDragPreviewLine.Y1 = line.Y; _guideDragPreviewLine.Y2 = line.Y;
                _guideDragPreviewLine.X1 = WorkspaceRulerColumn.ActualWidth; _guideDragPreviewLine.X2 = GuideDragOverlay.ActualWidth;
            }
            StatusText.Text = $"{_guideDragOrientation} guide: {FormatMeasure(_guideDragPendingPositionMm)}";
        }
        private void CompleteGuideDrag()
        {
            if (!_guideDragActive) return;
            // Every drag field is copied into locals because EndGuideDragVisualState clears them
            // before the outcome is decided.
            var orientation = _guideDragOrientation;
            var existing = _guideDragExisting;
            var startedFromRuler = _guideDragStartedFromRuler;
            var moved = _guideDragMoved;
            var position = _guideDragPendingPositionMm;
            var mouse = Mouse.GetPosition(WorkspaceGrid);
            // outsideCanvas means the pointer has left WorkspaceGrid. onRuler means it is within
            // the top rail's height or the left rail's width; both rails are 0 wide when rulers
            // are hidden. validPosition means the guide lies within 0 to the page width or height.
            var outsideCanvas = mouse.X < 0 || mouse.Y < 0 || mouse.X > WorkspaceGrid.ActualWidth || mouse.Y > WorkspaceGrid.ActualHeight;
            var onRuler = mouse.Y <= WorkspaceRulerRow.ActualHeight || mouse.X <= WorkspaceRulerColumn.ActualWidth;
            var limit = orientation == GuideOrientation.Vertical ? CurrentPage.WidthMm : CurrentPage.HeightMm;
            var validPosition = position >= 0 && position <= limit;
            EndGuideDragVisualState();
            // A click on a ruler without movement adds a guide where the pointer points along the
            // page. onRuler is ignored here because the pointer is necessarily on the ruler.
            // Clicking the top ruler above page x = 50 mm adds a vertical guide at 50 mm.
            if (startedFromRuler && !moved)
            {
                if (!validPosition) { StatusText.Text = "Click/drag over the page span to add a guide."; return; }
                var boundedNew = Math.Clamp(position, 0, limit);
                CurrentPage.Guides.Add(new GuideModel { Orientation = orientation, PositionMm = boundedNew });
                DrawRulersAndGuides();
                RecordHistory();
                StatusText.Text = $"{orientation} guide added at {FormatMeasure(boundedNew)}.";
                return;
            }
            // A new guide dropped back on a ruler, outside the workspace or beyond the page span
            // is not added.
            if (existing is null)
            {
                if (outsideCanvas || onRuler || !validPosition) { StatusText.Text = "Guide placement cancelled."; return; }
                var bounded = Math.Clamp(position, 0, limit);
                CurrentPage.Guides.Add(new GuideModel { Orientation = orientation, PositionMm = bounded });
                DrawRulersAndGuides();
                RecordHistory();
                StatusText.Text = $"{orientation} guide added at {FormatMeasure(bounded)}.";
                return;
            }
            // An existing guide dropped on a ruler, outside the workspace or beyond the page span
            // is deleted from the page.
            if (outsideCanvas || onRuler || !validPosition)
            {
                CurrentPage.Guides.Remove(existing);
                DrawRulersAndGuides();
                RecordHistory();
                StatusText.Text = "Ruler guide removed.";
                return;
            }
            var bounded2 = Math.Clamp(position, 0, limit);
            // A change smaller than 0.0001 mm counts as no move, so no redraw or history entry is
            // made.
            if (Math.Abs(existing.PositionMm - bounded2) < 0.0001) { StatusText.Text = $"Guide remains at {FormatMeasure(existing.PositionMm)}."; return; }
            existing.PositionMm = bounded2;
            DrawRulersAndGuides();
            RecordHistory();
            StatusText.Text = $"Guide moved to {FormatMeasure(bounded2)}.";
        }
        /// <summary>
        /// With no drag active, the status text is replaced only when a message is given. This lets
        /// BeginGuideDrag call it with null without clearing the current status.
        /// </summary>
        private void CancelGuideDrag(string? status = null)
        {
            if (!_guideDragActive)
            {
                if (!string.IsNullOrWhiteSpace(status)) StatusText.Text = status;
                return;
            }
            EndGuideDragVisualState();
            StatusText.Text = string.IsNullOrWhiteSpace(status) ? "Guide drag cancelled." : status;
        }
        private void EndGuideDragVisualState()
        {
            // Orientation and the pending position are not reset here; BeginGuideDrag overwrites
            // them on the next drag.
            _guideDragActive = false;
            _guideDragExisting = null;
            _guideDragStartedFromRuler = false;
            _guideDragMoved = false;
            _guideDragPointerOffsetDip = 0;
            if (_guideDragPreviewLine is not null) GuideDragOverlay.Children.Remove(_guideDragPreviewLine);
            _guideDragPreviewLine = null;
            // Capture is released only if WorkspaceGrid still holds it, leaving any other
            // element's capture alone.
            if (Mouse.Captured == WorkspaceGrid) WorkspaceGrid.ReleaseMouseCapture();
        }
        private void AddCentreGuide_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireEditing()) return;
            // Portrait or square pages (height ≥ width) get a horizontal fold; landscape pages get
            // a vertical one. A 210 × 297 mm page gets a horizontal fold at 148.5 mm.
            var orientation = CurrentPage.HeightMm >= CurrentPage.WidthMm ? GuideOrientation.Horizontal : GuideOrientation.Vertical;
            SetFoldGuide(orientation);
            DrawRulersAndGuides(); RecordHistory();
            StatusText.Text = $"Auto centre fold added ({orientation}). Fold guides never print.";
        }
        private void AddHorizontalFoldGuide_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireEditing()) return;
            SetFoldGuide(GuideOrientation.Horizontal);
            DrawRulersAndGuides(); RecordHistory();
            StatusText.Text = $"Horizontal fold added at {FormatMeasure(CurrentPage.HeightMm / 2)}. Fold guides never print.";
        }
        private void AddVerticalFoldGuide_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireEditing()) return;
            SetFoldGuide(GuideOrientation.Vertical);
            DrawRulersAndGuides(); RecordHistory();
            StatusText.Text = $"Vertical fold added at {FormatMeasure(CurrentPage.WidthMm / 2)}. Fold guides never print.";
        }
        /// <summary>
        /// Every existing fold guide is removed first, so after this call the page has exactly one
        /// fold. It sits at half the page height for a horizontal fold or half the width for a
        /// vertical one.
        /// </summary>
        private void SetFoldGuide(GuideOrientation orientation)
        {
            CurrentPage.Guides.RemoveAll(g => g.IsFold);
            var position = orientation == GuideOrientation.Horizontal ? CurrentPage.HeightMm / 2 : CurrentPage.WidthMm / 2;
            CurrentPage.Guides.Add(new GuideModel { Orientation = orientation, PositionMm = position, IsFold = true });
        }
        private void ViewToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireEditing()) return;
            if (sender is not MenuItem item) return;
            var tag = item.Tag?.ToString();
            // Each toggle flips the document flag and then sets the matching checkbox to the new
            // value. An unrecognised tag changes nothing but still redraws and records history.
            if (tag == "rulers") { _document.ShowRulers = !_document.ShowRulers; ShowRulersCheck.IsChecked = _document.ShowRulers; }
            else if (tag == "margins") { _document.ShowMargins = !_document.ShowMargins; ShowMarginsCheck.IsChecked = _document.ShowMargins; }
            else if (tag == "grid") { _document.ShowGrid = !_document.ShowGrid; ShowGridCheck.IsChecked = _document.ShowGrid; }
            DrawRulersAndGuides();
            RecordHistory();
        }
        private void ClearGuides_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireEditing()) return;
            // Fold guides are removed along with ordinary guides.
            CurrentPage.Guides.Clear();
            DrawRulersAndGuides();
            RecordHistory();
            StatusText.Text = "Ruler guides cleared.";
        }
        /// <summary>
        /// Rebuilds the guide layer from scratch on every call. The three page overlays are sized
        /// to the page in dip before anything is drawn.
        /// </summary>
        private void DrawRulersAndGuides()
        {
            GuideCanvas.Children.Clear();
            var w = Units.MmToDip(CurrentPage.WidthMm);
            var h = Units.MmToDip(CurrentPage.HeightMm);
            GuideCanvas.Width = w; GuideCanvas.Height = h; SmartGuideCanvas.Width = w; SmartGuideCanvas.Height = h; SelectionOverlayCanvas.Width = w; SelectionOverlayCanvas.Height = h;
            SmartGuideCanvas.Children.Clear();
            const double railDip = 28;
            // The rails are 28 dip when rulers are shown and collapse to 0 otherwise.
            // CompleteGuideDrag's ruler-drop test reads these same sizes.
            var railSize = _document.ShowRulers ? new GridLength(railDip) : new GridLength(0);
            WorkspaceRulerRow.Height = railSize;
            WorkspaceRulerColumn.Width = railSize;
            RulerCorner.Visibility = _document.ShowRulers ? Visibility.Visible : Visibility.Collapsed;
            TopRulerCanvas.Visibility = _document.ShowRulers ? Visibility.Visible : Visibility.Collapsed;
            LeftRulerCanvas.Visibility = _document.ShowRulers ? Visibility.Visible : Visibility.Collapsed;
            if (RulerUnitText is not null) RulerUnitText.Text = _document.Unit == "in" ? "in" : "mm";
            // The grid is drawn only when spacing exceeds 0.1 mm and comes to at least 2 dip.
            // Lines start one step in, so none falls on the page edge.
            if (_document.ShowGrid && _document.GridMm > 0.1)
            {
                var gridDip = Units.MmToDip(_document.GridMm);
                if (gridDip >= 2)
                {
                    for (double x = gridDip; x < w; x += gridDip) GuideCanvas.Children.Add(MakeLine(x, 0, x, h, "#FFE8EBEF", 0.6));
                    for (double y = gridDip; y < h; y += gridDip) GuideCanvas.Children.Add(MakeLine(0, y, w, y, "#FFE8EBEF", 0.6));
                }
            }
            if (_document.ShowMargins)
            {
                // The margin is clamped again to half the shorter side because the page size may
                // have changed since the margin was set.
                var m = Units.MmToDip(Math.Min(_document.MarginMm, Math.Min(CurrentPage.WidthMm, CurrentPage.HeightMm) / 2));
                var margin = new Rectangle { Width = Math.Max(0, w - m*2), Height = Math.Max(0, h - m*2), Stroke = new SolidColorBrush(Color.FromRgb(225,88,74)), StrokeThickness = 1, StrokeDashArray = [5,4], Fill = Brushes.Transparent };
                Canvas.SetLeft(margin,m); Canvas.SetTop(margin,m); GuideCanvas.Children.Add(margin);
            }
            // Fold and ordinary guides are drawn in the same colour and thickness.
            foreach (var guide in CurrentPage.Guides)
            {
                if (guide.Orientation == GuideOrientation.Vertical) { var x = Units.MmToDip(guide.PositionMm); GuideCanvas.Children.Add(MakeLine(x,0,x,h,"#FF32A4D8",1.2)); }
                else { var y = Units.MmToDip(guide.PositionMm); GuideCanvas.Children.Add(MakeLine(0,y,w,y,"#FF32A4D8",1.2)); }
            }
            // Rulers are drawn now and again at Loaded priority. The rail sizes set above only
            // take effect after layout, so ActualWidth and TranslatePoint values read now may be
            // stale.
            DrawWorkspaceRulers();
            QueueWorkspaceRulerRedraw();
        }
        private void QueueWorkspaceRulerRedraw()
        {
            if (!_document.ShowRulers) return;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(DrawWorkspaceRulers));
        }
        /// <summary>
        /// Leaves both rulers empty until DesignCanvas is loaded and the rails have size.
        /// Translating a 1 mm offset gives pixels per millimetre with the current zoom included.
        /// Pixels per inch is that value times 25.4.
        /// </summary>
        private void DrawWorkspaceRulers()
        {
            TopRulerCanvas.Children.Clear();
            LeftRulerCanvas.Children.Clear();
            if (!_document.ShowRulers || !DesignCanvas.IsLoaded || TopRulerCanvas.ActualWidth <= 0 || LeftRulerCanvas.ActualHeight <= 0) return;
            try
            {
                // The origin and pixel pitch are sampled from the active layout transform,
                // then every tick uses this exact pitch again.  The rendered zoom level drives
                // the density: small documents do not crowd the rail.
                var origin = DesignCanvas.TranslatePoint(new Point(0, 0), TopRulerCanvas);
                var oneMmRight = DesignCanvas.TranslatePoint(new Point(Units.MmToDip(1), 0), TopRulerCanvas);
                var leftOrigin = DesignCanvas.TranslatePoint(new Point(0, 0), LeftRulerCanvas);
                var oneMmDown = DesignCanvas.TranslatePoint(new Point(0, Units.MmToDip(1)), LeftRulerCanvas);
                var pxPerMmX = Math.Abs(oneMmRight.X - origin.X);
                var pxPerMmY = Math.Abs(oneMmDown.Y - leftOrigin.Y);
                if (pxPerMmX < 0.01 || pxPerMmY < 0.01) return;
                if (_document.Unit == "in")
                    DrawInchRulers(origin.X, leftOrigin.Y, pxPerMmX * 25.4, pxPerMmY * 25.4);
                else
                    DrawMmRulers(origin.X, leftOrigin.Y, pxPerMmX, pxPerMmY);
            }
            catch { }
        }
        /// <summary>
        /// Minor ticks fall every 1 mm at ≥ 2.2 px/mm, every 2 mm at ≥ 1, and otherwise every 5.
        /// Labels use the smallest of 10, 20 or 50 mm that spans at least 28 px. At 1.5 px/mm, 10
        /// mm is 15 px and 20 mm is 30 px, so labels fall every 20 mm.
        /// </summary>
        private void DrawMmRulers(double originX, double originY, double pxPerMmX, double pxPerMmY)
        {
            var rightLimitPx = TopRulerCanvas.ActualWidth;
            var bottomLimitPx = LeftRulerCanvas.ActualHeight;
            // The baseline sits half a pixel inside the 28-dip rail, and ticks grow upward from
            // the rail's edge at 28.
            TopRulerCanvas.Children.Add(MakeLine(0, 27.5, rightLimitPx, 27.5, "#FF9EA6B0", 1.0));
            LeftRulerCanvas.Children.Add(MakeLine(27.5, 0, 27.5, bottomLimitPx, "#FF9EA6B0", 1.0));
            var minorMmX = pxPerMmX >= 2.2 ? 1 : pxPerMmX >= 1 ? 2 : 5;
            var minorMmY = pxPerMmY >= 2.2 ? 1 : pxPerMmY >= 1 ? 2 : 5;
            var labelMmX = pxPerMmX * 10 >= 28 ? 10 : pxPerMmX * 20 >= 28 ? 20 : 50;
            var labelMmY = pxPerMmY * 10 >= 28 ? 10 : pxPerMmY * 20 >= 28 ? 20 : 50;
            // Only millimetres inside the visible rail are walked, with one extra at each end.
            // Values before the page origin are negative and get labelled too, such as -10, since
            // % returns 0 for exact negative multiples.
            var firstX = (int)Math.Floor((0 - originX) / pxPerMmX) - 1;
            var lastX = (int)Math.Ceiling((rightLimitPx - originX) / pxPerMmX) + 1;
            for (var mm = firstX; mm <= lastX; mm++)
            {
                if (mm % minorMmX != 0) continue;
                var x = originX + mm * pxPerMmX;
                var labelled = mm % labelMmX == 0;
                var halfway = mm % 5 == 0;
                // Labelled ticks are 13 dip long, other multiples of 5 mm are 8, and the rest are
                // 4.
                var len = labelled ? 13 : halfway ? 8 : 4;
                TopRulerCanvas.Children.Add(MakeLine(x, 28 - len, x, 28, "#FF4E5660", labelled ? 1.0 : 0.7));
                if (labelled)
                {
                    var label = RulerText(mm.ToString());
                    Canvas.SetLeft(label, x + 2); Canvas.SetTop(label, 2);
                    TopRulerCanvas.Children.Add(label);
                }
            }
            var firstY = (int)Math.Floor((0 - originY) / pxPerMmY) - 1;
            var lastY = (int)Math.Ceiling((bottomLimitPx - originY) / pxPerMmY) + 1;
            for (var mm = firstY; mm <= lastY; mm++)
            {
                if (mm % minorMmY != 0) continue;
                var y = originY + mm * pxPerMmY;
                var labelled = mm % labelMmY == 0;
                var halfway = mm % 5 == 0;
                var len = labelled ? 13 : halfway ? 8 : 4;
                LeftRulerCanvas.Children.Add(MakeLine(28 - len, y, 28, y, "#FF4E5660", labelled ? 1.0 : 0.7));
                if (labelled)
                {
                    var label = RulerText(mm.ToString());
                    // Left-rail labels are rotated to read along the rail and placed 16 dip below
                    // their tick.
                    label.LayoutTransform = new System.Windows.Media.RotateTransform(-90);
                    Canvas.SetLeft(label, 2); Canvas.SetTop(label, y + 16);
                    LeftRulerCanvas.Children.Add(label);
                }
            }
        }
        /// <summary>
        /// The step is 1/8 in at ≥ 36 px/in, which keeps ticks at least 4.5 px apart, then 1/4 in
        /// at ≥ 18 px/in, otherwise 1/2 in. Loop indices are integers and each inch value is i ×
        /// step, so rounding error does not build up across the rail.
        /// </summary>
        private void DrawInchRulers(double originX, double originY, double pxPerInX, double pxPerInY)
        {
            var rightLimitPx = TopRulerCanvas.ActualWidth;
            var bottomLimitPx = LeftRulerCanvas.ActualHeight;
            TopRulerCanvas.Children.Add(MakeLine(0, 27.5, rightLimitPx, 27.5, "#FF9EA6B0", 1.0));
            LeftRulerCanvas.Children.Add(MakeLine(27.5, 0, 27.5, bottomLimitPx, "#FF9EA6B0", 1.0));
            var stepX = pxPerInX >= 36 ? 0.125 : pxPerInX >= 18 ? 0.25 : 0.5;
            var stepY = pxPerInY >= 36 ? 0.125 : pxPerInY >= 18 ? 0.25 : 0.5;
            var firstX = (int)Math.Floor((0 - originX) / (pxPerInX * stepX)) - 1;
            var lastX = (int)Math.Ceiling((rightLimitPx - originX) / (pxPerInX * stepX)) + 1;
            for (var i = firstX; i <= lastX; i++)
            {
                var inch = i * stepX;
                var x = originX + inch * pxPerInX;
                // Whole and half inches are detected with a 0.0001 tolerance. With a 0.125 step, i
                // = 12 gives 1.5 in, which is half but not whole, so its tick is 8 long and
                // unlabelled.
                var whole = Math.Abs(inch - Math.Round(inch)) < 0.0001;
                var half = Math.Abs(inch * 2 - Math.Round(inch * 2)) < 0.0001;
                var len = whole ? 13 : half ? 8 : 4;
                TopRulerCanvas.Children.Add(MakeLine(x, 28 - len, x, 28, "#FF4E5660", whole ? 1.0 : 0.7));
                if (whole) { var label = RulerText(((int)Math.Round(inch)).ToString()); Canvas.SetLeft(label, x + 2); Canvas.SetTop(label, 2); TopRulerCanvas.Children.Add(label); }
            }
            var firstY = (int)Math.Floor((0 - originY) / (pxPerInY * stepY)) - 1;
            var lastY = (int)Math.Ceiling((bottomLimitPx - originY) / (pxPerInY * stepY)) + 1;
            for (var i = firstY; i <= lastY; i++)
            {
                var inch = i * stepY;
                var y = originY + inch * pxPerInY;
                var whole = Math.Abs(inch - Math.Round(inch)) < 0.0001;
                var half = Math.Abs(inch * 2 - Math.Round(inch * 2)) < 0.0001;
                var len = whole ? 13 : half ? 8 : 4;
                LeftRulerCanvas.Children.Add(MakeLine(28 - len, y, 28, y, "#FF4E5660", whole ? 1.0 : 0.7));
                if (whole) { var label = RulerText(((int)Math.Round(inch)).ToString()); label.LayoutTransform = new RotateTransform(-90); Canvas.SetLeft(label, 2); Canvas.SetTop(label, y + 16); LeftRulerCanvas.Children.Add(label); }
            }
        }
        /// <summary>
        /// Every ruler and guide line ignores hit testing, so none of them intercepts the clicks
        /// that start or pick up guide drags.
        /// </summary>
        private static Line MakeLine(double x1,double y1,double x2,double y2,string color,double thickness) => new() { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = Units.BrushFromHex(color, Brushes.Gray), StrokeThickness = thickness, IsHitTestVisible = false };
        private static TextBlock RulerText(string text) => new() { Text = text, FontSize = 9, FontWeight = FontWeights.Medium, Foreground = new SolidColorBrush(Color.FromRgb(67,73,82)), IsHitTestVisible = false };
        /// <summary>
        /// Positions are shown in millimetres with up to two decimals, or converted by 25.4 with up
        /// to three. For example, 148.5 mm shows as "5.846 in".
        /// </summary>
        private string FormatMeasure(double mm) => _document.Unit == "in" ? $"{mm / 25.4:0.###} in" : $"{mm:0.##} mm";
    }
