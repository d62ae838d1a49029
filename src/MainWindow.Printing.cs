/*
 * Drives the printer panel's status and queue display and media-fit checks, and gates the Print
 * button on them. Printer status and queue jobs come from one background telemetry read per
 * printer. The result is cached for a few seconds, and a generation counter lets stale reads be
 * dropped. Physical paper is checked by a separate probe that runs one at a time and re-runs for
 * the newest request. Only a result matching the current request is treated as verified. The last
 * live printer state and the last paper-plan result are kept in shared fields, and the Print
 * button is enabled only when both allow it. Switching printers resets that state and swaps in a
 * saved or fresh print profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Printing;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CaldeVio;

public partial class MainWindow
{
    /// <summary>
    /// Shows the active printer's live status, reusing telemetry younger than four seconds for the
    /// same printer unless force is set; otherwise it starts one background probe and returns at
    /// once, leaving the probe to update the panel later.
    /// </summary>
    private void UpdateBackstagePrinterStatus(bool force = false)
    {
        if (_lifetimeCancellation.IsCancellationRequested ||
            BackstagePrinterStatusText is null)
            return;

        string? printerName = ReadActivePrintProfile().PrinterFullName;
        // With no printer chosen there is nothing to probe, so the state is set directly and the
        // Print button is re-evaluated.
        if (string.IsNullOrWhiteSpace(printerName))
        {
            _lastPrinterLiveState = LivePrinterState.NoPrinter;
            SetPrinterStatus("No printer selected", "#B3261E", "#D93025");
            RefreshBackstagePrintButtonEnabled();
            return;
        }

        // The printer name is compared case-insensitively, so the cache still matches when only
        // the letter case of the name differs.
        bool sameCachedPrinter = _lastPrinterTelemetry is not null &&
            string.Equals(
                _lastPrinterTelemetry.Queue.PrinterFullName,
                printerName,
                StringComparison.OrdinalIgnoreCase);

        // Cache hit: the cached status and queue snapshot are reapplied without touching the
        // spooler. Tooltips keep the values set by the last completed probe.
        if (!force && sameCachedPrinter &&
            DateTime.UtcNow - _lastPrinterTelemetryUtc < TimeSpan.FromSeconds(4))
        {
            LivePrinterStatus status = _lastPrinterTelemetry!.Status;
            _lastPrinterLiveState = status.State;
            _lastPrinterStatusDetail = status.Detail;
            SetPrinterStatus(
                status.Text,
                status.ForegroundHex,
                status.DotHex);
            ApplyBackstagePrintQueueSnapshot(_lastPrinterTelemetry.Queue);
            RefreshBackstagePrintButtonEnabled();
            return;
        }

        // One printer read feeds the whole dashboard. Never run dozens of
        // printui/status calls on every backstage open.
        if (_printerStatusProbeInFlight)
            return;

        // The generation number identifies this probe; a later probe or a printer switch bumps the
        // counter so this probe's result is ignored when it arrives.
        _printerStatusProbeInFlight = true;
        int generation = ++_printerStatusProbeGeneration;
        // The "Checking printer…" placeholder is shown only when the printer changed or nothing is
        // cached, so a refresh of the same printer keeps its previous status visible until the new
        // one lands.
        if (!sameCachedPrinter)
        {
            SetPrinterStatus(
                "Checking printer…",
                "#5F6368",
                "#9AA0A6");
        }

        // Fire-and-forget call: the task is not awaited, and its own handlers log failures and
        // clear the in-flight flag.
        _ = CompleteBackstagePrinterStatusProbeAsync(printerName, generation);
    }

    /// <summary>
    /// Finishes a status probe. It awaits the worker read, then applies the result only if the
    /// window is still alive, no newer probe or printer switch has happened, and the active printer
    /// is still the one that was read.
    /// </summary>
    private async Task CompleteBackstagePrinterStatusProbeAsync(
        string expectedPrinter,
        int generation)
    {
        try
        {
            PrinterTelemetrySnapshot telemetry =
                await PrinterStatusWorker.ReadAsync(
                    expectedPrinter,
                    _lifetimeCancellation.Token);

            if (_lifetimeCancellation.IsCancellationRequested ||
                generation != _printerStatusProbeGeneration)
                return;

            // A second check of the printer name, because the active profile can change without
            // the generation counter moving.
            if (!string.Equals(
                    ReadActivePrintProfile().PrinterFullName,
                    expectedPrinter,
                    StringComparison.OrdinalIgnoreCase))
                return;

            // Caching happens only after all staleness checks pass, so the four-second cache never
            // holds another printer's data.
            _lastPrinterTelemetry = telemetry;
            _lastPrinterTelemetryUtc = DateTime.UtcNow;

            LivePrinterStatus status = telemetry.Status;
            _lastPrinterLiveState = status.State;
            _lastPrinterStatusDetail = status.Detail;
            SetPrinterStatus(
                status.Text,
                status.ForegroundHex,
                status.DotHex);
            BackstagePrinterStatusText!.ToolTip = status.Detail;
            BackstagePrinterStatusDot!.ToolTip = status.Detail;
            ApplyBackstagePrintQueueSnapshot(telemetry.Queue);
            RefreshBackstagePrintButtonEnabled();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures are logged only; the panel keeps whatever status it showed before.
            ErrorLogger.Log("Printer status response", ex);
        }
        finally
        {
            // Cleared in every outcome, including discarded or cancelled results; otherwise later
            // status updates would return early forever.
            _printerStatusProbeInFlight = false;

            // A printer switch while this probe ran bumped the generation; its request was
            // skipped because of the in-flight flag, so probe again for the current printer.
            if (!_lifetimeCancellation.IsCancellationRequested &&
                generation != _printerStatusProbeGeneration)
                UpdateBackstagePrinterStatus();
        }
    }

    /// <summary>
    /// Redraws the queue from cached telemetry when that telemetry belongs to the active printer.
    /// With force it also starts a forced status probe, which delivers a fresh queue snapshot with
    /// the status.
    /// </summary>
    private void UpdateBackstagePrintQueue(bool force = false)
    {
        string? printerName = ReadActivePrintProfile().PrinterFullName;
        if (_lastPrinterTelemetry is not null &&
            string.Equals(
                _lastPrinterTelemetry.Queue.PrinterFullName,
                printerName,
                StringComparison.OrdinalIgnoreCase))
        {
            ApplyBackstagePrintQueueSnapshot(_lastPrinterTelemetry.Queue);
        }

        if (force)
            UpdateBackstagePrinterStatus(force: true);
    }

    /// <summary>
    /// Rebuilds the queue summary and the bound job list from one snapshot. The list is emptied
    /// first, so a failed snapshot leaves no jobs shown from an earlier read.
    /// </summary>
    private void ApplyBackstagePrintQueueSnapshot(
        PrinterQueueSnapshot snapshot)
    {
        _printQueueJobs.Clear();

        if (!snapshot.Success)
        {
            BackstageQueueCountText.Text = "?";
            BackstageQueueSummaryText.Text = "Queue unavailable";
            BackstageQueueDetailText.Text = string.IsNullOrWhiteSpace(snapshot.Error)
                ? "Windows did not return the selected printer queue."
                : snapshot.Error;
            BackstageQueueMoreText.Visibility = Visibility.Collapsed;
            return;
        }

        // A negative total reported by the worker is clamped to zero.
        int total = Math.Max(0, snapshot.TotalJobs);
        BackstageQueueCountText.Text = total.ToString();

        // Jobs are sorted into buckets by their status text. The printing, spooling and completed
        // buckets ignore letter case. The attention and waiting buckets are exact, case-sensitive
        // pattern matches.
        int printing = snapshot.Jobs.Count(j =>
            string.Equals(j.StatusText, "Printing", StringComparison.OrdinalIgnoreCase));
        int spooling = snapshot.Jobs.Count(j =>
            string.Equals(j.StatusText, "Spooling", StringComparison.OrdinalIgnoreCase));
        int attention = snapshot.Jobs.Count(j =>
            j.StatusText is "Needs attention" or "Error" or "Printer offline" or "Out of paper"
                            or "Blocked" or "Paused");
        int done = snapshot.Jobs.Count(j =>
            string.Equals(j.StatusText, "Completed", StringComparison.OrdinalIgnoreCase));
        int waiting = snapshot.Jobs.Count(j =>
            j.StatusText is "Waiting" or "Restarted" or "Retained");
        int knownStates = printing + spooling + attention + done + waiting;
        // Jobs in the total that match no bucket are shown as "other". Example: total 8 with 2
        // printing, 1 waiting and 1 completed gives 8 − 4 = 4 other. The clamp keeps it at zero if
        // the buckets ever exceed the total.
        int other = Math.Max(0, total - knownStates);

        if (total == 0)
        {
            BackstageQueueSummaryText.Text = "No jobs in queue";
            BackstageQueueDetailText.Text =
                "Windows reports that the selected printer queue is empty.";
        }
        else
        {
            // Builds a summary such as "5 print jobs · 2 printing · 3 other", listing only the
            // non-zero buckets.
            var parts = new List<string> { $"{total} print job{(total == 1 ? "" : "s")}" };
            if (printing > 0) parts.Add($"{printing} printing");
            if (spooling > 0) parts.Add($"{spooling} spooling");
            if (waiting > 0) parts.Add($"{waiting} waiting");
            if (attention > 0) parts.Add($"{attention} needs attention");
            if (done > 0) parts.Add($"{done} completed");
            if (other > 0) parts.Add($"{other} other");
            BackstageQueueSummaryText.Text = string.Join(" · ", parts);
            BackstageQueueDetailText.Text =
                "Live Windows spooler state for the selected printer.";
        }

        // Only the first six jobs of the snapshot go into the visible list.
        const int visibleJobs = 6;
        foreach (PrinterQueueJobSnapshot job in snapshot.Jobs.Take(visibleJobs))
            _printQueueJobs.Add(job);

        // The overflow count uses the snapshot's job list, not TotalJobs. Example: 9 listed jobs
        // show 6 and produce "+ 3 more jobs".
        int remaining = Math.Max(0, snapshot.Jobs.Count - visibleJobs);
        if (remaining > 0)
        {
            BackstageQueueMoreText.Text =
                $"+ {remaining} more job{(remaining == 1 ? "" : "s")} — open the Windows queue to see and manage all jobs.";
            BackstageQueueMoreText.Visibility = Visibility.Visible;
        }
        else
        {
            BackstageQueueMoreText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Sets the status text and its coloured dot. Each hex colour comes with a grey fallback brush,
    /// passed alongside it, for when the hex value cannot be used.
    /// </summary>
    private void SetPrinterStatus(string text, string foregroundHex, string dotHex)
    {
        BackstagePrinterStatusText.Text = text;
        BackstagePrinterStatusText.Foreground = Units.BrushFromHex(foregroundHex, Brushes.DimGray);
        BackstagePrinterStatusDot.Background = Units.BrushFromHex(dotHex, Brushes.Gray);
    }

    /// <summary>
    /// Any live state other than the enum's default value, StatusUnavailable, counts as printable here.
    /// </summary>
    private static bool LivePrinterStateAllowsPrint(
        LivePrinterState state) => state != default(LivePrinterState);

    /// <summary>
    /// The Print button is enabled only when all four hold: no print running, the last paper plan
    /// was verified, a printer is chosen, and the live state allows printing.
    /// </summary>
    private void RefreshBackstagePrintButtonEnabled()
    {
        if (BackstagePrintButton is null)
            return;

        BackstagePrintButton.IsEnabled =
            !_printInProgress &&
            _lastPaperPlanSafe &&
            !string.IsNullOrWhiteSpace(ReadActivePrintProfile().PrinterFullName) &&
            LivePrinterStateAllowsPrint(_lastPrinterLiveState);
    }

    /// <summary>
    /// Tests the queue name, full name, driver name and port name against the virtual-printer name
    /// check.
    /// </summary>
    private static bool IsVirtualPrintQueue(PrintQueue queue)
    {
        try
        {
            return IsVirtualPrinterName(queue.Name) ||
                   IsVirtualPrinterName(queue.FullName) ||
                   IsVirtualPrinterName(queue.QueueDriver?.Name) ||
                   IsVirtualPrinterName(queue.QueuePort?.Name);
        }
        catch
        {
            // If reading driver or port details throws, the check falls back to the two name
            // properties alone.
            return IsVirtualPrinterName(queue.Name) ||
                   IsVirtualPrinterName(queue.FullName);
        }
    }

    /// <summary>
    /// A full manual refresh. Clearing the verified media pair makes the paper-match update below
    /// treat the current request as unverified, so it starts a new media probe.
    /// </summary>
    private void BackstageRefreshPrinterStatus_Click(object sender, RoutedEventArgs e)
    {
        _verifiedMediaRequest = null;
        _verifiedMedia = null;
        PopulatePrinterList(force: true);
        UpdateBackstagePrinterStatus(force: true);
        // The status probe above is asynchronous, so this call redraws the queue from the existing
        // cache. The probe replaces it when it completes.
        UpdateBackstagePrintQueue(force: false);
        UpdateBackstagePaperMatchStatus();
        BackstagePrinterInfoText.Text = GetPrinterDetailText();
        BackstageDriverSettingsText.Text = GetDriverSettingsText();
    }

    private void BackstageRefreshPrintQueue_Click(object sender, RoutedEventArgs e)
    {
        UpdateBackstagePrintQueue(force: true);
    }

    /// <summary>
    /// Opens the Windows queue window for the active printer, and falls back to the Printers
    /// control panel if that fails.
    /// </summary>
    private void BackstageOpenWindowsPrintQueue_Click(object sender, RoutedEventArgs e)
    {
        string? printerName = ReadActivePrintProfile().PrinterFullName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            MessageBox.Show("Choose a printer first.", "Print queue",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // ArgumentList passes each argument separately. A printer name with spaces therefore
            // stays one argument after /n.
            var queueStartInfo = new ProcessStartInfo("rundll32.exe")
            {
                UseShellExecute = true
            };
            queueStartInfo.ArgumentList.Add("printui.dll,PrintUIEntry");
            queueStartInfo.ArgumentList.Add("/o");
            queueStartInfo.ArgumentList.Add("/n");
            queueStartInfo.ArgumentList.Add(printerName);
            // When Process.Start returns no process object, this is treated as a failure so the
            // fallback path runs.
            using System.Diagnostics.Process? queueProcess =
                System.Diagnostics.Process.Start(queueStartInfo);
            if (queueProcess is null)
                throw new InvalidOperationException("Windows did not open the printer queue window.");
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Open Windows print queue", ex);
            try
            {
                Process.Start(new ProcessStartInfo("control.exe", "printers")
                {
                    UseShellExecute = true
                })?.Dispose();
                StatusText.Text =
                    "Opened Windows Printers. Double-click the selected printer to view its queue.";
            }
            catch (Exception fallbackEx)
            {
                ErrorLogger.Log("Open Windows Printers fallback", fallbackEx);
                // When both attempts fail, the message shows the first exception, the one from
                // opening the queue window.
                MessageBox.Show(
                    "Windows could not open the print queue.\n\n" + ex.Message,
                    "Print queue",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Maps media modes to combo-box positions: 0 Automatic, 1 selected printer paper, 2 match
    /// document size. Any unknown mode maps to 0.
    /// </summary>
    private static int MediaModeToIndex(PrintMediaMode mode) => mode switch
    {
        PrintMediaMode.SelectedPrinterPaper => 1,
        PrintMediaMode.MatchDocumentSize => 2,
        _ => 0
    };

    /// <summary>
    /// The reverse mapping. Any index other than 1 or 2, including −1 for no selection, gives
    /// Automatic.
    /// </summary>
    private static PrintMediaMode MediaModeFromIndex(int index) => index switch
    {
        1 => PrintMediaMode.SelectedPrinterPaper,
        2 => PrintMediaMode.MatchDocumentSize,
        _ => PrintMediaMode.Automatic
    };

    /// <summary>
    /// Sets the three explanatory texts for a media mode. The preview help wording also depends on
    /// whether the last live printer state counts as confirmed.
    /// </summary>
    private void UpdateBackstageMediaModeText(PrintMediaMode mode)
    {
        // Returns without changes while any of the three text elements is null.
        if (BackstageMediaModeHelpText is null ||
            BackstageJalveLorAuthorityText is null ||
            BackstagePrintPreviewHelpText is null)
            return;

        switch (mode)
        {
            case PrintMediaMode.SelectedPrinterPaper:
                BackstageMediaModeHelpText.Text =
                    "Keeps the paper and orientation selected in Printer Properties. " +
                    "The JalveLor document stays at true 100% and is centred on that " +
                    "physical sheet. If the sheet is too small, printing is blocked.";
                BackstageJalveLorAuthorityText.Text =
                    "100% document size · centred on selected printer paper · " +
                    "no automatic fitting or rotation";
                BackstagePrintPreviewHelpText.Text = IsPhysicalPrinterConfirmedForPreview()
                    ? "The white sheet is the paper selected in Printer Properties; the blue outline is your JalveLor document at true 100%, centred on that sheet. Nothing is silently fitted, stretched or rotated."
                    : "The white sheet is based on the currently saved printer-paper settings. The selected Windows printer is not currently reporting Ready, so this remains a layout preview. The blue outline is your JalveLor document at true 100%.";
                break;

            case PrintMediaMode.MatchDocumentSize:
                BackstageMediaModeHelpText.Text =
                    "Requests physical paper matching the JalveLor document. JalveLor " +
                    "verifies the real printer DC before printing. If the driver " +
                    "substitutes A4/Letter/another size, the job is blocked instead " +
                    "of resized.";
                BackstageJalveLorAuthorityText.Text =
                    "100% document size · paper must match document · " +
                    "driver substitution is blocked";
                BackstagePrintPreviewHelpText.Text = IsPhysicalPrinterConfirmedForPreview()
                    ? "The white sheet is the document-size paper the connected printer has accepted. The blue document should coincide with it at true 100%. Dashed printable-area guides show any hardware margins."
                    : "The white sheet shows the requested document-size paper using saved driver information. The selected Windows printer is not currently reporting Ready; JalveLor will refresh its queue status before printing. The blue outline remains true 100%.";
                break;

            default:
                BackstageMediaModeHelpText.Text =
                    "Automatic preserves the printer's current paper whenever the " +
                    "document fits. If that sheet is too small, JalveLor tries the " +
                    "document's exact paper size and verifies what the driver accepted.";
                BackstageJalveLorAuthorityText.Text =
                    "100% document size · Automatic media choice · " +
                    "no silent fitting, stretching or rotation";
                BackstagePrintPreviewHelpText.Text = IsPhysicalPrinterConfirmedForPreview()
                    ? "The white sheet is the physical paper JalveLor has verified for this connected printer; the blue outline is your JalveLor document at true 100%. Automatic preserves a working larger printer sheet whenever possible."
                    : "The white sheet is based on the saved/current driver paper settings. The selected Windows printer is not currently reporting Ready. The blue outline is your JalveLor document at true 100%.";
                break;
        }
    }

    /// <summary>
    /// Four live states count as a confirmed physical printer for the preview wording: file output,
    /// spooling, printing and ready. Every other state gets the "not currently reporting Ready"
    /// wording.
    /// </summary>
    private bool IsPhysicalPrinterConfirmedForPreview() =>
        _lastPrinterLiveState is LivePrinterState.FileOutput or
            LivePrinterState.Spooling or
            LivePrinterState.Printing or
            LivePrinterState.Ready;

    /// <summary>
    /// Handles a user change of media mode. The _updatingUi flag suppresses the handler while code
    /// sets the combo.
    /// </summary>
    private void BackstageMediaModeCombo_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (_updatingUi || BackstageMediaModeCombo is null)
            return;

        PrintMediaMode mode =
            MediaModeFromIndex(BackstageMediaModeCombo.SelectedIndex);

        PrintProfile profile = ReadActivePrintProfile();
        // The profile is written back only when the mode actually changed. The texts, paper check
        // and preview are refreshed either way.
        if (profile.MediaMode != mode)
        {
            profile.MediaMode = mode;
            WriteActivePrintProfile(profile, recordHistory: true);
        }

        UpdateBackstageMediaModeText(mode);
        UpdateBackstagePaperMatchStatus();
        RefreshBackstagePrintPreview();
    }

    /// <summary>
    /// Bundles everything the media probe depends on: printer, saved ticket and driver data, page
    /// size and mode. A change to any of them gives a request unequal to the verified one.
    /// </summary>
    private PrinterMediaRequest CurrentMediaRequest()
    {
        PrintProfile profile = ReadActivePrintProfile();
        // A null printer name becomes an empty string, which EnsureMediaProbe rejects as blank.
        return new PrinterMediaRequest(
            profile.PrinterFullName ?? "",
            profile.PrintTicketBase64,
            profile.RawDevModeBase64,
            CurrentPage.WidthMm,
            CurrentPage.HeightMm,
            profile.MediaMode);
    }

    /// <summary>
    /// Records the newest wanted request, then starts a probe only if none is running, the request
    /// is not already verified, a printer is named, and the window is alive.
    /// </summary>
    private void EnsureMediaProbe(PrinterMediaRequest request)
    {
        // Stored before the early returns, so the running probe's finally block can see that a
        // newer request arrived and probe again for it.
        _requestedMedia = request;
        if (_mediaProbeInFlight ||
            _verifiedMediaRequest == request ||
            string.IsNullOrWhiteSpace(request.PrinterName) ||
            _lifetimeCancellation.IsCancellationRequested)
            return;

        _mediaProbeInFlight = true;
        _ = CompleteMediaProbeAsync(request);
    }

    /// <summary>
    /// Runs one media probe. Its result is kept only if the request still equals the current one.
    /// In every outcome it then chains one more probe for the newest request recorded while it was
    /// running.
    /// </summary>
    private async Task CompleteMediaProbeAsync(PrinterMediaRequest request)
    {
        try
        {
            PrinterMediaResult result =
                await PrinterStatusWorker.ReadMediaAsync(
                    request,
                    _lifetimeCancellation.Token);

            if (_lifetimeCancellation.IsCancellationRequested)
                return;

            // A newer page/preset/printer may be queued. Only the most recent
            // worker result may update the UI and becomes verified on success.
            if (CurrentMediaRequest() == request)
            {
                _verifiedMediaRequest = request;
                _verifiedMedia = result;
                // Re-running the paper-match update now finds a verified result for the current
                // request and shows the real plan instead of "Checking…".
                UpdateBackstagePaperMatchStatus();
                UpdateBackstagePrintPreviewPageSize();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Printer media response", ex);
        }
        finally
        {
            _mediaProbeInFlight = false;

            // Example: a page-size change during a probe records request B while A runs. A's
            // result is dropped as stale, and this block starts B's probe.
            if (!_lifetimeCancellation.IsCancellationRequested &&
                _requestedMedia is not null &&
                _requestedMedia != request)
                EnsureMediaProbe(_requestedMedia);
        }
    }

    /// <summary>
    /// Updates the paper-match banner and the paper-plan flag that gates printing. It also requests
    /// a media probe, and the probe calls back here when its result arrives.
    /// </summary>
    private void UpdateBackstagePaperMatchStatus()
    {
        if (_settings is null ||
            BackstagePaperMatchText is null ||
            BackstagePaperMatchBanner is null)
            return;

        PrintProfile profile = ReadActivePrintProfile();
        UpdateBackstageMediaModeText(profile.MediaMode);

        PrinterMediaRequest request = CurrentMediaRequest();
        EnsureMediaProbe(request);

        // A verified result is used only when it was made for exactly the current request;
        // otherwise media stays null and the banner shows "Checking…".
        PrinterMediaResult? media =
            _verifiedMediaRequest == request ? _verifiedMedia : null;
        // No plan, or an unsuccessful result, marks the plan unsafe. This disables printing and
        // shows a neutral grey banner that explains why.
        if (media?.Plan is not DirectPrintService.PrintPlan directPlan ||
            !media.Success)
        {
            _lastPaperPlanSafe = false;
            RefreshBackstagePrintButtonEnabled();
            BackstagePaperMatchText.Text =
                string.IsNullOrWhiteSpace(request.PrinterName)
                    ? "Choose a printer to verify physical paper."
                    : media is null
                        ? "Checking the driver's physical paper plan…"
                        : "Paper plan unavailable: " + media.Error +
                          " Reopen Print or refresh after correcting the printer settings.";
            BackstagePaperMatchBanner.Background =
                Units.BrushFromHex("#F6F7F9", Brushes.WhiteSmoke);
            BackstagePaperMatchBanner.BorderBrush =
                Units.BrushFromHex("#D7DCE3", Brushes.LightGray);
            BackstagePaperMatchText.Foreground =
                Units.BrushFromHex("#626A74", Brushes.DimGray);
            return;
        }

        _lastPaperPlanSafe = true;
        RefreshBackstagePrintButtonEnabled();

        DirectPrintService.MediaProbe probe = directPlan.Probe;
        // Edges are checked against the driver's hard margins in the plan's effective mode, which
        // Automatic may have resolved to either placement.
        bool clipsToPrintable = DocumentIntersectsHardMargins(
            CurrentPage,
            probe,
            profile.OffsetXmm,
            profile.OffsetYmm,
            directPlan.EffectiveMode);

        string docSize =
            DirectPrintService.DescribeMediaSize(
                CurrentPage.WidthMm,
                CurrentPage.HeightMm);
        string mediaSize =
            DirectPrintService.DescribeMediaSize(
                probe.PhysicalWidthMm,
                probe.PhysicalHeightMm);

        // Three cases. In the exact-size effective mode the sheet is verified against the
        // document. Otherwise the chosen sheet either already matches the document or the document
        // is centred on it at 100%.
        string primary = directPlan.EffectiveMode ==
            PrintMediaMode.MatchDocumentSize
            ? $"Paper verified at {probe.PhysicalWidthMm:0.#} × {probe.PhysicalHeightMm:0.#} mm " +
              $"({mediaSize}) to match this {docSize} document."
            : DirectPrintService.MediaMatches(
                probe.PhysicalWidthMm,
                probe.PhysicalHeightMm,
                CurrentPage.WidthMm,
                CurrentPage.HeightMm)
                ? "The selected printer paper already matches this " +
                  docSize + " document at 100%."
                : $"The {docSize} document will stay at 100% and be centred on the " +
                  $"printer's {probe.PhysicalWidthMm:0.#} × {probe.PhysicalHeightMm:0.#} mm " +
                  $"({mediaSize}) sheet.";

        // Margin sentence. Clipping takes priority; otherwise it states whether the driver reports
        // hard margins or edge-to-edge media.
        string margins = clipsToPrintable
            ? $" Some document edges cross the driver's reported printable area " +
              $"({probe.PrintableWidthMm:0.#} × {probe.PrintableHeightMm:0.#} mm), so those " +
              $"edges may clip unless the selected preset is borderless."
            : probe.HasHardMargins
                ? " The document is inside the driver's reported printable area."
                : " The driver reports edge-to-edge printable media.";

        // The plan's reason is appended only when the saved mode is Automatic, the only mode in
        // which the plan makes a choice.
        string selection = profile.MediaMode == PrintMediaMode.Automatic
            ? " " + directPlan.Reason
            : string.Empty;

        BackstagePaperMatchText.Text =
            "✓ " + primary + margins + selection +
            " No scaling or automatic rotation will be applied.";
        BackstagePaperMatchBanner.Background =
            Units.BrushFromHex("#EEF8F1", Brushes.Honeydew);
        BackstagePaperMatchBanner.BorderBrush =
            Units.BrushFromHex("#A9D4B4", Brushes.LightGreen);
        BackstagePaperMatchText.Foreground =
            Units.BrushFromHex("#285D36", Brushes.DarkGreen);
    }

    /// <summary>
    /// Reports whether the placed document extends beyond the driver's printable rectangle. Without
    /// hard margins nothing can clip, so it returns false.
    /// </summary>
    private static bool DocumentIntersectsHardMargins(
        PageModel page,
        DirectPrintService.MediaProbe probe,
        double offsetXmm,
        double offsetYmm,
        PrintMediaMode effectiveMode)
    {
        if (!probe.HasHardMargins)
            return false;

        bool exactMediaFitsDocument =
            effectiveMode == PrintMediaMode.MatchDocumentSize;

        // In exact-size mode the document starts at the sheet corner plus the offset; otherwise it
        // is centred. Example: a 100×150 page on a 210×297 sheet with no offset gives left 55 and
        // top 73.5.
        double left = exactMediaFitsDocument
            ? offsetXmm
            : (probe.PhysicalWidthMm - page.WidthMm) / 2 + offsetXmm;
        double top = exactMediaFitsDocument
            ? offsetYmm
            : (probe.PhysicalHeightMm - page.HeightMm) / 2 + offsetYmm;

        double right = left + page.WidthMm;
        double bottom = top + page.HeightMm;
        // The printable rectangle starts at the hard margins. Example: margins 3.2 and a printable
        // width of 203.6 put the right edge at 206.8, so the centred 55–155 range fits.
        double printableLeft = probe.HardMarginXmm;
        double printableTop = probe.HardMarginYmm;
        double printableRight = printableLeft + probe.PrintableWidthMm;
        double printableBottom = printableTop + probe.PrintableHeightMm;

        // Overshoots of up to 0.25 mm on any side are ignored. An exact-size page with zero offset
        // and 3.2 mm margins still clips, because 0 < 2.95.
        const double tolerance = 0.25;
        return left < printableLeft - tolerance ||
               top < printableTop - tolerance ||
               right > printableRight + tolerance ||
               bottom > printableBottom + tolerance;
    }

    /// <summary>
    /// Describes where the active preset is stored. The order of checks matters: a document-scoped
    /// preset wins over a save error, and a save error wins over the default message.
    /// </summary>
    private string GetPrinterDetailText()
    {
        string? fullName = ReadActivePrintProfile().PrinterFullName;
        if (string.IsNullOrWhiteSpace(fullName))
            return "Choose a printer above";

        if (UseDocumentPrintProfile)
            return "Printer preset is saved with this .jalvelor project.";

        if (!string.IsNullOrWhiteSpace(_lastSettingsSaveError))
            return "Printer preset is active for this session, but could not be saved on this computer.";

        return "Printer preset is remembered on this computer.";
    }

    /// <summary>
    /// Lists the driver options present in the saved print ticket, followed by a media-mode
    /// summary. With no ticket it returns guidance to open Printer Properties instead.
    /// </summary>
    private string GetDriverSettingsText()
    {
        PrintProfile profile = ReadActivePrintProfile();
        PrintTicket? ticket = DeserializePrintTicket(profile.PrintTicketBase64);
        if (ticket is null)
            return "Open Printer Properties to choose tray, media, quality, colour, duplex and borderless options.";

        var parts = new List<string>();
        if (ticket.InputBin is not null) parts.Add(ticket.InputBin.ToString()!);
        if (ticket.PageMediaType is not null) parts.Add(ticket.PageMediaType.ToString()!);
        if (ticket.OutputQuality is not null) parts.Add(ticket.OutputQuality.ToString()!);
        if (ticket.PageResolution is not null) parts.Add(ticket.PageResolution.ToString()!);
        if (ticket.OutputColor is not null) parts.Add(ticket.OutputColor.ToString()!);
        if (ticket.Duplexing is not null) parts.Add(ticket.Duplexing.ToString()!);

        try
        {
            if (ticket.PageBorderless is not null)
                parts.Add(ticket.PageBorderless.ToString()!);
        }
        catch
        {
            // Some drivers expose borderless as an extended/custom setting.
        }

        profile = ReadActivePrintProfile();
        string mediaSummary = profile.MediaMode switch
        {
            PrintMediaMode.SelectedPrinterPaper => "selected printer paper preserved",
            PrintMediaMode.MatchDocumentSize => "document-size paper mode",
            _ => "Automatic paper handling"
        };

        // When the ticket has none of the listed options, a shorter "Driver preset saved" text is
        // used so the line is never empty.
        return parts.Count == 0
            ? "Driver preset saved · " + mediaSummary + " · artwork remains at 100%."
            : string.Join(" · ", parts) + " · " + mediaSummary + " · artwork 100%";
    }

    /// <summary>
    /// Loads the Windows printer list in the background. It skips the reload when the combo already
    /// has items that were loaded less than 60 seconds ago, unless force is set.
    /// </summary>
    private async void PopulatePrinterList(bool force = false)
    {
        if (_printerListInFlight || _lifetimeCancellation.IsCancellationRequested ||
            BackstagePrinterCombo is null)
            return;

        if (!force && BackstagePrinterCombo.Items.Count > 0 &&
            DateTime.UtcNow - _lastPrinterListRefreshUtc < TimeSpan.FromSeconds(60))
            return;

        _printerListInFlight = true;
        try
        {
            PrinterListResult result =
                await PrinterStatusWorker.ReadPrintersAsync(
                    _lifetimeCancellation.Token);

            if (_lifetimeCancellation.IsCancellationRequested)
                return;

            // On error the refresh time is not updated, so the next call retries instead of
            // waiting out the 60 seconds.
            if (result.Error is not null)
            {
                BackstagePrinterInfoText.Text =
                    "Windows printer list unavailable: " + result.Error;
                return;
            }

            _lastPrinterListRefreshUtc = DateTime.UtcNow;

            string? active = ReadActivePrintProfile().PrinterFullName;
            // Selection changes made here run with _updatingUi set, so the combo's handler does
            // not treat them as a user choice. The previous flag value is restored afterwards.
            bool old = _updatingUi;
            try
            {
                _updatingUi = true;
                BackstagePrinterCombo.ItemsSource = result.Names;
                // Reselects the active printer, ignoring letter case. If the active printer is no
                // longer listed, the selection stays empty.
                BackstagePrinterCombo.SelectedItem = result.Names.FirstOrDefault(n =>
                    string.Equals(n, active, StringComparison.OrdinalIgnoreCase));

                // Only when no printer is active does it fall back to the Windows default printer,
                // or to the first listed name if there is no default.
                if (BackstagePrinterCombo.SelectedItem is null &&
                    string.IsNullOrWhiteSpace(active))
                {
                    BackstagePrinterCombo.SelectedItem =
                        result.Names.FirstOrDefault(n => string.Equals(
                            n, result.DefaultName,
                            StringComparison.OrdinalIgnoreCase)) ??
                        result.Names.FirstOrDefault();
                }
            }
            finally
            {
                _updatingUi = old;
            }

            // If there is no saved active preset yet, adopt the selected
            // default printer.
            if (string.IsNullOrWhiteSpace(active) &&
                BackstagePrinterCombo.SelectedItem is string selectedDefault)
            {
                SelectPrinter(selectedDefault);
                SyncBackstagePrintFields();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Printer enumeration response", ex);
        }
        finally
        {
            _printerListInFlight = false;
        }
    }

    /// <summary>
    /// Applies a user's printer choice. Programmatic selections are ignored through the _updatingUi
    /// flag.
    /// </summary>
    private void BackstagePrinterCombo_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (_updatingUi || BackstagePrinterCombo.SelectedItem is not string full)
            return;

        SelectPrinter(full);
        SyncBackstagePrintFields();
        RefreshBackstagePrintPreview();
    }

    /// <summary>
    /// Switches the active printer. It invalidates all cached status, queue and media results,
    /// saves the outgoing profile, and loads the profile for the new printer.
    /// </summary>
    private void SelectPrinter(string fullName)
    {
        // Bumping the generation makes any in-flight status probe discard its result. Clearing the
        // telemetry forces the next status update to probe.
        _printerStatusProbeGeneration++;
        _lastPrinterTelemetry = null;
        _lastPrinterTelemetryUtc = DateTime.MinValue;
        _printQueueJobs.Clear();
        if (BackstageQueueCountText is not null) BackstageQueueCountText.Text = "0";
        if (BackstageQueueSummaryText is not null)
            BackstageQueueSummaryText.Text = "Refreshing queue…";
        if (BackstageQueueDetailText is not null)
            BackstageQueueDetailText.Text =
                "Reading the selected Windows printer queue.";
        // The live state and paper plan are reset to unavailable and unsafe, so printing stays
        // disabled until new probes confirm the new printer.
        _lastPrinterLiveState = LivePrinterState.StatusUnavailable;
        _lastPaperPlanSafe = false;
        RefreshBackstagePrintButtonEnabled();

        // A blank name stops after the reset, leaving the active profile unchanged.
        if (string.IsNullOrWhiteSpace(fullName))
            return;

        _verifiedMediaRequest = null;
        _verifiedMedia = null;

        PrintProfile current = ReadActivePrintProfile();

        // Preserve the previous printer/file's settings before switching.
        RememberSessionPrinterProfile(current);
        // The outgoing profile is also saved to computer settings when presets are not stored in
        // the document. The switch continues whatever the save outcome.
        if (!UseDocumentPrintProfile && !string.IsNullOrWhiteSpace(current.PrinterFullName))
        {
            RememberComputerPrinterProfile(current);
            SettingsStore.TrySave(_settings!, out _);
        }

        PrintProfile next;
        // Profile choice. Reselecting the same printer (ignoring case) keeps the current profile;
        // otherwise a remembered profile for that printer is used if one exists.
        if (string.Equals(current.PrinterFullName, fullName, StringComparison.OrdinalIgnoreCase))
        {
            next = current;
        }
        else if (TryGetRememberedPrinterProfile(fullName, out PrintProfile remembered))
        {
            next = remembered;
        }
        else
        {
            // A new profile carries over only the copies and media mode from the current one.
            // Copies are clamped to 1–999, so 0 becomes 1 and 1500 becomes 999.
            next = new PrintProfile(
                fullName,
                null,
                null,
                0,
                0,
                Math.Clamp(current.Copies, 1, PrintJobSequence.MaxCopies),
                current.MediaMode);
        }

        WriteActivePrintProfile(next, recordHistory: true);
        UpdatePrinterInfo();
    }
}
