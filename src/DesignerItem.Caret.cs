/*
 * Replaces the text editor's native caret with a custom overlay for text frames being edited. When
 * a frame uses the custom text layout, mouse and keyboard selection go through the tracked text
 * presenter instead. Starting presentation subscribes to the editor, this control and its window,
 * and every event only queues one refresh at Loaded priority. That refresh finds the caret
 * rectangle, maps it into the root panel, clips it to the editor's viewport and drives a blink
 * timer. While the overlay shows, the editor's own caret brush is transparent. Page artwork wrap
 * decides whether a plain frame is rebuilt with the rich editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Matrix = System.Windows.Media.Matrix;
using System.Windows.Threading;

namespace CaldeVio;

public sealed partial class DesignerItem : ContentControl
{
    /// <summary>
    /// Adds the caret visual to the root panel for text frames only. Hit testing and focus are
    /// turned off on the visual, so the overlay never takes clicks or keyboard focus from the
    /// editor. Unloading stops tracking, and a later load restarts it if an edit is still in
    /// progress.
    /// </summary>
    private void InitializeTextCaretPresentation()
    {
        if (Model.Type != DesignObjectType.Text) return;
        _textCaretVisual.IsHitTestVisible = false;
        _textCaretVisual.Focusable = false;
        Panel.SetZIndex(_textCaretVisual, 55);
        _root.Children.Add(_textCaretVisual);
        Unloaded += (_, _) => StopTextCaretPresentation();
        Loaded += (_, _) => { if (_editingText) StartTextCaretPresentation(); };
    }

    /// <summary>
    /// Tracking is tied to one editor instance. Calling again with the same editor only queues a
    /// refresh with a blink reset. A different editor first has the old one unhooked through
    /// StopTextCaretPresentation, so the same handlers are not attached twice. The native caret
    /// brush is saved before the overlay makes it transparent, so stopping can put it back.
    /// </summary>
    private void StartTextCaretPresentation()
    {
        TextBoxBase? editor = TextEditor;
        if (editor is null || !_editingText) return;
        if (ReferenceEquals(editor, _caretTrackingEditor))
        {
            QueueTextCaretRefresh(resetBlink: true);
            return;
        }
        StopTextCaretPresentation();
        _caretTrackingEditor = editor;
        _nativeCaretBrush = editor.CaretBrush;
        editor.SelectionChanged += TextCaretSelectionChanged;
        editor.TextChanged += TextCaretContentChanged;
        editor.GotKeyboardFocus += TextCaretGotFocus;
        // Registered with handledEventsToo, so the refresh still runs when an inner element has
        // already marked the scroll event handled.
        editor.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(TextCaretScrolled), handledEventsToo: true);
        LayoutUpdated += TextCaretLayoutUpdated;
        // The window is kept so that stopping unsubscribes from the same window it subscribed to.
        _caretOwnerWindow = Window.GetWindow(this);
        if (_caretOwnerWindow is not null)
        {
            _caretOwnerWindow.Activated += TextCaretWindowActivated;
            _caretOwnerWindow.Deactivated += TextCaretWindowDeactivated;
        }
        QueueTextCaretRefresh(resetBlink: true);
    }

    /// <summary>
    /// Undoes what StartTextCaretPresentation set up and clears the tracking fields. It can run
    /// when nothing is tracked: the editor and window steps are skipped on null, and removing an
    /// unsubscribed LayoutUpdated handler has no effect.
    /// </summary>
    private void StopTextCaretPresentation()
    {
        _caretBlinkTimer?.Stop();
        _textCaretVisual.Hide();
        _caretOverlayActive = false;
        LayoutUpdated -= TextCaretLayoutUpdated;
        if (_caretTrackingEditor is not null)
        {
            _caretTrackingEditor.SelectionChanged -= TextCaretSelectionChanged;
            _caretTrackingEditor.TextChanged -= TextCaretContentChanged;
            _caretTrackingEditor.GotKeyboardFocus -= TextCaretGotFocus;
            _caretTrackingEditor.RemoveHandler(ScrollViewer.ScrollChangedEvent,
                new ScrollChangedEventHandler(TextCaretScrolled));
            // Falls back to black when no native brush was saved.
            _caretTrackingEditor.CaretBrush = _nativeCaretBrush ?? Brushes.Black;
        }
        if (_caretOwnerWindow is not null)
        {
            _caretOwnerWindow.Activated -= TextCaretWindowActivated;
            _caretOwnerWindow.Deactivated -= TextCaretWindowDeactivated;
        }
        _caretOwnerWindow = null;
        _caretTrackingEditor = null;
        _nativeCaretBrush = null;
        // Clearing the pending reset means a later start begins with only the reset it queues
        // itself.
        _caretResetBlink = false;
    }

    /// <summary>
    /// Besides queuing a caret refresh with a blink reset, raises TextFormattingSelectionChanged
    /// with this item.
    /// </summary>
    private void TextCaretSelectionChanged(object sender, RoutedEventArgs e)
    {
        QueueTextCaretRefresh(resetBlink: true);
        TextFormattingSelectionChanged?.Invoke(this);
    }

    /// <summary>
    /// Content, focus and window activation reset the blink, so the caret is solid right after each
    /// of them. Scroll and layout only reposition the caret and keep the blink phase. Deactivation
    /// hides the caret at once instead of queuing a refresh.
    /// </summary>
    private void TextCaretContentChanged(object sender, TextChangedEventArgs e) => QueueTextCaretRefresh(resetBlink: true);
    private void TextCaretGotFocus(object sender, KeyboardFocusChangedEventArgs e) => QueueTextCaretRefresh(resetBlink: true);
    private void TextCaretScrolled(object sender, ScrollChangedEventArgs e) => QueueTextCaretRefresh(false);
    private void TextCaretLayoutUpdated(object? sender, EventArgs e) => QueueTextCaretRefresh(false);
    private void TextCaretWindowActivated(object? sender, EventArgs e) => QueueTextCaretRefresh(resetBlink: true);
    private void TextCaretWindowDeactivated(object? sender, EventArgs e) => HideTextCaretPresentation();
    /// <summary>
    /// The overlay shows only when the item is selected and being edited, and handles are not
    /// suppressed. Crop editing must be off, the text context menu closed and the item visible.
    /// Keyboard focus must be inside the tracked editor, and the owner window must be active; a
    /// missing window passes this check. A non-empty selection returns false, and so does any
    /// editor that is neither a TextBox nor a RichTextBox.
    /// </summary>
    private bool CanShowTextCaret()
    {
        if (!_editingText || !_selected || _suppressHandles || _cropEditing || _textContextMenuOpen
            || !IsVisible
            || TextEditor is not { IsKeyboardFocusWithin: true } editor
            || !ReferenceEquals(editor, _caretTrackingEditor)
            || _caretOwnerWindow is { IsActive: false }) return false;
        if (editor is TextBox plain) return plain.SelectionLength == 0;
        if (editor is RichTextBox rich) return rich.Selection.IsEmpty;
        return false;
    }

    /// <summary>
    /// Stops blinking and removes the overlay, then decides what the native caret shows. The saved
    /// brush comes back while the item is selected without suppressed handles or crop editing;
    /// otherwise the brush is transparent and no caret appears.
    /// </summary>
    private void HideTextCaretPresentation()
    {
        _caretBlinkTimer?.Stop();
        _textCaretVisual.Hide();
        _caretOverlayActive = false;
        if (_caretTrackingEditor is not null)
            _caretTrackingEditor.CaretBrush = _selected && !_suppressHandles && !_cropEditing
                ? _nativeCaretBrush ?? Brushes.Black : Brushes.Transparent;
    }

    /// <summary>
    /// Merges a burst of events into one dispatcher callback. The reset flag is ORed in even when a
    /// refresh is already queued, so a reset asked for by any event in the burst survives. Loaded
    /// priority runs after pending render-priority work. Nothing is queued when no editor is
    /// tracked or once dispatcher shutdown has begun.
    /// </summary>
    private void QueueTextCaretRefresh(bool resetBlink)
    {
        if (_caretTrackingEditor is null) return;
        _caretResetBlink |= resetBlink;
        if (_caretRefreshQueued || Dispatcher.HasShutdownStarted) return;
        _caretRefreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _caretRefreshQueued = false;
            RefreshTextCaretPresentation();
        });
    }

    private void RefreshTextCaretPresentation()
    {
        // Re-entrant calls made while an update is in progress are dropped.
        if (_updatingTextCaret) return;
        if (!CanShowTextCaret())
        {
            HideTextCaretPresentation();
            return;
        }
        TextBoxBase editor = _caretTrackingEditor!;
        // Text surgery and same-scroll native refreshes make WPF's caret look
        // stale until the next layout turn. Re-enter like a normal layout pass;
        // the layout event immediately shows the refreshed local transform.
        if (_sizingText || _handlingTextChange || !editor.IsMeasureValid || !editor.IsArrangeValid)
            return;
        _updatingTextCaret = true;
        try
        {
            // The custom layout's rectangle is used first; it is Empty whenever the frame is not
            // using the custom layout.
            Rect nativeLocalBounds = CustomTextCaretRectangle();
            if (nativeLocalBounds.IsEmpty)
            {
                // Without the custom layout, use the native editor's own caret metrics.
                nativeLocalBounds = editor switch
                {
                    TextBox plain => plain.GetRectFromCharacterIndex(plain.CaretIndex, false),
                    RichTextBox rich when rich.CaretPosition.HasValidLayout =>
                        rich.CaretPosition.GetCharacterRect(rich.CaretPosition.LogicalDirection),
                    _ => Rect.Empty
                };
            }
            // Rejects rectangles that cannot be drawn: Empty, a non-finite X, Y or height, or a
            // height of zero or less.
            if (nativeLocalBounds.IsEmpty || !double.IsFinite(nativeLocalBounds.X)
                || !double.IsFinite(nativeLocalBounds.Y) || !double.IsFinite(nativeLocalBounds.Height)
                || nativeLocalBounds.Height <= 0)
            {
                HideTextCaretPresentation();
                return;
            }
            // The caret and the editor's visible area are both mapped into root-panel coordinates,
            // so the overlay, a root child, can be placed directly. TransformToVisual throws
            // InvalidOperationException when the two visuals share no common ancestor, and the
            // catch turns that into a hidden caret.
            GeneralTransform localToRoot = editor.TransformToVisual(_root);
            Rect native = localToRoot.TransformBounds(nativeLocalBounds);
            Rect viewport = localToRoot.TransformBounds(
                new Rect(0, 0, editor.ActualWidth, editor.ActualHeight));
            double pixelsPerDip = PixelsPerLocalTextDip();
            // Convert SystemParameters.CaretWidth (physical pixels) into the
            // custom visual's local DIP space; do not divide it by root DPI.
            double thickness = Math.Max(2, SystemParameters.CaretWidth) / pixelsPerDip;
            // For example, a CaretWidth of 1 becomes Max(2, 1) = 2 pixels; at 1.5 pixels per local
            // DIP the bar is 2 / 1.5 ≈ 1.33 DIPs wide, which is two physical pixels.
            Rect bounds = VisibleTextCaretBounds(native, viewport, thickness);
            if (bounds.IsEmpty)
            {
                HideTextCaretPresentation();
                return;
            }
            // The native brush is set transparent on every refresh, so the native caret stays
            // hidden under the overlay. The blink restarts only when the overlay first appears or
            // an event asked for a reset, so a plain reposition keeps the current phase.
            bool startingOverlay = !_caretOverlayActive;
            _caretOverlayActive = true;
            editor.CaretBrush = Brushes.Transparent;
            if (startingOverlay || _caretResetBlink)
            {
                _caretResetBlink = false;
                _caretBlinkOn = true;
                RestartTextCaretBlink();
            }
            // 1 / pixelsPerDip is one physical pixel expressed in local DIPs.
            _textCaretVisual.Update(bounds, 1 / pixelsPerDip, _caretBlinkOn);
        }
        catch (InvalidOperationException)
        {
            HideTextCaretPresentation();
        }
        finally { _updatingTextCaret = false; }
    }

    private double PixelsPerLocalTextDip()
    {
        // Convert through actual monitor coordinates instead of trusting the
        // root DPI. Layout transforms, screen scale and mixed-DPI windows can
        // disagree; mapping one design DIP to physical screen pixels is exact.
        if (PresentationSource.FromVisual(this) is not null)
        {
            // Maps the local unit vectors to screen pixels. The cross product divided by the y
            // length is the x scale perpendicular to y, which still holds under rotation or skew.
            // For example, at 150% with no transform, xAxis = (1.5, 0) and yAxis = (0, 1.5); the
            // cross product is 2.25, and dividing by 1.5 gives 1.5.
            Point origin = PointToScreen(new Point(0, 0));
            System.Windows.Vector xAxis = PointToScreen(new Point(1, 0)) - origin;
            System.Windows.Vector yAxis = PointToScreen(new Point(0, 1)) - origin;
            double xScale = yAxis.Length > 0
                ? Math.Abs(System.Windows.Vector.CrossProduct(xAxis, yAxis)) / yAxis.Length : 0;
            if (double.IsFinite(xScale) && xScale > .0001) return xScale;
        }
        // Used when there is no presentation source, or when the mapped scale is not finite or is
        // near zero. The 0.01 floor keeps the later division finite.
        return Math.Max(.01, VisualTreeHelper.GetDpi(this).DpiScaleX);
    }

    /// <summary>
    /// Clips the caret vertically to the viewport and centres a bar of the given thickness on the
    /// caret's X, clamped inside the viewport. Capping the width at the viewport width keeps
    /// Clamp's minimum from exceeding its maximum. For example, take a viewport 0..100 by 0..50, a
    /// caret at X = 99.5 from Y = 40 to 60 and a thickness of 2. Top is 40, bottom is 50, and X =
    /// Clamp(98.5, 0, 98) = 98. A caret wholly outside the viewport vertically returns Empty.
    /// </summary>
    private static Rect VisibleTextCaretBounds(Rect native, Rect viewport, double thickness)
    {
        if (native.IsEmpty || viewport.IsEmpty || viewport.Width <= 0 || viewport.Height <= 0
            || !double.IsFinite(native.X) || !double.IsFinite(native.Y) || !double.IsFinite(native.Height)
            || !double.IsFinite(thickness) || thickness <= 0)
            return Rect.Empty;
        double top = Math.Max(viewport.Top, native.Top);
        double bottom = Math.Min(viewport.Bottom, native.Bottom);
        if (bottom <= top) return Rect.Empty;
        double width = Math.Min(thickness, viewport.Width);
        return new Rect(Math.Clamp(native.X - width / 2,
            viewport.Left, viewport.Right - width), top, width, bottom - top);
    }
    /// <summary>
    /// Takes the blink time in milliseconds. uint.MaxValue returns with the timer stopped, so the
    /// caret stays in its current state, and zero falls back to 530 ms. The timer is created once
    /// and reused. Each tick checks CanShowTextCaret again, so a caret that should no longer show
    /// is hidden rather than toggled.
    /// </summary>
    private void RestartTextCaretBlink()
    {
        _caretBlinkTimer?.Stop();
        uint raw = GetCaretBlinkTime();
        if (raw == uint.MaxValue) return;
        if (raw == 0) raw = 530;
        if (_caretBlinkTimer is null)
        {
            _caretBlinkTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
            _caretBlinkTimer.Tick += (_, _) =>
            {
                if (!CanShowTextCaret()) { HideTextCaretPresentation(); return; }
                _caretBlinkOn = !_caretBlinkOn;
                _textCaretVisual.SetBlink(_caretBlinkOn);
            };
        }
        _caretBlinkTimer.Interval = TimeSpan.FromMilliseconds(raw);
        _caretBlinkTimer.Start();
    }

    /// <summary>
    /// Depth-first search for the first element whose runtime type name is TextBoxView, matched by
    /// name rather than by type. Returns null when no such element is in the tree.
    /// </summary>
    private static FrameworkElement? FindNativePlainTextView(DependencyObject element)
    {
        if (element is FrameworkElement { } view && view.GetType().Name == "TextBoxView") return view;
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(element); i < n; i++)
            if (FindNativePlainTextView(VisualTreeHelper.GetChild(element, i)) is { } found) return found;
        return null;
    }
    /// <summary>
    /// Setting the provider reruns the wrap layout at once, since the page items that may form wrap
    /// obstacles can differ.
    /// </summary>
    public Func<IReadOnlyList<DesignObjectModel>>? PageItemsProvider
    {
        get => _pageItemsProvider;
        set
        {
            _pageItemsProvider = value;
            RefreshTextWrapLayout();
        }
    }
    /// <summary>
    /// True when this is a text frame and an obstacle from the page items overlaps the frame's
    /// rectangle at 0,0, sized from millimetres in DIPs. It is worked out again on each read, so
    /// the provider is invoked every time.
    /// </summary>
    private bool HasPageTextWrap => Model.Type == DesignObjectType.Text && TextWrapGeometry.Obstacles(Model, PageItemsProvider?.Invoke()).Any(o => o.Bounds.IntersectsWith(new Rect(0, 0, Units.MmToDip(Model.WidthMm), Units.MmToDip(Model.HeightMm))));
    /// <summary>
    /// True only on the change into wrapping: there was no wrap at the last RefreshTextWrapLayout
    /// and there is one now.
    /// </summary>
    internal bool HasNewPageTextWrap => !_hadPageTextWrap && HasPageTextWrap;

    /// <summary>
    /// Null means the content supports the custom layout. A rich document that passes the support
    /// check can still return a font compatibility warning. Because UsesCustomTextLayout requires
    /// null, that warning alone also turns the custom layout off.
    /// </summary>
    public string? CustomTextLayoutUnsupportedReason
    {
        get
        {
            bool simple = _richTextBox is null
                ? TrackedTextPresenter.SupportsPlainText(Model.Text)
                : TrackedTextPresenter.SupportsDocument(_richTextBox.Document);
            if (simple && _richTextBox is not null)
                return SourceKerningStorage.FontCompatibilityWarning(_richTextBox.Document);
            return simple ? null :
                "Rich-text tables, RTL lists, embedded objects, inline baseline or direction overrides, sections with block geometry, rich backgrounds/highlights, paragraph borders or padding, tabbed text, Unicode line separators and source lines over 9,600 UTF-16 characters retain their original native layout. Letter spacing, artwork wrap, Text Effects and imported line advances/kerning/complete-line fitting are unavailable for these frames.";
        }
    }
    /// <summary>
    /// Any one of these features asks for the custom layout. Whether it is actually used also needs
    /// a presenter and supported content.
    /// </summary>
    private bool RequestsCustomTextLayout =>
        Model.WordArtEffects?.HasPaint == true
        || Model.TextLayoutOrigin is { Mode: not TextLayoutOriginMode.None }
        || Math.Abs(Model.LetterSpacingPt) >= .0001
        || Model.RichTextDecorations?.Any(RichTextDecorationSpanModel.NeedsPageCoordinates) == true
        || Model.RichTextParagraphMetrics?.Any(RichTextParagraphMetricModel.NeedsPageCoordinates) == true
        || Model.RichTextDecorations?.Any(r => r.HasStrikethrough) == true
        || Model.RichTextCompleteLineFit == true
        || HasPageTextWrap;
    private bool UsesCustomTextLayout => _trackedTextPresenter is not null && RequestsCustomTextLayout
        && CustomTextLayoutUnsupportedReason is null;
    /// <summary>
    /// Gives the unsupported reason only for frames that ask for custom features; other frames get
    /// null.
    /// </summary>
    public string? TextLayoutCompatibilityWarning => RequestsCustomTextLayout ? CustomTextLayoutUnsupportedReason : null;

    /// <summary>
    /// NativeAligned origins lay out from the top, whatever alignment the model stores.
    /// </summary>
    public string EffectiveTextVerticalAlignment
        => Model.TextLayoutOrigin?.Mode == TextLayoutOriginMode.NativeAligned ? "Top" : Model.TextVerticalAlignment;

    public void AdoptExplicitTextVerticalAlignment()
    {
        // Read-only and locked items keep their origin.
        if (!CanEdit || Model.Locked) return;
        // An explicit alignment turns a native-aligned origin into the shared origin.
        if (Model.TextLayoutOrigin?.Mode == TextLayoutOriginMode.NativeAligned)
            Model.TextLayoutOrigin.Mode = TextLayoutOriginMode.Shared;
    }

    /// <summary>
    /// Records an origin only when none is active and the content supports the custom layout;
    /// locked frames qualify only with includeLockedRichFrame. For rich text the origin is also
    /// applied to the editor's document. Returns false when nothing was captured, including when an
    /// origin already exists.
    /// </summary>
    public bool CaptureTextLayoutOrigin(bool includeLockedRichFrame = false)
    {
        if (!CanEdit || Model.Locked && !includeLockedRichFrame || CustomTextLayoutUnsupportedReason is not null) return false;
        var origin = CreateTextLayoutOrigin();
        if (origin is null) return false;
        Model.TextLayoutOrigin = origin;
        if (_richTextBox is not null) TextLayoutOriginStorage.Apply(_richTextBox.Document, origin);
        return true;
    }

    // Never refresh an authored origin from synthesized WPF geometry.
    internal TextLayoutOriginModel? GetTextLayoutOriginForAuthorizedCommit()
    {
        // Unsupported content yields null. An active existing origin is returned through Clone;
        // otherwise a new origin is built.
        if (CustomTextLayoutUnsupportedReason is not null) return null;
        var existing = Model.TextLayoutOrigin;
        return existing is null || existing.Mode == TextLayoutOriginMode.None
            ? CreateTextLayoutOrigin() : existing.Clone();
    }

    private TextLayoutOriginModel? CreateTextLayoutOrigin()
    {
        var existing = Model.TextLayoutOrigin;
        // Returns null when an active origin exists, so a capture never replaces one.
        if (existing is not null && existing.Mode != TextLayoutOriginMode.None) return null;
        // Rich text takes its origin from the document's page padding; plain
        // text from the native text view's margin.
        if (_richTextBox is { Opacity: > 0 } richText && _trackedTextPresenter?.Visibility != Visibility.Visible
            && !string.IsNullOrWhiteSpace(Model.RichTextRtfBase64))
        {
            _richTextBox.ApplyTemplate();
            return TextLayoutOriginStorage.FromPadding(_richTextBox.Document.PagePadding, TextLayoutOriginMode.NativeAligned);
        }
        if (_textBox is not null)
        {
            // ApplyTemplate is called so the template's elements exist before the visual tree is
            // searched.
            _textBox.ApplyTemplate();
            if (FindNativePlainTextView(_textBox) is { } nativeView)
                return TextLayoutOriginStorage.FromPadding(nativeView.Margin, TextLayoutOriginMode.Shared);
        }
        // Fallback when neither editor supplies padding: a recorded page padding that is finite
        // and non-negative, capped at 100 mm, otherwise 0, used on all four sides. For example, a
        // recorded 250 gives 100 per side, and NaN or -3 gives 0.
        double guide = Model.RichTextPagePaddingMm is double recordedPadding
            && double.IsFinite(recordedPadding) && recordedPadding >= 0
            ? Math.Min(recordedPadding, RichTextParagraphMetricStorage.MaximumPagePaddingMm) : 0;
        return new TextLayoutOriginModel { Mode = TextLayoutOriginMode.Shared,
            PageLeftMm = guide, PageTopMm = guide, PageRightMm = guide, PageBottomMm = guide };
    }

    /// <summary>
    /// The order matters. The origin is captured before any rebuild, and the wrap flag is updated
    /// only after it. The presenter, caret and overflow check are refreshed last, against the final
    /// editor.
    /// </summary>
    public void RefreshTextWrapLayout(bool fitToContent = false, bool captureOriginForAuthorizedEdit = false)
    {
        if (Model.Type != DesignObjectType.Text) return;
        bool wrapped = HasPageTextWrap;
        // Only explicit edits capture the layout origin when a wrap first applies.
        if (captureOriginForAuthorizedEdit && wrapped && !_hadPageTextWrap)
            CaptureTextLayoutOrigin(includeLockedRichFrame: true);
        // A plain-text frame moving into a wrap is rebuilt with the rich-text
        // editor, keeping an active edit and its selection.
        if (wrapped && _richTextBox is null && CustomTextLayoutUnsupportedReason is null)
        {
            // Selection offsets are read from the plain editor before the rebuild replaces it,
            // then restored by plain-text offset in the new rich document. For example, selecting
            // "lo" in "Hello" gives start 3 and length 2, restored as offsets 3 to 5. The edit is
            // ended, or the content synchronized, before RefreshFromModel rebuilds the editors.
            bool suspended = _editingText;
            int start = _textBox?.SelectionStart ?? 0, length = _textBox?.SelectionLength ?? 0;
            if (suspended) EndTextEdit(); else SynchronizeTextContent();
            RefreshFromModel(preserveEditingState: false);
            if (suspended && CanEdit && _richTextBox is { } rich)
            {
                BeginTextEdit();
                rich.Selection.Select(PointerAtPlainOffset(rich.Document, start), PointerAtPlainOffset(rich.Document, start + length));
            }
        }
        _hadPageTextWrap = wrapped;
        _trackedTextPresenter?.InvalidateTracking();
        UpdateTrackedTextPresentation();
        // Fitting happens only when asked for, and only for editable items.
        if (fitToContent) { if (CanEdit) FitTextToContent(); }
        QueueTextCaretRefresh(false);
        QueueFixedFrameOverflowCheck();
    }

    // These are deliberately intercepted before WPF's RichTextBox adorner and
    // editing commands.
    private void AttachCustomTextInput(RichTextBox rich)
    {
        rich.PreviewMouseLeftButtonDown += CustomTextMouseDown;
        rich.PreviewMouseMove += CustomTextMouseMove;
        rich.PreviewMouseLeftButtonUp += CustomTextMouseUp;
        rich.PreviewKeyDown += CustomTextKeyDown;
        // With no modifiers, the wheel scrolls the custom presenter by notches times the system
        // line count times the font size in DIPs. For example, one notch down (Delta -120) with 3
        // lines gives 1 × 3 × the font's DIP size.
        rich.PreviewMouseWheel += (_, e) =>
        {
            if (!_editingText || !UsesCustomTextLayout || Keyboard.Modifiers != ModifierKeys.None) return;
            _trackedTextPresenter?.ScrollEditor(-e.Delta / 120.0
                * Math.Max(1, SystemParameters.WheelScrollLines) * Units.PtToDip(Model.FontSizePt));
            QueueTextCaretRefresh(false);
            e.Handled = true;
        };
        // Selection changes redraw the presenter and reset the blink; text changes only invalidate
        // its tracking.
        rich.SelectionChanged += (_, _) =>
        {
            if (!UsesCustomTextLayout) return;
            _trackedTextPresenter?.InvalidateVisual();
            QueueTextCaretRefresh(resetBlink: true);
        };
        rich.TextChanged += (_, _) => _trackedTextPresenter?.InvalidateTracking();
    }

    /// <summary>
    /// Handles clicks in custom layout frames by hit-testing the presenter. A plain click sets a
    /// new anchor. Shift keeps the current anchor, or takes the selection start when there is none
    /// or the selection is empty. A double click widens the selection to the run of non-whitespace
    /// around the point. A click that hits no text position is left to normal handling.
    /// </summary>
    private void CustomTextMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanEdit || !_editingText || !UsesCustomTextLayout || _richTextBox is not { } rich
            || _trackedTextPresenter is not { } presenter) return;
        var point = e.GetPosition(presenter);
        var position = presenter.HitTestTextPosition(point);
        if (position is null) return;
        rich.Focus();
        bool extending = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (extending)
        {
            if (_customSelectionAnchor is null || rich.Selection.IsEmpty) _customSelectionAnchor = rich.Selection.Start;
        }
        else
        {
            _customSelectionAnchor = position;
        }
        rich.Selection.Select(_customSelectionAnchor, position);
        // An empty selection also moves the caret there explicitly.
        if (_customSelectionAnchor.CompareTo(position) == 0) rich.CaretPosition = position;
        // Steps one insertion position at a time in each direction while the next step is not
        // whitespace. For example, double-clicking on the "a" in "foo bar" selects "bar".
        if (e.ClickCount >= 2)
        {
            var start = position;
            var end = position;
            while (start.GetNextInsertionPosition(LogicalDirection.Backward) is { } previous
                   && !string.IsNullOrWhiteSpace(new TextRange(previous, start).Text)) start = previous;
            while (end.GetNextInsertionPosition(LogicalDirection.Forward) is { } next
                   && !string.IsNullOrWhiteSpace(new TextRange(end, next).Text)) end = next;
            rich.Selection.Select(start, end);
            _customSelectionAnchor = start;
        }
        // The point is kept in this item's coordinates for the drag threshold. Capture keeps move
        // and up events coming during a drag; if capture fails, selecting is turned off so moves
        // are ignored.
        _customTextMouseDownPoint = e.GetPosition(this);
        _customTextDragStarted = false;
        _customTextSelecting = true;
        if (!rich.CaptureMouse()) _customTextSelecting = false;
        e.Handled = true;
    }

    /// <summary>
    /// Moves within the system drag distance on both axes are swallowed, so a slightly jittery
    /// click keeps the caret where it was placed. Once a move goes past that distance, each move
    /// selects from the anchor to the hit position. For example, with minimum distances of 4, a
    /// move of 3 right and 2 down is swallowed, while 5 right starts the drag.
    /// </summary>
    private void CustomTextMouseMove(object sender, MouseEventArgs e)
    {
        if (!_customTextSelecting || e.LeftButton != MouseButtonState.Pressed || !UsesCustomTextLayout
            || _richTextBox is not { } rich || _trackedTextPresenter is not { } presenter) return;
        if (!_customTextDragStarted)
        {
            var point = e.GetPosition(this);
            if (Math.Abs(point.X - _customTextMouseDownPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(point.Y - _customTextMouseDownPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                e.Handled = true;
                return;
            }
            _customTextDragStarted = true;
        }
        var position = presenter.HitTestTextPosition(e.GetPosition(presenter));
        if (position is not null && _customSelectionAnchor is not null)
            rich.Selection.Select(_customSelectionAnchor, position);
        e.Handled = true;
    }

    private void CustomTextMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ends the drag and releases the capture taken on mouse down.
        if (!_customTextSelecting) return;
        _customTextSelecting = false;
        _customTextDragStarted = false;
        if (_richTextBox?.IsMouseCaptured == true) _richTextBox.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Redirects only Up, Down, Home and End without Control, using the presenter's line geometry.
    /// Other keys, and positions the presenter cannot give, are left to the editor. Shift extends
    /// from the anchor, starting from the caret when none is set or the selection is empty. Without
    /// Shift, the caret collapses to the new position, which becomes the anchor.
    /// </summary>
    private void CustomTextKeyDown(object sender, KeyEventArgs e)
    {
        if (!CanEdit || !_editingText || !UsesCustomTextLayout || _richTextBox is not { } rich
            || _trackedTextPresenter is not { } presenter || (Keyboard.Modifiers & ModifierKeys.Control) != 0) return;
        TextPointer? next = e.Key switch
        {
            Key.Up => presenter.VerticalPosition(rich.CaretPosition, -1),
            Key.Down => presenter.VerticalPosition(rich.CaretPosition, 1),
            Key.Home => presenter.LineEdge(rich.CaretPosition, after: false),
            Key.End => presenter.LineEdge(rich.CaretPosition, after: true),
            _ => null
        };
        if (next is null) return;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            if (_customSelectionAnchor is null || rich.Selection.IsEmpty) _customSelectionAnchor = rich.CaretPosition;
            rich.Selection.Select(_customSelectionAnchor, next);
        }
        else
        {
            _customSelectionAnchor = next;
            rich.Selection.Select(next, next);
            rich.CaretPosition = next;
        }
        e.Handled = true;
    }

    /// <summary>
    /// When an event asked for a blink reset, scrolls the presenter so the caret is in view before
    /// measuring it, so the rectangle matches the scrolled position. Empty tells the caller to use
    /// the native caret metrics.
    /// </summary>
    private Rect CustomTextCaretRectangle()
    {
        if (!UsesCustomTextLayout || _richTextBox is not { } rich || _trackedTextPresenter is not { } presenter)
            return Rect.Empty;
        if (_caretResetBlink) presenter.EnsureCaretVisible(rich.CaretPosition);
        return presenter.CaretRectangle(rich.CaretPosition);
    }
}
