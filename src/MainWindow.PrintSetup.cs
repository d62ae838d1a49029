/*
 * Manages the print side of the editor. It finds a printer queue and opens its driver property
 * sheet, falling back to the standard print dialog when that sheet fails. It builds an exact-scale
 * preview of the document on the verified sheet, with shaded unprintable edges. It saves
 * calibration offsets, copy count, media mode and render quality, and hands pages to
 * SubmitPrintAsync. Every printer setting goes through ReadActivePrintProfile and
 * WriteActivePrintProfile, which serve either the document's profile or the one stored on this PC,
 * depending on UseDocumentPrintProfile. When a save to this PC fails, the handlers show
 * _lastSettingsSaveError.
 */
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CaldeVio;

public partial class MainWindow
{
    private static PrintQueue? FindPrintQueue(string fullName)
    {
        // A blank name returns null without contacting the print server.
        if (string.IsNullOrWhiteSpace(fullName)) return null;
        // Only the first queue whose FullName or short Name matches, ignoring case, is kept and
        // returned, and the caller must dispose it. Every other enumerated queue is disposed at
        // once.
        PrintQueue? match = null;
        try
        {
            using var server = new LocalPrintServer();
            // Both locally installed queues and connected network queues are searched.
            foreach (var queue in server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
            {
                if (match is null && (string.Equals(queue.FullName, fullName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(queue.Name, fullName, StringComparison.OrdinalIgnoreCase)))
                    match = queue;
                else queue.Dispose();
            }
            return match;
        }
        catch { match?.Dispose(); return null; }
    }

    private void ShowNativePrinterProperties()
    {
        // The saved printer is tried first. If it is missing, the list is rebuilt and the name
        // selected in the combo box is tried instead.
        var queue = FindSavedPrintQueue();
        if (queue is null)
        {
            PopulatePrinterList(false);
            if (BackstagePrinterCombo.SelectedItem is string name) queue = FindPrintQueue(name);
        }
        if (queue is null)
        {
            MessageBox.Show("Choose a printer first.", "Printer Properties", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Takes ownership of the queue so it is disposed when the method exits, on the native path
        // and the fallback path alike.
        using var ownedQueue = queue;
        var profile = ReadActivePrintProfile();
        var ticket = DeserializePrintTicket(profile.PrintTicketBase64);
        // Passes the stored ticket and raw DEVMODE so the sheet opens with the current settings.
        // It reports the edited ticket, the new DEVMODE and any error text through out parameters.
        var propertyResult = NativePrinterProperties.Show(this, queue, ticket,
            ReadActivePrintProfile().RawDevModeBase64, out var updatedTicket, out var rawDevMode, out var propertiesError);
        if (propertyResult == PrinterPropertiesResult.Failed)
        {
            // Some printer drivers return a generic FAIL when the Win32 property sheet is
            // launched with a SendMessage owner. Windows 10/11's standard PrintDialog's
            // Properties button remains reliable in those cases, so fall back only for an
            // outright native sheet failure rather than a user cancellation.
            var dialog = new PrintDialog { PrintQueue = queue };
            // Preloads the dialog with the stored ticket when one exists, so the fallback starts
            // from the current media and orientation.
            if (ticket is not null) dialog.PrintTicket = ticket;
            if (dialog.ShowDialog() == true && dialog.PrintQueue is not null && dialog.PrintTicket is not null)
            {
                // Re-reads the profile after the modal dialog closes, so the update starts from
                // the latest saved values.
                var fallbackCurrent = ReadActivePrintProfile();
                // The dialog lets the user pick another printer. Calibration offsets belong to one
                // printer, so they survive only when the chosen queue has the same FullName,
                // ignoring case. Switching from one printer to another turns offsets of 1.5 and
                // −0.5 mm into 0 and 0.
                bool samePrinter = string.Equals(fallbackCurrent.PrinterFullName, dialog.PrintQueue.FullName,
                    StringComparison.OrdinalIgnoreCase);
                var fallbackProfile = fallbackCurrent with
                {
                    PrinterFullName = dialog.PrintQueue.FullName,
                    PrintTicketBase64 = SerializePrintTicket(dialog.PrintTicket),
                    // This standard fallback cannot provide the printer driver's raw
                    // DEVMODE. Drop any stale value copied from an earlier document so the
                    // new media/orientation/collation ticket remains the authority.
                    RawDevModeBase64 = null,
                    OffsetXmm = samePrinter ? fallbackCurrent.OffsetXmm : 0,
                    OffsetYmm = samePrinter ? fallbackCurrent.OffsetYmm : 0
                };
                bool fallbackSaved = WriteActivePrintProfile(fallbackProfile);
                // A failed write is reported only for the per-PC profile. When the document owns
                // the profile, the message always says the settings were saved.
                StatusText.Text = !UseDocumentPrintProfile && !fallbackSaved
                    ? $"Printer Properties applied for {dialog.PrintQueue.Name}, but could not be saved on this PC."
                    : $"Printer Properties saved for {dialog.PrintQueue.Name}.";
                if (!UseDocumentPrintProfile && !fallbackSaved)
                    MessageBox.Show("The printer settings are active for this session, but JalveLor could not save them for the next launch.\n\n" + _lastSettingsSaveError,
                        "Printer Properties were not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
                StatusText.Text = string.IsNullOrWhiteSpace(propertiesError)
                    ? "Printer Properties cancelled."
                    : "Printer Properties: " + propertiesError;
        }
        else if (propertyResult == PrinterPropertiesResult.Ok && updatedTicket is not null)
        {
            // On the native path copies carry over, offsets carry over only when the queue is the
            // saved printer, and the driver's raw DEVMODE is stored with the new ticket.
            var nativeCurrent = ReadActivePrintProfile();
            bool nativeSamePrinter = string.Equals(nativeCurrent.PrinterFullName, queue.FullName,
                StringComparison.OrdinalIgnoreCase);
            var updatedProfile = nativeCurrent with
            {
                PrinterFullName = queue.FullName,
                PrintTicketBase64 = SerializePrintTicket(updatedTicket),
                RawDevModeBase64 = rawDevMode,
                OffsetXmm = nativeSamePrinter ? nativeCurrent.OffsetXmm : 0,
                OffsetYmm = nativeSamePrinter ? nativeCurrent.OffsetYmm : 0
            };
            bool saved = WriteActivePrintProfile(updatedProfile);
            StatusText.Text = !UseDocumentPrintProfile && !saved
                ? $"Printer Properties applied for {queue.Name}, but could not be saved on this PC."
                : $"Printer Properties saved for {queue.Name}.";
            if (!UseDocumentPrintProfile && !saved)
                MessageBox.Show("The printer settings are active for this session, but JalveLor could not save them for the next launch.\n\n" + _lastSettingsSaveError,
                    "Printer Properties were not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
            StatusText.Text = "Printer Properties cancelled — existing settings kept.";
        // Runs on every path past the missing-printer check, so the printer summary matches
        // whatever was kept.
        UpdatePrinterInfo();
    }

    private void CommitCurrentEditorState()
    {
        // Crop edits are applied first, then each item view copies its on-screen state back into
        // its model, so later rendering uses what the user sees.
        ApplyActiveCropEdits();
        foreach (var item in _itemViews.Values) item.SyncModelFromVisual();
    }

    private BitmapSource RenderCurrentEditorPageBitmap(double dpi)
    {
        CommitCurrentEditorState();
        // Renders a prepared copy of the current page rather than the live page, after the editor
        // state has been committed.
        var page = PreparePublishedPage(CurrentPage);
        return RenderPageBitmap(page, dpi, false);
    }

    private void RefreshBackstagePrintPreview()
    {
        // Each call takes a new generation number. A queued render whose number has been
        // superseded, or whose panel has been hidden, does nothing, so only the latest request
        // replaces the image.
        int generation = ++_printPreviewRefreshGeneration;
        // The cached thumbnail is shown at once so the preview is never blank while the 120 dpi
        // render waits for background priority.
        if (_thumbnailCache.TryGetValue(CurrentPage.Id, out var cached))
            BackstagePrintPreviewImage.Source = cached;
        UpdateBackstagePrintPreviewPageSize();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            if (generation != _printPreviewRefreshGeneration || BackstagePrintPanel.Visibility != Visibility.Visible) return;
            try
            {
                BackstagePrintPreviewImage.Source = RenderCurrentEditorPageBitmap(120);
                UpdateBackstagePrintPreviewPageSize();
            }
            catch (Exception ex)
            {
                ErrorLogger.Log("Print preview render", ex);
                // The error text replaces the detail line only when no image is showing at all. A
                // cached thumbnail stays visible without it.
                if (BackstagePrintPreviewImage.Source is null && BackstagePrintPreviewDetailText is not null)
                    BackstagePrintPreviewDetailText.Text = "Preview could not render this page. Printing is not assumed safe until the preview can be produced. " + ex.Message;
            }
        });
    }

    private void BackstagePrintPreviewHost_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateBackstagePrintPreviewPageSize();

    private void UpdateBackstagePrintPreviewPageSize()
    {
        // Named elements can still be null while the window is loading. A page with zero or
        // negative size cannot be scaled, so the layout is skipped.
        if (_settings is null || BackstagePrintPreviewHost is null || BackstagePrintPreviewPage is null ||
            BackstagePrintPreviewCanvas is null || BackstagePrintPreviewDocument is null) return;
        if (CurrentPage.WidthMm <= 0 || CurrentPage.HeightMm <= 0) return;

        double documentWidth = CurrentPage.WidthMm;
        double documentHeight = CurrentPage.HeightMm;
        var profile = ReadActivePrintProfile();
        double paperWidth = documentWidth, paperHeight = documentHeight;
        DirectPrintService.MediaProbe? verifiedMedia = null;
        DirectPrintService.PrintPlan? verifiedPlan = null;
        // Any mode other than MatchDocumentSize is previewed as the selected printer paper until a
        // verified plan says otherwise.
        var previewMode = profile.MediaMode == PrintMediaMode.MatchDocumentSize
            ? PrintMediaMode.MatchDocumentSize : PrintMediaMode.SelectedPrinterPaper;
        string mediaStatus = "Printer paper has not been verified yet.";
        string? mediaError = null;

        var request = CurrentMediaRequest();
        EnsureMediaProbe(request);
        // A probe result is used only when it was made for the same request as now. A result for
        // an earlier printer or paper is treated as no result, and the paper is then drawn at
        // document size.
        var mediaResult = _verifiedMediaRequest == request ? _verifiedMedia : null;
        if (mediaResult?.Plan is { } plan && mediaResult.Success)
        {
            verifiedPlan = plan;
            verifiedMedia = plan.Probe;
            // The verified plan's effective mode wins over the profile's requested mode. Sizes are
            // floored at 1 mm so the scale divisions below can never divide by zero.
            previewMode = plan.EffectiveMode;
            paperWidth = Math.Max(1, plan.Probe.PhysicalWidthMm);
            paperHeight = Math.Max(1, plan.Probe.PhysicalHeightMm);
            mediaStatus = $"Verified paper: {paperWidth:0.#} × {paperHeight:0.#} mm. {plan.Reason}";
        }
        else if (mediaResult is not null)
        {
            mediaError = mediaResult.Error ?? "The driver could not verify this paper plan.";
            // Even when the plan fails, a known selected sheet is still drawn at its physical
            // size, always in selected-paper mode.
            if (mediaResult.SelectedMedia is { } failedMedia)
            {
                verifiedMedia = failedMedia;
                previewMode = PrintMediaMode.SelectedPrinterPaper;
                paperWidth = Math.Max(1, failedMedia.PhysicalWidthMm);
                paperHeight = Math.Max(1, failedMedia.PhysicalHeightMm);
            }
            mediaStatus = "Paper plan unavailable: " + mediaError;
        }

        // Fits the sheet inside the host with 56 px of padding, bounded to 80–760 px wide and
        // 120–700 px high. For a 900×600 host and 210×297 mm paper, the bounds are 760 and 544.
        // Width 760 would need height 1075, so the height becomes 544 and the width 544 × 0.707 ≈
        // 384.6.
        double maxWidth = Math.Min(760, Math.Max(80, BackstagePrintPreviewHost.ActualWidth - 56));
        double maxHeight = Math.Min(700, Math.Max(120, BackstagePrintPreviewHost.ActualHeight - 56));
        double aspect = paperWidth / paperHeight;
        double displayWidth = maxWidth;
        double displayHeight = displayWidth / aspect;
        if (displayHeight > maxHeight)
        {
            displayHeight = maxHeight;
            displayWidth = displayHeight * aspect;
        }
        displayWidth = Math.Max(1, displayWidth);
        displayHeight = Math.Max(1, displayHeight);

        BackstagePrintPreviewPage.Width = displayWidth;
        BackstagePrintPreviewPage.Height = displayHeight;
        BackstagePrintPreviewPage.Background = Brushes.White;
        BackstagePrintPreviewCanvas.Width = displayWidth;
        BackstagePrintPreviewCanvas.Height = displayHeight;

        if (BackstagePrintPreviewSheetOutline is not null)
        {
            BackstagePrintPreviewSheetOutline.Width = displayWidth;
            BackstagePrintPreviewSheetOutline.Height = displayHeight;
            Canvas.SetLeft(BackstagePrintPreviewSheetOutline, 0);
            Canvas.SetTop(BackstagePrintPreviewSheetOutline, 0);
        }

        // Placement is controlled by the driver-reported printable area. In
        // matching-size mode the paper and imageable area both equal the
        // page, so the document rectangle is the intentional preview area.
        double documentDisplayWidth = displayWidth * documentWidth / paperWidth;
        double documentDisplayHeight = displayHeight * documentHeight / paperHeight;
        bool documentMode = previewMode == PrintMediaMode.MatchDocumentSize;
        // In paper mode the document is centred, then shifted by the offset in mm converted to px.
        // In the example, left is (384.6 − 183.1) / 2 ≈ 100.7, and a 2 mm X offset adds 384.6 × 2
        // / 210 ≈ 3.7. In document mode the offset starts from the sheet's origin.
        double left = (documentMode ? 0 : (displayWidth - documentDisplayWidth) / 2)
            + displayWidth * profile.OffsetXmm / paperWidth;
        double top = (documentMode ? 0 : (displayHeight - documentDisplayHeight) / 2)
            + displayHeight * profile.OffsetYmm / paperHeight;

        BackstagePrintPreviewDocument.Width = documentDisplayWidth;
        BackstagePrintPreviewDocument.Height = documentDisplayHeight;
        BackstagePrintPreviewDocument.Background = Units.BrushFromHex(CurrentPage.BackgroundColor, Brushes.White);
        Canvas.SetLeft(BackstagePrintPreviewDocument, left);
        Canvas.SetTop(BackstagePrintPreviewDocument, top);

        if (BackstagePrintPreviewDocumentOutline is not null)
        {
            BackstagePrintPreviewDocumentOutline.Width = documentDisplayWidth;
            BackstagePrintPreviewDocumentOutline.Height = documentDisplayHeight;
            Canvas.SetLeft(BackstagePrintPreviewDocumentOutline, left);
            Canvas.SetTop(BackstagePrintPreviewDocumentOutline, top);
        }

        // The overlay is cleared first so edges from an earlier printer vanish when no media is
        // known.
        HideBackstagePrintableAreaOverlay();

        if (verifiedMedia is { } previewMedia)
            UpdateBackstagePrintableAreaOverlay(displayWidth, displayHeight, previewMedia);

        // Offsets smaller than 0.001 mm count as zero for the wording.
        string offsetText = documentMode
            ? Math.Abs(profile.OffsetXmm) < .001 && Math.Abs(profile.OffsetYmm) < .001
                ? "document aligned to matching paper at 0/0"
                : $"document-size paper, then offset {profile.OffsetXmm:0.##}, {profile.OffsetYmm:0.##} mm"
            : Math.Abs(profile.OffsetXmm) < .001 && Math.Abs(profile.OffsetYmm) < .001
                ? "centred on the physical sheet"
                : $"centred, then offset {profile.OffsetXmm:0.##}, {profile.OffsetYmm:0.##} mm";
        // A square page is described as Portrait.
        string orientation = documentWidth > documentHeight ? "Landscape" : "Portrait";
        // With no verified plan, the text depends on the cause: no probe yet asks the user to
        // choose a printer, while a failed probe says printing is disabled.
        string verificationStatus = verifiedPlan is null
            ? mediaError is null
                ? "Choose a printer to verify physical output."
                : "Print is disabled until the paper plan can be verified."
            : "True 100% size verified; no scaling or automatic rotation is applied.";
        // Edge text appears only when some sheet is known. The clipping check uses the same
        // offsets and preview mode as the drawing.
        string edgeStatus = verifiedMedia is { } edgeMedia
            ? DocumentIntersectsHardMargins(CurrentPage, edgeMedia, profile.OffsetXmm, profile.OffsetYmm, previewMode)
                ? "The dashed printable-area guide crosses the document; those edge areas may clip unless the driver preset is borderless."
                : edgeMedia.HasHardMargins
                    ? "The document sits inside the printer's reported printable area."
                    : "The driver reports edge-to-edge printable media."
            : string.Empty;
        string paperMessage = documentMode
            ? "Any white visible outside the blue outline is caused by calibration offset or the printer's reported unprintable area, not a border added to the design."
            : "White paper visible outside the blue document outline is unused printer-sheet space, not a white border added to the design.";
        BackstagePrintPreviewDetailText.Text =
            $"Document: {documentWidth:0.#} × {documentHeight:0.#} mm ({DirectPrintService.DescribeMediaSize(documentWidth, documentHeight)}) · {orientation} · 100% · {offsetText}. {mediaStatus} {verificationStatus} {edgeStatus} {paperMessage}";
    }

    private void HideBackstagePrintableAreaOverlay()
    {
        BackstageUnprintableLeft.Visibility = BackstageUnprintableTop.Visibility = BackstageUnprintableRight.Visibility =
            BackstageUnprintableBottom.Visibility = BackstagePrintableAreaOutline.Visibility = Visibility.Collapsed;
    }

    private void UpdateBackstagePrintableAreaOverlay(double previewWidth, double previewHeight, DirectPrintService.MediaProbe probe)
    {
        // Edge-to-edge media, or a sheet with no valid size, shows no overlay at all.
        if (!probe.HasHardMargins || probe.PhysicalWidthMm <= 0 || probe.PhysicalHeightMm <= 0)
        {
            HideBackstagePrintableAreaOverlay();
            return;
        }

        // Left and top come straight from the reported hard margins. Right and bottom are what
        // remains after the printable size. A 210 mm sheet with a 4.2 mm left margin and 201.6 mm
        // printable width gets 4.2 mm on the right. Each edge is clamped to the sheet.
        double leftMm = Math.Clamp(probe.HardMarginXmm, 0, probe.PhysicalWidthMm);
        double topMm = Math.Clamp(probe.HardMarginYmm, 0, probe.PhysicalHeightMm);
        double rightMm = Math.Clamp(probe.PhysicalWidthMm - leftMm - probe.PrintableWidthMm, 0, probe.PhysicalWidthMm);
        double bottomMm = Math.Clamp(probe.PhysicalHeightMm - topMm - probe.PrintableHeightMm, 0, probe.PhysicalHeightMm);

        // Converts each edge margin from mm to preview pixels with the sheet's own scale.
        double left = previewWidth * leftMm / probe.PhysicalWidthMm;
        double top = previewHeight * topMm / probe.PhysicalHeightMm;
        double right = previewWidth * rightMm / probe.PhysicalWidthMm;
        double bottom = previewHeight * bottomMm / probe.PhysicalHeightMm;
        double printableWidth = Math.Max(0, previewWidth - left - right);
        double printableHeight = Math.Max(0, previewHeight - top - bottom);

        // The left and right strips span the full height and the top and bottom strips the full
        // width, so the corners are covered twice.
        SetPreviewMask(BackstageUnprintableLeft, 0, 0, left, previewHeight);
        SetPreviewMask(BackstageUnprintableTop, 0, 0, previewWidth, top);
        SetPreviewMask(BackstageUnprintableRight, Math.Max(0, previewWidth - right), 0, right, previewHeight);
        SetPreviewMask(BackstageUnprintableBottom, 0, Math.Max(0, previewHeight - bottom), previewWidth, bottom);

        BackstagePrintableAreaOutline.Width = printableWidth;
        BackstagePrintableAreaOutline.Height = printableHeight;
        Canvas.SetLeft(BackstagePrintableAreaOutline, left);
        Canvas.SetTop(BackstagePrintableAreaOutline, top);
        // The dashed outline is hidden when the margins leave no printable area.
        BackstagePrintableAreaOutline.Visibility = printableWidth > 0 && printableHeight > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SetPreviewMask(FrameworkElement element, double left, double top, double width, double height)
    {
        element.Width = Math.Max(0, width);
        element.Height = Math.Max(0, height);
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        // Strips of 0.25 px or less are collapsed, so near-zero margins draw nothing.
        element.Visibility = width > .25 && height > .25 ? Visibility.Visible : Visibility.Collapsed;
    }

    private string GetPrinterReportedPaperSummary(PrintTicket? ticket)
    {
        // Both the media width and height must be reported, or a fixed message is returned.
        if (ticket?.PageMediaSize?.Width is not double widthDip || ticket.PageMediaSize.Height is not double heightDip)
            return "Printer paper size is not reported by Windows.";

        double width = Units.DipToMm(widthDip), height = Units.DipToMm(heightDip);
        // The ticket's media size may not follow its orientation, so the pair is swapped to match.
        // Landscape gets width ≥ height and portrait gets width ≤ height. A 210×297 ticket in
        // landscape reads as 297×210. Other orientations are shown as reported.
        if ((ticket.PageOrientation == PageOrientation.Landscape || ticket.PageOrientation == PageOrientation.ReverseLandscape) && width < height)
            (width, height) = (height, width);
        if ((ticket.PageOrientation == PageOrientation.Portrait || ticket.PageOrientation == PageOrientation.ReversePortrait) && width > height)
            (width, height) = (height, width);
        return $"Windows reports printer paper {width:0.#} × {height:0.#} mm.";
    }

    private bool SaveBackstagePrintSettings()
    {
        // Both offsets must parse or nothing is saved and false is returned. Callers then stop
        // before refreshing or printing.
        if (!Units.TryNumber(BackstagePrintOffsetXBox.Text, out double offsetX) ||
            !Units.TryNumber(BackstagePrintOffsetYBox.Text, out double offsetY))
        {
            MessageBox.Show("Enter valid printer X/Y offsets in millimetres.", "Print settings", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // Copies that fail to parse fall back to 1, and others are clamped to 1–999, so 0 becomes
        // 1 and 5000 becomes 999.
        int copies = int.TryParse(BackstageCopiesBox.Text, out int parsedCopies)
            ? Math.Clamp(parsedCopies, 1, PrintJobSequence.MaxCopies) : 1;
        var current = ReadActivePrintProfile();
        // Offsets are limited to ±50 mm. The media mode comes from the combo box index.
        var updated = current with
        {
            OffsetXmm = Math.Clamp(offsetX, -50, 50),
            OffsetYmm = Math.Clamp(offsetY, -50, 50),
            Copies = copies,
            MediaMode = MediaModeFromIndex(BackstageMediaModeCombo.SelectedIndex)
        };
        // The write result is not used here. BackstageSavePrintSettings_Click checks
        // _lastSettingsSaveError instead.
        WriteActivePrintProfile(updated);
        // Copies the clamped values back to the ribbon boxes and the backstage boxes, so both
        // panels show what was stored.
        PrintOffsetXBox.Text = updated.OffsetXmm.ToString("0.##");
        PrintOffsetYBox.Text = updated.OffsetYmm.ToString("0.##");
        BackstagePrintOffsetXBox.Text = updated.OffsetXmm.ToString("0.##");
        BackstagePrintOffsetYBox.Text = updated.OffsetYmm.ToString("0.##");
        PrintCopiesBox.Text = copies.ToString();
        BackstageCopiesBox.Text = copies.ToString();
        return true;
    }

    private void BackstageRenderQualityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_settings is null || BackstageRenderQualityCombo is null) return;
        // Index 0 maps to 300 dpi and index 2 to 1200 dpi. Every other index, including −1 for no
        // selection, maps to 600 dpi. The change is saved at once.
        _settings.PrintRenderDpi = BackstageRenderQualityCombo.SelectedIndex switch
        {
            0 => 300,
            2 => 1200,
            _ => 600
        };
        SettingsStore.Save(_settings);
    }

    private void BackstageSavePrintSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!SaveBackstagePrintSettings()) return;
        // A failed save is detected by a non-empty _lastSettingsSaveError, and only for the per-PC
        // profile.
        if (!UseDocumentPrintProfile && !string.IsNullOrWhiteSpace(_lastSettingsSaveError))
        {
            StatusText.Text = "Printer settings are active for this session, but Windows could not save them on this PC.";
            MessageBox.Show("JalveLor applied the printer settings for this session, but could not save them to your Windows profile.\n\n" + _lastSettingsSaveError,
                "Print settings were not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
            StatusText.Text = UseDocumentPrintProfile ? "Printer settings saved with this document." : "Printer settings saved on this PC.";
        // The preview and paper-match status are rebuilt so they reflect the offsets and media
        // mode just saved.
        RefreshBackstagePrintPreview();
        UpdateBackstagePaperMatchStatus();
    }

    private async void BackstagePrintNow_Click(object sender, RoutedEventArgs e)
    {
        // A print already running, or invalid offsets, stops here. Saving first makes the job use
        // the values entered in the panel.
        if (_printInProgress || !SaveBackstagePrintSettings()) return;
        // Scope index 1 means all pages. Any other index prints only the current page.
        bool allPages = BackstagePrintScopeCombo.SelectedIndex == 1;
        // The backstage closes only when submission reports success.
        if (await SubmitPrintAsync(allPages))
            CloseFileBackstage();
    }
    private void RibbonToggleRulers_Click(object sender, RoutedEventArgs e)
    {
        // The toggle is recorded in history, so undo restores the earlier view state together with
        // its checkbox and guides.
        if (!RequireEditing()) return;
        _document.ShowRulers = !_document.ShowRulers;
        ShowRulersCheck.IsChecked = _document.ShowRulers;
        DrawRulersAndGuides();
        RecordHistory();
    }

    private void RibbonToggleMargins_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        _document.ShowMargins = !_document.ShowMargins;
        ShowMarginsCheck.IsChecked = _document.ShowMargins;
        DrawRulersAndGuides();
        RecordHistory();
    }

    private void LanguageMenu_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click, and the entry whose code matches the stored
        // language, ignoring case, is checked.
        var menu = new ContextMenu();
        void add(string text, string code)
        {
            var item = new MenuItem { Header = text, IsChecked = string.Equals(_settings?.LanguageCode, code, StringComparison.OrdinalIgnoreCase) };
            item.Click += (_, _) =>
            {
                if (_settings is null) return;
                // Only the language code is stored. Any code other than "en" gets a notice that
                // the controls stay in English.
                _settings.LanguageCode = code;
                SettingsStore.Save(_settings);
                MessageBox.Show(code == "en" ? "JalveLor uses the built-in English interface."
                    : "Interface translations have been prepared so designers can send updated wording and context. JalveLor currently keeps the controls in English until approved translations are applied.",
                    "Language", MessageBoxButton.OK, MessageBoxImage.Information);
            };
            menu.Items.Add(item);
        }
        add("English", "en");
        add("Français (preview)", "fr");
        add("Deutsch (preview)", "de");
        add("Español (preview)", "es");
        menu.IsOpen = true;
    }

    private void RibbonToggleGrid_Click(object sender, RoutedEventArgs e)
    {
        // Follows the same pattern as the ruler and margin toggles: flip the flag, sync the check
        // box, redraw, then record history.
        if (!RequireEditing()) return;
        _document.ShowGrid = !_document.ShowGrid;
        ShowGridCheck.IsChecked = _document.ShowGrid;
        DrawRulersAndGuides();
        RecordHistory();
    }

    private void PrinterSetup_Click(object sender, RoutedEventArgs e)
    {
        // With no saved printer the print backstage opens so one can be chosen. Otherwise the
        // driver sheet opens, and the backstage fields are then refreshed from the stored profile.
        if (string.IsNullOrWhiteSpace(ReadActivePrintProfile().PrinterFullName)) OpenFileBackstage("print");
        else { ShowNativePrinterProperties(); SyncBackstagePrintFields(); }
    }

    private void SavePrintCalibration_Click(object sender, RoutedEventArgs e)
    {
        if (!Units.TryNumber(PrintOffsetXBox.Text, out double offsetX) || !Units.TryNumber(PrintOffsetYBox.Text, out double offsetY))
        {
            MessageBox.Show("Enter valid millimetre offsets.", "Print calibration", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var current = ReadActivePrintProfile();
        // Unlike the backstage save, copies that fail to parse keep the stored value rather than
        // resetting to 1. The media mode is left as it is.
        int copies = int.TryParse(PrintCopiesBox.Text, out int parsedCopies)
            ? Math.Clamp(parsedCopies, 1, PrintJobSequence.MaxCopies) : current.Copies;
        var updated = current with
        {
            OffsetXmm = Math.Clamp(offsetX, -50, 50),
            OffsetYmm = Math.Clamp(offsetY, -50, 50),
            Copies = copies
        };
        // Here the write result is checked directly, and the method returns early with a warning
        // when the per-PC save fails.
        bool saved = WriteActivePrintProfile(updated);
        PrintCopiesBox.Text = updated.Copies.ToString();
        if (!UseDocumentPrintProfile && !saved)
        {
            StatusText.Text = "Print calibration is active for this session, but could not be saved on this PC.";
            MessageBox.Show("JalveLor applied the calibration, but Windows could not save it for the next session.\n\n" + _lastSettingsSaveError,
                "Print calibration was not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        StatusText.Text = UseDocumentPrintProfile ? "Print calibration saved with this document." : "Print calibration saved on this PC.";
    }

    /// <summary>
    /// false prints the current page only, while PrintAll passes true for every page.
    /// </summary>
    private async void Print_Click(object sender, RoutedEventArgs e) => await SubmitPrintAsync(false);

    private async void PrintAll_Click(object sender, RoutedEventArgs e) => await SubmitPrintAsync(true);
}
