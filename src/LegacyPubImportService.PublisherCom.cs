/*
 * Imports one Publisher page into a PageModel in one of two ways: as a single rendered PNG, or
 * object by object. The rendered path asks Publisher for a page picture, checks its size and
 * aspect ratio, and embeds it as a stretched image. The object path walks a shape collection,
 * converts each shape, and falls back to flattening when conversion fails. It keeps a running
 * count shared across collections through a ref counter. A separate step copies the page
 * background colour. Recoverable problems become warnings, while InvalidDataException aborts the
 * import.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static void ImportPublisherPageExactVisual(
            dynamic page,
            PageModel model,
            LegacyPubImportResult result,
            string temp,
            int pageNo)
        {
            // The GUID keeps repeated or parallel renders of the same page number from colliding
            // in the shared temp folder.
            string imagePath = Path.Combine(temp, $"publisher-page-{pageNo}-{Guid.NewGuid():N}.png");
            // 96 dpi keeps very large pages (for example A0/A1) inside a sane memory budget. For
            // normal thumbnail/letterhead pages render at 300 dpi so exact appearance does not look
            // soft in JalveLor, especially when the source page contains its own background/text.
            int pictureResolution = Math.Max(model.WidthMm, model.HeightMm) <= 500 ? 3
                : Math.Max(model.WidthMm, model.HeightMm) <= 1000 ? 2 : 1;
            // This stays true unless the retry below runs, and it selects which warning is added
            // at the end.
            bool requestedHighResolution = true;
            try
            {
                try { page.SaveAsPicture(imagePath, "PNG", pictureResolution); }
                catch
                {
                    // Some Publisher page objects reject an explicit custom resolution. Retry once
                    // with Publisher's default page-render resolution rather than giving up
                    // immediately, and tell the operator that the appearance is rendered but may be
                    // less sharp than a 300 dpi export.
                    requestedHighResolution = false;
                    page.SaveAsPicture(imagePath, "PNG");
                }
                // A missing or zero-length file means the render produced nothing, so it is
                // rejected before any decoding is attempted.
                FileInfo exactInfo = new(imagePath);
                if (!exactInfo.Exists || exactInfo.Length <= 0) throw new InvalidDataException($"Publisher did not create the rendered image for page {pageNo}.");
                // The file size is checked before decoding so an oversized picture is never loaded
                // into memory.
                if (exactInfo.Length > MaxPublisherRenderedPageBytes)
                    throw new InvalidDataException($"Publisher rendered page {pageNo} to an image larger than JalveLor's {MaxPublisherRenderedPageBytes / 1024 / 1024:N0} MB safety limit.");
                BitmapSource exact = ImageHelpers.LoadBitmap(imagePath);
                if (exact.PixelWidth <= 0 || exact.PixelHeight <= 0) throw new InvalidDataException($"Publisher returned an invalid rendered image for page {pageNo}.");

                double expectedRatio = model.WidthMm / model.HeightMm;
                double actualRatio = (double)exact.PixelWidth / exact.PixelHeight;
                // This is a relative tolerance of 1%. For A4 the expected ratio is about 0.7071,
                // so a 2480×3508 render (about 0.7070) passes. The 0.0001 floor keeps the divisor
                // above zero.
                if (Math.Abs(actualRatio - expectedRatio) / Math.Max(expectedRatio, 0.0001) > 0.01)
                    throw new InvalidDataException(
                        $"Publisher's rendered image for page {pageNo} does not match the publication page aspect ratio closely enough for Exact appearance mode. " +
                        "JalveLor stopped instead of stretching the page and changing its appearance.");

                // Store the rendered page as one real PNG page image. Stretch is truthful
                // here because the renderer already output the complete page at its page ratio.
                model.Items.Add(new DesignObjectModel
                {
                    Type = DesignObjectType.Image,
                    Name = $"Publisher exact page {pageNo}",
                    Xmm = 0,
                    Ymm = 0,
                    WidthMm = model.WidthMm,
                    HeightMm = model.HeightMm,
                    Locked = false,
                    ImagePngBase64 = ImageHelpers.ToPngBase64(exact),
                    ImageFit = ImageFitMode.Stretch
                });
                // The page counts as both an image object and a flattened object, because its
                // content is no longer editable.
                result.ImageObjects++;
                result.FlattenedObjects++;
                if (pictureResolution < 3)
                {
                    int renderedDpi = pictureResolution == 2 ? 150 : 96;
                    result.Warnings.Add($"Page {pageNo}: the publication page is unusually large, so Exact appearance mode used Publisher's {renderedDpi} dpi page render to keep memory use safe.");
                }
                else if (!requestedHighResolution)
                    result.Warnings.Add($"Page {pageNo}: Publisher rejected the explicit 300 dpi page-render request and used its default picture resolution instead. Appearance is Publisher-rendered, but print sharpness should be checked.");
            }
            finally
            {
                // The temp file is removed whether the import succeeded or threw. A failed delete
                // is ignored so it cannot hide the original exception.
                try { if (File.Exists(imagePath)) File.Delete(imagePath); } catch { }
            }
        }

        private static void ImportPublisherShapeCollection(
            dynamic shapes,
            PageModel model,
            LegacyPubImportResult result,
            string temp,
            int pageNumber,
            string sourceKind,
            ref int importedShapeCount)
        {
            // An unreadable Count falls back to 0, and a negative value is clamped to 0, so the
            // loop then does nothing.
            int shapeCount = Math.Max(0, ReadInt(() => shapes.Count, 0));
            // The limit applies to the total across every collection on the page, using the shared
            // counter, not to this collection alone.
            if (importedShapeCount + shapeCount > MaxPublisherObjectsPerPage)
                throw new InvalidDataException($"Page {pageNumber} contains more than {MaxPublisherObjectsPerPage:N0} page/master objects and exceeds JalveLor's safe import limit.");
            // The collection is indexed from 1 to Count inclusive.
            for (int n = 1; n <= shapeCount; n++)
            {
                dynamic nativeShape = shapes.Item(n);
                if (nativeShape == null)
                {
                    result.Warnings.Add($"Page {pageNumber}, {sourceKind} object {n}: Publisher returned no shape object; it was skipped.");
                    continue;
                }

                dynamic comShape = nativeShape;
                // The counter is advanced before conversion so that this shape's sequence number
                // is passed in. It is also passed by ref so the callee can advance it further.
                importedShapeCount++;
                try
                {
                    ImportPublisherShape(comShape, model, result, temp, pageNumber, importedShapeCount, ref importedShapeCount, inheritedGroupId: null, groupDepth: 0);
                }
                catch (InvalidDataException)
                {
                    // Limit and validation failures must stop the whole import rather than being
                    // turned into a flattened fallback.
                    throw;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"Page {pageNumber}, {sourceKind} object {n}: {ex.Message}");
                    TryFlattenPublisherShape(comShape, model, result, temp, pageNumber, importedShapeCount, "object could not be converted natively");
                }
                finally
                {
                    // The native shape is released on every path, including the rethrow above.
                    ReleaseCom(nativeShape);
                }
            }
        }

        private static void ApplyPublisherPageBackground(
            dynamic page,
            PageModel model,
            LegacyPubImportResult result,
            int pageNo)
        {
            // Both references are held outside the try so the finally block can release whatever
            // was obtained before a failure.
            object? backgroundObject = null;
            object? fillObject = null;
            try
            {
                backgroundObject = page.Background;
                if (backgroundObject is null) return;
                dynamic background = backgroundObject;
                // When Exists is false or unreadable, the model keeps its current background
                // colour.
                if (!ReadBool(() => background.Exists, false)) return;
                fillObject = background.Fill;
                if (fillObject is null) return;
                dynamic fill = fillObject;
                // The current model colour is passed as the fallback, so a failed colour read
                // leaves it unchanged.
                model.BackgroundColor = TryOfficeColor(() => fill.ForeColor.RGB, model.BackgroundColor);
                // The default of 1 means an unreadable fill type is treated like the value 1 and
                // produces no warning.
                if (ReadInt(() => fill.Type, 1) != 1)
                    result.Warnings.Add($"Page {pageNo}: the Publisher page uses a non-solid background. JalveLor preserved its base colour; complex background texture/gradient may be simplified.");
            }
            catch (Exception ex)
            {
                // Background failures are only warned about, so the page import continues.
                result.Warnings.Add($"Page {pageNo}: Publisher page background could not be read ({ex.Message}).");
            }
            finally
            {
                ReleaseCom(fillObject);
                // The fill was obtained from the background, so it is released first.
                ReleaseCom(backgroundObject);
            }
        }
    }
}
