/*
 * Sends the current page or every page to the saved printer as a single job. Pages are snapshotted
 * first, and the queue and ticket are looked up inside StaTask.Run, while each page bitmap is
 * rendered back on the UI dispatcher. The rest keeps the workspace in step. Fit-page mode
 * recomputes the zoom after layout, and zoom changes drive the scale transform and ruler redraws.
 * Edits schedule a debounced thumbnail render guarded by a generation counter. Key handlers route
 * shortcuts, arrow-key nudges and Escape, but yield to focused editing controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CaldeVio;

public partial class MainWindow
{
    /// <summary>
    /// Returns true only when a job was submitted. It refuses to start while a print or preflight
    /// is running, and opens the print backstage when no printer name is saved. Editor state is
    /// committed before the preflight check so the check sees the latest edits. Once past that
    /// point, the finally block re-enables the window, clears the in-progress flag and drops the
    /// verified media plan, so a later print must verify media again.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SubmitPrintAsync(bool allPages)
    {
        if (_printInProgress || _preflightInProgress) return false;
        PrintProfile profile = ReadActivePrintProfile();
        if (String.IsNullOrWhiteSpace(profile.PrinterFullName))
        { OpenFileBackstage("print"); StatusText.Text = "Choose a printer first."; return false; }

        PrintProgressWindow? progressWindow = null;
        try
        {
            CommitCurrentEditorState();
            // A false result from the pre-output check returns here, before any flag is set or the
            // progress window exists.
            if (!await CheckBeforeOutputAsync(allPages ? _document.Pages : new List<PageModel> { CurrentPage }, "printing"))
                return false;
            int copies = ReadPrintCopies();
            var pagesToPrint = allPages ? _document.Pages : new List<PageModel> { CurrentPage };
            // Pages become detached snapshots here on the UI thread, because the job running in
            // StaTask.Run only receives this array.
            PageModel[] pages = pagesToPrint.Select(CreatePrintPageSnapshot).ToArray();
            // Validation runs before _printInProgress is set, so a rejected page or copy count
            // reaches the general catch without leaving the flag set.
            PrintJobSequence.Validate(pages.Length, copies);
            string jobName = "JalveLor — " + _document.Title;
            int renderDpi = _settings.PrintRenderDpi;
            string previewPageId = CurrentPage.Id;
            // The earlier verified media plan is reused only while its request still equals the
            // current one. It is attached just to the page whose Id matches the page that was
            // current when printing began.
            DirectPrintService.PrintPlan? previewPlan =
                _verifiedMediaRequest == CurrentMediaRequest() ? _verifiedMedia?.Plan : null;

            _printInProgress = true;
            progressWindow = new PrintProgressWindow { Owner = this };
            var progress = new Progress<DirectPrintService.JobProgress>(progressWindow.Report);
            System.Threading.CancellationToken cancellation = progressWindow.Cancellation.Token;
            // Disabling the window blocks edits and shortcuts, including a second print, until the
            // finally block re-enables it.
            IsEnabled = false;
            progressWindow.Show();
            StatusText.Text = "Preparing the print job…";

            DirectPrintService.JobResult result = await StaTask.Run(() =>
            {
                // A cancel pressed before the task starts stops it before the print server is
                // opened.
                cancellation.ThrowIfCancellationRequested();
                using var server = new LocalPrintServer();
                PrintQueue? queue = null;
                // Enumerates local and connected queues and keeps the first one whose full name or
                // short name matches case-insensitively. Every other candidate is disposed
                // immediately; the kept queue is disposed by the using below.
                foreach (PrintQueue candidate in server.GetPrintQueues(new[]
                         { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
                {
                    if (queue == null && (String.Equals(candidate.FullName, profile.PrinterFullName,
                        StringComparison.OrdinalIgnoreCase) || String.Equals(candidate.Name,
                        profile.PrinterFullName, StringComparison.OrdinalIgnoreCase)))
                        queue = candidate;
                    else candidate.Dispose();
                }
                using PrintQueue? selected = queue;
                if (selected == null)
                    throw new InvalidOperationException("Windows could not find the selected printer queue.");
                // Ticket preference is the saved profile ticket, then the queue's user ticket,
                // then its default ticket. If all three are null, the job fails with a message
                // pointing to Printer Properties.
                PrintTicket ticket = DeserializePrintTicket(profile.PrintTicketBase64)
                    ?? selected.UserPrintTicket ?? selected.DefaultPrintTicket
                    ?? throw new InvalidOperationException("The printer did not provide a usable settings ticket. Open Printer Properties first.");
                // Each render callback marshals back to the UI dispatcher through
                // Dispatcher.Invoke, and the print service chooses the DPI it passes.
                var jobPages = pages.Select(page => new DirectPrintService.JobPage(
                    page.WidthMm, page.HeightMm, page.Name,
                    dpi => Dispatcher.Invoke(() => RenderPageBitmap(page, dpi, true)),
                    page.Id == previewPageId ? previewPlan : null)).ToArray();
                return DirectPrintService.PrintDocument(selected, ticket, profile.RawDevModeBase64, jobPages,
                    profile.OffsetXmm, profile.OffsetYmm, profile.MediaMode, copies, renderDpi,
                    jobName, cancellation, progress);
            }, "JalveLor print job");

            // The +1 tolerance ignores tiny drops. With renderDpi 600, a minimum of 300 adds the
            // note, but a minimum of 599.5 does not, because 600.5 is not below 600.
            string dpiNote = result.MinimumDpi + 1 < renderDpi
                ? $" (memory-safe effective detail {result.MinimumDpi:0} DPI)" : "";
            string duplexNote = result.BlankDuplexPages > 0 ? $"; {result.BlankDuplexPages} blank duplex back side(s) kept copies separate" : "";
            StatusText.Text = $"Sent {result.SubmittedPages} page(s) as one Windows print job #{result.JobId} at true 100%{dpiNote}{duplexNote}.";
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation shows no dialog; the finally block closes the progress window and
            // re-enables the main window.
            StatusText.Text = "Print cancelled. Check the Windows queue and physical output before retrying.";
            return false;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Print document", ex);
            StatusText.Text = "Print failed — check the Windows queue before retrying.";
            // The progress window is closed and the main window re-enabled before the modal box
            // appears. Nulling the variable stops the finally block from finishing the progress
            // window a second time.
            progressWindow?.Finish(); progressWindow = null;
            IsEnabled = true;
            MessageBox.Show(this, ex.Message, "Print failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            progressWindow?.Finish();
            IsEnabled = true;
            _printInProgress = false;
            _verifiedMediaRequest = null;
            _verifiedMedia = null;
            UpdateBackstagePrinterStatus(false);
            UpdateBackstagePaperMatchStatus();
        }
    }
    /// <summary>
    /// Builds the print copy from the published form of the page and snapshots each item. Guides
    /// are replaced with an empty list, so guides never reach the printed output.
    /// </summary>
    private PageModel CreatePrintPageSnapshot(PageModel page)
    {
        PageModel source = PreparePublishedPage(page);
        return new PageModel
        {
            Id = source.Id, Name = source.Name, WidthMm = source.WidthMm, HeightMm = source.HeightMm,
            BackgroundColor = source.BackgroundColor,
            Items = source.Items.Select(item => item.CreateSnapshot()).ToList(),
            Guides = new List<GuideModel>()
        };
    }
    /// <summary>
    /// A parsed value is clamped to 1–999, so "0" becomes 1 and "5000" becomes 999. Text that does
    /// not parse falls back to the profile's copies. The box is rewritten with the normalised
    /// value, and the profile is saved only when the count changed.
    /// </summary>
    private int ReadPrintCopies()
    {
        PrintProfile profile = ReadActivePrintProfile();
        int copies = Int32.TryParse(PrintCopiesBox.Text, out int parsed)
            ? Math.Clamp(parsed, 1, PrintJobSequence.MaxCopies) : profile.Copies;
        PrintCopiesBox.Text = copies.ToString();
        if (copies != profile.Copies)
        {
            PrintProfile updated = profile; updated.Copies = copies;
            WriteActivePrintProfile(updated, true);
        }
        return copies;
    }
    /// <summary>
    /// Returns true only when both a queue and a ticket exist. The queue output can be non-null
    /// even when the result is false. Exceptions while reading the queue's own tickets are treated
    /// as no ticket.
    /// </summary>
    private bool TryGetSavedPrinter(out PrintQueue? queue, out PrintTicket? ticket)
    {
        queue = FindSavedPrintQueue();
        ticket = DeserializePrintTicket(ReadActivePrintProfile().PrintTicketBase64);
        if (queue == null) return false;
        if (ticket == null)
        {
            try { ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket; }
            catch { ticket = null; }
        }
        return ticket != null;
    }
    private PrintQueue? FindSavedPrintQueue()
    {
        return FindPrintQueue(ReadActivePrintProfile().PrinterFullName);
    }
    private void UpdatePrinterInfo()
    {
        string detail = GetPrinterDetailText();
        PrinterInfoText.Text = detail;
        if (BackstagePrinterInfoText != null) BackstagePrinterInfoText.Text = detail;
        UpdateBackstagePrinterStatus(false);
        UpdateBackstagePaperMatchStatus();
    }
    /// <summary>
    /// Stores the ticket's XML form as base64, so it can sit in the text-based profile and be read
    /// back by DeserializePrintTicket.
    /// </summary>
    private static string SerializePrintTicket(PrintTicket ticket)
    {
        using MemoryStream stream = ticket.GetXmlStream();
        return Convert.ToBase64String(stream.ToArray());
    }
    /// <summary>
    /// Returns null for blank text, bad base64 or ticket XML that cannot be loaded, which lets
    /// callers fall back to the queue's tickets.
    /// </summary>
    private static PrintTicket? DeserializePrintTicket(string? base64)
    {
        if (String.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(base64));
            return new PrintTicket(stream);
        }
        catch { return null; }
    }
    /// <summary>
    /// Fit mode stays on until the zoom slider is pressed, so resizing the workspace refits the
    /// page.
    /// </summary>
    private void FitPage_Click(object sender, RoutedEventArgs e)
    {
        _fitPageMode = true;
        QueueFitPage();
        StatusText.Text = "Fit Page mode: the complete document will stay visible.";
    }
    private void ZoomSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Any press on the slider leaves fit mode and brings back the scrollbars that fit mode
        // hides.
        _fitPageMode = false;
        CanvasScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        CanvasScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    }
    private void CanvasScroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_fitPageMode) QueueFitPage();
        QueueWorkspaceRulerRedraw();
    }
    private void CanvasScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        QueueWorkspaceRulerRedraw();
    }
    /// <summary>
    /// Coalesces requests so at most one fit is pending. Loaded priority runs after layout, so the
    /// viewport sizes are current when the fit is computed.
    /// </summary>
    private void QueueFitPage()
    {
        if (!_fitPageMode || _fitPageQueued) return;
        _fitPageQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            _fitPageQueued = false;
            FitPageToWorkspace();
        }));
    }
    private void FitPageToWorkspace()
    {
        if (!_fitPageMode || CanvasScroller == null || ZoomSlider == null) return;
        // The viewport size is used only once it exceeds 1 DIP, because before layout it can be
        // zero. Otherwise the actual size is used. An 18 DIP margin is subtracted, and the result
        // is floored at 80.
        double width = (CanvasScroller.ViewportWidth > 1 ? CanvasScroller.ViewportWidth : CanvasScroller.ActualWidth) - 18;
        double height = (CanvasScroller.ViewportHeight > 1 ? CanvasScroller.ViewportHeight : CanvasScroller.ActualHeight) - 18;
        width = Math.Max(80, width);
        height = Math.Max(80, height);
        double pageWidth = Units.MmToDip(CurrentPage.WidthMm) + 2;
        double pageHeight = Units.MmToDip(CurrentPage.HeightMm) + 2;
        // Example: an 800×1000 workspace and an 800×1200 page (after the +2 border) give ratios
        // 1.0 and 0.833. The smaller ratio times 0.975 gives about 81.25%, which is then clamped
        // to the slider range.
        double target = Math.Clamp(Math.Min(width / Math.Max(pageWidth, 1), height / Math.Max(pageHeight, 1)) * 0.975 * 100,
            ZoomSlider.Minimum, ZoomSlider.Maximum);
        // Ignoring differences of 0.15 or less stops repeated resizes from retriggering
        // ValueChanged and ruler redraws for no visible change.
        if (Math.Abs(ZoomSlider.Value - target) > 0.15) ZoomSlider.Value = target;
        CanvasScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        CanvasScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        // Background priority lets the new zoom lay out before the scroll is reset to the
        // top-left.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            CanvasScroller.ScrollToHorizontalOffset(0);
            CanvasScroller.ScrollToVerticalOffset(0);
        }));
    }
    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Guards against the event firing during initialisation, before the named elements exist.
        if (ZoomTransform == null || ZoomText == null) return;
        // The transform uses the clamped value, while the settings keep the raw NewValue.
        double scale = Math.Clamp(e.NewValue, ZoomSlider.Minimum, ZoomSlider.Maximum) / 100d;
        ZoomTransform.ScaleX = scale; ZoomTransform.ScaleY = scale;
        ZoomText.Text = $"{e.NewValue:0}%"; QueueWorkspaceRulerRedraw();
        if (_settings != null) _settings.ZoomPercent = e.NewValue;
    }
    private void CacheThumbnail(PageModel page)
    {
        try
        {
            // Renders a 64 DPI thumbnail of the published page. Any render failure is swallowed
            // and leaves no cache entry for that page.
            _thumbnailCache[page.Id] = RenderPageBitmap(PreparePublishedPage(page), 64);
        }
        catch { }
    }
    private void InvalidateCurrentThumbnail()
    {
        string pageId = CurrentPage.Id;
        _thumbnailCache.Remove(pageId);
        // Bumping the generation makes earlier pending refreshes stale, so only the latest one
        // renders.
        int generation = ++_thumbnailUpdateGeneration;
        _ = RefreshThumbnailAfterIdleAsync(pageId, generation);
    }

    private async System.Threading.Tasks.Task RefreshThumbnailAfterIdleAsync(
        string pageId, int generation)
    {
        System.Threading.CancellationToken token = _lifetimeCancellation.Token;
        try
        {
            // The 180 ms delay debounces rendering. For example, three nudges within that window
            // produce generations 5, 6 and 7, and only 7 renders.
            await System.Threading.Tasks.Task.Delay(180, token).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                // Also skips rendering once the window is unloaded or closing.
                if (generation != _thumbnailUpdateGeneration || !IsLoaded || IsClosing)
                    return;
                PageModel? page = _document.Pages.FirstOrDefault(p =>
                    String.Equals(p.Id, pageId, StringComparison.OrdinalIgnoreCase));
                if (page == null) return;

                BitmapSource preview = RenderPageBitmap(
                    PreparePublishedPage(page), 64);
                _thumbnailCache[page.Id] = preview;
                // Updates the matching list entry in place, so the page list is not rebuilt.
                if (PagesList.ItemsSource is IEnumerable<PageThumb> thumbnails)
                {
                    PageThumb? thumbnail = thumbnails.FirstOrDefault(x =>
                        String.Equals(x.PageId, page.Id, StringComparison.OrdinalIgnoreCase));
                    if (thumbnail != null) thumbnail.Preview = preview;
                }
            }, DispatcherPriority.Background, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { ErrorLogger.Log("Deferred page thumbnail render", ex); }
    }
    private void InvalidateAllThumbnails()
    {
        _thumbnailCache.Clear();
        // Clears every cached thumbnail and advances the render generation counter.
        _thumbnailRenderGeneration++;
    }
    private void UpdateTitleAndSaveState()
    {
        // Example: a saved file named Flyer with unsaved edits gives a title of "Flyer *" followed
        // by the app suffix.
        string title = !String.IsNullOrWhiteSpace(_currentPath) ? Path.GetFileNameWithoutExtension(_currentPath) : _document.Title;
        Title = $"{title}{(_modified ? " *" : "")} — JalveLor Studio";
        // Without editor entitlement, the state reads "Viewing" unless there are changes, and the
        // title gains the free viewer suffix.
        SaveStateText.Text = _modified ? "Unsaved changes" : StudioEntitlement.IsEditor ? "Saved" : "Viewing";
        if (!StudioEntitlement.IsEditor) Title += " — Free viewer";
    }
    private void Licence_Click(object sender, RoutedEventArgs e)
    {
        // Users without editor rights are sent to activation instead of the manager.
        if (!StudioEntitlement.IsEditor)
        { ActivateLicence_Click(sender, e); return; }
        var window = new LicenseManagerWindow { Owner = this };
        window.ShowDialog();
        // Re-checks the local licence after the modal dialog closes, because the dialog may have
        // changed it, and updates the entitlement to match.
        StudioEntitlement.SetEditorAllowed(LicenseService.CheckLocalStartup().Allowed);
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "JalveLor Studio\n\nVersion 1.7.0 · Windows x64.\nBuild 1.7.0.0",
            "About JalveLor Studio", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// Moves every unlocked selected item by the given millimetres; locked items are skipped. The
    /// thumbnail, inspector and history are updated once, and only if at least one item moved.
    /// </summary>
    private void NudgeSelection(double dxMm, double dyMm)
    {
        if (!RequireEditing()) return;
        if (_selected.Count == 0) return;
        bool changed = false;
        foreach (DesignerItem item in _selected)
        {
            if (item.Model.Locked) continue;
            item.Model.Xmm += dxMm; item.Model.Ymm += dyMm;
            item.RefreshFromModel(false); changed = true;
        }
        if (!changed) return;
        InvalidateCurrentThumbnail(); UpdateInspector(); RecordHistory();
        // The reported distance comes from whichever axis is non-zero; an offset of (0, -1.0)
        // reports "1 mm".
        double distance = Math.Abs(dxMm) > 0 ? Math.Abs(dxMm) : Math.Abs(dyMm);
        StatusText.Text = $"Moved selection {distance:0.#} mm with arrow key.";
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Preview runs before the focused element sees the key. An item in text editing would
        // otherwise swallow Ctrl+N, O, P and S, so its model is synced from the visual first and
        // save or print see the typed text.
        DesignerItem? focusedTextItem = FindVisualAncestor<DesignerItem>(Keyboard.FocusedElement as DependencyObject);
        bool textCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        bool textShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        if (focusedTextItem?.IsTextEditing == true && textCtrl &&
            e.Key is Key.N or Key.O or Key.P or Key.S)
        {
            focusedTextItem.SyncModelFromVisual();
            if (e.Key == Key.S && textShift) SaveAs_Click(sender, new RoutedEventArgs());
            else if (e.Key == Key.S) Save_Click(sender, new RoutedEventArgs());
            else if (e.Key == Key.P && textShift) PrintAll_Click(sender, new RoutedEventArgs());
            else if (e.Key == Key.P) OpenPrintPage_Click(sender, new RoutedEventArgs());
            else if (e.Key == Key.N) New_Click(sender, new RoutedEventArgs());
            else if (e.Key == Key.O) Open_Click(sender, new RoutedEventArgs());
            e.Handled = true; return;
        }

        // Arrows nudge only when there is a selection and the backstage is hidden. Focus inside
        // text, combo, list, slider or button controls is left alone, because those controls use
        // arrows themselves.
        if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down)) return;
        if (FileBackstage.Visibility == Visibility.Visible || _selected.Count == 0) return;
        DependencyObject? focus = Keyboard.FocusedElement as DependencyObject;
        if (focus != null)
        {
            if (FindVisualAncestor<TextBox>(focus) != null ||
                FindVisualAncestor<RichTextBox>(focus) != null ||
                FindVisualAncestor<ComboBox>(focus) != null ||
                FindVisualAncestor<ListBox>(focus) != null ||
                FindVisualAncestor<Slider>(focus) != null ||
                FindVisualAncestor<System.Windows.Controls.Primitives.ButtonBase>(focus) != null) return;
        }
        // Focus must be on or inside a selected designer item. Shift gives a 1.0 mm step,
        // otherwise 0.1 mm; Shift+Left becomes (-1.0, 0).
        DesignerItem? owner = FindVisualAncestor<DesignerItem>(focus) ?? focus as DesignerItem;
        if (owner == null || !_selected.Contains(owner)) return;
        double step = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? 1.0 : 0.1;
        NudgeSelection(e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0,
                       e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0);
        e.Handled = true;
    }
    /// <summary>
    /// Returns start itself when it is already a T. VisualTreeHelper.GetParent throws for
    /// non-visual elements such as content inside text, so the walk falls back to the logical
    /// parent.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        DependencyObject? current = start;
        while (current != null)
        {
            if (current is T typed) return typed;
            try { current = System.Windows.Media.VisualTreeHelper.GetParent(current); }
            catch { current = LogicalTreeHelper.GetParent(current); }
        }
        return null;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape is handled in priority order: the marquee, then a guide drag, then the backstage,
        // then the selection. While the backstage is visible, every other key goes only to its
        // template shortcuts.
        if (e.Key == Key.Escape && _marqueeActive)
        { CancelMarquee(); e.Handled = true; return; }
        if (e.Key == Key.Escape && _guideDragActive)
        { CancelGuideDrag(null); e.Handled = true; return; }
        if (e.Key == Key.Escape && FileBackstage.Visibility == Visibility.Visible)
        {
            CloseFileBackstage(); e.Handled = true; return;
        }
        if (FileBackstage.Visibility == Visibility.Visible)
        {
            HandleTemplateBackstageShortcut(e);
            return;
        }
        System.Windows.Controls.Primitives.TextBoxBase? textBox =
            FindVisualAncestor<System.Windows.Controls.Primitives.TextBoxBase>(Keyboard.FocusedElement as DependencyObject);
        // An editable text box keeps its own keys, but a read-only one still passes shortcuts
        // through.
        if (textBox != null && !textBox.IsReadOnly) return;
        if (e.Key == Key.Escape && _selected.Count > 0)
        { ClearSelection(); DesignCanvas.Focus(); e.Handled = true; return; }
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        if (ctrl && e.Key == Key.N) { New_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.O) { Open_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && shift && e.Key == Key.S) { SaveAs_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.S) { Save_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.B) { Bold_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.I) { Italic_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.U) { Underline_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && shift && e.Key == Key.P) { PrintAll_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.P) { OpenPrintPage_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.Z) { Undo_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.Y) { Redo_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.C) { Copy_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.X) { Cut_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && shift && e.Key == Key.V) { PasteFromClipboard(false); e.Handled = true; }
        else if (ctrl && e.Key == Key.V) { PasteFromClipboard(true); e.Handled = true; }
        else if (ctrl && e.Key == Key.D) { Duplicate_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.A) { SelectAll_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && shift && e.Key == Key.G) { Ungroup_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.G) { Group_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.D0) { FitPage_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (e.Key == Key.Delete || e.Key == Key.Back)
        {
            DependencyObject? focus = Keyboard.FocusedElement as DependencyObject;
            // Delete and Backspace are ignored on combo boxes, sliders and buttons.
            if (focus != null && (FindVisualAncestor<ComboBox>(focus) != null ||
                FindVisualAncestor<Slider>(focus) != null ||
                FindVisualAncestor<System.Windows.Controls.Primitives.ButtonBase>(focus) != null)) return;
            // With keyboard focus in the pages list, the key deletes the page; otherwise it
            // deletes the selected items.
            if (PagesList.IsKeyboardFocusWithin) DeletePage_Click(sender, new RoutedEventArgs()); else DeleteSelected();
            e.Handled = true;
        }
    }
    private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaxRestoreWindow_Click(object sender, RoutedEventArgs e)
    { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; UpdateMaxRestoreGlyph(); }
    /// <summary>
    /// Updating the glyph on every state change keeps it correct when the window is maximised or
    /// restored by means other than the button.
    /// </summary>
    private void Window_StateChanged(object? sender, EventArgs e) => UpdateMaxRestoreGlyph();
    private void UpdateMaxRestoreGlyph()
    {
        if (MaxRestoreButton != null) MaxRestoreButton.Content = WindowState == WindowState.Maximized ? "❐" : "□";
    }
    private void CloseWindow_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while closing is already under way, so Close is not re-entered.
        if (_windowClosingInProgress) return;
        Close();
    }
}
