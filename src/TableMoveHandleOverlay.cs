/*
 * Keeps one bordered grip placed beside a designer item and starts a move of that item when the
 * grip is pressed. While the overlay is loaded and visible and has a target, it hooks the
 * per-frame rendering event and recomputes placement every frame, so the grip follows scrolling
 * and layout changes. Each refresh hides the grip unless every gate passes. It then clips to the
 * overlay and, if a viewport is set, to that viewport's scroll presenter, and asks
 * TableMoveHandleLayout.Place for a rectangle that avoids the target's manipulation grips. Target
 * changes, load, unload and visibility changes all go through the same start/stop observing and
 * hide steps.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CaldeVio;
/// <summary>
/// A persistent Word-style icon for moving a table.
/// </summary>
public sealed class TableMoveHandleOverlay : Canvas
{
    private readonly Border _handle;
    private readonly TextBlock _label;
    private DesignerItem? _target;
    /// <summary>
    /// True while OnRendering is subscribed; it prevents a second subscription, which would need a
    /// second removal.
    /// </summary>
    private bool _observing;
    /// <summary>
    /// Stops RefreshPlacement from re-entering itself while a refresh is running.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Limits geometry error logging to one entry per target; SetTarget clears it.
    /// </summary>
    private bool _loggedGeometryError;
    private readonly Brush _normal = Brushes.White;
    private readonly Brush _hover = new SolidColorBrush(Color.FromRgb(233, 242, 255));

    public FrameworkElement? Viewport { get; set; }
    /// <summary>
    /// Rect.Empty whenever the grip is hidden, so the next placement always counts as changed.
    /// </summary>
    public Rect HandleBounds { get; private set; } = Rect.Empty;
    public DesignerItem? Target => _target;
    /// <summary>
    /// Only an explicit false blocks the grip; a null delegate allows it.
    /// </summary>
    public Func<bool>? CanInteract { get; set; }
    public event Action? MoveStarted;

    public TableMoveHandleOverlay()
    {
        ClipToBounds = true;
        Focusable = false;

        // Hit testing is off so presses reach the Border, which holds the mouse handler.
        var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        content.Children.Add(new Path
        {
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            Stroke = new SolidColorBrush(Color.FromRgb(36, 120, 246)),
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M9,1 L9,17 M1,9 L17,9 M5,5 L9,1 L13,5 M5,13 L9,17 L13,13 M5,5 L1,9 L5,13 M13,5 L17,9 L13,13")
        });
        _label = new TextBlock
        {
            Text = "Move table",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(32, 55, 85)),
            Margin = new Thickness(7, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(_label);
        _handle = new Border
        {
            Name = "TableMoveGrip",
            Width = TableMoveHandleLayout.Width,
            Height = TableMoveHandleLayout.Height,
            Background = _normal,
            BorderBrush = new SolidColorBrush(Color.FromRgb(36, 120, 246)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(6),
            Cursor = Cursors.SizeAll,
            ForceCursor = true,
            Visibility = Visibility.Collapsed,
            Child = content,
            SnapsToDevicePixels = true,
            ToolTip = new ToolTip { Content = "Drag to move the whole table. Click inside a cell to type; use the round handles to resize." }
        };
        AutomationProperties.SetName(_handle, "Move table");
        AutomationProperties.SetHelpText(_handle, "Drag this handle to reposition the complete selected table without changing cells or column widths.");
        _handle.MouseEnter += (_, _) => _handle.Background = _hover;
        _handle.MouseLeave += (_, _) => _handle.Background = _normal;
        _handle.PreviewMouseLeftButtonDown += HandleMouseDown;
        Children.Add(_handle);

        Loaded += (_, _) => { StartObserving(); RefreshPlacement(); };
        Unloaded += (_, _) => { StopObserving(); HideHandle(); };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                StartObserving();
                RefreshPlacement();
            }
            else
            {
                StopObserving();
                HideHandle();
            }
        };
    }

    public void SetTarget(DesignerItem? target)
    {
        // The same target only refreshes, which keeps the existing subscriptions.
        if (ReferenceEquals(_target, target))
        {
            RefreshPlacement();
            return;
        }

        // Detach from the old target so its later Unloaded cannot clear a newer target.
        if (_target is not null)
            _target.Unloaded -= TargetUnloaded;
        StopObserving();
        _target = target;
        if (_target is not null)
            _target.Unloaded += TargetUnloaded;
        _loggedGeometryError = false;
        HideHandle();
        StartObserving();
        RefreshPlacement();
    }

    /// <summary>
    /// Clearing the target hides the grip, and StartObserving then returns early because there is
    /// no target.
    /// </summary>
    private void TargetUnloaded(object sender, RoutedEventArgs e) => SetTarget(null);

    private void StartObserving()
    {
        if (_observing || _target is null || !IsLoaded || !IsVisible)
            return;
        CompositionTarget.Rendering += OnRendering;
        _observing = true;
    }

    private void StopObserving()
    {
        if (!_observing)
            return;
        CompositionTarget.Rendering -= OnRendering;
        _observing = false;
    }

    private void OnRendering(object? sender, EventArgs e) => RefreshPlacement();

    public void RefreshPlacement()
    {
        if (_refreshing)
            return;
        _refreshing = true;
        try
        {
            // Mouse capture held by any element other than the target hides the grip; capture by
            // the target itself, as during its own move, keeps it shown.
            if (!IsLoaded || !IsVisible || !IsEnabled || _target is null || !_target.CanMoveTableWithHandle
                || CanInteract?.Invoke() == false || (Mouse.Captured is not null && !ReferenceEquals(Mouse.Captured, _target)))
            {
                HideHandle();
                return;
            }

            // Example: an 800x600 overlay with the presenter at (0,40,800,500) gives
            // (0,40,800,500), which the 4 px inset below shrinks to (4,44,792,492).
            var clip = new Rect(0, 0, ActualWidth, ActualHeight);
            if (Viewport is { IsLoaded: true } viewport)
            {
                var presenter = FindPresenter(viewport) ?? viewport;
                clip.Intersect(presenter.TransformToVisual(this).TransformBounds(new Rect(presenter.RenderSize)));
            }
            // A side of 8 px or less would leave nothing useful after the 4 px inset on each edge.
            if (clip.IsEmpty || clip.Width <= 8 || clip.Height <= 8)
            {
                HideHandle();
                return;
            }
            clip.Inflate(-4, -4);

            var transform = _target.TransformToVisual(this);
            var target = transform.TransformBounds(new Rect(0, 0, _target.Width, _target.Height));
            // In the target's own coordinates this adds 12 px on the left and right, 30 px above
            // and 12 px below, because -30 + Height + 42 = Height + 12.
            var expanded = transform.TransformBounds(new Rect(-12, -30, _target.Width + 24, _target.Height + 42));
            var protectedRects = _target.TableManipulationGripBounds(this).ToArray();
            var placed = TableMoveHandleLayout.Place(target, expanded, clip, protectedRects);
            if (placed.IsEmpty)
            {
                HideHandle();
                return;
            }

            // Layout properties are written only when the rectangle changes, so an unchanged frame
            // does not invalidate layout.
            if (placed != HandleBounds)
            {
                HandleBounds = placed;
                Canvas.SetLeft(_handle, placed.Left);
                Canvas.SetTop(_handle, placed.Top);
                _handle.Width = placed.Width;
                _handle.Height = placed.Height;
                // Below 110 px wide the text is collapsed and only the arrow icon stays.
                _label.Visibility = placed.Width >= TableMoveHandleLayout.Width ? Visibility.Visible : Visibility.Collapsed;
            }
            _handle.Visibility = Visibility.Visible;
        }
        catch (InvalidOperationException ex)
        {
            // Any geometry failure hides the grip for this frame; the next rendering frame tries
            // again.
            HideHandle();
            // A detached element can transiently compute an empty inverse transform.
            // Log once so a shape-specific geometry fault cannot silently suppress the control.
            if (!_loggedGeometryError)
            {
                _loggedGeometryError = true;
                ErrorLogger.Log("Position table move handle", ex);
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void HandleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;
        // The press is marked handled before the gates, so it never reaches elements underneath
        // even when no move starts.
        e.Handled = true;
        if (_target is null || _target.Parent is not Canvas canvas || !_target.CanMoveTableWithHandle || !IsEnabled
            || CanInteract?.Invoke() == false)
            return;
        if (_handle.ToolTip is ToolTip toolTip)
            toolTip.IsOpen = false;
        // The drag start is given in the parent canvas's coordinates and in screen coordinates.
        var point = e.GetPosition(canvas);
        var screen = PointToScreen(e.GetPosition(this));
        // MoveStarted is raised only when the target reports that the move began.
        if (_target.BeginTableMoveFromHandle(point, screen))
            MoveStarted?.Invoke();
    }

    private void HideHandle()
    {
        _handle.Visibility = Visibility.Collapsed;
        // Closing the tooltip stops it from staying open over a hidden grip.
        if (_handle.ToolTip is ToolTip toolTip)
            toolTip.IsOpen = false;
        HandleBounds = Rect.Empty;
    }

    private static ScrollContentPresenter? FindPresenter(DependencyObject node)
    {
        // Depth-first search that returns the first ScrollContentPresenter in child order; with
        // none found, the caller clips to the viewport itself.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is ScrollContentPresenter presenter)
                return presenter;
            if (FindPresenter(child) is { } nested)
                return nested;
        }
        return null;
    }
}
