/*
 * Runs one guarded close sequence, with _windowClosingInProgress as the re-entry flag; every early
 * exit cancels the close and clears that flag so a later attempt can start fresh. Running batches,
 * printing and preflight each block the close, and so do a failed text edit or a declined save.
 * Only after those checks pass does it tear down timers, the lifetime token, the message hook and
 * the clipboard rescue, then save settings and recovery state.
 */
using System;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CaldeVio;

public partial class MainWindow
{
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Window events can re-enter during modal prompts, print dialogs and batch cancellation.
        // Treat every close request as one transaction.
        if (_windowClosingInProgress) { e.Cancel = true; return; }
        _windowClosingInProgress = true;

        // Batches are only signalled to cancel, not awaited; the close is refused, so the user
        // must close again once every batch reports IsFinished.
        if (_publisherBatches.Any(w => !w.IsFinished))
        {
            foreach (var batch in _publisherBatches.Where(w => !w.IsFinished)) batch.Cancellation.Cancel();
            e.Cancel = true;
            _windowClosingInProgress = false;
            StatusText.Text = "Cancelling the active Publisher batch. Close this document after it stops.";
            return;
        }
        // No message is shown on this path, so the close is silently refused until both flags are
        // cleared.
        if (_printInProgress || _preflightInProgress)
        {
            e.Cancel = true;
            _windowClosingInProgress = false;
            return;
        }

        // Here the user is closing the document, not aborting a print or publishing run.
        // Preserve pending text edits as document state before asking to save.
        try
        {
            // ToList takes a snapshot, so the loop walks a copy rather than the live collection
            // while EndTextEdit runs.
            foreach (var t in _itemViews.Values.ToList()) t.EndTextEdit();
            if (!ConfirmSaveIfNeeded())
            {
                e.Cancel = true;
                _windowClosingInProgress = false;
                return;
            }
        }
        catch (Exception ex)
        {
            e.Cancel = true;
            _windowClosingInProgress = false;
            ErrorLogger.Log("Close document", ex);
            MessageBox.Show(this, "The current edit could not be finalised. The document remains open.\n\n" + ex.Message,
                "Document not closed", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // From here onward the window is genuinely closing. Do not call Close() again.
        _liveThumbnailTimer?.Stop();
        _lifetimeCancellation.Cancel();
        _printerStatusTimer.Stop();
        _autosaveTimer.Stop();
        // Blocks the UI thread until any running autosave completes, so the settings save and
        // recovery cleanup below run after it.
        try { _autosaveTask?.GetAwaiter().GetResult(); }
        catch (Exception ex) { ErrorLogger.Log("Close autosave wait", ex); }
        // Hook removal failures are swallowed without logging, unlike the neighbouring cleanup
        // steps.
        try { _windowSource?.RemoveHook(WindowMessageHook); } catch { }
        try { _clipboardRescue?.Dispose(); }
        catch (Exception ex) { ErrorLogger.Log("Close clipboard rescue", ex); }
        _settings.PreviousSessionClosedCleanly = true;
        _settings.ZoomPercent = ZoomSlider.Value;
        try
        {
            // If Save throws, the catch only logs it, the close still completes, and recovery
            // Delete and Dispose still run below.
            SettingsStore.Save(_settings);
        }
        catch (Exception ex) { ErrorLogger.Log("Close settings/recovery cleanup", ex); }
        try { _recovery.Delete(); }
        catch (Exception ex) { ErrorLogger.Log("Close settings/recovery cleanup", ex); }
        finally { _recovery.Dispose(); }
    }
}
