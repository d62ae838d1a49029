/*
 * Gives a designer canvas item its text-frame behaviour: warning badges, frame sizing modes and
 * the text editor. The badges are built once and only shown while the item is selected and not
 * cropping or hiding its handles. BuildTextContent picks either a plain TextBox or a
 * LayoutOriginRichTextBox from the stored model. If stored RTF cannot be decoded, or carries a
 * stale tail beyond Model.Text, it clears every rich-text cache and rebuilds the editor from plain
 * text. For rich text, a Grid stacks the editor under a TrackedTextPresenter, and
 * UpdateTrackedTextPresentation decides which of the two paints the text, while focus,
 * context-menu and right-click handlers decide when an edit ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CaldeVio;

public sealed partial class DesignerItem : ContentControl
{
    /// <summary>
    /// Creates both badges collapsed and adds them to _root at z-index 55, so
    /// UpdateTemplateAdornments only has to toggle visibility; hit testing is off so clicks pass
    /// through a badge to the item beneath.
    /// </summary>
    private void BuildTemplateAdornments()
    {
        _overflowBadge.Child = new TextBlock { Text = "!", FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(5, 1, 5, 1) };
        _overflowBadge.Background = new SolidColorBrush(Color.FromRgb(0xBD, 0x36, 0x2F));
        _overflowBadge.CornerRadius = new CornerRadius(3);
        _overflowBadge.ToolTip = "Text overflows this fixed frame. Enlarge it, shorten the copy, or choose Auto-grow. No text has been deleted.";
        _overflowBadge.HorizontalAlignment = HorizontalAlignment.Right;
        _overflowBadge.VerticalAlignment = VerticalAlignment.Bottom;
        _overflowBadge.IsHitTestVisible = false;
        _placeholderBadge.Child = new TextBlock { Text = "Replace picture…", Foreground = Brushes.White, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6), TextAlignment = TextAlignment.Center };
        _placeholderBadge.Background = new SolidColorBrush(Color.FromArgb(210, 0x23, 0x27, 0x2F));
        _placeholderBadge.CornerRadius = new CornerRadius(3);
        _placeholderBadge.HorizontalAlignment = HorizontalAlignment.Center;
        _placeholderBadge.VerticalAlignment = VerticalAlignment.Center;
        _placeholderBadge.IsHitTestVisible = false;
        // Both badges share the same starting visibility, z-order and parent, so one loop sets
        // them.
        foreach (var badge in new[] { _overflowBadge, _placeholderBadge })
        {
            badge.Visibility = Visibility.Collapsed;
            Panel.SetZIndex(badge, 55);
            _root.Children.Add(badge);
        }
    }

    /// <summary>
    /// Badges appear only when the item is selected, handles are not suppressed and no crop edit is
    /// running. The overflow badge doubles as the load-error marker: with ContentLoadError set, its
    /// tooltip shows that message and it becomes visible for any object type. For example, a
    /// selected image with a load error shows "!" even though it has no text.
    /// </summary>
    private void UpdateTemplateAdornments()
    {
        bool decorate = _selected && !_suppressHandles && !_cropEditing;
        bool loadFault = ContentLoadError != null;
        _overflowBadge.ToolTip = ContentLoadError ?? "Text overflows this fixed frame. Enlarge it, shorten the copy, or choose Auto-grow. No text has been deleted.";
        _overflowBadge.Visibility = decorate && (loadFault || (Model.Type == DesignObjectType.Text && HasTextOverflow))
            ? Visibility.Visible : Visibility.Collapsed;
        _placeholderBadge.Visibility = decorate && Model.Type == DesignObjectType.Image && Model.IsImagePlaceholder ? Visibility.Visible : Visibility.Collapsed;
        // Only text items get their tooltip rewritten here; the overflow message takes priority
        // over the locked suffix.
        if (Model.Type == DesignObjectType.Text)
            base.ToolTip = HasTextOverflow ? Model.DisplayName + " — Text overflows. Enlarge the frame, shorten the text, or choose Auto-grow. The complete text is retained."
                : (Model.Locked ? Model.DisplayName + " · Locked" : Model.DisplayName);
        // Keeps the placeholder caption 2 DIP inside each side of the frame: Width 100 gives 96,
        // while a NaN or infinite Width, or one under 5, gives 1.
        _placeholderBadge.MaxWidth = Math.Max(1, double.IsFinite(Width) ? Width - 4 : 1);
    }

    /// <summary>
    /// Schedules at most one background-priority fit for a selected fixed-frame text item.
    /// _fixedFrameCheckQueued blocks duplicate dispatches while one is pending, and once
    /// _fixedFrameMeasured is true no further check is queued.
    /// </summary>
    private void QueueFixedFrameOverflowCheck()
    {
        if (_fixedFrameMeasured || _fixedFrameCheckQueued || !_selected || _suppressHandles
            || Model.Type != DesignObjectType.Text || Model.TextFrameMode != TextFrameMode.FixedFrame) return;
        _fixedFrameCheckQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The pending flag is cleared before the checks are repeated, because selection,
            // handles or frame mode may have changed between queueing and running; if they no
            // longer hold, a later call may queue again.
            _fixedFrameCheckQueued = false;
            if (!_selected || _suppressHandles || Model.Type != DesignObjectType.Text
                || Model.TextFrameMode != TextFrameMode.FixedFrame) return;
            // Marking the frame as measured before fitting makes any queue request raised during
            // FitTextToContent return early.
            _fixedFrameMeasured = true;
            FitTextToContent();
        }));
    }

    /// <summary>
    /// Ignores non-text items, locked items and values outside the TextFrameMode enum. Any active
    /// edit is ended before the mode changes, and the frame is refitted and its badges refreshed
    /// afterwards.
    /// </summary>
    public void SetTextFrameMode(TextFrameMode mode)
    {
        if (Model.Type != DesignObjectType.Text || Model.Locked || !Enum.IsDefined(mode)) return;
        EndTextEdit();
        Model.TextFrameMode = mode;
        // On the switch to auto-grow, the current height becomes the minimum, converted to
        // millimetres, but only while no positive minimum is stored yet.
        if (mode == TextFrameMode.AutoGrow && Model.TextMinimumHeightMm <= 0)
            Model.TextMinimumHeightMm = Units.DipToMm(Height);
        FitTextToContent();
        UpdateTemplateAdornments();
    }
    public bool IsTextEditing => _editingText || IsTableEditing;
    internal bool IsSelectingTextForEdit => _selectingTextForEdit;
    public bool HasTextOverflow { get; private set; }
    /// <summary>
    /// The plain TextBox wins when one exists, otherwise the rich box is used; this is null before
    /// any editor is built.
    /// </summary>
    private TextBoxBase? TextEditor => (_textBox as TextBoxBase) ?? _richTextBox;
    /// <summary>
    /// A fixed height cap of 5000 mm, converted to DIP.
    /// </summary>
    private static double MaximumTextHeightDip => Units.MmToDip(5000);

    private FrameworkElement BuildTextContent()
    {
        TextBoxBase editor;
        _trackedTextHost = null;
        _trackedTextPresenter = null;
        // Any single condition forces the rich editor: stored RTF, letter spacing of at least
        // 0.0001 pt either way, a decoration span with its own spacing or kerning, word-art paint,
        // page text wrap on text that TrackedTextPresenter accepts, saved paragraph metrics, or a
        // known layout origin mode. For example, a letter spacing of -0.5 pt gives an absolute
        // value of 0.5, which selects rich text.
        bool needsRichText = !string.IsNullOrWhiteSpace(Model.RichTextRtfBase64)
            || Math.Abs(Model.LetterSpacingPt) >= 0.0001
            || Model.RichTextDecorations?.Any(span => span.LetterSpacingPt.HasValue || span.SourceKerning != null) == true
            || (Model.WordArtEffects?.HasPaint == true)
            || ((HasPageTextWrap && TrackedTextPresenter.SupportsPlainText(Model.Text))
                || (Model.RichTextParagraphMetrics?.Count > 0)
                || (Model.TextLayoutOrigin?.Mode is not null and not TextLayoutOriginMode.Unknown));
        if (needsRichText)
        {
            var richTextBox = new LayoutOriginRichTextBox { ModelProvider = () => Model, IsDocumentEnabled = false };
            if (!string.IsNullOrWhiteSpace(Model.RichTextRtfBase64))
            {
                try
                {
                    using var stream = new MemoryStream(Convert.FromBase64String(Model.RichTextRtfBase64!));
                    var range = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
                    range.Load(stream, DataFormats.Rtf);
                    // TextRange.Text ends the last paragraph with CRLF, so one trailing CRLF is
                    // trimmed; line breaks on both sides are then normalised so CRLF, CR and LF
                    // compare equal.
                    var loaded = range.Text; if (loaded.EndsWith("\r\n", StringComparison.Ordinal)) loaded = loaded[..^2];
                    var normalized = loaded.Replace("\r\n", "\n").Replace('\r', '\n');
                    var intended = (Model.Text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
                    // Stale test, traced: with Model.Text "Hello" and RTF text "Hello world", the
                    // RTF starts with "Hello" and the tail " world" contains a non-space, so it is
                    // stale. RTF text "Hello\n" is kept, because its tail is only whitespace. An
                    // empty Model.Text is never judged stale.
                    if (intended.Length > 0 && normalized.Length > intended.Length
                        && normalized.StartsWith(intended, StringComparison.Ordinal)
                        && normalized[intended.Length..].Any(ch => !char.IsWhiteSpace(ch)))
                    {
                        // An RTF cache from a longer previous edit can sit beside newer, shorter
                        // Text. Discard every cache derived from that stale base and rebuild the
                        // presentation from the plain text.
                        ErrorLogger.LogMessage("Discard stale inline rich text",
                            $"RTF hidden-tail mismatch repaired (RTF {normalized.Length} chars; model {intended.Length} chars).");
                        Model.RichTextRtfBase64 = null;
                        Model.RichTextDecorations = null;
                        Model.RichTextParagraphMetrics = null;
                        Model.RichTextPagePaddingMm = null;
                        Model.RichTextCompleteLineFit = null;
                        Model.TextLayoutOrigin = null;
                        // The replacement document is one margin-free paragraph, styled with the
                        // model's base font, size, weight, style, colour and alignment.
                        richTextBox.FontFamily = new FontFamily(Model.FontFamily);
                        richTextBox.FontSize = Units.PtToDip(Model.FontSizePt);
                        richTextBox.FontWeight = Model.Bold ? FontWeights.Bold : FontWeights.Normal;
                        richTextBox.FontStyle = Model.Italic ? FontStyles.Italic : FontStyles.Normal;
                        richTextBox.Foreground = Units.BrushFromHex(Model.TextColor, Brushes.Black);
                        richTextBox.Document.Blocks.Clear();
                        richTextBox.Document.Blocks.Add(new Paragraph(new Run(Model.Text ?? string.Empty))
                        { Margin = new Thickness(0), TextAlignment = ParseTextAlignment(Model.TextAlignment) });
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log("Read inline rich text", ex);
                    ContentLoadError = "Stored rich text could not be decoded. The safe plain-text copy is being used instead.";
                    Model.RichTextRtfBase64 = null;
                    Model.RichTextDecorations = null;
                    Model.RichTextParagraphMetrics = null;
                    Model.RichTextPagePaddingMm = null;
                    Model.RichTextCompleteLineFit = null;
                    Model.TextLayoutOrigin = null;
                    richTextBox.FontFamily = new FontFamily(Model.FontFamily);
                    richTextBox.FontSize = Units.PtToDip(Model.FontSizePt);
                    richTextBox.FontWeight = Model.Bold ? FontWeights.Bold : FontWeights.Normal;
                    richTextBox.FontStyle = Model.Italic ? FontStyles.Italic : FontStyles.Normal;
                    richTextBox.Foreground = Units.BrushFromHex(Model.TextColor, Brushes.Black);
                    richTextBox.Document.Blocks.Clear();
                    richTextBox.Document.Blocks.Add(new Paragraph(new Run(Model.Text ?? string.Empty))
                    { Margin = new Thickness(0), TextAlignment = ParseTextAlignment(Model.TextAlignment) });
                }
            }
            else
            {
                // Without stored RTF, the document is a single paragraph of the plain text in the
                // model's base formatting; a null Model.Text yields an empty run.
                richTextBox.FontFamily = new FontFamily(Model.FontFamily);
                richTextBox.FontSize = Units.PtToDip(Model.FontSizePt);
                richTextBox.FontWeight = Model.Bold ? FontWeights.Bold : FontWeights.Normal;
                richTextBox.FontStyle = Model.Italic ? FontStyles.Italic : FontStyles.Normal;
                richTextBox.Foreground = Units.BrushFromHex(Model.TextColor, Brushes.Black);
                richTextBox.Document.Blocks.Clear();
                richTextBox.Document.Blocks.Add(new Paragraph(new Run(Model.Text ?? string.Empty))
                { Margin = new Thickness(0), TextAlignment = ParseTextAlignment(Model.TextAlignment) });
            }
            // These stored layers go onto whichever document was just built, whether it came from
            // RTF or from plain text: decorations, paragraph metrics, page padding, layout origin,
            // then persisted paragraph settings and list marker typography.
            RichTextDecorationStorage.Apply(richTextBox.Document, Model.RichTextDecorations);
            RichTextParagraphMetricStorage.Apply(richTextBox.Document, Model.RichTextParagraphMetrics);
            RichTextParagraphMetricStorage.ApplyPagePadding(richTextBox.Document, Model.RichTextPagePaddingMm);
            TextLayoutOriginStorage.Apply(richTextBox.Document, Model.TextLayoutOrigin);
            ApplyPersistedParagraphSettings(richTextBox.Document);
            ApplyListMarkerTypography(richTextBox.Document);
            _richTextBox = richTextBox;
            // The freshly built document matches the model, so there are no unsaved rich-text
            // changes yet.
            _richTextDirty = false;
            editor = richTextBox;
        }
        else
        {
            _textBox = new TextBox
            {
                Text = Model.Text ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                FontFamily = new FontFamily(Model.FontFamily),
                FontSize = Units.PtToDip(Model.FontSizePt),
                FontWeight = Model.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = Model.Italic ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = BuildTextDecorations(Model),
                Foreground = Units.BrushFromHex(Model.TextColor, Brushes.Black),
                TextAlignment = ParseTextAlignment(Model.TextAlignment),
                MinLines = 1
            };
            SpellCheck.SetIsEnabled(_textBox, false);
            editor = _textBox;
        }
        editor.Background = Brushes.Transparent;
        editor.ClipToBounds = true;
        editor.BorderThickness = new Thickness(0);
        editor.Padding = TextPadding(Model);
        editor.VerticalContentAlignment = ParseVerticalContentAlignment(Model.TextVerticalAlignment);
        // Every editor is built read-only, not focusable and out of the tab order. Undo keeps up
        // to 100 steps.
        editor.IsReadOnly = true; editor.Focusable = false; editor.IsTabStop = false;
        editor.AcceptsReturn = true; editor.AcceptsTab = true; editor.AutoWordSelection = false;
        editor.IsUndoEnabled = true; editor.UndoLimit = 100;
        editor.IsInactiveSelectionHighlightEnabled = true;
        editor.SelectionBrush = SystemColors.HighlightBrush;
        editor.SelectionOpacity = 0.35;
        // The inactive selection uses the same highlight brush as the active one, so a selection
        // looks unchanged while focus is elsewhere, such as in the context menu.
        editor.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = SystemColors.HighlightBrush;
        editor.Cursor = Cursors.Arrow;
        editor.CaretBrush = Brushes.Black;
        editor.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        SpellCheck.SetIsEnabled(editor, false);
        editor.TextChanged += TextContentChanged;
        editor.PreviewTextInput += BeginTrackedTextInput;
        DataObject.AddCopyingHandler(editor, CopyTextTracking);
        DataObject.AddPastingHandler(editor, PasteTextTracking);
        editor.SizeChanged += (_, _) => QueueLetterSpacingVisualRefresh();
        editor.PreviewMouseRightButtonDown += TextEditorPreviewMouseRightButtonDown;
        // Opening a menu marks it as open and hides the caret. On close, the decision waits for
        // Background priority so focus has settled. The edit ends only if this editor is still
        // current, no menu is open, selection is not being preserved and focus has left the
        // editor; otherwise the caret is refreshed.
        editor.ContextMenuOpening += (_, _) =>
        {
            _textContextMenuOpen = true;
            HideTextCaretPresentation();
        };
        editor.ContextMenuClosing += (_, _) =>
        {
            _textContextMenuOpen = false;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (ReferenceEquals(editor, TextEditor) && !_textContextMenuOpen
                    && !_preserveTextSelectionAcrossFocus && !editor.IsKeyboardFocusWithin)
                    EndTextEdit();
                else QueueTextCaretRefresh(true);
            }));
        };
        // Losing focus ends the edit unless a menu is open or selection is being preserved.
        // ReferenceEquals stops a replaced editor's handler from ending the edit of its successor;
        // such a handler only refreshes the caret.
        editor.LostKeyboardFocus += (_, _) =>
        {
            if (ReferenceEquals(editor, TextEditor) && !_textContextMenuOpen && !_preserveTextSelectionAcrossFocus)
                EndTextEdit();
            else QueueTextCaretRefresh(false);
        };
        if (_richTextBox != null)
        {
            if (_richTextBox is LayoutOriginRichTextBox storedPageEditor) storedPageEditor.RestoreStoredPagePadding();
            // The presenter reads the document, selection and editing state through delegates, so
            // it always sees the current _richTextBox and flags rather than values captured at
            // construction.
            _trackedTextPresenter = new TrackedTextPresenter(
                Model, () => _richTextBox?.Document, () => _pageItemsProvider?.Invoke());
            _trackedTextPresenter.SelectionProvider = () => (_richTextBox?.Selection.Start, _richTextBox?.Selection.End);
            _trackedTextPresenter.EditingProvider = () => _editingText && !_suppressHandles && _selected;
            AttachCustomTextInput(_richTextBox);
            // The host clips its contents unless word-art paint is present, so painted effects can
            // extend past the frame.
            _trackedTextHost = new Grid
            {
                Background = Brushes.Transparent,
                ClipToBounds = Model.WordArtEffects?.HasPaint != true
            };
            // The editor is added first and the presenter second, so the presenter draws on top.
            _trackedTextHost.Children.Add(editor);
            _trackedTextHost.Children.Add(_trackedTextPresenter);
            UpdateTrackedTextPresentation();
            QueueLetterSpacingVisualRefresh();
            return _trackedTextHost;
        }
        // The plain path returns the bare editor, while the rich path returns the host grid.
        return editor;
    }

    /// <summary>
    /// Handles a right-click during an edit, and only on the current editor. With no selection, the
    /// caret moves to the clicked point; an existing selection is left alone so Cut and Copy act on
    /// it. Under custom layout the rich editor is transparent, so the click is hit-tested through
    /// the presenter instead.
    /// </summary>
    private void TextEditorPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_editingText || sender is not TextBoxBase editor || !ReferenceEquals(editor, TextEditor)) return;
        bool hasSelection = editor is TextBox textBox ? textBox.SelectionLength > 0
            : editor is RichTextBox richTextBox && !richTextBox.Selection.IsEmpty;
        if (!hasSelection)
        {
            // A single right-click placement must not normalise a previously selected range.
            var point = e.GetPosition(editor);
            if (editor is TextBox plain)
            {
                // Snapping to text returns the nearest character index; a negative index leaves
                // the caret where it was.
                int index = plain.GetCharacterIndexFromPoint(point, true);
                if (index >= 0) plain.Select(index, 0);
            }
            else if (editor is RichTextBox rich)
            {
                var position = UsesCustomTextLayout && _trackedTextPresenter != null
                    ? _trackedTextPresenter.HitTestTextPosition(e.GetPosition(_trackedTextPresenter))
                    : rich.GetPositionFromPoint(point, true);
                if (position != null) { rich.Selection.Select(position, position); rich.CaretPosition = position; }
            }
        }
        // The flags are set before the menu opens, so the focus loss the popup causes neither ends
        // the edit nor loses the selection.
        _textContextMenuOpen = true;
        _preserveTextSelectionAcrossFocus = true;
        HideTextCaretPresentation();
        var menu = BuildTextEditingContextMenu(editor);
        // The menu is opened by hand at the mouse point, and marking the event handled stops the
        // editor's default right-click handling.
        editor.ContextMenu = menu;
        menu.Closed += (_, _) =>
        {
            _textContextMenuOpen = false;
            _preserveTextSelectionAcrossFocus = false;
            // After closing, the flags are reset and, at Input priority, focus returns to the
            // editor if it is still current and editing, followed by a caret refresh.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (ReferenceEquals(editor, TextEditor) && _editingText)
                {
                    editor.Focus();
                    QueueTextCaretRefresh(true);
                }
            }));
        };
        menu.IsOpen = true;
        e.Handled = true;
    }

    private static ContextMenu BuildTextEditingContextMenu(TextBoxBase editor)
    {
        // Each item routes a standard ApplicationCommands command to the editor through
        // CommandTarget, so the editor's own command handling decides whether the item is enabled.
        // The gesture text is display only.
        MenuItem CommandItem(string header, string gesture, RoutedUICommand command, TextBoxBase target) => new()
        {
            Header = header,
            InputGestureText = gesture,
            Command = command,
            CommandTarget = target,
            Padding = new Thickness(10, 6, 18, 6)
        };
        var menu = new ContextMenu
        {
            MinWidth = 170,
            Placement = PlacementMode.MousePoint,
            PlacementTarget = editor
        };
        menu.Items.Add(CommandItem("Undo", "Ctrl+Z", ApplicationCommands.Undo, editor));
        menu.Items.Add(CommandItem("Redo", "Ctrl+Y", ApplicationCommands.Redo, editor));
        menu.Items.Add(new Separator());
        menu.Items.Add(CommandItem("Cut", "Ctrl+X", ApplicationCommands.Cut, editor));
        menu.Items.Add(CommandItem("Copy", "Ctrl+C", ApplicationCommands.Copy, editor));
        menu.Items.Add(CommandItem("Paste", "Ctrl+V", ApplicationCommands.Paste, editor));
        menu.Items.Add(new Separator());
        menu.Items.Add(CommandItem("Select All", "Ctrl+A", ApplicationCommands.SelectAll, editor));
        return menu;
    }

    /// <summary>
    /// Decides which element paints the text. Without custom layout, the presenter is hidden and
    /// the editor is fully shown. With custom layout, the editor stays visible at opacity 0, and is
    /// hit-testable only while editing so that its selection and caret still work. The presenter is
    /// shown and its tracking invalidated.
    /// </summary>
    private void UpdateTrackedTextPresentation()
    {
        if (_trackedTextPresenter is null || _trackedTextHost is null) return;
        var editor = TextEditor;
        if (editor is null) return;
        bool custom = UsesCustomTextLayout;
        // Editing state is pushed to the presenter before the branch, so both paths keep it
        // current.
        _trackedTextPresenter.IsEditing = _editingText && !_suppressHandles;
        if (!custom)
        {
            // Without custom layout the editor paints the text itself.
            _trackedTextPresenter.Visibility = Visibility.Hidden;
            editor.Visibility = Visibility.Visible;
            editor.Opacity = 1;
            editor.IsHitTestVisible = true;
            return;
        }
        editor.Visibility = Visibility.Visible;
        editor.Opacity = 0;
        editor.IsHitTestVisible = _editingText;
        _trackedTextPresenter.Visibility = Visibility.Visible;
        _trackedTextPresenter.InvalidateTracking();
    }
}
