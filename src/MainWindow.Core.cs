/*
 * The main window's shared state and helpers: the fields, limits and small methods the other
 * MainWindow pieces use, page and document loading onto the canvas, the creation and wiring of
 * canvas views, selection, clipboard, grouping, rotate/flip, and New/Open/Save. Handlers named by
 * the ribbon and menus are one-liners onto these helpers or onto the pieces' own methods.
 */
using System.Diagnostics;
using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace CaldeVio;

public partial class MainWindow
{
    private const int MaxInteractiveItemsPerPage = 5_000;
    private const int MaxInteractiveItemsPerDocument = 50_000;
    private const int MaxHistoryEntries = 100;
    private const long MaxHistoryBytes = 256L * 1024 * 1024;
    private const long MaxSingleHistorySnapshotBytes = 64L * 1024 * 1024;
    private const long MaxAutosaveSnapshotEstimateBytes = 64L * 1024 * 1024;
    private const string PublisherConverterUrl = "https://support.microsoft.com/search?query=convert%20publisher%20file";
    /// <summary>
    /// Custom clipboard format. CopySelection stores the selected models under it as one JSON
    /// string, and PasteFromClipboard checks for it before it tries pictures or plain text.
    /// </summary>
    private const string ObjectClipboardFormat = "CaldeVio.DesignObjects";

    /// <summary>Printers that write a file (PDF, XPS, OneNote, fax) instead of paper.</summary>
    private static bool IsVirtualPrinterName(string? name) => IsVirtualPrinterIdentity(name);

    /// <summary>Batch Print: sends one document's composed pages to the profile's printer as one job.</summary>
    private static class RawPrinterService
    {
        /// <summary>
        /// The queue is looked up by the profile's full printer name, using an empty string when
        /// none is stored, and it is disposed only after PrintDocument returns. The whole page
        /// array goes out as one job at 600 dpi with the profile's offsets, media mode and copy
        /// count. The Progress instance has no handler, so progress reports are discarded.
        /// </summary>
        internal static DirectPrintService.JobResult Submit(PrintProfile profile, PageModel[] pages, string title, CancellationToken cancellation)
        {
            using PrintQueue selected = FindPrintQueue(profile.PrinterFullName ?? "") ?? throw new InvalidOperationException("Windows could not find the selected printer queue.");
            // The stored ticket wins. Next comes the queue's user ticket, then its default ticket.
            // If none of the three exists, nothing is sent and the error tells the user to open
            // Printer Properties.
            PrintTicket ticket = DeserializePrintTicket(profile.PrintTicketBase64) ?? selected.UserPrintTicket ?? selected.DefaultPrintTicket
                ?? throw new InvalidOperationException("The printer did not provide a usable settings ticket. Open Printer Properties first.");
            // Pages are not rendered here. Each JobPage holds a callback that renders its page
            // bitmap at whatever dpi the print service asks for, when it asks.
            var jobPages = pages.Select(page => new DirectPrintService.JobPage(page.WidthMm, page.HeightMm, page.Name, dpi => RenderPageBitmap(page, dpi, true), null)).ToArray();
            return DirectPrintService.PrintDocument(selected, ticket, profile.RawDevModeBase64, jobPages, profile.OffsetXmm, profile.OffsetYmm,
                profile.MediaMode, profile.Copies, 600, "JalveLor — " + title, cancellation, new Progress<DirectPrintService.JobProgress>());
        }
    }

    /// <summary>
    /// It is declared non-null with null!, so it must be assigned before any method below reads it.
    /// GetInitialFolder is the only reader here that guards with _settings?.
    /// </summary>
    private AppSettings _settings = null!;
    private string? _currentPath;
    /// <summary>
    /// SaveDocument passes this as the expected on-disk state when saving back to _currentPath,
    /// then replaces it with the fingerprint the save returns.
    /// </summary>
    private DocumentFileFingerprint? _currentFileFingerprint;
    /// <summary>
    /// This indexes _document.Pages. LoadDocumentIntoUi and LoadPage clamp it into range before
    /// use.
    /// </summary>
    private int _currentPageIndex;
    /// <summary>
    /// _updatingUi is set around programmatic writes to controls. Every writer here saves the old
    /// value and restores it, so nested writers leave it set until the outermost one finishes.
    /// SaveDocument refuses to run while a print or preflight is in progress.
    /// </summary>
    private bool _modified, _printInProgress, _preflightInProgress, _updatingUi, _windowClosingInProgress;
    private TemplateLibraryService? _templateLibrary;
    private TemplateGalleryView? _templateGallery;
    private DispatcherTimer _autosaveTimer = null!, _printerStatusTimer = null!;
    private DispatcherTimer? _liveThumbnailTimer;
    private Task? _autosaveTask;
    private bool _autosaveWriteInProgress, _autosaveSizeNoticeShown;
    private IDisposable? _clipboardRescue;
    private HwndSource? _windowSource;
    private double _preferredMinWidth, _preferredMinHeight;
    private int _thumbnailRenderGeneration, _thumbnailUpdateGeneration, _printPreviewRefreshGeneration, _printerStatusProbeGeneration;
    private bool _fitPageQueued, _suppressPageSelection, _suppressHistory, _historyLimitNoticeShown, _fontFamilySelectionPending, _publisherDiscoveryActive;
    private bool _findStateMatchCase;
    private int _findStatePageIndex, _findStateObjectIndex, _findStateOffset;
    private Window? _masterPagesWindow;
    // Printing state.
    private PrintProfile? _viewerPrintProfile;
    private PageModel? _pdfRenderPage;
    private string? _lastSettingsSaveError, _lastPrinterStatusDetail;
    private PrinterMediaRequest? _verifiedMediaRequest, _requestedMedia;
    private PrinterMediaResult? _verifiedMedia;
    private PrinterTelemetrySnapshot? _lastPrinterTelemetry;
    private bool _lastPaperPlanSafe, _mediaProbeInFlight, _printerListInFlight, _printerStatusProbeInFlight;
    // Drag-box selection, guide drags and group resize/rotate.
    private bool _marqueeActive, _marqueeMoved;
    private ModifierKeys _marqueeModifiers;
    private Point _marqueeStart, _marqueeStartScreen;
    private System.Windows.Shapes.Rectangle? _marqueeVisual;
    private bool _guideDragActive, _guideDragMoved, _guideDragStartedFromRuler;
    private GuideModel? _guideDragExisting;
    private GuideOrientation _guideDragOrientation;
    private double _guideDragPendingPositionMm, _guideDragPointerOffsetDip;
    private System.Windows.Shapes.Line? _guideDragPreviewLine;
    private Point _guideDragStartWorkspace;
    private GroupResizeHandle _groupResizeHandle;
    private Rect _groupResizeStartBoundsMm = Rect.Empty;
    private Point _groupResizeStartMouse, _groupRotateCenterDip;
    private double _groupRotateStartPointerAngle;
    /// <summary>
    /// Ids of text frames that had a wrap obstacle at the last RefreshAffectedTextWrap. LoadPage
    /// clears the set because it rebuilds every view.
    /// </summary>
    private readonly HashSet<string> _wrappedTextIds = new(StringComparer.Ordinal);

    internal string? CurrentDocumentPath => _currentPath;

    #region Window plumbing
    private void InitialiseStudioAccess()
    {
        // The refresh is queued on this window's dispatcher, so it runs on the UI thread whichever
        // thread raises Changed.
        EventHandler changed = (_, _) => Dispatcher.BeginInvoke(new Action(() => { UpdateTitleAndSaveState(); UpdateInspector(); }));
        StudioEntitlement.Changed += changed;
        // Changed is a static event. Unsubscribing when the window closes stops the event from
        // holding the closed window and calling into it.
        Closed += (_, _) => StudioEntitlement.Changed -= changed;
    }

    private void MainWindow_SourceInitialized(object? sender, EventArgs e)
    {
        // A window handle exists only from SourceInitialized onward, which is why the HwndSource
        // and its hook are attached here.
        _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _windowSource?.AddHook(WindowMessageHook);
        FitWindowToMonitorWorkArea();
    }

    /// <summary>Window messages pass through unchanged.</summary>
    private IntPtr WindowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) => IntPtr.Zero;

    /// <summary>Keeps the normal window and its minimum size within the work area.</summary>
    private void FitWindowToMonitorWorkArea()
    {
        // Maximised and minimised windows are left alone. For example, a preferred minimum width
        // of 1200 on a 1024-wide work area gives MinWidth 1024, and a Width above 1024 is cut to
        // 1024.
        if (WindowState != WindowState.Normal) return;
        Rect work = SystemParameters.WorkArea;
        MinWidth = Math.Min(_preferredMinWidth, work.Width);
        MinHeight = Math.Min(_preferredMinHeight, work.Height);
        if (Width > work.Width) Width = work.Width;
        if (Height > work.Height) Height = work.Height;
    }

    /// <summary>
    /// Environment.TickCount64 is a 64-bit millisecond counter, so the three-second comparison in
    /// UserRecentlyActive does not suffer wraparound.
    /// </summary>
    private void MarkUserActivity() => _lastUserActivityTick = Environment.TickCount64;
    /// <summary>True within three seconds of the last key, mouse or wheel input.</summary>
    private bool UserRecentlyActive() => Environment.TickCount64 - _lastUserActivityTick < 3000;

    /// <summary>Viewers get a status note; only the editor tier may change the document.</summary>
    private bool RequireEditing()
    {
        // Editing commands call this first and stop when it returns false. Viewers get the status
        // message instead of a dialog.
        if (StudioEntitlement.IsEditor) return true;
        StatusText.Text = "Viewing only. Activate a JalveLor licence (Licence) to edit.";
        return false;
    }

    private void ActivateLicence_Click(object sender, RoutedEventArgs e)
    {
        if (StudioEntitlement.Activate(this)) StatusText.Text = "Licence activated. Editing is available.";
    }

    private string GetPublisherInitialFolder() => GetInitialFolder();

    private static void OpenFolderInExplorer(string folder) => OpenWithShell(folder);
    private static void OpenOutputFile(string target) => OpenWithShell(target);

    /// <summary>Hands a folder, file or address to Windows' default handler.</summary>
    private static void OpenWithShell(string target)
    {
        // UseShellExecute makes Windows open folders, documents and addresses with their
        // associated handler. Any failure is logged and not shown to the user.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorLogger.Log("Open " + target, ex); }
    }

    /// <summary>
    /// The walk climbs to the visual parent for Visual and Visual3D nodes and to the logical parent
    /// for anything else, such as content elements. A node equal to the ancestor counts as a
    /// descendant. A null node or null ancestor gives false.
    /// </summary>
    private static bool IsVisualDescendantOf(DependencyObject? node, DependencyObject? ancestor)
    {
        for (; node != null && ancestor != null;
             node = node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            if (ReferenceEquals(node, ancestor)) return true;
        return false;
    }
    #endregion

    #region Geometry and type helpers
    private static bool IsShapeType(DesignObjectType type) => type is DesignObjectType.Rectangle or DesignObjectType.RoundedRectangle
        or DesignObjectType.Ellipse or DesignObjectType.Line or DesignObjectType.Triangle or DesignObjectType.Diamond
        or DesignObjectType.Pentagon or DesignObjectType.Hexagon or DesignObjectType.Plus or DesignObjectType.Heart
        or DesignObjectType.Star or DesignObjectType.ArrowLeft or DesignObjectType.ArrowRight or DesignObjectType.SpeechBubble;

    /// <summary>
    /// The extension is lower-cased first, so ".PUB" and ".Json" are accepted as well.
    /// </summary>
    private static bool IsSupportedDocumentPath(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".jalvelor" or ".remprint" or ".json" or ".pub";

    /// <summary>-90 becomes 270, 725 becomes 5, and a non-finite angle becomes 0.</summary>
    private static double NormalizeAngle(double angle)
    {
        // NaN and infinities become 0. C#'s % keeps the sign of the dividend, so -90 % 360 stays
        // -90 and needs the +360 to become 270, while 725 % 360 is already 5.
        if (!double.IsFinite(angle)) return 0;
        angle %= 360;
        return angle < 0 ? angle + 360 : angle;
    }

    /// <summary>The rotated frame's bounding box in page millimetres.</summary>
    private static Rect GetObjectVisualBoundsMm(DesignObjectModel model) => DocumentPreflight.RotatedBoundsMm(model);

    /// <summary>The visual bounds grown by half the outline width on each side.</summary>
    private static Rect GetObjectPaintBoundsMm(DesignObjectModel model)
    {
        Rect bounds = GetObjectVisualBoundsMm(model);
        // The stroke width is converted from points to millimetres (25.4 / 72) and halved. A 2 pt
        // outline adds about 0.35 mm on every side. A negative or non-finite width adds nothing.
        double half = Math.Max(0, double.IsFinite(model.StrokeWidthPt) ? model.StrokeWidthPt : 0) * 25.4 / 72 / 2;
        bounds.Inflate(half, half);
        return bounds;
    }

    private static Rect GetSelectionVisualBoundsMm(IEnumerable<DesignerItem> items)
    {
        // The union starts empty, so an empty selection returns Rect.Empty and a single item
        // returns its own bounds.
        Rect union = Rect.Empty;
        foreach (var item in items) union.Union(GetObjectVisualBoundsMm(item.Model));
        return union;
    }

    /// <summary>The models on the canvas (master content and page objects) that text wraps around.</summary>
    private List<DesignObjectModel> CurrentWrapItems() => DesignCanvas.Children.OfType<DesignerItem>().Select(v => v.Model).ToList();

    /// <summary>The page with its master content and page-number fields resolved, as it prints.</summary>
    private PageModel PreparePublishedPage(PageModel page) =>
        AdvancedDocumentService.ComposePage(_document, page, Math.Max(0, _document.Pages.IndexOf(page)));

    /// <summary>
    /// At 96 dpi one device-independent pixel maps to one bitmap pixel.
    /// </summary>
    private BitmapSource? CaptureCanvasColours() => RenderCurrentEditorPageBitmap(96);

    /// <summary>Writes an imported document (not the open one) as a vector PDF, one composed page per page.</summary>
    private void ExportImportedPdf(JalveLorDocument document, string path)
    {
        // Any exception from setting the font option is swallowed, so the export goes ahead with
        // the library's current font settings.
        try { PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true; } catch { }
        using var pdf = new PdfSharp.Pdf.PdfDocument();
        pdf.Info.Title = document.Title;
        pdf.Info.Creator = "JalveLor Studio";
        for (int i = 0; i < document.Pages.Count; i++)
        {
            // Each page is composed with its own index, so master content and page-number fields
            // come out as they would for that page in print.
            var page = AdvancedDocumentService.ComposePage(document, document.Pages[i], i);
            var pdfPage = pdf.AddPage();
            pdfPage.Width = PdfSharp.Drawing.XUnit.FromMillimeter(page.WidthMm);
            pdfPage.Height = PdfSharp.Drawing.XUnit.FromMillimeter(page.HeightMm);
            // The graphics object is disposed at the end of each loop pass, before the next page
            // is added.
            using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(pdfPage);
            DrawPageVectorPdf(gfx, page, false);
        }
        // The PDF is saved through the callback to the path SafeFileOutput.Write hands it, not
        // straight to the chosen path.
        SafeFileOutput.Write(path, new[] { ".pdf" }, null, temporary => pdf.Save(temporary));
    }

    /// <summary>
    /// The result follows the page's Items order, not the order of selection. Matching is by
    /// reference, so only models that own a selected view are included.
    /// </summary>
    private List<DesignObjectModel> SelectedModelsInPageOrder() =>
        CurrentPage.Items.Where(m => _selected.Any(v => ReferenceEquals(v.Model, m))).ToList();
    #endregion

    #region Page and document loading
    /// <summary>Resets the controls from the document and shows the current page; resetHistory makes it the undo baseline.</summary>
    private void LoadDocumentIntoUi(bool resetHistory)
    {
        // Math.Clamp throws when its maximum is below its minimum, so this needs a document with
        // at least one page.
        _currentPageIndex = Math.Clamp(_currentPageIndex, 0, _document.Pages.Count - 1);
        bool old = _updatingUi;
        _updatingUi = true;
        try
        {
            ShowRulersCheck.IsChecked = _document.ShowRulers; ShowMarginsCheck.IsChecked = _document.ShowMargins;
            ShowGridCheck.IsChecked = _document.ShowGrid; SnapGridCheck.IsChecked = _document.SnapToGrid; SnapGuidesCheck.IsChecked = _document.SnapToGuides;
            MarginBox.Text = _document.MarginMm.ToString("0.##"); GridBox.Text = _document.GridMm.ToString("0.##");
            // Any unit other than "in" is treated as millimetres. Combo items are normalised the
            // same way through their Tag, so the first item whose tag maps to the same unit is
            // selected.
            string unit = _document.Unit == "in" ? "in" : "mm";
            UnitCombo.SelectedItem = UnitCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag?.ToString() == "in" ? "in" : "mm") == unit);
        }
        finally { _updatingUi = old; }
        // A newly loaded document is fitted to the window; an undo step keeps the zoom.
        LoadPage(_currentPageIndex, preserveZoom: !resetHistory);
        // The history baseline is taken after LoadPage has rebuilt the canvas from the document.
        if (resetHistory) ResetHistoryToCurrentDocument();
        UpdateTitleAndSaveState();
    }

    /// <summary>
    /// Rebuilds the canvas for one page: the master's objects behind as inert views, then one live
    /// view per page object registered in _itemViews. Without preserveZoom a pending fit is queued.
    /// </summary>
    private void LoadPage(int index, bool preserveZoom = false)
    {
        // Pending crop and text edits are applied to their models before the canvas is cleared,
        // because the views that hold them are about to be discarded.
        ApplyActiveCropEdits();
        foreach (var view in _itemViews.Values.ToList()) view.EndTextEdit();
        ClearSelection();
        _currentPageIndex = Math.Clamp(index, 0, _document.Pages.Count - 1);
        PageModel page = CurrentPage;
        // The canvas is sized in DIPs from the page's millimetre size. The same size is handed to
        // every view so each one can lay itself out against the page.
        var size = new Size(Units.MmToDip(page.WidthMm), Units.MmToDip(page.HeightMm));
        DesignCanvas.Children.Clear();
        _itemViews.Clear();
        _wrappedTextIds.Clear();
        DesignCanvas.Width = size.Width; DesignCanvas.Height = size.Height;
        // White is passed to BrushFromHex alongside the page colour, as the brush to use in its
        // place.
        DesignCanvas.Background = Units.BrushFromHex(page.BackgroundColor, Brushes.White);
        // Master ids are matched without regard to case. A page with no matching master gets no
        // master layer.
        var master = _document.MasterPages.FirstOrDefault(m => string.Equals(m.Id, page.MasterPageId, StringComparison.OrdinalIgnoreCase));
        if (master != null)
            foreach (var item in master.Items)
            {
                // The master's objects are snapshotted so that this page's text layout origin and
                // resolved page fields never write back into the shared master.
                var copy = item.CreateSnapshot();
                if (page.MasterTextLayoutOrigins is { } origins && origins.TryGetValue(item.Id, out var origin) && origin is not null)
                    copy.TextLayoutOrigin = origin.Clone();
                // Publishing fields in master text are resolved against this page's index and the
                // page count, so each page shows its own number.
                if (copy.Type == DesignObjectType.Text) AdvancedDocumentService.ResolvePublishingFields(copy, _currentPageIndex, _document.Pages.Count);
                // Master views cannot be hit, show no handles and are not added to _itemViews.
                // Selection, deletion and select-all therefore never reach them, and they sit at
                // z-index 0.
                var view = new DesignerItem(copy, size) { PageItemsProvider = CurrentWrapItems, IsHitTestVisible = false };
                view.SetSelected(false); view.SetSuppressHandles(true);
                DesignCanvas.Children.Add(view);
                Panel.SetZIndex(view, 0);
            }
        foreach (var model in page.Items)
        {
            var view = CreateDesignerItem(model);
            DesignCanvas.Children.Add(view);
            // _itemViews maps model id to live view. ReplaceModel, AddCopies and the crop and wrap
            // helpers find views through it.
            _itemViews[model.Id] = view;
        }
        ApplyZOrder();
        bool old = _updatingUi;
        _updatingUi = true;
        try
        {
            PageWidthBox.Text = page.WidthMm.ToString("0.##"); PageHeightBox.Text = page.HeightMm.ToString("0.##");
            PageBackgroundBox.Text = page.BackgroundColor;
        }
        finally { _updatingUi = old; }
        DrawRulersAndGuides();
        RefreshPagesList();
        UpdateInspector();
        // Without preserveZoom, the page fit is queued rather than done immediately.
        if (!preserveZoom) QueueFitPage();
    }

    /// <summary>Creates the live view of a page object and subscribes the window to its events.</summary>
    private DesignerItem CreateDesignerItem(DesignObjectModel model)
    {
        // The view is sized from the current page, so this is meant for models shown on the page
        // now on the canvas.
        var item = new DesignerItem(model, new Size(Units.MmToDip(CurrentPage.WidthMm), Units.MmToDip(CurrentPage.HeightMm)))
        { PageItemsProvider = CurrentWrapItems, ContextMenu = new ContextMenu() };
        item.SelectionRequested += Item_SelectionRequested;
        item.RichTextEditRequested += EditRichTextItem;
        item.TextFormattingSelectionChanged += RefreshTextRibbonFormatting;
        item.SnapPositionRequested += SnapItemPosition;
        // A drag moves the other selected objects by the same increments.
        item.MovedDelta += (source, dx, dy) =>
        {
            // Only the dragged view receives the pointer, so every other unlocked selected view is
            // moved by the same delta here. keepGroup is false for these followers.
            foreach (var other in _selected.Where(o => !ReferenceEquals(o, source) && !o.Model.Locked)) other.MoveBy(dx, dy, keepGroup: false);
        };
        item.LiveEditChanged += _ => QueueLiveThumbnailRefresh();
        item.ModelChanged += _ => { InvalidateCurrentThumbnail(); UpdateInspector(); };
        item.OperationStarted += _ => MarkUserActivity();
        // When a drag or resize ends, every selected view writes its visual state back to its
        // model before a single history step is recorded for the whole operation.
        item.OperationCompleted += _ =>
        {
            foreach (var selected in _selected) selected.SyncModelFromVisual();
            InvalidateCurrentThumbnail(); UpdateInspector(); RecordHistory();
        };
        item.CropEditFinished += (_, applied) => { if (applied) RecordHistory(); };
        item.TableCommandRequested += (_, command) => ExecuteTableCommand(command);
        item.TableSelectionChanged += _ => RefreshTableTools();
        item.TableNotice += (_, message) => StatusText.Text = message;
        // The menu is rebuilt each time it opens, from the object's current state. During text
        // editing the existing menu is left in place.
        item.ContextMenuOpening += (_, _) => { if (!item.IsTextEditing) item.ContextMenu = BuildObjectContextMenu(item); };
        return item;
    }

    /// <summary>Snaps a dragged position (page DIPs) to a guide within 6 DIPs, else to the grid, as the document asks.</summary>
    private (double, double) SnapItemPosition(DesignerItem item, double x, double y)
    {
        // Guides take priority over the grid, and the first guide within 6 DIPs wins, in list
        // order rather than nearest. A grid of 0.1 mm or less counts as off. With a 20-DIP step,
        // 31 / 20 = 1.55 rounds to 2 and snaps to 40. Math.Round sends midpoints to even, so 50
        // (2.5 steps) snaps to 40.
        double Snap(double value, GuideOrientation orientation)
        {
            if (_document.SnapToGuides)
                foreach (var guide in CurrentPage.Guides.Where(g => g.Orientation == orientation))
                    if (Math.Abs(Units.MmToDip(guide.PositionMm) - value) < 6) return Units.MmToDip(guide.PositionMm);
            if (!_document.SnapToGrid || _document.GridMm <= 0.1) return value;
            double step = Units.MmToDip(_document.GridMm);
            return Math.Round(value / step) * step;
        }
        // x is snapped to vertical guides and y to horizontal ones, because a vertical guide fixes
        // a horizontal position.
        return (Snap(x, GuideOrientation.Vertical), Snap(y, GuideOrientation.Horizontal));
    }

    private void ApplyActiveCropEdits()
    {
        // Every view still in crop mode commits its crop to the model.
        foreach (var view in _itemViews.Values.Where(v => v.IsCropEditing).ToList()) view.ApplyCropEdit();
    }

    private void CaptureCurrentThumbnail() => CacheThumbnail(CurrentPage);

    private void FlushSelectedTextBeforeModelRemoval()
    {
        // Text being typed in selected frames is committed to their models before those models are
        // removed or replaced.
        foreach (var view in _selected.ToList()) view.EndTextEdit();
    }

    /// <summary>Redraws the view of a model changed outside the canvas.</summary>
    private void ReplaceModel(DesignObjectModel model)
    {
        if (_itemViews.TryGetValue(model.Id, out var view)) view.RefreshFromModel();
        InvalidateCurrentThumbnail();
        UpdateInspector();
    }

    /// <summary>Reflows the text frames that an obstacle overlaps now or overlapped at the last refresh.</summary>
    private void RefreshAffectedTextWrap(bool fitToContent, bool captureOrigin)
    {
        // Obstacles are looked for among every model on the canvas, master objects included.
        var items = CurrentWrapItems();
        foreach (var text in _itemViews.Values.Where(v => v.Model.Type == DesignObjectType.Text).ToList())
        {
            // The frame is a rectangle at 0,0 with the text model's size in DIPs.
            var frame = new Rect(0, 0, Units.MmToDip(text.Model.WidthMm), Units.MmToDip(text.Model.HeightMm));
            bool wrapped = TextWrapGeometry.Obstacles(text.Model, items).Any(o => o.Bounds.IntersectsWith(frame));
            // A frame that was wrapped last time is reflowed even when no obstacle overlaps it
            // now. This lets it lay out again without an obstacle that has moved away.
            if (wrapped || _wrappedTextIds.Contains(text.Model.Id)) text.RefreshTextWrapLayout(fitToContent, captureOrigin);
            if (wrapped) _wrappedTextIds.Add(text.Model.Id); else _wrappedTextIds.Remove(text.Model.Id);
        }
    }

    /// <summary>Shows the font, size and letter spacing at the text selection in the ribbon.</summary>
    private void RefreshTextRibbonFormatting(DesignerItem item)
    {
        bool old = _updatingUi;
        _updatingUi = true;
        try
        {
            // Values at the text selection win, with the frame model's font and size as fallback.
            // Letter spacing is updated only when the selection reports one.
            FontFamilyCombo.Text = item.GetActiveTextFontFamily() ?? item.Model.FontFamily;
            FontSizeCombo.Text = (item.GetActiveTextFontSizePt() ?? item.Model.FontSizePt).ToString("0.##");
            if (item.GetActiveTextLetterSpacingPt() is double spacing) LetterSpacingCombo.Text = spacing.ToString("0.##");
        }
        finally { _updatingUi = old; }
    }
    #endregion

    #region Selection and editing commands
    /// <summary>Makes the item the only selected one.</summary>
    private void SelectItem(DesignerItem item) => SelectItem(item, false);

    /// <summary>
    /// Views are unselected before the set is cleared, so no view keeps showing a selected state.
    /// </summary>
    private void ClearSelection()
    {
        foreach (var item in _selected.ToList()) item.SetSelected(false);
        _selected.Clear();
        UpdateInspector();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // HashSet.Add returns false for views already selected, so only newly added ones are told
        // to show selection. Master views are not in _itemViews and are never selected.
        foreach (var view in _itemViews.Values) if (_selected.Add(view)) view.SetSelected(true);
        UpdateInspector();
    }

    private void DeleteSelected()
    {
        if (!RequireEditing()) return;
        // Locked objects are skipped. When every selected object is locked, nothing changes and no
        // history step is recorded.
        var doomed = _selected.Where(v => !v.Model.Locked).ToList();
        if (doomed.Count == 0) return;
        foreach (var view in doomed)
        {
            view.EndTextEdit();
            // Each object leaves the page model, the canvas and the id map together, so the three
            // stay in step.
            CurrentPage.Items.Remove(view.Model);
            DesignCanvas.Children.Remove(view);
            _itemViews.Remove(view.Model.Id);
        }
        ClearSelection();
        RebuildLayers(); InvalidateCurrentThumbnail(); RecordHistory();
        StatusText.Text = $"Deleted {doomed.Count} object(s).";
    }

    private void Delete_Click(object sender, RoutedEventArgs e) => DeleteSelected();
    private void Copy_Click(object sender, RoutedEventArgs e) { if (CopySelection()) StatusText.Text = "Copied."; }
    /// <summary>
    /// Cut deletes only after a successful copy. Locked objects are copied but stay on the page,
    /// because DeleteSelected skips them.
    /// </summary>
    private void Cut_Click(object sender, RoutedEventArgs e) { if (RequireEditing() && CopySelection()) DeleteSelected(); }
    private void Paste_Click(object sender, RoutedEventArgs e) => PasteFromClipboard(true);
    /// <summary>
    /// Duplicates are placed 5 mm right and down from the originals.
    /// </summary>
    private void Duplicate_Click(object sender, RoutedEventArgs e) { if (RequireEditing()) AddCopies(SelectedModelsInPageOrder(), 5, "Duplicated"); }

    private bool CopySelection()
    {
        var models = SelectedModelsInPageOrder();
        if (models.Count == 0) return false;
        // The clipboard can throw when another process holds it open. The copy then reports
        // failure and Cut deletes nothing.
        try { Clipboard.SetData(ObjectClipboardFormat, JsonSerializer.Serialize(models, JsonOptions.Default)); return true; }
        catch (Exception ex) { ErrorLogger.Log("Copy objects", ex); StatusText.Text = "The clipboard is busy. Try again."; return false; }
    }

    private static bool ClipboardHasPasteableContent()
    {
        // Any clipboard exception counts as nothing to paste.
        try { return Clipboard.ContainsData(ObjectClipboardFormat) || Clipboard.ContainsImage() || Clipboard.ContainsText(); }
        catch { return false; }
    }

    /// <summary>Pastes copied objects (offset 5 mm when asked), else a picture, else the text as a new text box.</summary>
    private void PasteFromClipboard(bool offset)
    {
        if (!RequireEditing()) return;
        try
        {
            // Object data is tried first, then a picture, then plain text. Picture and text pastes
            // add one object only if CanAddObjects allows it.
            if (Clipboard.ContainsData(ObjectClipboardFormat) && Clipboard.GetData(ObjectClipboardFormat) is string json)
                AddCopies(JsonSerializer.Deserialize<List<DesignObjectModel>>(json, JsonOptions.Default) ?? [], offset ? 5 : 0, "Pasted");
            else if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image && CanAddObjects(1))
            { AddBitmapAsImage(image, "Pasted picture"); RecordHistory(); StatusText.Text = "Picture pasted."; }
            else if (Clipboard.ContainsText() && CanAddObjects(1))
            {
                // The width is 90 mm or 65% of the page width, whichever is smaller. A 148 mm page
                // gives 90 mm, and a 100 mm page gives 65 mm.
                var model = new DesignObjectModel
                {
                    Type = DesignObjectType.Text, Name = "Text box", Text = Clipboard.GetText(),
                    WidthMm = Math.Min(90, CurrentPage.WidthMm * 0.65), HeightMm = 12, TextMinimumHeightMm = 12,
                    TextVerticalAlignment = "Top", FontSizePt = 24, TextAlignment = "Left",
                    FontFamily = FontFamilyCombo.Text is { Length: > 0 } ? FontFamilyCombo.Text : "Segoe UI"
                };
                CentreModel(model); AddModelToPage(model); RecordHistory();
                StatusText.Text = "Text pasted.";
            }
        }
        catch (Exception ex) { ErrorLogger.Log("Paste", ex); StatusText.Text = "Nothing could be pasted from the clipboard."; }
    }

    /// <summary>Adds unlocked copies with new ids (groups kept together under new group ids) and selects them.</summary>
    private void AddCopies(IReadOnlyList<DesignObjectModel> source, double offsetMm, string verb)
    {
        // Nothing is added if the object or table-cell limits would be exceeded, so a paste or
        // duplicate is all or nothing.
        if (source.Count == 0 || !CanAddObjects(source.Count) || !CanAddTableCells(source)) return;
        // Old group ids are mapped to new ones. Copies of one group share a fresh id of their own
        // and never join the source group. Source groups A, A, B become copies X, X, Y.
        var groups = new Dictionary<string, string>(StringComparer.Ordinal);
        var copies = source.Select(m =>
        {
            var copy = m.CreateSnapshot();
            copy.Id = Guid.NewGuid().ToString("N");
            copy.Xmm += offsetMm; copy.Ymm += offsetMm; copy.Locked = false;
            if (!string.IsNullOrWhiteSpace(copy.GroupId))
                copy.GroupId = groups.TryGetValue(copy.GroupId, out var id) ? id : groups[copy.GroupId] = Guid.NewGuid().ToString("N");
            return copy;
        }).ToList();
        ClearSelection();
        foreach (var copy in copies)
        {
            AddModelToPage(copy, false);
            // Only copies whose view was registered become selected.
            if (_itemViews.TryGetValue(copy.Id, out var view) && _selected.Add(view)) view.SetSelected(true);
        }
        UpdateInspector(); RecordHistory();
        StatusText.Text = $"{verb} {copies.Count} object(s).";
    }

    private void Group_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        var items = _selected.Where(v => !v.Model.Locked).ToList();
        if (items.Count < 2) { StatusText.Text = "Select two or more unlocked objects to group."; return; }
        // A fresh id replaces any earlier group of each object, so grouping existing groups merges
        // them into one flat group.
        string id = Guid.NewGuid().ToString("N");
        foreach (var view in items) view.Model.GroupId = id;
        UpdateInspector(); RecordHistory();
        StatusText.Text = $"Grouped {items.Count} objects.";
    }

    private void Ungroup_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        // Only unlocked members lose their group id. Locked members of the same group keep it.
        var items = _selected.Where(v => !v.Model.Locked && !string.IsNullOrWhiteSpace(v.Model.GroupId)).ToList();
        if (items.Count == 0) return;
        foreach (var view in items) view.Model.GroupId = null;
        UpdateInspector(); RecordHistory();
        StatusText.Text = "Ungrouped.";
    }

    /// <summary>Applies one change to every unlocked selected model, then refreshes and records one step.</summary>
    private void TransformSelection(Action<DesignObjectModel> change, string status)
    {
        if (!RequireEditing()) return;
        var items = _selected.Where(v => !v.Model.Locked).ToList();
        if (items.Count == 0) return;
        foreach (var view in items) { change(view.Model); view.RefreshFromModel(); }
        InvalidateCurrentThumbnail(); UpdateInspector(); RecordHistory();
        StatusText.Text = status;
    }

    /// <summary>
    /// Rotating 0° left gives -90, which NormalizeAngle turns into 270.
    /// </summary>
    private void RotateRight_Click(object sender, RoutedEventArgs e) => TransformSelection(m => m.Rotation = NormalizeAngle(m.Rotation + 90), "Rotated right 90°.");
    private void RotateLeft_Click(object sender, RoutedEventArgs e) => TransformSelection(m => m.Rotation = NormalizeAngle(m.Rotation - 90), "Rotated left 90°.");
    private void FlipHorizontal_Click(object sender, RoutedEventArgs e) => TransformSelection(m => m.FlipHorizontal = !m.FlipHorizontal, "Flipped horizontally.");
    private void FlipVertical_Click(object sender, RoutedEventArgs e) => TransformSelection(m => m.FlipVertical = !m.FlipVertical, "Flipped vertically.");
    private void AutoGrowTextFrame_Click(object sender, RoutedEventArgs e) => ChangeSelectedTextFrameMode(TextFrameMode.AutoGrow);
    private void FixedTextFrame_Click(object sender, RoutedEventArgs e) => ChangeSelectedTextFrameMode(TextFrameMode.FixedFrame);
    private void TableTools_Click(object sender, RoutedEventArgs e) { RefreshTableTools(); TableToolsTab.IsSelected = true; }

    private void FitSelectedFrameToText_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        bool changed = false;
        // The |= operator evaluates its right side every time, so every selected text frame is
        // fitted even after one has already reported a change.
        foreach (var text in _selected.Where(v => v.Model.Type == DesignObjectType.Text && !v.Model.Locked).ToList()) changed |= text.FitTextToContent();
        if (!changed) return;
        InvalidateCurrentThumbnail(); UpdateInspector(); RecordHistory();
        StatusText.Text = "Frame fitted to its text.";
    }

    private void ReplacePicture_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        // With several pictures selected, only one is replaced: the first unlocked picture the
        // selection set yields.
        var picture = _selected.FirstOrDefault(v => v.Model.Type == DesignObjectType.Image && !v.Model.Locked);
        if (picture is null) { StatusText.Text = "Select an unlocked picture first."; return; }
        var dialog = new OpenFileDialog { Title = "Replace picture", Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files (*.*)|*.*", InitialDirectory = GetInitialFolder() };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var model = picture.Model;
            // The file is loaded and encoded before any model field changes, so a failure leaves
            // the picture untouched.
            model.ImagePngBase64 = ImageHelpers.ToPngBase64(ImageHelpers.LoadBitmap(dialog.FileName));
            model.IsImagePlaceholder = false;
            // The crop amounts belong to the old image, so they are reset to none.
            model.CropLeft = model.CropTop = model.CropRight = model.CropBottom = 0;
            picture.RefreshFromModel();
            InvalidateCurrentThumbnail(); UpdateInspector(); RecordHistory();
            StatusText.Text = "Picture replaced.";
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Replace picture", ex);
            MessageBox.Show(this, "Could not use this picture.\n\n" + ex.Message, "Replace picture", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SaveSelectionAsPicture_Click(object sender, RoutedEventArgs e)
    {
        // There is no editing check here, so viewers may also save a selection as a picture.
        var models = SelectedModelsInPageOrder();
        if (models.Count == 0) return;
        var dialog = new SaveFileDialog { Filter = "PNG image (*.png)|*.png", DefaultExt = ".png", AddExtension = true, FileName = SafeFileOutput.SuggestedName(_document.Title) + "-selection.png", InitialDirectory = GetInitialFolder() };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // In-progress edits are committed first so the rendered picture matches what is on
            // screen.
            CommitCurrentEditorState();
            // The selection is rendered at 300 dpi.
            var bitmap = RenderObjectsBitmap(models, 300, CurrentPage.Items);
            SafeFileOutput.Write(dialog.FileName, new[] { ".png" }, _currentPath, temporary => File.WriteAllBytes(temporary, ImageHelpers.ToPngBytes(bitmap)));
            StatusText.Text = "Selection saved as PNG.";
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Save selection as picture", ex);
            MessageBox.Show(this, "The picture could not be saved.\n\n" + ex.Message, "Save as picture", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    #endregion

    #region New, open and save
    private void New_Click(object sender, RoutedEventArgs e) => OpenTemplateGallery(null);

    /// <summary>Opens the chosen file in its own document window (App brings an already open one forward).</summary>
    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Open", Filter = "Documents (*.jalvelor;*.pub;*.remprint;*.json)|*.jalvelor;*.pub;*.remprint;*.json|All files (*.*)|*.*", InitialDirectory = GetInitialFolder() };
        // The path goes to App, which opens it in a document window.
        if (dialog.ShowDialog(this) == true) ((App)Application.Current).OpenDocumentWindow(dialog.FileName);
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveDocument(false);
    private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveDocument(true);

    /// <summary>
    /// Opens a publication or other document in this window as an unsaved copy; the constructor
    /// opens .jalvelor projects itself.
    /// </summary>
    private async Task OpenDocumentFromPathAsync(string path, bool confirmSave)
    {
        // Choosing Cancel at the save prompt, or a failed save, stops the open.
        if (confirmSave && !ConfirmSaveIfNeeded()) return;
        try
        {
            string name = Path.GetFileName(path);
            StatusText.Text = "Opening " + name + "…";
            if (LegacyPubImportService.IsPubPath(path))
            {
                // The import runs as an awaited task, so the window keeps processing input while
                // it works.
                var result = await StaTask.Run(() => LegacyPubImportService.Import(path), "Publisher import");
                // If the window's lifetime is cancelled during the import, the result is dropped.
                if (_lifetimeCancellation.IsCancellationRequested) return;
                InstallOpenedDocument(result.Document, null!, null!, StudioEntitlement.IsEditor);
                // The status line gives the full warning count, while the message box lists only
                // the first five warnings.
                StatusText.Text = $"Imported {name}" + (result.Warnings.Count > 0 ? $" with {result.Warnings.Count} warning(s)." : ".");
                if (result.Warnings.Count > 0) MessageBox.Show(this, "Imported " + name + " with these warnings:\n\n" + string.Join(Environment.NewLine + Environment.NewLine, result.Warnings.Take(5)), "Publisher import", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Non-publication files load synchronously and, like imports, open as an unsaved
                // project.
                InstallOpenedDocument(DocumentPersistence.Load(path), null!, null!, StudioEntitlement.IsEditor);
                StatusText.Text = "Opened " + name + " as a new project. Save to keep it as a JalveLor project.";
            }
            _settings.LastFolder = Path.GetDirectoryName(path);
            SettingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Open document", ex);
            StatusText.Text = "The document could not be opened.";
            MessageBox.Show(this, "Could not open " + Path.GetFileName(path) + ".\n\n" + ex.Message, "Open failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>True when there is nothing to save, the user declines, or the save succeeds.</summary>
    private bool ConfirmSaveIfNeeded()
    {
        // Viewers are never asked, because they cannot save.
        if (!_modified || !StudioEntitlement.IsEditor) return true;
        string title = !string.IsNullOrWhiteSpace(_currentPath) ? Path.GetFileName(_currentPath) : _document.Title;
        var answer = MessageBox.Show(this, $"Save changes to '{title}'?", "JalveLor Studio", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Cancel gives false. Yes gives the result of the save, which is false when the save
        // dialog is dismissed or the save fails.
        return answer == MessageBoxResult.No || (answer == MessageBoxResult.Yes && SaveDocument(false));
    }

    /// <summary>
    /// Saves as a .jalvelor project, asking for a name when there is none or for Save As. A file
    /// changed on disk since it was opened or saved is replaced only after confirmation.
    /// </summary>
    private bool SaveDocument(bool saveAs)
    {
        // Saving is refused while a print or preflight runs, and is open only to editors.
        if (!RequireEditing() || _printInProgress || _preflightInProgress) return false;
        CommitCurrentEditorState();
        string? path = _currentPath;
        // A document opened from another format has a path without .jalvelor, so it always goes
        // through the dialog and the imported file is never overwritten.
        if (saveAs || string.IsNullOrWhiteSpace(path) || !path.EndsWith(".jalvelor", StringComparison.OrdinalIgnoreCase))
        {
            var dialog = new SaveFileDialog { Title = "Save JalveLor project", Filter = "JalveLor project (*.jalvelor)|*.jalvelor", DefaultExt = ".jalvelor", AddExtension = true, FileName = SafeFileOutput.SuggestedName(_document.Title) + ".jalvelor", InitialDirectory = GetInitialFolder() };
            if (dialog.ShowDialog(this) != true) return false;
            // The full path is compared with the paths open in other windows, so one project is
            // not written from two windows.
            path = Path.GetFullPath(dialog.FileName);
            if (((App)Application.Current).IsDocumentOpenElsewhere(path, this))
            {
                MessageBox.Show(this, "That project is open in another JalveLor window. Close it there or choose another name.", "Save", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
        }
        try
        {
            // Saving over the open file expects it unchanged since it was opened or saved; Save As
            // over another file was already confirmed in the file dialog.
            var expected = string.Equals(path, _currentPath, StringComparison.OrdinalIgnoreCase) ? _currentFileFingerprint : DocumentFileFingerprint.Capture(path);
            NativeDocumentSaveResult saved;
            try { saved = NativeDocumentFile.Save(path, _document, expected, PreviousVersionsFolder); }
            catch (DocumentChangedOnDiskException changed)
            {
                if (MessageBox.Show(this, changed.Message + "\n\nReplace the version on disk?", "Save", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return false;
                // The retry captures a fresh fingerprint, so it goes ahead unless the file changes
                // again. A second change exception falls through to the outer catch as a failed
                // save.
                saved = NativeDocumentFile.Save(path, _document, DocumentFileFingerprint.Capture(path), PreviousVersionsFolder);
            }
            _currentPath = path;
            _currentFileFingerprint = saved.Fingerprint;
            _modified = false;
            _settings.LastFolder = Path.GetDirectoryName(path);
            // A failure to save settings or delete the recovery copy is only logged. The project
            // save still counts as successful.
            try { SettingsStore.Save(_settings); _recovery.Delete(); } catch (Exception ex) { ErrorLogger.Log("Save settings after project save", ex); }
            UpdateTitleAndSaveState();
            StatusText.Text = "Saved " + Path.GetFileName(path);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Save project", ex);
            MessageBox.Show(this, "The project could not be saved.\n\n" + ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>The open project's folder, else the last used folder, else Documents.</summary>
    private string GetInitialFolder()
    {
        // The open project's folder is tried first, then the last used folder. A candidate that is
        // empty or no longer exists is skipped.
        foreach (var folder in new[] { string.IsNullOrWhiteSpace(_currentPath) ? null : Path.GetDirectoryName(_currentPath), _settings?.LastFolder })
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)) return folder;
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
    #endregion

    #region Printer Properties sheet
    private enum PrinterPropertiesResult { Ok, Cancelled, Failed }

    /// <summary>
    /// The printer driver's own Properties sheet (winspool DocumentProperties), started from the
    /// stored DEVMODE, else from the stored ticket. On OK it gives the edited ticket and the
    /// driver's DEVMODE; Failed means the sheet could not be shown, so the caller can fall back.
    /// </summary>
    private static class NativePrinterProperties
    {
        /// <summary>
        /// These are the winspool mode flags for DocumentProperties (output buffer, prompt, input
        /// buffer) and the dialog results it returns when it prompts.
        /// </summary>
        private const int DmOutBuffer = 2, DmInPrompt = 4, DmInBuffer = 8, IdOk = 1, IdCancel = 2;
        /// <summary>
        /// These are byte offsets of dmSize and dmDriverExtra in the Unicode DEVMODE: 32 wide
        /// characters of device name (64 bytes) followed by two 2-byte version fields.
        /// </summary>
        private const int DevModeSizeOffset = 68, DevModeExtraOffset = 70;

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int DocumentProperties(IntPtr owner, IntPtr printer, string deviceName, IntPtr output, IntPtr input, int mode);

        internal static PrinterPropertiesResult Show(Window owner, System.Printing.PrintQueue queue, System.Printing.PrintTicket? ticket,
            string? rawDevModeBase64, out System.Printing.PrintTicket? updatedTicket, out string? rawDevMode, out string? error)
        {
            updatedTicket = null; rawDevMode = null; error = null;
            IntPtr printer = IntPtr.Zero, input = IntPtr.Zero, output = IntPtr.Zero;
            try
            {
                string name = queue.FullName;
                // Stored DEVMODE bytes that are not valid base64, or are too short, become null.
                // The stored ticket, when there is one, is then converted instead.
                byte[]? start = WholeDevMode(Decode(rawDevModeBase64));
                if (start is null && ticket is not null)
                {
                    using var converter = new System.Printing.Interop.PrintTicketConverter(name, System.Printing.Interop.PrintTicketConverter.MaxPrintSchemaVersion);
                    start = WholeDevMode(converter.ConvertPrintTicketToDevMode(ticket, System.Printing.Interop.BaseDevModeType.UserDefault));
                }
                // The Win32 error from OpenPrinter becomes the caller's error text.
                if (!OpenPrinter(name, out printer, IntPtr.Zero))
                {
                    error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return PrinterPropertiesResult.Failed;
                }
                // A mode of 0 with no buffers asks the driver only for the size of its full
                // DEVMODE.
                int size = DocumentProperties(IntPtr.Zero, printer, name, IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0) { error = "The printer driver did not give the size of its settings."; return PrinterPropertiesResult.Failed; }
                output = Marshal.AllocHGlobal(size);
                // When there are no starting bytes, the input-buffer flag stays off and the sheet
                // opens from the driver's own settings.
                int mode = DmInPrompt | DmOutBuffer;
                if (start is not null)
                {
                    input = Marshal.AllocHGlobal(start.Length);
                    Marshal.Copy(start, 0, input, start.Length);
                    mode |= DmInBuffer;
                }
                // Passing the owner window's handle makes the sheet modal to that window.
                int answer = DocumentProperties(new WindowInteropHelper(owner).Handle, printer, name, output, input, mode);
                if (answer == IdCancel) return PrinterPropertiesResult.Cancelled;
                if (answer != IdOk) { error = "The printer driver could not show its Properties."; return PrinterPropertiesResult.Failed; }
                // The whole output buffer is copied, then trimmed to the DEVMODE's own length when
                // that length is valid. Otherwise the whole buffer is kept.
                var copy = new byte[size];
                Marshal.Copy(output, copy, 0, size);
                byte[] devMode = WholeDevMode(copy) ?? copy;
                using (var converter = new System.Printing.Interop.PrintTicketConverter(name, System.Printing.Interop.PrintTicketConverter.MaxPrintSchemaVersion))
                    updatedTicket = converter.ConvertDevModeToPrintTicket(devMode);
                rawDevMode = Convert.ToBase64String(devMode);
                return PrinterPropertiesResult.Ok;
            }
            catch (Exception ex)
            {
                ErrorLogger.Log("Printer Properties", ex);
                error = ex.Message;
                return PrinterPropertiesResult.Failed;
            }
            finally
            {
                // These run on every path, including the early returns, so buffers and the printer
                // handle are released whatever happens.
                if (input != IntPtr.Zero) Marshal.FreeHGlobal(input);
                if (output != IntPtr.Zero) Marshal.FreeHGlobal(output);
                if (printer != IntPtr.Zero) ClosePrinter(printer);
            }
        }

        private static byte[]? Decode(string? base64)
        {
            if (string.IsNullOrWhiteSpace(base64)) return null;
            // Invalid base64 counts as no stored DEVMODE instead of failing the call.
            try { return Convert.FromBase64String(base64); } catch (FormatException) { return null; }
        }

        /// <summary>The DEVMODE cut to its own length (dmSize + dmDriverExtra), or null when the bytes are not one.</summary>
        private static byte[]? WholeDevMode(byte[]? bytes)
        {
            // At least 72 bytes are needed to read both size fields.
            if (bytes is null || bytes.Length < DevModeExtraOffset + 2) return null;
            int length = BitConverter.ToUInt16(bytes, DevModeSizeOffset) + BitConverter.ToUInt16(bytes, DevModeExtraOffset);
            // With dmSize 220 and dmDriverExtra 1000, the length is 1220. A 1500-byte buffer is
            // cut to 1220 bytes, while a 1000-byte buffer gives null.
            return length < DevModeExtraOffset + 2 || length > bytes.Length ? null : bytes[..length];
        }
    }
    #endregion
}
