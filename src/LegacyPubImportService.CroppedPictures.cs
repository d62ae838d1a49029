/*
 * Recovers the full pixels of a cropped Publisher picture by rendering a temporary duplicate
 * twice, once with its crop and once with the crop cleared, and checking that the two renders
 * agree. The duplicate's crop geometry before and after clearing gives crop settings that are
 * applied to the full render. On success an image object holding the full render and those crop
 * settings is added to the page, and a warning is recorded. Most failures return false so the
 * caller can use a visual fallback. A duplicate that cannot be told apart from the original, or
 * cannot be deleted, stops the import with InvalidDataException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static bool TryRecoverPublisherPicture(object? originalObject, PageModel page, LegacyPubImportResult result, string temp, int pageNo, int shapeNo, string groupId)
        {
            dynamic? original = originalObject;
            string imageFull = Path.Combine(temp, "full-picture-" + Guid.NewGuid().ToString("N") + ".png");
            string imageCrop = Path.Combine(temp, "cropped-picture-" + Guid.NewGuid().ToString("N") + ".png");
            object? duplicateObject = null; dynamic? picture = null; dynamic? imageFormat = null;
            bool ownsDuplicate = false;
            DesignObjectModel? native = null;
            try
            {
                imageFormat = original.PictureFormat; if (imageFormat == null) return false;
                double[] crops = { ReadDouble(() => imageFormat.CropLeft, 0), ReadDouble(() => imageFormat.CropTop, 0), ReadDouble(() => imageFormat.CropRight, 0), ReadDouble(() => imageFormat.CropBottom, 0) };
                // Nothing to recover when every crop is under .01, for example 0, 0, 0.005, 0; a
                // negative crop on any side is also rejected.
                if (crops.All(n => Math.Abs(n) < .01) || crops.Any(n => n < 0)) return false;
                if (!PublisherComImporter.PublisherShapeCanRemainNative(original, includeFill: false) || ReadInt(() => original.Line.Visible, 0) != 0) return false;
                // Placement is read from the original before the duplicate's rotation and flips
                // are reset, so the new object keeps the original orientation.
                PublisherPlacement placement = PublisherComImporter.ReadPublisherPlacement(original);
                duplicateObject = original.Duplicate(); if (duplicateObject == null || duplicateObject == originalObject) throw new PublisherWorkspaceDirtyException("Publisher did not create an independent picture duplicate.");
                dynamic duplicate = duplicateObject;
                // Ownership is claimed only once the duplicate is a distinct object, and dropped
                // again if its ID matches the original's, so the finally block never deletes the
                // original shape.
                ownsDuplicate = true;
                if (Convert.ToInt32(duplicate.ID) == Convert.ToInt32(original.ID))
                {
                    ownsDuplicate = false;
                    throw new PublisherWorkspaceDirtyException("Publisher returned the original picture identity.");
                }
                duplicate.Left = original.Left;
                duplicate.Top = original.Top;
                // Rotation and flips are cleared so that both renders share the same unrotated
                // orientation for the pixel comparison.
                duplicate.Rotation = 0;
                if (ReadInt(() => duplicate.HorizontalFlip, 0) != 0) duplicate.Flip(0);
                if (ReadInt(() => duplicate.VerticalFlip, 0) != 0) duplicate.Flip(1);
                Rect imageRect = PublisherComImporter.PictureRect(duplicate);
                // Treating the rect as points, 1440 × 25.4 / 72 = 508 mm, which is over the 500 mm
                // limit, so the picture is rejected.
                if (Math.Max(imageRect.Width, imageRect.Height) * 25.4 / 72.0 > 500) return false;
                // The cropped render must be saved before ClearCrop; after that call, the same
                // duplicate renders uncropped.
                duplicate.SaveAsPicture(imageCrop, 3);
                picture = duplicate.PictureFormat;
                if (picture == null) return false;
                picture.ClearCrop();
                Rect fullRect = PublisherComImporter.PictureRect(duplicate);
                if (Math.Max(fullRect.Width, fullRect.Height) * 25.4 / 72.0 > 500 || !PublisherPictureRecovery.TryGeometry(imageRect, fullRect, out var crop)) return false;
                duplicate.SaveAsPicture(imageFull, 3);
                // Both renders must exist, and neither may exceed 300 MiB.
                if (!File.Exists(imageCrop) || !File.Exists(imageFull) || new FileInfo(imageFull).Length > 300L * 1024 * 1024 || new FileInfo(imageCrop).Length > 300L * 1024 * 1024) return false;
                var fullBitmap = ImageHelpers.LoadBitmap(imageFull);
                var cropBitmap = ImageHelpers.LoadBitmap(imageCrop);
                if (!PublisherPictureRecovery.Matches(fullBitmap, cropBitmap, crop)) return false;
                native = new DesignObjectModel
                {
                    Type = DesignObjectType.Image,
                    Name = ReadString(() => original.Name, $"Imported picture {shapeNo}"),
                    Xmm = placement.Xmm,
                    Ymm = placement.Ymm,
                    WidthMm = placement.WidthMm,
                    HeightMm = placement.HeightMm,
                    Rotation = placement.Rotation,
                    FlipHorizontal = placement.FlipHorizontal,
                    FlipVertical = placement.FlipVertical,
                    GroupId = groupId,
                    // Bind original pixels with the separate crop proven from Publisher geometry.
                    ImagePngBase64 = ImageHelpers.ToPngBase64(fullBitmap),
                    ImageFit = ImageFitMode.Stretch,
                    CropLeft = crop.Left, CropTop = crop.Top, CropRight = crop.Right, CropBottom = crop.Bottom
                };
            }
            catch (PublisherWorkspaceDirtyException ex) { throw new InvalidDataException(ex.Message, ex); }
            catch (Exception ex)
            {
                // Other failures are logged and reported as false, unlike the workspace exception
                // above, which is rethrown so the import stops.
                ErrorLogger.Log("Recover Publisher source crop; using visual fallback", ex);
                return false;
            }
            finally
            {
                Exception? cleanupFailure = null;
                // A failed delete is held back until the COM references are released and the
                // temporary files are removed, then rethrown as InvalidDataException.
                try { if (ownsDuplicate && duplicateObject != null) ((dynamic)duplicateObject).Delete(); }
                catch (Exception ex) { cleanupFailure = ex; }
                ReleaseCom(picture); ReleaseCom(imageFormat); ReleaseCom(duplicateObject);
                try { File.Delete(imageFull); File.Delete(imageCrop); } catch { }
                if (cleanupFailure != null) throw new InvalidDataException("Publisher could not remove a temporary picture duplicate. The import was stopped instead of returning duplicated artwork.", cleanupFailure);
            }
            if (native == null) return false;
            // The object is added only after the cleanup has succeeded, so a leftover duplicate
            // never comes with imported artwork.
            page.Items.Add(native); result.ImageObjects++;
            result.Warnings.Add($"Page {pageNo}, picture {shapeNo}: cropped-away pixels were recovered from a 300-DPI Publisher render, with independent crop settings after a bounded pixel-comparison check. This is not extraction of the original binary image.");
            return true;
        }
    }
}
