/*
 * Handles colour, selection, checking and conversion commands for the main window, all sharing the
 * same selection, page and history state. The colour commands first prepare every change, then
 * apply it, and restore the old colours if anything throws. History is recorded only after a
 * change succeeds. Drag-box selection runs Begin, Update, End or Cancel, then Finish, and these
 * share the _marquee fields and the mouse capture. Output checks run on snapshot copies of the
 * pages behind a progress window. Batch conversion finds source files in chosen folders, lets the
 * user review them, and then queues the conversion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using Path = System.IO.Path;

namespace CaldeVio;

public partial class MainWindow : Window
{
    #region Object colours
    /// <summary>
    /// Table cells get the first chance at the colour; otherwise it goes to every unlocked selected
    /// object that supports the role. A single object in text editing can take the colour on just
    /// its selected text. Otherwise every model is snapshotted and a replacement is prepared before
    /// any model changes, so an error in Parse, the budget check or preparation leaves all objects
    /// untouched. Errors end in the outer catch, which logs them and shows a warning.
    /// </summary>
    private void ApplySelectedColour(DocumentColourRole role, string colour)
    {
        if (!CanEditDocumentColours()) return;
        // A true result means the table path handled the colour, so the selected objects are not
        // looked at.
        if (TryColourTableCells(role, colour)) return;
        // Unsupported or locked objects are dropped without a message, so selecting one locked
        // shape and one unlocked shape colours only the unlocked one.
        List<DesignerItem> chosen = _selected.Where(v => !v.Model.Locked && DocumentColourService.Supports(v.Model, role)).ToList();
        if (chosen.Count == 0)
        {
            StatusText.Text = "Select an unlocked object that uses this colour property.";
            return;
        }
        try
        {
            if (role == DocumentColourRole.Text)
            {
                var text = DocumentColourService.Parse(colour);
                // Alpha below 255 is refused only when some chosen object is being edited, has
                // prepared inline formatting or stores RTF; plain text objects can still take a
                // translucent colour.
                if (text.A != 255 && chosen.Any(v => v.IsTextEditing || v.HasPreparedInlineTextFormatting || !string.IsNullOrEmpty(v.Model.RichTextRtfBase64)))
                {
                    StatusText.Text = "Rich text needs an opaque text colour. Use the object's Opacity for transparent text.";
                    MessageBox.Show(this, StatusText.Text, "Text colour", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
            // Inline formatting is prepared on the single editing object before
            // TryApplyTextForeground, so that call can work on the current text selection.
            if (role == DocumentColourRole.Text && chosen.Count == 1 && chosen[0].IsTextEditing)
                chosen[0].PrepareInlineTextFormatting();
            // When the single object takes the colour, the model is read back from the visual and
            // the method returns early; when it returns false, the object-wide path below runs
            // instead.
            if (role == DocumentColourRole.Text && chosen.Count == 1 && chosen[0].TryApplyTextForeground(colour))
            {
                chosen[0].SyncModelFromVisual();
                InvalidateCurrentThumbnail(); UpdateInspector(); RecordHistory();
                StatusText.Text = "Text colour applied to the selected text.";
                return;
            }
            // The budget check comes before any text edit ends, so a refusal leaves even edit
            // state as it was.
            DocumentColourService.ValidateEditBudget(chosen.Select(v => v.Model));
            // Ending edits and syncing first makes the snapshots below hold the latest typed text,
            // not a stale model.
            foreach (DesignerItem item in chosen) { item.EndTextEdit(); item.SyncModelFromVisual(); }
            (DesignerItem Item, DesignObjectModel Old, DesignObjectModel New)[] colourUpdates = chosen
                .Select(v => (v, Old: v.Model.CreateSnapshot(), New: DocumentColourService.PrepareObject(v.Model, role, colour)))
                .ToArray();
            try
            {
                // Only colour fields are copied from each prepared replacement, so text
                // formatting, geometry and other properties of the live model are left as they
                // are.
                foreach (var (target, _, replacement) in colourUpdates)
                    DocumentColourService.CopyColourFields(replacement, target.Model);
                foreach (var update in colourUpdates)
                    update.Item.RefreshFromModel(false);
            }
            catch
            {
                // Every item gets its old colour fields back, including items not yet updated when
                // the throw happened, and all views are refreshed before the rethrow reaches the
                // outer catch.
                foreach (var update in colourUpdates)
                    DocumentColourService.CopyColourFields(update.Old, update.Item.Model);
                foreach (var update in colourUpdates)
                    update.Item.RefreshFromModel(false);
                throw;
            }
            InvalidateCurrentThumbnail(); UpdateInspector(); RecordHistory();
            StatusText.Text = $"{role} colour applied to {colourUpdates.Length} object(s). Text formatting, geometry and printer preferences are unchanged.";
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Apply object colour", ex);
            MessageBox.Show(this, ex.Message, "Colour not applied", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A cancelled dialog returns null. The current colour is normalised with #FFFFFFFF as its
    /// fallback before comparing, so picking the existing colour records no history entry.
    /// </summary>
    private void PageColour_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEditDocumentColours()) return;
        string colour = ShowHexColourDialog(CurrentPage.BackgroundColor, "Current page background");
        if (colour == null || colour == Units.NormalizeHex(CurrentPage.BackgroundColor, "#FFFFFFFF")) return;
        // The model, the canvas brush and the background box are updated together so the page and
        // the inspector agree before the thumbnail and history refresh.
        CurrentPage.BackgroundColor = colour;
        DesignCanvas.Background = Units.BrushFromHex(colour, Brushes.White);
        PageBackgroundBox.Text = colour;
        InvalidateCurrentThumbnail(); RefreshColourInspector(); RecordHistory();
        StatusText.Text = "Current page background changed. Page size and printer settings are unchanged.";
    }
    /// <summary>
    /// Text edits on every view end and the editor state is committed first, so the palette and the
    /// replacement plan read current models. The plan is applied across all pages or just the
    /// current one. If Apply or the refresh throws, Rollback restores the plan's targets, the views
    /// and canvas are redrawn, and the outer catch reports the error.
    /// </summary>
    private void ReplaceDocumentColour_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEditDocumentColours()) return;
        try
        {
            foreach (DesignerItem item in _itemViews.Values) item.EndTextEdit();
            CommitCurrentEditorState();
            IReadOnlyList<DocumentColourSwatch> palette = DocumentColourService.Palette(_document.Pages);
            ReplaceDocumentColourDialog dialog = new(this, palette);
            if (dialog.ShowDialog() != true || dialog.OldColour == null || dialog.NewColour == null) return;
            // The collection expression wraps the current page alone when the dialog's all-pages
            // option is off.
            DocumentColourService.Replacement plan = DocumentColourService.PrepareReplacement(dialog.AllPages ? _document.Pages : [CurrentPage], dialog.OldColour, dialog.NewColour);
            // A plan that touches no object and no background returns here, so nothing is redrawn
            // and no history is recorded.
            if (plan.ObjectCount == 0 && plan.PageCount == 0)
            {
                StatusText.Text = "No unlocked matching colours in the chosen pages. Nothing changed.";
                return;
            }
            try
            {
                plan.Apply();
                foreach (DesignerItem item in _itemViews.Values) item.RefreshFromModel(false);
                DesignCanvas.Background = Units.BrushFromHex(CurrentPage.BackgroundColor, Brushes.White);
            }
            catch
            {
                plan.Rollback();
                foreach (DesignerItem item in _itemViews.Values) item.RefreshFromModel(false);
                DesignCanvas.Background = Units.BrushFromHex(CurrentPage.BackgroundColor, Brushes.White);
                throw;
            }
            // All thumbnails and the page list are refreshed because other pages may have changed
            // when all pages were chosen.
            PageBackgroundBox.Text = CurrentPage.BackgroundColor;
            InvalidateAllThumbnails(); RefreshPagesList(); UpdateInspector(); RecordHistory();
            StatusText.Text = $"Replaced colour in {plan.ObjectCount} object(s) and {plan.PageCount} page background(s). Undo restores the previous colours.";
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Replace document colour", ex);
            MessageBox.Show(this, ex.Message, "Colour replacement not completed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    #endregion
    /// <summary>
    /// Only builds the path under SettingsStore.AppFolder; Path.Combine does not create the folder.
    /// </summary>
    private static string PreviousVersionsFolder => Path.Combine(SettingsStore.AppFolder, "PreviousVersions");

    /// <summary>
    /// Swaps in a newly opened document and restores the old one if the UI load fails. The previous
    /// document, path, fingerprint, page index, modified flag, history index and a copy of the
    /// history entries are captured first. The recovery file is deleted only after the new document
    /// loads.
    /// </summary>
    private void InstallOpenedDocument(JalveLorDocument candidate, string path, DocumentFileFingerprint fingerprint, bool modified)
    {
        DocumentPersistence.Normalize(candidate); ApplyActiveCropEdits();
        foreach (DesignerItem item in _itemViews.Values.ToList()) item.EndTextEdit();
        JalveLorDocument previousDocument = _document; string previousPath = _currentPath;
        DocumentFileFingerprint previousFingerprint = _currentFileFingerprint; int previousIndex = _currentPageIndex;
        // ToArray copies the history entries, so the catch can rebuild the undo stack even if
        // loading cleared or replaced the live list.
        int previousHistoryIndex = _historyIndex; bool previousModified = _modified; byte[][] previousHistory = _history.ToArray();
        try
        {
            _document = candidate; _currentPageIndex = 0; _currentPath = path; _currentFileFingerprint = fingerprint; _modified = modified;
            _thumbnailCache.Clear();
            // _modified is set again after LoadDocumentIntoUi, so the title shows the caller's
            // value whatever the load leaves in the flag.
            LoadDocumentIntoUi(true); _modified = modified; UpdateTitleAndSaveState();
        }
        catch
        {
            _document = previousDocument; _currentPath = previousPath; _currentFileFingerprint = previousFingerprint;
            _currentPageIndex = previousIndex; _modified = previousModified;
            // History and the save state are restored in the finally block, so they come back even
            // if reloading the previous document also throws; the original exception is then
            // rethrown.
            _thumbnailCache.Clear(); try { LoadDocumentIntoUi(false); } finally
            {
                _history.Clear(); _history.AddRange(previousHistory); _historyIndex = previousHistoryIndex; _modified = previousModified; UpdateTitleAndSaveState();
            }
            throw;
        }
        _recovery.Delete();
    }

    #region Insert element gallery
    /// <summary>
    /// The cached thumbnail is dropped at once, and a 250 ms Background timer is restarted on each
    /// call. Five nudges 100 ms apart therefore give one InvalidateCurrentThumbnail, 250 ms after
    /// the last nudge. The timer is created once, stops itself on Tick, and skips the refresh after
    /// shutdown has begun.
    /// </summary>
    private void QueueLiveThumbnailRefresh()
    {
        _thumbnailCache.Remove(CurrentPage.Id); // Conservative correctness; keyboard nudges coalesce below.
        if (_liveThumbnailTimer == null)
        {
            _liveThumbnailTimer = new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(250)};
            _liveThumbnailTimer.Tick += (_, _) =>
            {
                _liveThumbnailTimer.Stop();
                if (!_lifetimeCancellation.IsCancellationRequested) InvalidateCurrentThumbnail();
            };
        }
        _liveThumbnailTimer.Stop(); _liveThumbnailTimer.Start();
    }
    /// <summary>
    /// The catalog is validated before the gallery opens, so a catalog error is reported before the
    /// user chooses anything. CanAddObjects(1) is checked only after a preset is picked. Cancelling
    /// or picking no preset returns without touching the page.
    /// </summary>
    private void OpenElementsGallery_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ElementCatalog.ValidateAll();
            ElementGalleryWindow gallery = new() { Owner = this };
            if (gallery.ShowDialog() != true || gallery.SelectedPreset == null) return;
            if (!CanAddObjects(1)) return;
            DesignObjectModel model = ElementCatalog.CreateModel(gallery.SelectedPreset);
            CentreModel(model); AddModelToPage(model, true); RecordHistory();
            StatusText.Text = model.Name + " added. Resize, rotate, flip or recolour it like any other shape.";
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Insert element", ex);
            MessageBox.Show(this, "JalveLor could not insert that element. Nothing was added.\n\n" + ex.Message, "Insert element", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    #endregion

    #region Help and About
    private void HelpAndFileIcons_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is not opened while printing or a document check runs. OpenOutputSettings is
        // passed so the dialog can open that window with itself as owner.
        if (_printInProgress || _preflightInProgress) return;
        HelpAndFileIconsDialog dialog = new(this, _currentPath, OpenOutputSettings);
        dialog.ShowDialog();
    }

    private void OnlinePublisherConverter_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the default browser; on failure the URL is shown in
            // the message so the user can open it themselves.
            Process.Start(new ProcessStartInfo(PublisherConverterUrl) { UseShellExecute = true });
            StatusText.Text = "Opened the free Publisher File Converter in your web browser.";
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Open online Publisher converter", ex);
            MessageBox.Show(this, "JalveLor could not open the online Publisher File Converter in your default browser.\n\n" + PublisherConverterUrl,
                            "Publisher File Converter", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    #endregion
    /// <summary>
    /// Returns false and leaves the event unhandled unless the left button went down on empty
    /// workspace. The press must be inside the canvas scroller or on the workspace grid itself, and
    /// outside any designer item, scrollbar, thumb, ruler or table overlay. Crop edits and text
    /// edits are committed before the previous selection ids are stored for the Ctrl, Shift and
    /// cancel cases.
    /// </summary>
    private bool BeginMarquee(MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || FileBackstage.Visibility == Visibility.Visible || _guideDragActive
            || e.OriginalSource is not DependencyObject origin
            || FindVisualAncestor<DesignerItem>(origin) != null
            || FindVisualAncestor<ScrollBar>(origin) != null
            || FindVisualAncestor<Thumb>(origin) != null
            || IsVisualDescendantOf(origin, TopRulerCanvas) || IsVisualDescendantOf(origin, LeftRulerCanvas)
            || IsVisualDescendantOf(origin, TableMoveOverlay)
            || (!IsVisualDescendantOf(origin, CanvasScroller) && origin != WorkspaceGrid)) return false;
        ApplyActiveCropEdits();
        foreach (DesignerItem item in _selected.ToList()) item.EndTextEdit();
        // The threshold test in UpdateMarquee uses the workspace point, while the box and the hit
        // region use canvas coordinates.
        _marqueeStart = e.GetPosition(DesignCanvas);
        _marqueeStartScreen = e.GetPosition(WorkspaceGrid);
        // Modifiers are captured at press time, and EndMarquee uses these rather than the keys
        // held at release.
        _marqueeModifiers = Keyboard.Modifiers;
        _marqueePrevious.Clear();
        foreach (DesignerItem item in _selected) _marqueePrevious.Add(item.Model.Id);
        _marqueeMoved = false;
        // The box starts collapsed, so a plain click never flashes a rectangle; the high Z index
        // keeps it above overlay content.
        _marqueeVisual = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(35, 111, 225)),
            StrokeThickness = 1,
            Fill = new SolidColorBrush(Color.FromArgb(24, 35, 111, 225)),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        SelectionOverlayCanvas.Children.Add(_marqueeVisual);
        Panel.SetZIndex(_marqueeVisual, 20000);
        // SubTree capture routes mouse moves and the release to the workspace grid even outside
        // the window; if capture fails, the box is removed and the press is left for other
        // handlers.
        _marqueeActive = Mouse.Capture(WorkspaceGrid, CaptureMode.SubTree);
        if (!_marqueeActive)
        {
            SelectionOverlayCanvas.Children.Remove(_marqueeVisual);
            _marqueeVisual = null;
            return false;
        }
        DesignCanvas.Focus();
        e.Handled = true;
        return true;
    }
    /// <summary>
    /// A move with the button already up cancels and restores the earlier selection. Moving at
    /// least the system drag distance on either axis sets _marqueeMoved, which stays set. Within 18
    /// DIP of a scroller edge each move scrolls 12 DIP, so viewport.X = 10 scrolls left by 12. Rect
    /// normalises reverse drags: start (100,100) and pointer (40,60) give left 40, top 60, width
    /// 60, height 40.
    /// </summary>
    private void UpdateMarquee(MouseEventArgs e)
    {
        if (!_marqueeActive || _marqueeVisual == null) return;
        if (e.LeftButton != MouseButtonState.Pressed) { CancelMarquee(); return; }
        Point screen = e.GetPosition(WorkspaceGrid);
        if (!_marqueeMoved && (Math.Abs(screen.X - _marqueeStartScreen.X) >= SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(screen.Y - _marqueeStartScreen.Y) >= SystemParameters.MinimumVerticalDragDistance)) _marqueeMoved = true;
        if (_marqueeMoved)
        {
            Point viewport = e.GetPosition(CanvasScroller);
            if (viewport.X < 18) CanvasScroller.ScrollToHorizontalOffset(CanvasScroller.HorizontalOffset - 12);
            else if (viewport.X > CanvasScroller.ActualWidth - 18) CanvasScroller.ScrollToHorizontalOffset(CanvasScroller.HorizontalOffset + 12);
            if (viewport.Y < 18) CanvasScroller.ScrollToVerticalOffset(CanvasScroller.VerticalOffset - 12);
            else if (viewport.Y > CanvasScroller.ActualHeight - 18) CanvasScroller.ScrollToVerticalOffset(CanvasScroller.VerticalOffset + 12);

            Rect visual = new(_marqueeStart, e.GetPosition(DesignCanvas));
            _marqueeVisual.Visibility = Visibility.Visible;
            Canvas.SetLeft(_marqueeVisual, visual.Left); Canvas.SetTop(_marqueeVisual, visual.Top);
            _marqueeVisual.Width = visual.Width; _marqueeVisual.Height = visual.Height;
        }
        e.Handled = true;
    }
    /// <summary>
    /// The DIP box is converted to millimetres to match the model items passed to
    /// SelectionGeometry.Enclosed. Ctrl toggles, Shift adds, and no modifier replaces. With
    /// previous {A,B} and enclosed {B,C}, Ctrl gives {A,C}, Shift gives {A,B,C} and none gives
    /// {B,C}. A click without movement clears the selection unless Ctrl or Shift was held.
    /// </summary>
    private void EndMarquee(MouseButtonEventArgs e)
    {
        if (!_marqueeActive || e.ChangedButton != MouseButton.Left) return;
        if (_marqueeMoved)
        {
            Rect dragged = new(_marqueeStart, e.GetPosition(DesignCanvas));
            Rect selectionRegion = new(Units.DipToMm(dragged.X), Units.DipToMm(dragged.Y), Units.DipToMm(dragged.Width), Units.DipToMm(dragged.Height));
            var enclosed = SelectionGeometry.Enclosed(CurrentPage.Items, selectionRegion);
            bool toggle = (_marqueeModifiers & ModifierKeys.Control) != 0, add = toggle || (_marqueeModifiers & ModifierKeys.Shift) != 0;
            var chosen = add ? new HashSet<string>(_marqueePrevious) : new HashSet<string>();
            foreach (string id in enclosed)
            {
                if (toggle && chosen.Contains(id)) chosen.Remove(id);
                else chosen.Add(id);
            }
            ClearSelection();
            foreach (DesignerItem item in _itemViews.Values.Where(v => chosen.Contains(v.Model.Id))) SelectItem(item, true);
            StatusText.Text = $"{_selected.Count} object(s) selected.";
        }
        else if ((_marqueeModifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0) ClearSelection();
        FinishMarquee();
        e.Handled = true;
    }
    /// <summary>
    /// Puts back the selection recorded at press time before the shared teardown.
    /// </summary>
    private void CancelMarquee()
    {
        if (!_marqueeActive) return;
        ClearSelection();
        foreach (DesignerItem item in _itemViews.Values.Where(v => _marqueePrevious.Contains(v.Model.Id))) SelectItem(item, true);
        FinishMarquee();
    }
    /// <summary>
    /// Capture is released only if the workspace grid still holds it, so capture taken by another
    /// element is not cleared.
    /// </summary>
    private void FinishMarquee()
    {
        _marqueeActive = false;
        if (_marqueeVisual != null) SelectionOverlayCanvas.Children.Remove(_marqueeVisual);
        _marqueeVisual = null;
        if (Mouse.Captured == WorkspaceGrid) Mouse.Capture(null);
    }
    private void OutputSettings_Click(object sender, RoutedEventArgs e) => OpenOutputSettings(this);

    /// <summary>
    /// Not opened during printing, a check or shutdown. The callback returns null on success or a
    /// message for the dialog to show; when TryUpdate gives no message, a default text is logged
    /// and returned.
    /// </summary>
    private void OpenOutputSettings(Window owner)
    {
        if (_printInProgress || _preflightInProgress || _lifetimeCancellation.IsCancellationRequested) return;
        OutputSettingsDialog dialog = new(owner, _settings.AutomaticDocumentChecks, enabled =>
        {
            if (!OutputCheckPreferences.TryUpdate(_settings, enabled, SettingsStore.TrySave, out string message))
            {
                ErrorLogger.LogMessage("Save document-check preference", message ?? "Settings write failed.");
                return message ?? "The setting could not be saved.";
            }
            StatusText.Text = enabled
                ? "Automatic document checks are on. Ordinary warnings will not interrupt output."
                : "Automatic document checks are off. File → Check document remains available.";
            return null;
        });
        dialog.ShowDialog();
    }

    /// <summary>
    /// async void, so every failure must be caught here; outputName is null, which the policy
    /// treats as a manual check rather than output.
    /// </summary>
    private async void CheckDocument_Click(object sender, RoutedEventArgs e)
    {
        if (_printInProgress || _preflightInProgress) return;
        try
        {
            CommitCurrentEditorState();
            await CheckBeforeOutputAsync(_document.Pages, null);
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Check document", ex);
            MessageBox.Show(this, ex.Message, "Document check failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// True lets output continue and false stops it. A check already running or shutdown gives
    /// false, and a check the policy skips gives true. The check runs on snapshots with the window
    /// disabled and a token linked to the progress window's Cancel and to shutdown; cancelling
    /// gives false. Afterwards the dialog may send the user to an issue's page and object, and its
    /// ContinueOutput decides the result.
    /// </summary>
    private async Task<bool> CheckBeforeOutputAsync(IEnumerable<PageModel> pages, string outputName)
    {
        if (_preflightInProgress || _lifetimeCancellation.IsCancellationRequested) return false;
        if (!PreflightReviewPolicy.ShouldRunCheck(_settings.AutomaticDocumentChecks, outputName != null))
            return true;

        _preflightInProgress = true;
        bool wasEnabled = IsEnabled;
        PreflightReport report = null;
        try
        {
            using var progress = new CheckProgressWindow(this);
            PageModel[] snapshots = pages.Select(page =>
            {
                PageModel snapshot = CreatePrintPageSnapshot(page);
                // Carry the live object identities over to the snapshot so
                // check findings can select the matching canvas object.
                int offset = snapshot.Items.Count - page.Items.Count;
                for (int i = 0; i < page.Items.Count; i++)
                    snapshot.Items[offset + i].Id = page.Items[i].Id;
                return snapshot;
            }).ToArray();

            // Snapshots are taken before the window is disabled; finally restores the previous
            // IsEnabled value rather than forcing true.
            IsEnabled = false;
            progress.Show();
            using CancellationTokenSource cancel =
                CancellationTokenSource.CreateLinkedTokenSource(
                    progress.Cancellation.Token, _lifetimeCancellation.Token);
            report = await DocumentPreflight.CheckAsync(
                snapshots, cancel.Token, new Progress<string>(progress.Report), _document.Pages);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Document check cancelled. No output was sent.";
            return false;
        }
        finally
        {
            IsEnabled = wasEnabled;
            _preflightInProgress = false;
        }

        if (report == null) return false;
        if (!PreflightReviewPolicy.ShouldShowDialog(report, outputName != null))
            return true;

        PreflightDialog dialog = new(this, report, outputName);
        dialog.ShowDialog();
        // A finding with no object id, or whose view no longer exists, only loads the page and
        // shows the message.
        if (dialog.NavigateTo is { } issue)
        {
            int pageIndex = _document.Pages.FindIndex(p => p.Id == issue.PageId);
            if (pageIndex >= 0)
            {
                CloseFileBackstage();
                LoadPage(pageIndex, true);
                if (issue.ObjectId != null && _itemViews.TryGetValue(issue.ObjectId, out DesignerItem item))
                {
                    ClearSelection();
                    _selected.Add(item); item.SetSelected(true); UpdateInspector();
                }
                StatusText.Text = issue.Message;
            }
        }
        return dialog.ContinueOutput;
    }
    #region Batch Publisher conversion
    private async void BatchImportPubFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Choose a folder containing Publisher files",
            InitialDirectory = GetPublisherInitialFolder()
        };
        if (dialog.ShowDialog(this) != true) return;
        // Only a folder is passed; files found inside it are discovered later.
        await ConvertPublisherInputsAsync([], [dialog.FolderName]);
    }

    private Task<bool> ConvertPublisherFileSetAsync(IReadOnlyList<string> pubFiles)
        => ConvertPublisherInputsAsync(pubFiles, []);

    /// <summary>
    /// Returns false only when given nothing, or when nothing was found and there were no warnings;
    /// every other path, including cancel, errors and a scan already running, returns true.
    /// _publisherDiscoveryActive blocks a second run. Output defaults to a JalveLorConverted folder
    /// beside the first folder or the first file.
    /// </summary>
    private async Task<bool> ConvertPublisherInputsAsync(
        IReadOnlyList<string> pubFiles,
        IReadOnlyList<string> sourceFolders)
    {
        if (pubFiles.Count == 0 && sourceFolders.Count == 0) return false;
        if (_publisherDiscoveryActive || _lifetimeCancellation.IsCancellationRequested)
            return true;
        _publisherDiscoveryActive = true;

        PublisherBatchScanWindow scanning = null;
        using CancellationTokenSource cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation.Token);
        try
        {
            string baseDirectory = sourceFolders.Count > 0
                ? Path.GetFullPath(sourceFolders[0])
                : Path.GetDirectoryName(Path.GetFullPath(pubFiles[0]));
            BatchOptionsWindow options = new(
                this, StudioEntitlement.IsEditor, sourceFolders.Count > 0,
                Path.Combine(baseDirectory!, "JalveLorConverted"));
            if (options.ShowDialog() != true || cancellation.IsCancellationRequested)
                return true;

            PublisherBatchDiscoveryResult discovery;
            if (sourceFolders.Count > 0)
            {
                // Folder enumeration can be slow on network shares, so it
                // runs off the UI thread behind a cancellable scan window.
                scanning = new PublisherBatchScanWindow(this, cancellation);
                scanning.Show();
                // Folder scans run on a worker thread behind the cancellable scan window; a list
                // of files only is checked inline.
                discovery = await Task.Run(() => PublisherBatchDiscovery.Discover(
                    pubFiles, sourceFolders, options.IncludeSubfolders,
                    cancellation.Token), cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                scanning.Complete();
                scanning = null;
            }
            else
            {
                discovery = PublisherBatchDiscovery.Discover(
                    pubFiles, sourceFolders, options.IncludeSubfolders,
                    cancellation.Token);
            }
            cancellation.Token.ThrowIfCancellationRequested();

            IReadOnlyList<string> files = discovery.Files;
            IReadOnlyList<string> warnings = discovery.Warnings;
            if (files.Count == 0)
            {
                // Up to three warnings are joined into the status text so a failed scan explains
                // itself.
                StatusText.Text = warnings.Count == 0
                    ? "No Publisher files were found in the selected folders."
                    : "No Publisher files were found. " + string.Join("; ", warnings.Take(3));
                return warnings.Count > 0;
            }

            PublisherBatchReviewWindow review = new(this, files, warnings);
            if (review.ShowDialog() != true || cancellation.IsCancellationRequested)
                return true;
            await RunPublisherQueueAsync(new PublisherBatchRequest(
                review.SourceFiles, options.Output, options.OutputFolder, options.Mode));
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            if (!_lifetimeCancellation.IsCancellationRequested)
                StatusText.Text = "Publisher folder scan cancelled. No source files were changed.";
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Prepare Publisher batch", ex);
            if (!_lifetimeCancellation.IsCancellationRequested)
                MessageBox.Show(this, ex.Message, "Publisher batch");
            return true;
        }
        finally
        {
            // scanning is set to null after a completed scan, so this closes the window only when
            // the scan was interrupted.
            scanning?.Complete();
            _publisherDiscoveryActive = false;
        }
    }
    #endregion
}
