/*
 * Keeps undo and redo as a list of compact JSON byte snapshots of the whole document, with a
 * cursor index marking the current step, and renders pages or selected objects to bitmaps for
 * image and PDF output. RecordHistory serializes the document after an edit, cuts off any redo
 * tail, appends, and trims the list by entry count and total bytes. Undo_Click and Redo_Click move
 * the cursor only after RestoreHistorySnapshot has rebuilt the document and reloaded the UI.
 * Rendering sizes its bitmap through GetSafeRenderMetrics, lays out a detached canvas of
 * DesignerItem views and captures it through a VisualBrush. Exports commit editor state, run the
 * pre-output check, then write through SafeFileOutput.Write, whose callback produces the file
 * bytes.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using IOPath = System.IO.Path;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using ListBoxItem = System.Windows.Controls.ListBoxItem;

namespace CaldeVio
{
    public partial class MainWindow
    {
        private void RecordHistory()
        {
            // _suppressHistory is true while RestoreHistorySnapshot reloads the UI, so any
            // RecordHistory call reached during that reload returns here instead of recording the
            // restored state as a new step.
            if (_suppressHistory || !StudioEntitlement.IsEditor) return;
            // Runs before the snapshot is taken, so whatever it updates is included in the
            // serialized bytes.
            RefreshAffectedTextWrap(true, true);
            if (!TryCreateHistorySnapshot(out byte[] snapshot))
            {
                // A legitimate very large text document can be larger than any safe history entry.
                // Keep the application responsive rather than attempting and failing an unbounded deep copy.
                _history.Clear();
                // With the list empty and the index at -1, both Undo_Click and Redo_Click return
                // early until a later successful snapshot adds a first entry.
                _historyIndex = -1;
                // The edit still counts as a change to save, even though no undo step was kept for
                // it.
                _modified = true;
                if (!_historyLimitNoticeShown)
                {
                    // Shown once; only ResetHistoryToCurrentDocument clears the flag so the notice
                    // can appear again.
                    _historyLimitNoticeShown = true;
                    StatusText.Text = "Undo history is temporarily disabled for this very large document to protect memory.";
                }
                UpdateTitleAndSaveState();
                return;
            }
            // If the new bytes equal the entry under the cursor, nothing changed since the last
            // step, so no entry is added and the modified flag is left as it was.
            if (_historyIndex >= 0 && _historyIndex < _history.Count && _history[_historyIndex].AsSpan().SequenceEqual(snapshot)) return;
            // An edit made after undoing discards the redo tail. Example: with 5 entries and the
            // cursor at 2, entries 3 and 4 are removed (count 5 - 2 - 1 = 2) before the new
            // snapshot is appended.
            if (_historyIndex < _history.Count - 1) _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            _history.Add(snapshot);
            _historyIndex = _history.Count - 1;
            // Trimming can drop the oldest entries and shift the cursor down, so it runs after the
            // cursor is set to the new last entry.
            TrimHistoryBudget();
            _modified = true;
            UpdateTitleAndSaveState();
        }

        /// <summary>
        /// Makes the current document the single baseline entry that Undo cannot go before; if it
        /// is too large to snapshot, history stays empty with the cursor at -1.
        /// </summary>
        private void ResetHistoryToCurrentDocument()
        {
            _history.Clear();
            _historyIndex = -1;
            _historyLimitNoticeShown = false;
            if (TryCreateHistorySnapshot(out byte[] baseline))
            {
                _history.Add(baseline);
                _historyIndex = 0;
            }
        }

        /// <summary>
        /// Rejects cheaply first, using the string estimate before any serialization, then checks
        /// the real serialized length; on false the out value is an empty array.
        /// </summary>
        private bool TryCreateHistorySnapshot(out byte[] snapshot)
        {
            snapshot = Array.Empty<byte>();
            if (EstimateLargeStringPayloadBytes(MaxSingleHistorySnapshotBytes) > MaxSingleHistorySnapshotBytes) return false;
            byte[] candidate = JsonSerializer.SerializeToUtf8Bytes(_document, CompactSnapshotJsonOptions);
            if (candidate.Length > MaxSingleHistorySnapshotBytes) return false;
            snapshot = candidate;
            return true;
        }

        /// <summary>
        /// Estimates snapshot size from the large string fields only: Base64 image and rich-text
        /// strings count one byte per character, while table characters, plain text and import
        /// warnings count three. Example: an item with 1,000 text characters adds 3,000. It returns
        /// as soon as the total passes stopAfter, so the result is only a full sum when it stays
        /// under the limit.
        /// </summary>
        private long EstimateLargeStringPayloadBytes(long stopAfter)
        {
            long total = 0;
            foreach (PageModel page in _document.Pages)
                foreach (DesignObjectModel item in page.Items)
                {
                    total += item.ImagePngBase64?.Length ?? 0;
                    total += item.RichTextRtfBase64?.Length ?? 0;
                    total += TableValidation.CharacterCount(item.Table) * 3L;
                    total += (item.Text?.Length ?? 0) * 3L;
                    // Exiting per item avoids walking a huge document once the limit is already
                    // exceeded.
                    if (total > stopAfter) return total;
                }
            var warnings = _document.ImportMetadata?.ImportWarnings;
            if (warnings is not null)
                foreach (string warning in warnings)
                {
                    total += (warning?.Length ?? 0) * 3L;
                    if (total > stopAfter) return total;
                }
            return total;
        }

        /// <summary>
        /// Removes the oldest entries while there are too many or their total bytes exceed the
        /// budget, but it never removes the last remaining entry. Each removal moves the cursor
        /// down one, floored at 0. Example: 3 entries with the cursor at 2 leave 2 entries with the
        /// cursor at 1, still on the same snapshot.
        /// </summary>
        private void TrimHistoryBudget()
        {
            // Summed as long so many large entries cannot overflow an int total.
            long total = _history.Sum(x => (long)x.Length);
            while (_history.Count > 1 && (_history.Count > MaxHistoryEntries || total > MaxHistoryBytes))
            {
                total -= _history[0].Length;
                _history.RemoveAt(0);
                _historyIndex = Math.Max(0, _historyIndex - 1);
            }
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireEditing()) return;
            // At the baseline (index 0) or with no history (-1), there is no older step.
            if (_historyIndex <= 0) return;
            int target = _historyIndex - 1;
            // The cursor moves only after a successful restore, so a failed step leaves the
            // position where it was.
            if (!RestoreHistorySnapshot(_history[target])) return;
            _historyIndex = target;
            StatusText.Text = "Undo";
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireEditing()) return;
            // There is no newer step when history is empty or the cursor is on the last entry.
            if (_historyIndex < 0 || _historyIndex >= _history.Count - 1) return;
            int target = _historyIndex + 1;
            if (!RestoreHistorySnapshot(_history[target])) return;
            _historyIndex = target;
            StatusText.Text = "Redo";
        }

        /// <summary>
        /// Deserializes a snapshot into a new document, normalizes it and swaps it in, keeping the
        /// page position and reloading the UI with history suppressed. On any exception it puts
        /// back the previous document, page index and modified flag, reloads the view and returns
        /// false.
        /// </summary>
        private bool RestoreHistorySnapshot(byte[] json)
        {
            var previousDocument = _document;
            int previousPage = _currentPageIndex;
            bool previousModified = _modified;
            try
            {
                var restored = JsonSerializer.Deserialize<JalveLorDocument>(json, CompactSnapshotJsonOptions)
                    ?? throw new InvalidDataException("The undo snapshot is unavailable.");
                DocumentPersistence.Normalize(restored);
                _suppressHistory = true;
                _document = restored;
                _thumbnailCache.Clear();
                // Keeps the user on the same page when it still exists. Example: index 3 in a
                // restored document of 3 pages clamps to index 2.
                _currentPageIndex = Math.Clamp(previousPage, 0, _document.Pages.Count - 1);
                LoadDocumentIntoUi(false);
                // A restored step is treated as differing from the saved file, whatever the step
                // was.
                _modified = true;
                UpdateTitleAndSaveState();
                return true;
            }
            catch (Exception ex)
            {
                // Never leave the editor bound to a half-restored object graph; restore the document and reload its view.
                _document = previousDocument;
                _currentPageIndex = previousPage;
                _modified = previousModified;
                _thumbnailCache.Clear();
                // The recovery reload has its own handler so that a second failure is only logged,
                // and the original error is still reported to the user.
                try { LoadDocumentIntoUi(false); } catch (Exception recoveryEx) { ErrorLogger.Log("Undo view restoration", recoveryEx); }
                ErrorLogger.Log("Restore undo snapshot", ex);
                MessageBox.Show(this, "That undo/redo step could not be displayed. The current document was retained.\n\n" + ex.Message,
                    "Undo / Redo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            finally { _suppressHistory = false; }
        }

        /// <summary>
        /// Turns the requested DPI into a scale over 96 DIP per inch, at least 1/96, then shrinks
        /// it uniformly so that neither side exceeds 16384 px and the area stays at or below
        /// 64,000,000 px. Example: 6000 x 6000 DIP at 300 DPI gives scale 3.125 and 18750 px sides.
        /// The side factor is 0.874 and the area factor is sqrt(64M / 351.6M) = 0.4267, so the
        /// smaller factor wins: scale 1.333, effective DPI 128, and an 8000 x 8000 bitmap.
        /// </summary>
        private static void GetSafeRenderMetrics(double widthDip, double heightDip, double requestedDpi, out double scale, out int pixelWidth, out int pixelHeight, out double effectiveDpi)
        {
            scale = Math.Max(1d / 96d, requestedDpi / 96d);
            double width = Math.Max(1.0, widthDip * scale);
            double height = Math.Max(1.0, heightDip * scale);
            // Keep the bitmap under the WPF texture size and total pixel area ceiling.
            double limit = 1.0;
            // Both limits are expressed as shrink factors, and the smaller one is applied, so the
            // result satisfies both.
            if (width > 16384 || height > 16384) limit = Math.Min(limit, Math.Min(16384 / width, 16384 / height));
            double area = width * height;
            if (area > 64000000d) limit = Math.Min(limit, Math.Sqrt(64000000d / area));
            scale *= limit;
            // Reporting the reduced DPI keeps the bitmap's DIP size equal to the page, so the full
            // layout still fills the smaller pixel grid.
            effectiveDpi = 96d * scale;
            pixelWidth = Math.Max(1, (int)Math.Round(widthDip * scale));
            pixelHeight = Math.Max(1, (int)Math.Round(heightDip * scale));
        }

        /// <summary>
        /// Builds a detached page-sized canvas with one DesignerItem per visible item, stacked in
        /// list order through z-index i + 1, lays it out synchronously and captures it. With
        /// flattenOnWhite, the canvas is white and the page colour is drawn as a rectangle above
        /// it, so a transparent background composites onto white, as JPEG output needs because JPEG
        /// stores no alpha.
        /// </summary>
        internal static BitmapSource RenderPageBitmap(PageModel page, double dpi, bool flattenOnWhite = false)
        {
            double pageW = Units.MmToDip(page.WidthMm);
            double pageH = Units.MmToDip(page.HeightMm);
            var canvas = new Canvas
            {
                Width = pageW,
                Height = pageH,
                Background = flattenOnWhite ? Brushes.White : Units.BrushFromHex(page.BackgroundColor, Brushes.White),
                ClipToBounds = true
            };
            if (flattenOnWhite)
                canvas.Children.Add(new Rectangle { Width = pageW, Height = pageH, Fill = Units.BrushFromHex(page.BackgroundColor, Brushes.Transparent), IsHitTestVisible = false });
            for (int i = 0; i < page.Items.Count; i++)
            {
                var item = page.Items[i];
                if (!item.Visible) continue;
                // Each view receives the page's own item list, so it can consult the other objects
                // on the page.
                var dobj = new DesignerItem(item, new Size(pageW, pageH)) { PageItemsProvider = () => page.Items };
                dobj.SetSelected(false);
                dobj.SetSuppressHandles(true);
                canvas.Children.Add(dobj);
                Canvas.SetZIndex(dobj, i + 1);
            }

            // The canvas is not hosted in a window, so layout must be forced here; otherwise the
            // children would have no size when rendered.
            canvas.Measure(new Size(pageW, pageH));
            canvas.Arrange(new Rect(0, 0, pageW, pageH));
            canvas.UpdateLayout();

            GetSafeRenderMetrics(pageW, pageH, dpi, out _, out int pxW, out int pxH, out double effectiveDpi);

            var bmp = RenderCanvasViaVisualBrush(canvas, pageW, pageH, pxW, pxH, effectiveDpi);

            // RenderTargetBitmap.Render(Visual) can legally produce a fully uniform bitmap on some Windows/WPF/GPU
            // combinations even when the WPF object tree is correct. Use VisualBrush as the fast path, then
            // validate that it captured the drawn objects; a uniform result triggers a direct render.
            if (page.Items.Any(i => i.Visible) && !BitmapHasVisualVariation(bmp))
            {
                // The retry runs only for pages with visible items, because an empty page is
                // expected to be uniform. If the direct render is also uniform, or throws, the
                // brush capture is returned anyway.
                try
                {
                    var direct = RenderCanvasDirect(canvas, pxW, pxH, effectiveDpi);
                    if (BitmapHasVisualVariation(direct))
                    {
                        ErrorLogger.LogMessage("Page renderer", "VisualBrush render was uniform; direct RenderTargetBitmap fallback was used.");
                        return direct;
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log("Direct page-render fallback", ex);
                }
            }

            return bmp;
        }

        /// <summary>
        /// The brush stretches the canvas onto a width x height DIP rectangle, and the bitmap's DPI
        /// maps that rectangle onto exactly pxW x pxH pixels.
        /// </summary>
        private static BitmapSource RenderCanvasViaVisualBrush(Canvas canvas, double width, double height, int pxW, int pxH, double effectiveDpi)
        {
            var rtb = new RenderTargetBitmap(pxW, pxH, effectiveDpi, effectiveDpi, PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawRectangle(new VisualBrush(canvas) { Stretch = Stretch.Fill }, null, new Rect(0, 0, width, height));
            rtb.Render(dv);
            // Freezing makes the bitmap immutable, so callers can encode or share it without
            // further change.
            rtb.Freeze();
            return rtb;
        }

        private static BitmapSource RenderCanvasDirect(Canvas canvas, int pxW, int pxH, double effectiveDpi)
        {
            var rtb = new RenderTargetBitmap(pxW, pxH, effectiveDpi, effectiveDpi, PixelFormats.Pbgra32);
            rtb.Render(canvas);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Returns true when any pixel of a probe copy, downsampled to at most 64 px per side,
        /// differs from the top-left pixel by more than 10 in any BGRA channel. Example: a 2480 px
        /// wide page is probed at scale 64 / 2480, about 0.026. Images only 1 px wide or tall count
        /// as uniform.
        /// </summary>
        private static bool BitmapHasVisualVariation(BitmapSource source)
        {
            if (source.PixelWidth <= 1 || source.PixelHeight <= 1) return false;
            // This detects blank WPF capture across the whole rendered page, not just its corner. Blank-area
            // rectangles and text often begin away from the origin; a top-left probe would otherwise discard an
            // otherwise correct direct render on some WPF visual trees. Downsample only this diagnostic copy.
            double scale = Math.Min(1.0, 64.0 / source.PixelWidth);
            double scaleY = Math.Min(1.0, 64.0 / source.PixelHeight);
            BitmapSource probe = source;
            if (scale < 0.999 || scaleY < 0.999)
            {
                var transformed = new TransformedBitmap(source, new ScaleTransform(scale, scaleY));
                transformed.Freeze();
                probe = transformed;
            }
            // Four bytes per pixel matches the Pbgra32 format used for every bitmap rendered in
            // this class; the floor of 4 keeps the stride positive.
            int stride = Math.Max(4, probe.PixelWidth * 4);
            byte[] pixels = new byte[stride * probe.PixelHeight];
            probe.CopyPixels(pixels, stride, 0);
            if (pixels.Length < 4) return false;
            byte b = pixels[0], g = pixels[1], r = pixels[2], a = pixels[3];
            for (int i = 4; i + 3 < pixels.Length; i += 4)
            {
                // A difference of 10 or less in every channel counts as the same colour.
                if (Math.Abs(pixels[i] - b) > 10 ||
                    Math.Abs(pixels[i + 1] - g) > 10 ||
                    Math.Abs(pixels[i + 2] - r) > 10 ||
                    Math.Abs(pixels[i + 3] - a) > 10)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Renders the selection cropped to the union of the objects' paint bounds plus a 3 mm
        /// margin on each side, shifting every copy so that corner becomes the origin. Example:
        /// objects spanning x from 20 to 50 mm give minX 17, maxX 53 and a 36 mm wide image. It
        /// throws when the selection is empty.
        /// </summary>
        private BitmapSource RenderObjectsBitmap(IReadOnlyList<DesignObjectModel> objects, double dpi, IReadOnlyList<DesignObjectModel>? contextItems = null)
        {
            if (objects.Count == 0) throw new InvalidOperationException("Nothing is selected.");
            var rects = objects.Select(GetObjectPaintBoundsMm).ToArray();
            double minX = rects.Min(x => x.Left) - 3;
            double minY = rects.Min(x => x.Top) - 3;
            double maxX = rects.Max(x => x.Right) + 3;
            double maxY = rects.Max(x => x.Bottom) + 3;
            double w = Units.MmToDip(Math.Max(1, maxX - minX));
            double h = Units.MmToDip(Math.Max(1, maxY - minY));
            var canvas = new Canvas { Width = w, Height = h, Background = Brushes.Transparent, ClipToBounds = false };
            // Detached objects must still see the surrounding artwork for text wrapping and
            // dynamic object references. Coordinates remain in the original page coordinate
            // system; the returned image is still cropped to the requested object bounds.
            var wrapContext = (contextItems ?? objects).Select(item =>
            {
                // Context copies are shifted by the same offset as the drawn copies, so their
                // positions relative to each other stay consistent.
                var copy = item.CreateSnapshot();
                copy.Xmm -= minX;
                copy.Ymm -= minY;
                return copy;
            }).ToList();
            for (int i = 0; i < objects.Count; i++)
            {
                var copy = objects[i].CreateSnapshot();
                copy.Xmm -= minX;
                copy.Ymm -= minY;
                // Views read the context list, which can hold objects that are not drawn on this
                // canvas.
                var d = new DesignerItem(copy, new Size(w, h)) { PageItemsProvider = () => wrapContext };
                d.SetSelected(false);
                canvas.Children.Add(d);
                Canvas.SetZIndex(d, i + 1);
            }
            canvas.Measure(new Size(w, h)); canvas.Arrange(new Rect(0, 0, w, h)); canvas.UpdateLayout();
            // The same pixel limits as page rendering apply here; the scale output is not needed
            // because the brush fills the bitmap.
            GetSafeRenderMetrics(w, h, dpi, out _, out int pw, out int ph, out double effectiveDpi);
            var rtb = new RenderTargetBitmap(pw, ph, effectiveDpi, effectiveDpi, PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawRectangle(new VisualBrush(canvas) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0,0,w,h) }, null, new Rect(0,0,w,h));
            rtb.Render(dv); rtb.Freeze(); return rtb;
        }

        private async void ExportPng_Click(object sender, RoutedEventArgs e) => await ExportImageAsync(false);
        private async void ExportJpeg_Click(object sender, RoutedEventArgs e) => await ExportImageAsync(true);

        private async Task ExportImageAsync(bool jpeg)
        {
            // Returns while a print or preflight is running, so that output operations do not
            // overlap.
            if (_printInProgress || _preflightInProgress) return;
            try
            {
                CommitCurrentEditorState();
                if (!await CheckBeforeOutputAsync(new[] { CurrentPage }, "export")) return;
                string extension = jpeg ? ".jpg" : ".png";
                // The suggested name uses the 1-based page number; for example, index 0 gives the
                // suffix -page-1.
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = jpeg ? "JPEG image (*.jpg)|*.jpg" : "PNG image (*.png)|*.png", DefaultExt = extension, AddExtension = true, FileName = $"{SafeFileOutput.SuggestedName(_document.Title)}-page-{_currentPageIndex + 1}{extension}", InitialDirectory = GetInitialFolder() };
                if (dlg.ShowDialog(this) != true) return;
                // High print quality export: render at 300 DPI (100% zoom baseline)
                var bmp = RenderPageBitmap(PreparePublishedPage(CurrentPage), 300, flattenOnWhite: jpeg);
                // JPEG output accepts .jpg or .jpeg and is encoded at quality 95. Encoding runs
                // inside the callback, against the path that Write passes in.
                SafeFileOutput.Write(dlg.FileName, jpeg ? new[] { ".jpg", ".jpeg" } : new[] { ".png" }, _currentPath, temporary =>
                    File.WriteAllBytes(temporary, jpeg ? ImageHelpers.ToJpegBytes(bmp, 95) : ImageHelpers.ToPngBytes(bmp)));
                StatusText.Text = (jpeg ? "JPEG" : "PNG") + " exported at up to 300 DPI. Large pages are safely downsampled.";
            }
            catch (Exception ex) { ErrorLogger.Log("Export image", ex); MessageBox.Show(this, "Image export failed. Existing destination files are retained on encoding failure.\n\n" + ex.Message, "Export image", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Checks every page before output, then creates one PDF page per document page, sized in
        /// millimetres, drawing each page with its own XGraphics before saving through
        /// SafeFileOutput.Write.
        /// </summary>
        private async void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (_printInProgress || _preflightInProgress) return;
            try
            {
                CommitCurrentEditorState();
                if (!await CheckBeforeOutputAsync(_document.Pages, "PDF export")) return;
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PDF document (*.pdf)|*.pdf", DefaultExt = ".pdf", AddExtension = true, FileName = SafeFileOutput.SuggestedName(_document.Title) + ".pdf", InitialDirectory = GetInitialFolder() };
                if (dlg.ShowDialog(this) != true) return;

                // Vector PDF export: PdfSharp draws text, paths and shapes as vectors;
                // objects that cannot be drawn as vectors fall back to raster.
                try { GlobalFontSettings.UseWindowsFontsUnderWindows = true; } catch { }
                // The PdfDocument stays open until the handler exits, which is after Save has run
                // inside the write callback.
                using var pdf = new PdfDocument();
                pdf.Info.Title = _document.Title;
                pdf.Info.Creator = "JalveLor Studio";
                foreach (var page in _document.Pages)
                {
                    var pdfPage = pdf.AddPage();
                    pdfPage.Width = XUnit.FromMillimeter(page.WidthMm);
                    pdfPage.Height = XUnit.FromMillimeter(page.HeightMm);
                    // Each page's graphics object is disposed at the end of its loop iteration,
                    // before the next page is added.
                    using var gfx = XGraphics.FromPdfPage(pdfPage);
                    DrawPageVectorPdf(gfx, page);
                }
                SafeFileOutput.Write(dlg.FileName, new[] { ".pdf" }, _currentPath, temporary => pdf.Save(temporary));
                StatusText.Text = "PDF exported: " + IOPath.GetFileName(dlg.FileName);
            }
            catch (Exception ex) { ErrorLogger.Log("Export PDF", ex); MessageBox.Show(this, "PDF export failed. Your project has not been replaced.\n\n" + ex.Message, "Export PDF", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Resolves the published form of the page unless the caller already did, and records it in
        /// _pdfRenderPage. It then fills the page background in points and draws each visible item
        /// in list order. Each item gets a saved graphics state that is restored after the vector
        /// attempt, so transforms from a failed attempt do not carry into the raster fallback,
        /// which runs when the vector draw returns false or throws.
        /// </summary>
        private void DrawPageVectorPdf(XGraphics gfx, PageModel page, bool resolvePublishing = true)
        {
            if (resolvePublishing) page = PreparePublishedPage(page);
            _pdfRenderPage = page;
            XColor bg = ToXColor(page.BackgroundColor, 1);
            gfx.DrawRectangle(new XSolidBrush(bg), 0, 0, XUnit.FromMillimeter(page.WidthMm).Point, XUnit.FromMillimeter(page.HeightMm).Point);

            foreach (var item in page.Items.Where(i => i.Visible))
            {
                var state = gfx.Save();
                // Be defensive: if vector draw fails for any reason, fall back to raster below.
                bool drawn = false;
                try { drawn = DrawVectorObject(gfx, item); gfx.Restore(state); }
                catch { try { gfx.Restore(state); } catch { } drawn = false; }
                if (!drawn) DrawRasterObjectToPdf(gfx, item, page);
            }
        }
    }
}
