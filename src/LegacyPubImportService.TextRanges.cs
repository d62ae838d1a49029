/*
 * Builds text design objects from Publisher text ranges through dynamic COM calls. Font, size,
 * style flags, colour and paragraph alignment become flat properties, then
 * PublisherTextReconstruction may add rich text and warnings that go into the optional import
 * result. Shape text is read and cleaned through the same reconstruction class.
 */
using System;
using System.Drawing;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CaldeVio;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static DesignObjectModel NewPublisherTextFromRange(object range, string text, string name, double x, double y, double w, double h, double rotation, LegacyPubImportResult? result = null)
        {
            string font = ReadString(() => ((dynamic)range).Font.Name, "Segoe UI");
            double size = ReadDouble(() => ((dynamic)range).Font.Size, 12);
            // A nonzero value counts as set, so the Office true value of -1 reads as true.
            bool bold = ReadInt(() => ((dynamic)range).Font.Bold, 0) != 0;
            bool italic = ReadInt(() => ((dynamic)range).Font.Italic, 0) != 0;
            bool underline = ReadInt(() => ((dynamic)range).Font.Underline, 0) != 0;
            bool strike = ReadInt(() => ((dynamic)range).Font.StrikeThrough, 0) != 0;
            string color = TryOfficeColor(() => ((dynamic)range).Font.Color.RGB, "#FF202124");
            int paragraphAlignment = ReadInt(() => ((dynamic)range).ParagraphFormat.Alignment, 0);
            // Codes 3 through 11 all become Justify, and 0 or any unknown code becomes Left; for
            // example, 7 gives Justify and 12 gives Left.
            string textAlignment = paragraphAlignment switch
            {
                1 => "Center",
                2 => "Right",
                3 or 4 or 5 or 6 or 7 or 8 or 9 or 10 or 11 => "Justify",
                _ => "Left"
            };
            // A size that is not finite or not positive falls back to 12; any other size is
            // clamped, so 500 becomes 400 and 2 becomes 3. The minimum height matches the fixed
            // frame height.
            var obj = new DesignObjectModel {
                Type = DesignObjectType.Text,
                Name = name,
                Xmm = x,
                Ymm = y,
                WidthMm = w,
                HeightMm = h,
                Rotation = rotation,
                Text = text,
                FontFamily = string.IsNullOrWhiteSpace(font) ? "Segoe UI" : font,
                FontSizePt = double.IsFinite(size) && size > 0 ? Math.Clamp(size, 3, 400) : 12,
                Bold = bold,
                Italic = italic,
                Underline = underline,
                Strikethrough = strike,
                TextColor = color,
                TextFrameMode = TextFrameMode.FixedFrame,
                TextMinimumHeightMm = h,
                TextAlignment = textAlignment
            };
            try
            {
                PublisherTextImport rich = PublisherTextReconstruction.Read(range, textAlignment);
                // RTF is kept only when reconstruction asks for it and the payload is not blank;
                // otherwise the flat properties alone describe the text.
                if (rich.RequiresRichText && !string.IsNullOrWhiteSpace(rich.RtfBase64))
                {
                    obj.RichTextRtfBase64 = rich.RtfBase64;
                }
                if (result is not null)
                {
                    foreach (string warning in rich.Warnings)
                    {
                        result.Warnings.Add(name + ": " + warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the object keeps its flat formatting; the warning is dropped when no
                // result is given.
                result?.Warnings.Add(name + ": rich paragraph reconstruction failed; plain text retained. " + ex.Message);
            }
            return obj;
        }

	        private static string? TryReadPublisherText(dynamic shape)
	        {
	            // Returns null when the cleaned text is empty or any COM access throws.
	            try { string value = PublisherComImporter.CleanPublisherText(Convert.ToString(shape.TextFrame.TextRange.Text) ?? ""); return value.Length == 0 ? null : value; }
	            catch { return null; }
	        }

        private static string CleanPublisherText(string? text) => PublisherTextReconstruction.CleanText(text);
    }
}
