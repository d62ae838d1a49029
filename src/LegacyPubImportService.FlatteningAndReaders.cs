/*
 * Imports Publisher shapes through COM automation into page design objects.
 * TryImportTransformedGroup expands a group into a staging page and staging result. It merges them
 * into the real page and result only if every child produced an item; otherwise it reports a
 * warning and returns false so the caller can try another path. TryFlattenPublisherShape renders
 * one shape to a temporary PNG and adds it as a positioned image. Small readers turn failing COM
 * property reads into fallbacks. Every path reports through the shared LegacyPubImportResult
 * counters and warnings.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using Palette = CaldeVio.Models.CompactDesignSystem;
using System.Windows.Media.Imaging;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        /// <summary>
        /// Returns false on any failure so the caller can choose another path. With
        /// countAsFlattened false, ImageObjects still increases, but FlattenedObjects and the
        /// warning are skipped.
        /// </summary>
        private static bool TryFlattenPublisherShape(
            dynamic shape,
            PageModel page,
            LegacyPubImportResult result,
            string temp,
            int pageNo,
            int shapeNo,
            string reason,
            bool countAsFlattened = true,
            string? groupId = null)
        {
            // The Guid keeps renders with the same page and shape numbers from colliding. The
            // outer finally deletes the file on success and on failure.
            string path = Path.Combine(temp, $"p{pageNo}-s{shapeNo}-{Guid.NewGuid():N}.png");
            try
            {
                // Width and height are read in points and converted to mm. A failed read falls
                // back to 20 pt (about 7.06 mm), with a floor of 0.5 mm. These values only choose
                // the render resolution.
                double width = Math.Max(0.5, PtToMm(ReadDouble(() => shape.Width, 20)));
                double height = Math.Max(0.5, PtToMm(ReadDouble(() => shape.Height, 20)));
                // For example, a 150 × 700 mm shape has a longest side of 700, which falls in the
                // middle band, so the picture resolution code is 2.
                double longestMm = Math.Max(width, height);
                // Publisher's GDI path caps around ~3 pixels/mm. Use supersampling for
                // important small objects, but scale back very large objects so pages
                // with many diagrams or receipt ornaments cannot exhaust memory.
                int pictureResolution = longestMm <= 500 ? 3 : longestMm <= 1000 ? 2 : 1;
                // Placement is read before the shape is unrotated or unflipped. The restore values
                // and the overlay's rotation and flips therefore come from the original
                // orientation.
                PublisherPlacement placement = ReadPublisherPlacement(shape);
                bool rotationSet = false;
                bool flippedH = false;
                bool flippedV = false;
                try
                {
                    // The .01 threshold leaves shapes alone whose rotation is only rounding noise.
                    if (Math.Abs(placement.Rotation) > .01)
                    {
                        // Freeze the source orientation for SaveAsPicture, then restore
                        // the concrete overlay below. This preserves rotation groups too.
                        shape.Rotation = 0d;
                        rotationSet = true;
                    }
                    if (placement.FlipHorizontal)
                    {
                        shape.Flip(0); // msoFlipHorizontal
                        flippedH = true;
                    }
                    if (placement.FlipVertical)
                    {
                        shape.Flip(1); // msoFlipVertical
                        flippedV = true;
                    }

                    // If the call with an explicit resolution throws, the shape is saved again
                    // at the default resolution.
                    try
                    {
                        shape.SaveAsPicture(path, pictureResolution);
                    }
                    catch
                    {
                        shape.SaveAsPicture(path);
                    }
                }
                finally
                {
                    // Restore the source rather than leaving repeated imports mutated.
                    if (flippedV) { try { shape.Flip(1); } catch { } }
                    // The changes are undone in reverse order of application: vertical flip, then
                    // horizontal, then rotation. Each undo swallows its own error, so one failing
                    // restore neither skips the others nor replaces the render outcome.
                    if (flippedH) { try { shape.Flip(0); } catch { } }
                    if (rotationSet) { try { shape.Rotation = placement.Rotation; } catch { } }
                }
                // A missing or empty render counts as failure; the outer finally still deletes any
                // file.
                if (!File.Exists(path) || new FileInfo(path).Length == 0)
                    return false;

                var bitmap = ImageHelpers.LoadBitmap(path);
                // The bitmap was captured unrotated and unflipped, so the object carries the
                // original rotation and flips for the editor to reapply. Stretch makes it fill the
                // placement box whatever its pixel size.
                page.Items.Add(new DesignObjectModel
                {
                    Type = DesignObjectType.Image,
                    Name = ReadString(() => shape.Name, $"Imported picture {shapeNo}"),
                    Xmm = placement.Xmm,
                    Ymm = placement.Ymm,
                    WidthMm = placement.WidthMm,
                    HeightMm = placement.HeightMm,
                    Rotation = placement.Rotation,
                    FlipHorizontal = placement.FlipHorizontal,
                    FlipVertical = placement.FlipVertical,
                    GroupId = groupId,
                    ImagePngBase64 = ImageHelpers.ToPngBase64(bitmap),
                    ImageFit = ImageFitMode.Stretch
                });
                result.ImageObjects++;
                if (countAsFlattened)
                {
                    result.FlattenedObjects++;
                    // The null check still supplies fallback text even though reason is declared
                    // non-null.
                    result.Warnings.Add($"Page {pageNo}, object {shapeNo}: {reason ?? "unsupported effect"}; visual appearance was preserved as an editable/movable picture rather than discarded.");
                }
                return true;
            }
            catch { return false; }
            finally { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        }

        /// <summary>
        /// Codes that are not listed return null, which tells the caller this is not a plain shape.
        /// Several codes can share one type, for example 7 and 8 both map to Triangle.
        /// </summary>
        private static DesignObjectType? MapPublisherAutoShape(int type) => type switch
        {
            1 => DesignObjectType.Rectangle,
            5 => DesignObjectType.RoundedRectangle,
            9 => DesignObjectType.Ellipse,
            7 or 8 => DesignObjectType.Triangle,
            4 => DesignObjectType.Diamond,
            12 or 51 => DesignObjectType.Pentagon,
            10 => DesignObjectType.Hexagon,
            21 => DesignObjectType.Heart,
            33 => DesignObjectType.ArrowRight,
            34 => DesignObjectType.ArrowLeft,
            11 or 163 => DesignObjectType.Plus,
            91 or 92 or 93 or 94 or 95 or 96 or 147 or 148 or 149 or 150 
                => DesignObjectType.Star,
            105 or 106 or 107 or 108 => DesignObjectType.SpeechBubble,
            _ => null
        };

        /// <summary>
        /// Office colours keep red in the low byte, so 0x0000FF gives r=255 and "#FFFF0000". Alpha
        /// is always FF here. A read or conversion error returns the fallback unchanged.
        /// </summary>
        private static string TryOfficeColor(Func<object?> getter, string fallback)
        {
            try
            {
                long value = Convert.ToInt64(getter());
                int r = (int)(value & 0xFF);
                int g = (int)((value >> 8) & 0xFF);
                int b = (int)((value >> 16) & 0xFF);
                return $"#FF{r:X2}{g:X2}{b:X2}";
            }
            catch { return fallback; }
        }
        /// <summary>
        /// The regex rejects fallbacks that are not in #AARRGGBB form before slicing. Transparency
        /// is clamped to 0..1, and a failed read counts as 0, which is opaque. For example, 0.25
        /// gives 0.75 × 255 = 191.25, rounded to 191 (BF), followed by color[3..], which drops
        /// "#FF".
        /// </summary>
        private static string TryOfficeColorWithTransparency(
            Func<object?> colorGetter,
            Func<object?> transparencyGetter,
            string fallback)
        {
            string color = TryOfficeColor(colorGetter, fallback);
            if (!Regex.IsMatch(color, "^#[0-9A-Fa-f]{8}$")) return fallback;
            double transparency = ReadDouble(transparencyGetter, 0);
            transparency = Math.Clamp(transparency, 0, 1);
            int alpha = (int)Math.Round((1 - transparency) * 255, MidpointRounding.AwayFromZero);
            return $"#{alpha:X2}{color[3..]}";
        }
        /// <summary>
        /// NaN and infinities become the fallback, so callers never receive a non-finite value.
        /// </summary>
        private static double ReadDouble(Func<object?> getter, double fallback)
        {
            try
            {
                double value = Convert.ToDouble(getter());
                return double.IsFinite(value) ? value : fallback;
            }
            catch { return fallback; }
        }
        /// <summary>
        /// These readers catch exceptions thrown by the getter itself as well as by conversion, so
        /// a failing COM property becomes its fallback.
        /// </summary>
        private static int ReadInt(Func<object?> getter, int fallback)
        { try { return Convert.ToInt32(getter()); } catch { return fallback; } }
        private static bool ReadBool(Func<object?> getter, bool fallback)
        { try { return Convert.ToBoolean(getter()); } catch { return fallback; } }
        private static string ReadString(Func<object?> getter, string fallback)
        { try { return Convert.ToString(getter()) ?? fallback; } catch { return fallback; } }
        /// <summary>
        /// There are 72 points and 25.4 mm per inch, so 72 pt gives 25.4 mm.
        /// </summary>
        private static double PtToMm(double points) => points * 25.4 / 72.0;
        /// <summary>
        /// For example, 10 mm and 2000.1 mm both return the fallback, while 20 and 2000 are kept.
        /// </summary>
        private static double SafeDimension(double mm, double fallback)
        {
            // Legacy documents sometimes contain placeholders, zero-width lines,
            // or Publisher work-area sentinel rectangles. Clamp those cases back
            // to something usable instead of displaying them off-screen.
            return double.IsFinite(mm) && mm >= 20 && mm <= 2000 ? mm : fallback;
        }
        /// <summary>
        /// For example, -90 becomes 270, 725 becomes 5, and NaN becomes 0.
        /// </summary>
        private static double NormalizeAngle(double a)
        {
            if (!double.IsFinite(a)) return 0;
            a %= 360; return a < 0 ? a + 360 : a;
        }
        /// <summary>
        /// The final release drops the runtime wrapper entirely, so no other reference to the same
        /// object should use it afterwards. Non-COM values are ignored.
        /// </summary>
        private static void ReleaseCom(object? value)
        {
            try { if (value is not null && System.Runtime.InteropServices.Marshal.IsComObject(value)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(value); } catch { }
        }

        /// <summary>
        /// InvalidDataException, including the one wrapped from a dirty workspace, propagates to
        /// fail the import. Any other exception adds a warning and returns false.
        /// </summary>
        private static bool TryImportTransformedGroup(
            object source,
            PageModel page,
            LegacyPubImportResult result,
            string temp,
            int pageNo,
            int shapeNo,
            ref int importedShapeCount,
            int depth)
        {
            // baseline holds a local copy of the ref counter because a ref parameter cannot be
            // captured by the lambda. It is written back only on success, so a failed expansion
            // leaves the caller's count unchanged.
            int baseline = importedShapeCount;
            var stagedPage = new PageModel { WidthMm = page.WidthMm, HeightMm = page.HeightMm, Name = page.Name };
            // The staging result shares Document and Engine but has its own counters and warnings.
            // Nothing from a failed attempt reaches result except the single fallback warning.
            var staged = new LegacyPubImportResult { Document = result.Document, Engine = result.Engine };
            try
            {
                PublisherDuplicateWorkspace.InspectUngrouped(source, children =>
                {
                    // The long cast keeps the sum from overflowing. For example, a baseline of
                    // 49,990 with 20 children exceeds 50,000 and aborts.
                    if ((long)baseline + children.Count > MaxPublisherObjectsPerPage)
                        throw new InvalidDataException("Expanded group exceeds the object limit.");
                    foreach (dynamic child in children)
                    {
                        int before = stagedPage.Items.Count;
                        // Each child takes the next number, and nested imports advance baseline
                        // further through the ref argument.
                        baseline++;
                        ImportPublisherShape(child, stagedPage, staged, temp, pageNo,
                            baseline, ref baseline, null, depth + 1);
                        // A child that adds no item aborts the whole expansion, so a partly
                        // expanded group is never merged.
                        if (stagedPage.Items.Count == before)
                            throw new InvalidOperationException("A group child could not be represented. Preserve the group visually instead.");
                    }
                });
                // The merge happens only after every child succeeded, and the counters and
                // warnings are added alongside it.
                page.Items.AddRange(stagedPage.Items);
                result.TextObjects += staged.TextObjects;
                result.ImageObjects += staged.ImageObjects;
                result.ShapeObjects += staged.ShapeObjects;
                result.TableCells += staged.TableCells;
                result.FlattenedObjects += staged.FlattenedObjects;
                result.Warnings.AddRange(staged.Warnings);
                result.Warnings.Add($"Page {pageNo}, group {shapeNo}: transformed group expanded through a disposable Publisher duplicate; child objects remain individually selectable. Review against the source.");
                importedShapeCount = baseline;
                return true;
            }
            catch (PublisherWorkspaceDirtyException ex)
            {
                // The destructive import path already mutated the user's source.
                // Fail the import instead of continuing SaveAs with a lie.
                throw new InvalidDataException(ex.Message, ex);
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex)
            {
                // Reaching this point means nothing from the staging page or staging result was
                // merged.
                result.Warnings.Add($"Page {pageNo}, group {shapeNo}: native transformed-group expansion was unavailable ({ex.Message}); trying whole-group visual preservation.");
                return false;
            }
        }
    }

}
