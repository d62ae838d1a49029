/*
 * Runs the main window's editing commands and its startup. The commands cover saving a design as a
 * template, switching text frame modes, Ctrl shortcuts for the template and backstage views,
 * applying text wrap, and creating or replacing text effects. The commands share the current
 * document, the selection set and the id-to-view map, and most follow the same steps: check
 * RequireEditing, change the models, refresh thumbnails and the inspector, call RecordHistory
 * once, then set the status text. The constructor loads settings and marks the session as not
 * closed cleanly. It then opens a startup project or offers autosave recovery, and starts a
 * 15-second autosave timer and a 5-second printer status timer.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;

namespace CaldeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// The library is created the first time it is needed. The save then works on an independent
    /// copy of the document taken on the UI thread, so the background write doesn't read models the
    /// user may still be editing.
    /// </summary>
    private async void SaveAsTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) { return; }
        if (_printInProgress) { return; }
        if (_templateLibrary is null) { _templateLibrary = new(null, null); }
        // The field is copied into a local so the background lambda keeps this instance even if
        // the field is later reassigned.
        var library = _templateLibrary;
        var dialog = new TemplateDetailsDialog(
            this,
            "Save as template",
            _document.Title == "Untitled" ? "My design" : _document.Title,
            "Other");
        // RequireEditing is checked again after the modal dialog returns, so the template is saved
        // only if editing is still allowed at that moment.
        if (dialog.ShowDialog() != true || !RequireEditing()) { return; }
        var name = dialog.TemplateName;
        var category = dialog.TemplateCategory;
        try
        {
            // Pending editor state is committed first, so text typed into an active editor is part
            // of the snapshot.
            CommitCurrentEditorState();
            var snapshot = TemplateLibraryService.CreateIndependentDocument(_document);
            // The entitlement check is passed as a delegate, not as a value, so its result is read
            // when SaveNew invokes it rather than fixed here.
            await Task.Run(() => library.SaveNew(snapshot, name, category, () => StudioEntitlement.IsEditor));
            // The window may have closed during the await. In that case the status text and
            // gallery are left alone.
            if (_lifetimeCancellation.IsCancellationRequested) { return; }
            StatusText.Text = $"Template ‘{name}’ saved in My templates. The current project has not been renamed or replaced.";
            OpenTemplateGallery("user");
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Save as template", ex);
            // The error is always logged, but the message box appears only while the window's
            // lifetime token has not been cancelled.
            if (!_lifetimeCancellation.IsCancellationRequested)
            { MessageBox.Show(this, ex.Message, "Template not saved", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }

    private void TextFrameMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _updatingUi stops programmatic changes to the combo from applying a mode. Index -1 (no
        // selection) is ignored as well.
        if (_updatingUi || TextFrameModeCombo.SelectedIndex < 0) { return; }
        // Index 1 maps to FixedFrame and every other non-negative index maps to AutoGrow.
        ChangeSelectedTextFrameMode(TextFrameModeCombo.SelectedIndex == 1
            ? TextFrameMode.FixedFrame
            : TextFrameMode.AutoGrow);
    }

    private void ChangeSelectedTextFrameMode(TextFrameMode mode)
    {
        if (!RequireEditing()) { return; }
        var changed = false;
        // Only unlocked text items are affected. The selection is copied with ToList before
        // SetTextFrameMode runs, so the set is not enumerated while items change.
        foreach (var text in _selected.Where(i => i.Model.Type == DesignObjectType.Text && !i.Model.Locked).ToList())
        {
            if (text.Model.TextFrameMode == mode) { continue; }
            text.SetTextFrameMode(mode);
            changed = true;
        }
        // When every eligible frame already had the requested mode (or nothing was eligible),
        // nothing is refreshed and no undo step is recorded.
        if (!changed) { return; }
        InvalidateCurrentThumbnail();
        UpdateInspector();
        RecordHistory();
        StatusText.Text = mode == TextFrameMode.FixedFrame
            ? "Fixed frame selected. Overflow is flagged; font size and text are never silently reduced."
            : "Auto-grow selected. The frame expands vertically while you type.";
    }

    private void HandleTemplateBackstageShortcut(KeyEventArgs e)
    {
        // Only Ctrl combinations are handled. Other keys pass through untouched.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) { return; }
        var focused = FindVisualAncestor<TextBoxBase>(Keyboard.FocusedElement as DependencyObject);
        // While an editable text box has focus, the shortcuts are left to that box. A read-only
        // box doesn't block them.
        if (focused is { IsReadOnly: false }) { return; }
        switch (e.Key)
        {
            case Key.N: OpenTemplateGallery(null); break;
            case Key.O: BackstageOpen_Click(this, new RoutedEventArgs()); break;
            // This guarded case must come before the plain Key.S case, because the first matching
            // case wins: Ctrl+Shift+S runs Save As and Ctrl+S runs Save.
            case Key.S when (Keyboard.Modifiers & ModifierKeys.Shift) != 0:
                SaveAs_Click(this, new RoutedEventArgs()); break;
            case Key.S: Save_Click(this, new RoutedEventArgs()); break;
            case Key.P: OpenPrintPage_Click(this, new RoutedEventArgs()); break;
            // Unhandled keys return before e.Handled is set, so other handlers still see them.
            default: return;
        }
        e.Handled = true;
    }

    private void TextWrap_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) { return; }
        // Text frames and lines can't carry a wrap setting here. Only unlocked pictures, shapes
        // and groups qualify.
        var selectedModels = _selected.Where(v => !v.Model.Locked && v.Model.Type != DesignObjectType.Text
            && v.Model.Type != DesignObjectType.Line).ToList();
        if (selectedModels.Count == 0)
        {
            StatusText.Text = "Select an unlocked picture, shape or group to set text wrap.";
            return;
        }
        // The dialog opens with the first selected item's current settings, and its result is then
        // applied to every qualifying selected item.
        var dialog = new TextWrapDialog(this, selectedModels[0].Model);
        if (dialog.ShowDialog() != true || !RequireEditing()) { return; }
        // If every selected item already matches the dialog's mode, side and four gaps (left, top,
        // right, bottom), nothing changes and no undo step is recorded.
        if (!selectedModels.Any(v => v.Model.TextWrapMode != dialog.Mode
            || v.Model.TextWrapSide != dialog.Side
            || v.Model.TextWrapGapLeftMm != dialog.Gaps[0]
            || v.Model.TextWrapGapTopMm != dialog.Gaps[1]
            || v.Model.TextWrapGapRightMm != dialog.Gaps[2]
            || v.Model.TextWrapGapBottomMm != dialog.Gaps[3])) { return; }

        // candidates is a trial copy of the wrap items with the new settings applied only to the
        // selected ids. Each text frame can then be tested against both the old and the new wrap
        // model before any live model is touched.
        var previousModels = CurrentWrapItems();
        var candidates = previousModels.Select(m => m.CreateSnapshot()).ToList();
        var selectedIds = selectedModels.Select(v => v.Model.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var model in candidates.Where(m => selectedIds.Contains(m.Id)))
        {
            model.TextWrapMode = dialog.Mode;
            model.TextWrapSide = dialog.Side;
            model.TextWrapGapLeftMm = dialog.Gaps[0];
            model.TextWrapGapTopMm = dialog.Gaps[1];
            model.TextWrapGapRightMm = dialog.Gaps[2];
            model.TextWrapGapBottomMm = dialog.Gaps[3];
        }
        var refreshedTexts = new List<DesignerItem>();
        var masterForEditing = _document.MasterPages.FirstOrDefault(m => m.Id == CurrentPage.MasterPageId);
        var masterOrigins = new Dictionary<string, TextLayoutOriginModel>(StringComparer.Ordinal);
        var masterTexts = new List<DesignerItem>();
        foreach (var text in DesignCanvas.Children.OfType<DesignerItem>().Where(v => v.Model.Type == DesignObjectType.Text))
        {
            // The frame rectangle starts at 0,0 and uses the text's size converted from
            // millimetres to DIPs. It is tested against the obstacle bounds that TextWrapGeometry
            // returns for that text.
            var frame = new Rect(0, 0, Units.MmToDip(text.Model.WidthMm), Units.MmToDip(text.Model.HeightMm));
            bool intersectsAfterChange = TextWrapGeometry.Obstacles(text.Model, candidates)
                .Any(o => o.Bounds.IntersectsWith(frame));
            // If the new wrap model would overlap a text frame that reports a custom-layout
            // reason, the whole command stops here, before any model changes, and shows that
            // reason.
            if (intersectsAfterChange && text.CustomTextLayoutUnsupportedReason is { } customTextLock)
            {
                // Reject a change that would create a wrap collision with this text frame.
                StatusText.Text = customTextLock;
                return;
            }
            // A frame needs reflow if an obstacle overlaps it under either the new or the old wrap
            // model. Frames clear of obstacles in both are skipped.
            bool needsReflow = intersectsAfterChange
                || TextWrapGeometry.Obstacles(text.Model, previousModels)
                    .Any(o => o.Bounds.IntersectsWith(frame));
            if (!needsReflow) { continue; }
            // A view counts as the live owner only when the map entry for its id is this exact
            // object. Any other text on the canvas is treated as master content when the current
            // page's master page holds a text item with that id.
            if (_itemViews.TryGetValue(text.Model.Id, out var liveView) && ReferenceEquals(liveView, text))
            {
                refreshedTexts.Add(text);
            }
            else if (masterForEditing?.Items.Any(m => m.Id == text.Model.Id && m.Type == DesignObjectType.Text) == true
                && text.GetTextLayoutOriginForAuthorizedCommit() is { } origin)
            {
                masterOrigins[text.Model.Id] = origin;
                masterTexts.Add(text);
            }
        }
        // Capture reflow origins before mutating the wrap model. If a master text
        // must be stored as page-local, the Undo snapshot below contains this cache
        // and both restore together.
        foreach (var text in refreshedTexts) { text.CaptureTextLayoutOrigin(true); }
        if (masterOrigins.Count > 0)
        {
            // The per-page master origin cache is created on first use with ordinal keys, matching
            // the id comparisons used elsewhere in this method.
            CurrentPage.MasterTextLayoutOrigins ??=
                    new Dictionary<string, TextLayoutOriginModel>(StringComparer.Ordinal);

            foreach (var (id, origin) in masterOrigins)
            {
                // The page cache and the text model each receive their own Clone, so the two never
                // share one origin object.
                CurrentPage.MasterTextLayoutOrigins[id] = origin.Clone();
            }

            foreach (var text in masterTexts)
            {
                text.Model.TextLayoutOrigin = masterOrigins[text.Model.Id].Clone();
            }
        }

        // Apply the wrap model only after the checks and master-origin capture above.
        foreach (var view in selectedModels)
        {
            view.Model.TextWrapMode = dialog.Mode;
            view.Model.TextWrapSide = dialog.Side;
            view.Model.TextWrapGapLeftMm = dialog.Gaps[0];
            view.Model.TextWrapGapTopMm = dialog.Gaps[1];
            view.Model.TextWrapGapRightMm = dialog.Gaps[2];
            view.Model.TextWrapGapBottomMm = dialog.Gaps[3];
        }

        // Reflow every text frame on the canvas against the new wrap model.
        foreach (var text in DesignCanvas.Children.OfType<DesignerItem>()
            .Where(v => v.Model.Type == DesignObjectType.Text))
        {
            // Only the view registered in _itemViews for its id is passed as the owner, and only
            // it captures its layout origin for this edit; an in-progress text edit is kept.
            bool liveOwner = _itemViews.TryGetValue(text.Model.Id, out var view)
                && ReferenceEquals(view, text);
            text.RefreshTextWrapLayout(captureOriginForAuthorizedEdit: liveOwner);
        }

        // Every thumbnail is invalidated, not just the current one.
        InvalidateAllThumbnails();
        RefreshPagesList();
        UpdateInspector();
        // History is recorded once, after both the wrap settings and the captured origins have
        // changed, so one Undo step restores both.
        RecordHistory();
        StatusText.Text = "Text wrap applied. Undo restores the previous wrap and text-frame geometry.";
    }

    private void WordArt_Click(object sender, RoutedEventArgs e)
    {
        if (_lifetimeCancellation.IsCancellationRequested || !RequireEditing()) { return; }
        // A text is edited in place only when it is the only selected item and is unlocked. Any
        // other selection creates a new text effect instead.
        var selectedTexts = _selected.Where(v => v.Model.Type == DesignObjectType.Text && !v.Model.Locked).ToList();
        var target = _selected.Count == 1 && selectedTexts.Count == 1 ? selectedTexts[0] : null;
        if (_selected.Count == 1 && _selected.First().Model.Type == DesignObjectType.Text && _selected.First().Model.Locked)
        {
            StatusText.Text = "Unlock this text frame before applying Text Effects.";
            return;
        }
        // The active edit is ended first, so the snapshot passed to the dialog includes the text
        // typed so far.
        if (target?.IsTextEditing == true) { target.EndTextEdit(); }
        // For a new effect, the dialog starts from the default preset. For an edit, it starts from
        // a copy of the target's model, so cancelling leaves the target unchanged.
        var initial = target?.Model.CreateSnapshot() ?? WordArtPresets.CreateDefault();
        var targetOrigin = target?.GetTextLayoutOriginForAuthorizedCommit();
        var dialog = new WordArtDialog(
            this,
            initial,
            target is not null,
            new Size(Units.MmToDip(CurrentPage.WidthMm), Units.MmToDip(CurrentPage.HeightMm)),
            () => StudioEntitlement.IsEditor,
            (owner, initialColour, title) =>
            {
                var picker = new ColourPickerDialog(owner, initialColour, title, DocumentPaletteForPicker(), CaptureCanvasColours, null);
                return picker.ShowDialog() == true ? picker.SelectedColour : null;
            },
            targetOrigin);
        if (dialog.ShowDialog() != true || dialog.Result is not DesignObjectModel result
            || _lifetimeCancellation.IsCancellationRequested || !RequireEditing()) { return; }

        if (target is null)
        {
            // A new effect is centred and added to the current page, and it replaces the existing
            // selection.
            CentreModel(result);
            AddModelToPage(result, true);
            RecordHistory();
            StatusText.Text = "Editable text effect created. Double-click its text to edit; select it and choose Text Effects to change its style.";
            return;
        }

        // The target is checked again after the dialog closes. If it has since been locked or is
        // no longer in the current page's item list, nothing is replaced.
        if (target.Model.Locked) { return; }
        var index = CurrentPage.Items.FindIndex(m => ReferenceEquals(m, target.Model));
        if (index < 0) { return; }
        var replacement = result.CreateSnapshot();
        // The replacement keeps the target's id, so lookups by id, such as _itemViews, still
        // resolve to this item.
        replacement.Id = target.Model.Id;
        var view = CreateDesignerItem(replacement);
        target.EndTextEdit();
        // The model is swapped at the same index, so the item keeps its place in the page order.
        CurrentPage.Items[index] = replacement;
        DesignCanvas.Children.Remove(target);
        DesignCanvas.Children.Add(view);
        // The z-index follows that position plus one. For example, the item at index 2 gets
        // z-index 3.
        Panel.SetZIndex(view, index + 1);
        // The map entry is redirected to the new view so later live-owner checks match it rather
        // than the removed one.
        _itemViews[replacement.Id] = view;
        ClearSelection();
        SelectItem(view, true);
        RebuildLayers();
        InvalidateCurrentThumbnail();
        UpdateInspector();
        RecordHistory();
        StatusText.Text = "Text Effect applied. Undo restores the previous text and style.";
    }
    /// <summary>
    /// The document starts as a single blank 210 × 297 mm page. This is also what stays open if the
    /// startup project fails to load.
    /// </summary>
    private JalveLorDocument _document = JalveLorDocument.Create(210, 297);
    private readonly HashSet<DesignerItem> _selected = [];
    /// <summary>
    /// Maps each model id to the canvas view that owns it. Commands compare against this entry to
    /// tell page-owned views from others.
    /// </summary>
    private readonly Dictionary<string, DesignerItem> _itemViews = [];
    private readonly Dictionary<string, BitmapSource> _thumbnailCache = [];
    private readonly DocumentRecoverySession _recovery = SettingsStore.CreateRecoverySession();
    private string _findStateText = string.Empty;
    /// <summary>
    /// Undo history is kept as byte arrays, and _historyIndex starts at -1 while the list is empty.
    /// </summary>
    private readonly List<byte[]> _history = [];
    private int _historyIndex = -1;
    /// <summary>
    /// Cancelled when the window shuts down. Async handlers check it after each await before
    /// touching the UI.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly HashSet<string> _marqueePrevious = [];
    private readonly HashSet<PublisherBatchWindow> _publisherBatches = [];
    private string _tableBorderColour = "#FF64748B";
    private DateTime _lastPrinterTelemetryUtc = DateTime.MinValue;
    private DateTime _lastPrinterListRefreshUtc = DateTime.MinValue;
    private readonly ObservableCollection<PrinterQueueJobSnapshot> _printQueueJobs = [];
    private LivePrinterState _lastPrinterLiveState = LivePrinterState.StatusUnavailable;
    /// <summary>
    /// Printer profiles are keyed by printer name, ignoring case.
    /// </summary>
    private readonly Dictionary<string, PrintProfile> _sessionPrinterProfiles = new(StringComparer.OrdinalIgnoreCase);
    private bool _fitPageMode = true;
    private long _lastUserActivityTick = Environment.TickCount64;
    private readonly Border _multiSelectionBorder = new();
    private readonly List<Thumb> _multiSelectionThumbs = [];
    private readonly Dictionary<string, GroupResizeSnapshot> _groupResizeSnapshots = [];
    private readonly Border _groupSizeBadge = new();
    private readonly TextBlock _groupSizeBadgeText = new();
    private readonly Thumb _multiRotateThumb = new();

    internal bool IsClosing => _windowClosingInProgress;
    /// <summary>
    /// The stored page index is clamped into range. Math.Clamp throws when Pages is empty, because
    /// the maximum would be -1, so the document must always hold at least one page.
    /// </summary>
    private PageModel CurrentPage => _document.Pages[Math.Clamp(_currentPageIndex, 0, _document.Pages.Count - 1)];

    // Refuse additions that would exceed the interactive object limits.
    private bool CanAddObjects(int additionalCount)
    {
        // Zero or negative additions are accepted once editing is allowed.
        if (!RequireEditing()) { return false; }
        if (additionalCount <= 0) { return true; }
        // The counts are summed as long, so a very large addition can't wrap around an int. For
        // example, a page holding 10 items plus 5 new ones is compared as 15 against the per-page
        // limit, and the document-wide total is checked the same way.
        var targetPageCount = (long)CurrentPage.Items.Count + additionalCount;
        var targetDocumentCount = _document.Pages.Sum(p => (long)p.Items.Count) + additionalCount;
        if (targetPageCount <= MaxInteractiveItemsPerPage
            && targetDocumentCount <= MaxInteractiveItemsPerDocument)
        {
            return true;
        }
        StatusText.Text = "This document has reached JalveLor's safe object-count limit.";
        MessageBox.Show("This action would exceed JalveLor's safe object limit "
            + $"({MaxInteractiveItemsPerPage:N0} objects on one page or "
            + $"{MaxInteractiveItemsPerDocument:N0} in one document).\n\n"
            + "Split the artwork across pages/documents before adding more objects.",
            "Object limit", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    public MainWindow(string? startupDocumentPath = null, bool allowRecovery = true)
    {
        InitializeComponent();
        _preferredMinWidth = MinWidth;
        _preferredMinHeight = MinHeight;
        InitialiseStudioAccess();
        BackstagePrintQueueList.ItemsSource = _printQueueJobs;
        InitializeMultiSelectionOverlay();
        InitializeTableMoveHandle();
        SourceInitialized += MainWindow_SourceInitialized;
        // A DPI change refits the window at Loaded priority instead of inline, so the refit runs
        // after the layout has settled.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(FitWindowToMonitorWorkArea));
        LocationChanged += (_, _) => FitWindowToMonitorWorkArea();
        // Key, mouse and wheel activity update the timestamp that UserRecentlyActive reads, which
        // holds off autosave while the user is working.
        PreviewKeyDown += (_, _) => MarkUserActivity();
        PreviewMouseDown += (_, _) => MarkUserActivity();
        PreviewMouseDown += CaptureTextFormattingBeforeControlFocus;
        AdvancedTextPopup.Child.PreviewMouseDown += CaptureTextFormattingBeforeControlFocus;
        PreviewMouseWheel += (_, _) => MarkUserActivity();
        // A recovery session that fails to start is only logged, and startup continues.
        try { _recovery.Begin(); }
        catch (Exception ex) { ErrorLogger.Log("Start recovery session", ex); }
        _settings = SettingsStore.Load();
        SeedSessionPrinterProfiles();
        UiLocalizer.Apply(this, _settings.LanguageCode);
        // The previous flag is read, then set to false and saved at once, so a crash during this
        // session shows up as unclean at the next start.
        bool previousSessionUnclean = !_settings.PreviousSessionClosedCleanly;
        _settings.PreviousSessionClosedCleanly = false;
        SettingsStore.Save(_settings);
        string? pendingStartupDocument = null;
        bool directDocumentLoaded = false;
        // A .jalvelor file is opened here, before the UI is loaded. Other supported files are
        // opened only after construction, through the dispatcher.
        if (!string.IsNullOrWhiteSpace(startupDocumentPath) && File.Exists(startupDocumentPath))
        {
            var startupPath = Path.GetFullPath(startupDocumentPath);
            if (Path.GetExtension(startupPath).Equals(".jalvelor", StringComparison.OrdinalIgnoreCase))
            {
                // A .jalvelor project passed at startup opens directly in the canvas.
                try
                {
                    _document = NativeDocumentFile.Open(startupPath, out var startupFingerprint);
                    _currentPath = startupPath;
                    _currentFileFingerprint = startupFingerprint;
                    // A freshly opened project starts unmodified. Autosave skips the session until
                    // it is edited.
                    _modified = false;
                    _settings.LastFolder = Path.GetDirectoryName(startupPath);
                    SettingsStore.Save(_settings);
                    directDocumentLoaded = true;
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log("Cold-start project open", ex);
                    // On failure, the blank starting document stays in place.
                    MessageBox.Show("Could not open this JalveLor project. A blank document will be opened instead.\n\n" + ex.Message,
                        "Open project failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (IsSupportedDocumentPath(startupPath))
            {
                pendingStartupDocument = startupPath;
            }
        }
        FontFamilyCombo.Text = "Segoe UI";
        FontSizeCombo.Text = "24";
        // The stored zoom is clamped to the slider's range.
        ZoomSlider.Value = Math.Clamp(_settings.ZoomPercent, ZoomSlider.Minimum, ZoomSlider.Maximum);
        PrintOffsetXBox.Text = _settings.PrintOffsetXmm.ToString("0.##");
        PrintOffsetYBox.Text = _settings.PrintOffsetYmm.ToString("0.##");
        // The copy count is kept within 1–999. For example, a stored 0 shows as 1 and 5000 shows
        // as 999.
        PrintCopiesBox.Text = Math.Clamp(_settings.PrintCopies, 1, PrintJobSequence.MaxCopies).ToString();
        ClipboardRescueMenuItem.IsChecked = _settings.ClipboardRescueEnabled;
        PubImportStatusText.Text = "Publisher import availability will be checked after JalveLor opens…";

        // Offer autosave recovery only when no document was requested and the last
        // session ended uncleanly or a recovery file exists.
        JalveLorDocument? recoveredStartup =
            allowRecovery && string.IsNullOrWhiteSpace(startupDocumentPath) && !directDocumentLoaded
            && (previousSessionUnclean || _recovery.HasCurrentRecovery)
                ? _recovery.LoadRecovery()
                : null;
        if (recoveredStartup != null)
        {
            // Accepting marks the recovered document as modified, so it is not treated as saved.
            // Declining deletes the recovery data.
            var answer = MessageBox.Show("JalveLor found an autosaved document that may contain unsaved work. Recover it?",
                "Recover autosave", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
            {
                _document = recoveredStartup;
                _modified = true;
                StatusText.Text = "Recovered autosaved document.";
            }
            else
            {
                _recovery.Delete();
            }
        }

        // The document is normalised and the page index clamped before the UI binds to it.
        EnsureDocumentValid();
        LoadDocumentIntoUi(true);
        if (directDocumentLoaded && !string.IsNullOrWhiteSpace(_currentPath))
        {
            StatusText.Text = "Opened " + Path.GetFileName(_currentPath);
        }
        PrinterInfoText.Text = "Printer status loads when Print is opened.";
        BackstagePrinterInfoText.Text = "Printer status loads when Print is opened.";
        BackstagePrinterStatusText.Text = "Open Print to check the selected printer.";
        Loaded += async (_, _) =>
        {
            QueueFitPage();
            if (PagesList.ItemsSource is IReadOnlyList<PageThumb> pageThumbs)
            {
                // Missing page thumbnails are rendered under the current render generation, so a
                // newer generation can tell this pass's results apart.
                RenderMissingPageThumbnailsAsync(pageThumbs, _thumbnailRenderGeneration);
            }
            await CompleteDeferredStartupWorkAsync();
        };
        _autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _autosaveTimer.Tick += async (_, _) =>
        {
            // The conditions are checked before and after yielding to idle priority, because a
            // drag, crop or edit can start while the yield is pending.
            if (!_modified || _autosaveWriteInProgress
                || IsClosing || _lifetimeCancellation.IsCancellationRequested
                || Mouse.Captured is not null
                || _itemViews.Values.Any(v => v.IsCropEditing) || UserRecentlyActive()) { return; }
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            if (!_modified || _autosaveWriteInProgress
                || IsClosing || _lifetimeCancellation.IsCancellationRequested
                || Mouse.Captured is not null
                || _itemViews.Values.Any(v => v.IsCropEditing) || UserRecentlyActive()) { return; }
            try
            {
                // Serialization runs on the UI thread; very large documents skip autosave.
                _autosaveWriteInProgress = true;
                CommitCurrentEditorState();
                // If the estimated snapshot size is over the limit, the existing recovery data is
                // deleted, so no older snapshot remains to be offered, and the notice is shown
                // once. It can appear again only after an autosave fits under the limit again.
                if (EstimateLargeStringPayloadBytes(MaxAutosaveSnapshotEstimateBytes)
                    > MaxAutosaveSnapshotEstimateBytes)
                {
                    _recovery.Delete();
                    if (!_autosaveSizeNoticeShown)
                    {
                        _autosaveSizeNoticeShown = true;
                        StatusText.Text = "Crash-recovery autosave is paused for this very large document. Save the project manually to protect your work.";
                    }
                    return;
                }
                _autosaveSizeNoticeShown = false;
                // The snapshot uses the compact JSON options. The write task is kept in a field so
                // other code can await it.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(_document, CompactSnapshotJsonOptions);
                _autosaveTask = _recovery.WriteAsync(bytes);
                await _autosaveTask;
            }
            catch (Exception ex) { ErrorLogger.Log("Autosave recovery", ex); }
            finally { _autosaveWriteInProgress = false; }
        };
        _autosaveTimer.Start();
        _printerStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Printer status and queue are polled only while the backstage print panel is visible.
        _printerStatusTimer.Tick += (_, _) =>
        {
            if (BackstagePrintPanel.Visibility == Visibility.Visible)
            {
                UpdateBackstagePrinterStatus(false);
                UpdateBackstagePrintQueue(false);
            }
        };
        _printerStatusTimer.Start();
        Closed += (_, _) => _printerStatusTimer.Stop();
        if (!string.IsNullOrWhiteSpace(pendingStartupDocument))
        {
            var pendingPath = pendingStartupDocument;
            // The pending document opens after the constructor returns, through the dispatcher
            // queue.
            Dispatcher.BeginInvoke(new Action(async () => await OpenDocumentFromPathAsync(pendingPath, false)));
        }
    }

    private void EnsureDocumentValid()
    {
        // Normalize runs before the clamp, so the page index is fitted to the normalised page
        // count.
        DocumentPersistence.Normalize(_document);
        _currentPageIndex = Math.Clamp(_currentPageIndex, 0, _document.Pages.Count - 1);
    }
}
