/*
 * The main part of DesignerItem: the model it shows, the state the other parts share, the events
 * the window listens to, and the constructor that builds the visual tree. _root (a Grid) holds the
 * content element, the badges, the caret and pointer overlays, the handle canvas and the crop
 * canvas. RefreshFromModel puts the model onto the visual and rebuilds the content;
 * SyncModelFromVisual writes the visual frame (and any text being edited) back to the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CaldeVio;

public sealed partial class DesignerItem : ContentControl
{
    private const int MaxTrackingClipboardChars = 12_000_000;
    private const string TrackingClipboardFormat = "CaldeVio.TextTracking";

    // Visual tree.
    private readonly Grid _root = new() { ClipToBounds = false };
    private FrameworkElement? _contentElement;
    private readonly Canvas _handlesCanvas = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = false };
    private readonly List<Thumb> _resizeThumbs = new();
    private readonly Thumb _rotateThumb = new();
    private readonly Border _selectionBorder = new();
    private readonly Border _sizeBadge = new();
    private readonly TextBlock _sizeBadgeText = new();
    private readonly Border _overflowBadge = new();
    private readonly Border _placeholderBadge = new();
    private readonly List<Rectangle> _textMoveEdges = new();
    private readonly RotatedTextPointerVisual _rotatedTextPointerVisual = new();
    private readonly TextCaretVisual _textCaretVisual = new();
    private TableEditorView? _tableView;
    private Grid? _trackedTextHost;
    private TrackedTextPresenter? _trackedTextPresenter;
    private Func<IReadOnlyList<DesignObjectModel>>? _pageItemsProvider;

    // Selection and gestures.
    private bool _selected, _suppressHandles, _dragging, _moveHasStarted, _bodyMoveSawPressedButton;
    private Point _dragStart, _moveStartScreen, _resizeStartMouse, _resizeAnchorCanvas;
    private Vector _resizeDiagonalCanvas;
    private double _startLeft, _startTop, _startWidth, _startHeight, _startRotation, _rotateStartPointerAngle;

    // Crop editing.
    private readonly Canvas _cropCanvas = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    private readonly Border _cropFrame = new();
    private readonly Thumb _cropPanThumb = new();
    private readonly Rectangle _cropShadeTop = new(), _cropShadeBottom = new(), _cropShadeLeft = new(), _cropShadeRight = new();
    private readonly List<Thumb> _cropThumbs = new();
    private bool _cropEditing, _cropHasChanges, _cropFitPreviewActive, _cropDragActive, _canvasCropPan;
    private CropHandle? _canvasCropHandle;
    private Point _cropDragStartPointer;
    private double _cropDragStartLeft, _cropDragStartTop, _cropDragStartRight, _cropDragStartBottom;
    private double _cropOriginalLeft, _cropOriginalTop, _cropOriginalRight, _cropOriginalBottom;
    private double _cropOriginalVisualLeft, _cropOriginalVisualTop, _cropOriginalVisualWidth, _cropOriginalVisualHeight;
    private ImageFitMode _cropOriginalFit;

    // Text editing.
    private TextBox? _textBox;
    private RichTextBox? _richTextBox;
    private bool _editingText, _textEditDirty, _richTextDirty, _textLayoutPending, _textLayoutDispatchQueued, _handlingTextChange,
        _sizingText, _applyingLetterSpacingVisuals, _preserveTextSelectionAcrossFocus, _textContextMenuOpen, _selectingTextForEdit,
        _fixedFrameMeasured, _fixedFrameCheckQueued, _hadPageTextWrap;
    private PendingTextFormatting? _pendingTextFormatting;
    private int _letterSpacingVisualGeneration;

    // Tracked typing and pasting.
    private PendingTrackingPaste? _trackingPaste;
    private RichTextBox? _trackingInputEditor;
    private string? _trackingInputBefore, _trackingInputText;
    private int _trackingInputOffset, _trackingInputSelectionLength;
    private double _trackingInputPoints;
    private SourceKerningModel? _trackingInputSourceKerning;
    private (DependencyProperty Property, object Value)[] _trackingInputFormatting = Array.Empty<(DependencyProperty Property, object Value)>();
    private double? _pendingCaretTracking;
    private int _pendingCaretTrackingOffset = -1;

    // Caret overlay and custom text selection.
    private DispatcherTimer? _caretBlinkTimer;
    private Window? _caretOwnerWindow;
    private TextBoxBase? _caretTrackingEditor;
    private Brush? _nativeCaretBrush;
    private bool _caretBlinkOn, _caretOverlayActive, _caretRefreshQueued, _caretResetBlink, _updatingTextCaret;
    private TextPointer? _customSelectionAnchor;
    private Point _customTextMouseDownPoint;
    private bool _customTextDragStarted, _customTextSelecting;

    public DesignObjectModel Model { get; }
    /// <summary>The page size in DIPs; resizing is limited to three times it (at least 500 mm).</summary>
    public Size MovementBounds { get; set; }
    /// <summary>Editing follows the licence's editor tier.</summary>
    public bool CanEdit => StudioEntitlement.IsEditor;
    public bool LastOperationWasMove { get; private set; }
    public string? ContentLoadError { get; private set; }
    public bool IsCropEditing => _cropEditing;

    /// <summary>Raised once a gesture or edit has changed the model.</summary>
    public event Action<DesignerItem>? ModelChanged;
    /// <summary>Asks the window to select this item; the flag is true for an additive (Ctrl/Shift) selection.</summary>
    public event Action<DesignerItem, bool>? SelectionRequested;
    public event Action<DesignerItem>? OperationStarted;
    public event Action<DesignerItem>? OperationCompleted;
    /// <summary>Raised while an edit is still in progress (typing, table cells).</summary>
    public event Action<DesignerItem>? LiveEditChanged;
    /// <summary>Lets the window snap a proposed canvas position (DIPs) during a body move.</summary>
    public event Func<DesignerItem, double, double, (double X, double Y)>? SnapPositionRequested;
    /// <summary>Raised with each move step in DIPs, so the window can move the rest of the selection.</summary>
    public event Action<DesignerItem, double, double>? MovedDelta;
    /// <summary>Raised for a text frame that has no inline editor.</summary>
    public event Action<DesignerItem>? RichTextEditRequested;
    /// <summary>Raised when crop editing ends; true when a changed crop was applied.</summary>
    public event Action<DesignerItem, bool>? CropEditFinished;
    public event Action<DesignerItem>? TextFormattingSelectionChanged;

    public DesignerItem(DesignObjectModel model, Size movementBounds)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        MovementBounds = movementBounds;
        Focusable = true;
        FocusVisualStyle = null;
        RenderTransformOrigin = new Point(0.5, 0.5);

        _selectionBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(36, 120, 246));
        _selectionBorder.BorderThickness = new Thickness(1);
        _selectionBorder.IsHitTestVisible = false;
        Panel.SetZIndex(_selectionBorder, -2);
        _handlesCanvas.Children.Add(_selectionBorder);
        Panel.SetZIndex(_handlesCanvas, 100);
        _root.Children.Add(_handlesCanvas);
        _root.Children.Add(_cropCanvas);
        Content = _root;

        BuildHandles();
        BuildCropOverlay();
        BuildTemplateAdornments();
        InitializeTextCursorHandling();
        InitializeTextCaretPresentation();

        PreviewMouseLeftButtonDown += OnMouseDown;
        PreviewMouseMove += OnMouseMove;
        PreviewMouseLeftButtonUp += OnMouseUp;
        LostMouseCapture += OnMoveLostMouseCapture;
        PreviewKeyDown += OnPreviewKeyDown;
        // The text cursor overrides the editor's own arrow, so it sees handled queries too.
        AddHandler(QueryCursorEvent, new QueryCursorEventHandler(DesignerQueryCursor), true);
        QueryCursor += OnTableQueryCursor;

        ApplyModelToVisual();
        BuildContent();
        UpdateHandleLayout();
        UpdateResizeCursors();
        SetSelected(false);
    }

    /// <summary>
    /// Puts the model back onto the visual and rebuilds the content. reapplyMapping refits a text
    /// frame to its text; preserveEditingState reopens an inline edit that was running.
    /// </summary>
    public void RefreshFromModel(bool reapplyMapping = false, bool preserveEditingState = true)
    {
        bool resumeEditing = preserveEditingState && _editingText;
        // The model is the source here, so the running edit is dropped rather than committed.
        _editingText = false;
        _textEditDirty = _richTextDirty = _textLayoutPending = false;
        ApplyModelToVisual();
        BuildContent();
        UpdateHandleLayout();
        UpdateResizeCursors();
        if (reapplyMapping && Model.Type == DesignObjectType.Text) FitTextToContent();
        SetSelected(_selected);
        if (resumeEditing) BeginTextEdit(false, false);
    }

    public void SyncModelFromVisual()
    {
        Model.Xmm = Units.DipToMm(GetLeft());
        Model.Ymm = Units.DipToMm(GetTop());
        if (double.IsFinite(Width)) Model.WidthMm = Units.DipToMm(Width);
        if (double.IsFinite(Height)) Model.HeightMm = Units.DipToMm(Height);
        if (_editingText) SynchronizeTextContent();
    }

    private void ApplyModelToVisual()
    {
        Canvas.SetLeft(this, double.IsFinite(Model.Xmm) ? Units.MmToDip(Model.Xmm) : 0);
        Canvas.SetTop(this, double.IsFinite(Model.Ymm) ? Units.MmToDip(Model.Ymm) : 0);
        Width = double.IsFinite(Model.WidthMm) ? Math.Max(1, Units.MmToDip(Model.WidthMm)) : 1;
        Height = double.IsFinite(Model.HeightMm) ? Math.Max(1, Units.MmToDip(Model.HeightMm)) : 1;
        var transform = new TransformGroup();
        transform.Children.Add(new ScaleTransform(Model.FlipHorizontal ? -1 : 1, Model.FlipVertical ? -1 : 1));
        transform.Children.Add(new RotateTransform(double.IsFinite(Model.Rotation) ? Model.Rotation : 0));
        RenderTransform = transform;
        Opacity = double.IsFinite(Model.Opacity) ? Math.Clamp(Model.Opacity, 0, 1) : 1;
        Visibility = Model.Visible ? Visibility.Visible : Visibility.Collapsed;
        if (Model.Type != DesignObjectType.Text) ToolTip = Model.Locked ? Model.DisplayName + " · Locked" : Model.DisplayName;
    }

    /// <summary>
    /// Shows or hides the selection border and handles. Handles stay hidden while suppressed (for
    /// example under a multi-selection overlay or in export) and the grips during crop editing.
    /// </summary>
    public void SetSelected(bool selected)
    {
        _selected = selected;
        if (!selected && _editingText) EndTextEdit();
        bool show = _selected && !_suppressHandles;
        bool grips = show && !_cropEditing && CanEdit && !Model.Locked;
        _selectionBorder.Visibility = show && !_cropEditing ? Visibility.Visible : Visibility.Collapsed;
        foreach (var thumb in _resizeThumbs) thumb.Visibility = grips ? Visibility.Visible : Visibility.Collapsed;
        _rotateThumb.Visibility = grips ? Visibility.Visible : Visibility.Collapsed;
        SetTextMoveEdgesVisible(grips);
        if (!show)
        {
            _sizeBadge.Visibility = Visibility.Collapsed;
            _rotatedTextPointerVisual.Hide();
        }
        RefreshTableInteraction();
        UpdateTrackedTextPresentation();
        UpdateTemplateAdornments();
        QueueFixedFrameOverflowCheck();
        if (show) QueueTextCaretRefresh(false); else HideTextCaretPresentation();
    }

    public void SetSuppressHandles(bool suppress)
    {
        _suppressHandles = suppress;
        SetSelected(_selected);
    }

    /// <summary>Moves the item by a canvas delta; keepGroup also reports the step through MovedDelta.</summary>
    public void MoveBy(double deltaX, double deltaY, bool keepGroup = true)
    {
        if (!double.IsFinite(deltaX) || !double.IsFinite(deltaY)) return;
        Canvas.SetLeft(this, GetLeft() + deltaX);
        Canvas.SetTop(this, GetTop() + deltaY);
        Model.Xmm = Units.DipToMm(GetLeft());
        Model.Ymm = Units.DipToMm(GetTop());
        if (keepGroup) MovedDelta?.Invoke(this, deltaX, deltaY);
    }

    private void UpdateBodyCursor()
    {
        Cursor = _dragging ? Cursors.SizeAll
            : !CanEdit || Model.Locked ? Cursors.Arrow
            : Model.Type is DesignObjectType.Text or DesignObjectType.Table ? null
            : Cursors.SizeAll;
    }

    private Point GetCurrentPointerPosition() => Mouse.GetPosition(this);

    private bool IsInsideTextMoveEdge(DependencyObject? source)
    {
        for (var current = source; current is not null; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (current is Rectangle edge && _textMoveEdges.Contains(edge)) return true;
        return false;
    }

    [DllImport("user32.dll")]
    private static extern uint GetCaretBlinkTime();

    /// <summary>Colour of the text being edited (the selection's, when uniform); the model colour otherwise.</summary>
    public string? GetActiveTextColour()
    {
        if (Model.Type != DesignObjectType.Text) return null;
        if (!_editingText) return Model.TextColor;
        object? value = _richTextBox is not null ? _richTextBox.Selection.GetPropertyValue(TextElement.ForegroundProperty) : _textBox?.Foreground;
        return value is SolidColorBrush brush ? brush.Color.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Changes the case of the prepared selection: lower, upper, title, toggle, or sentence for anything else.</summary>
    public bool TryApplyTextCase(string mode) => TryTransformSelectedText(text => MainWindow.ChangeTextCase(text, mode));

    /// <summary>
    /// Records a paste into the inline rich editor when the clipboard carries this program's
    /// tracking entry, so FinishTrackedPaste can restyle the inserted text.
    /// </summary>
    private void PasteTextTracking(object sender, DataObjectPastingEventArgs e)
    {
        _trackingPaste = null;
        if (!_editingText || sender is not RichTextBox rich || !ReferenceEquals(rich, _richTextBox) || e.IsDragDrop) return;
        if (!e.DataObject.GetDataPresent(TrackingClipboardFormat, false)
            || e.DataObject.GetData(TrackingClipboardFormat, false) is not string json || json.Length > MaxTrackingClipboardChars) return;
        ClipboardTracking? data;
        try { data = JsonSerializer.Deserialize<ClipboardTracking>(json); }
        catch (JsonException) { return; }
        if (data?.Text is null || data.Spans is null
            || data.Spans.Any(span => span is null || span.Start < 0 || span.Length < 0 || span.Start > data.Text.Length - span.Length)) return;
        string before = new TextRange(rich.Document.ContentStart, rich.Document.ContentEnd).Text;
        _trackingPaste = new PendingTrackingPaste(rich, PlainOffset(rich.Document, rich.Selection.Start), rich.Selection.Text.Length, before, data);
    }
}

internal static class TrackedTextPresenterLineEdge
{
    /// <summary>DesignerItem asks for a line edge by after (line end) rather than end.</summary>
    internal static TextPointer? LineEdge(this TrackedTextPresenter presenter, TextPointer position, bool after) => presenter.LineEdge(position, end: after);
}
