/*
 * Reads a publishing-application shape's geometry through late-bound automation calls and converts
 * it from points to millimetres. ReadPublisherPlacement reads size, rotation and flips, briefly
 * sets rotation to zero to re-read the unrotated left and top, restores the rotation, then derives
 * the rotated bounding box. PublisherTextFrameIsHorizontal checks the text frame orientation,
 * treating a missing or unreadable frame as horizontal.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Windows;
using Microsoft.Win32;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static PublisherPlacement ReadPublisherPlacement(dynamic shape)
        {
            // Width and height floor at 0.5 mm, so a zero-size shape still yields a usable box.
            double sourceWidth = Math.Max(0.5, PtToMm(ReadDouble(() => shape.Width, 20)));
            double sourceHeight = Math.Max(0.5, PtToMm(ReadDouble(() => shape.Height, 20)));
            double rotation = NormalizeAngle(ReadDouble(() => shape.Rotation, 0));
            bool hasHorizontalFlip = ReadInt(() => shape.HorizontalFlip, 0) != 0;
            bool hasVerticalFlip = ReadInt(() => shape.VerticalFlip, 0) != 0;
            double geometricLeft = PtToMm(ReadDouble(() => shape.Left, 0));
            double geometricTop = PtToMm(ReadDouble(() => shape.Top, 0));

            bool rotationResetForMeasure = false;
            // Left and Top are re-read with rotation at zero so the stored position is unrotated;
            // the flag means rotation is put back only if the reset succeeded.
            if (Math.Abs(rotation) > 0.01)
            {
                try
                {
                    shape.Rotation = 0.0;
                    rotationResetForMeasure = true;
                    // The fallback turns the millimetre value back into points (72 per 25.4 mm),
                    // so the earlier position is the default.
                    geometricLeft = PtToMm(ReadDouble(() => shape.Left, geometricLeft * 72 / 25.4));
                    geometricTop = PtToMm(ReadDouble(() => shape.Top, geometricTop * 72 / 25.4));
                }
                catch
                {
                    // some object types may not support rotation reset; keep original geometry
                }
                finally
                {
                    if (rotationResetForMeasure)
                    {
                        try { shape.Rotation = rotation; } catch { }
                    }
                }
            }

            double radians = rotation * Math.PI / 180;
            double absCos = Math.Abs(Math.Cos(radians));
            double absSin = Math.Abs(Math.Sin(radians));
            // For a 40 by 20 mm shape at 90 degrees, cos is 0 and sin is 1, giving a 20 by 40 mm
            // box.
            double rotatedWidth = Math.Max(0.5, sourceWidth * absCos + sourceHeight * absSin);
            double rotatedHeight = Math.Max(0.5, sourceWidth * absSin + sourceHeight * absCos);
            // This keeps the rotated box centred on the unrotated one: with the same shape,
            // visualLeft = left + (40 - 20) / 2 = left + 10.
            double visualLeft = geometricLeft + (sourceWidth - rotatedWidth) / 2;
            double visualTop = geometricTop + (sourceHeight - rotatedHeight) / 2;

            return new PublisherPlacement(
                visualLeft,
                visualTop,
                geometricLeft,
                geometricTop,
                sourceWidth,
                sourceHeight,
                rotatedWidth,
                rotatedHeight,
                rotation,
                hasHorizontalFlip,
                hasVerticalFlip);
        }

        private static bool PublisherTextFrameIsHorizontal(dynamic shape)
        {
            dynamic? frame = null;
            try
            {
                frame = shape.TextFrame;
                if (frame == null)
                {
                    return true;
                }
                // Only orientation value 1 counts as horizontal.
                return ReadInt(() => frame.Orientation, 1) == 1;
            }
            catch
            {
                return true;
            }
            finally
            {
                // The frame is released on every path, including the early returns.
                ReleaseCom(frame);
            }
        }
    }
}
