/*
 * Builds one design object from a text box read through the publishing application's automation
 * interface. The shape's frame and text range are fetched, and the range is passed to the
 * range-based builder along with the other arguments. The frame and shape then add margins,
 * vertical alignment, flips, frame mode and any warnings. The frame and range are released in the
 * finally block whether the build returns or throws.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        #region Publisher text box import
        
        #region NewPublisherText

        /// <summary>
        /// When result is null, warnings are skipped but the object is still built; h is stored
        /// unchanged as the minimum text height.
        /// </summary>
        private static DesignObjectModel NewPublisherText(
            dynamic shape,
            string text,
            string name,
            double x,
            double y,
            double w,
            double h,
            double rotation,
            LegacyPubImportResult? result = null)
        {
            // Declared outside the try so the finally block can release whichever of the two was
            // actually obtained.
            dynamic? frame = null;
            dynamic? range = null;

            try
            {
                frame = shape.TextFrame;
                if (frame == null)
                    throw new InvalidOperationException("Publisher returned no text frame for this text object.");

                range = frame.TextRange;
                if (range == null)
                    throw new InvalidOperationException("Publisher returned no text range for this text object.");

                DesignObjectModel obj = NewPublisherTextFromRange(range, text, name, x, y, w, h, rotation, result);
                // Each margin is converted from points, with 1.5 as the fallback passed to
                // ReadDouble, and negative values are clamped to zero.
                obj.TextMarginLeftMm = Math.Max(0, PtToMm(ReadDouble(() => frame.MarginLeft, 1.5)));
                obj.TextMarginTopMm = Math.Max(0, PtToMm(ReadDouble(() => frame.MarginTop, 1.5)));
                obj.TextMarginRightMm = Math.Max(0, PtToMm(ReadDouble(() => frame.MarginRight, 1.5)));
                obj.TextMarginBottomMm = Math.Max(0, PtToMm(ReadDouble(() => frame.MarginBottom, 1.5)));

                var vertical = ReadInt(() => frame.VerticalTextAlignment, 0);
                // Any value other than 1 or 2, including the fallback 0, maps to Top.
                obj.TextVerticalAlignment = vertical switch
                {
                    1 => "Center",
                    2 => "Bottom",
                    _ => "Top"
                };

                obj.FlipHorizontal = ReadInt(() => shape.HorizontalFlip, 0) != 0;
                obj.FlipVertical = ReadInt(() => shape.VerticalFlip, 0) != 0;

                var autoSize = ReadInt(() => frame.AutoFitText, 0);
                // Only mode 3 clips; every other value, including 1 and 2, keeps the font-scaling
                // mode.
                obj.TextFrameMode = autoSize == 3
                    ? TextFrameMode.FixedWithClip
                    : TextFrameMode.FixedWithFontScale;
                obj.TextMinimumHeightMm = h;
                if (autoSize is 1 or 2)
                    result?.Warnings.Add(name + ": Publisher automatic font fitting is preserved as a fixed frame at its imported font size. JalveLor will flag new overflow rather than silently resize text.");

                // Either condition adds a single warning.
                if (ReadPublisherColumnCount(frame) > 1 || ReadBool(() => frame.Overflowing, false))
                    result?.Warnings.Add(name + ": source columns or overflowing text require comparison; linked-story flow is not recreated.");

                return obj;
            }
            finally
            {
                ReleaseCom(range);
                ReleaseCom(frame);
            }
        }
        
        #endregion

        #endregion
    }
}
