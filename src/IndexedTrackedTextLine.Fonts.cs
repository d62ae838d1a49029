/*
 * What the indexed text line asks of a font face: its line metrics, to place a baseline inside a
 * source line box, and whether its glyphs are static outlines (TrueType or CFF, not a variable
 * font and without simulated bold or italic), so that drawing them from outlines is exact.
 */
using System.IO;
using System.Windows.Media;

namespace CaldeVio;

internal sealed partial class IndexedTrackedTextLine
{
    /// <summary>Ascent and descent of a face as fractions of its em size.</summary>
    private readonly record struct SelectedFontLineMetrics(double Ascent, double Descent)
    {
        public static SelectedFontLineMetrics? Read(GlyphTypeface face) =>
            double.IsFinite(face.Baseline) && double.IsFinite(face.Height) && face.Baseline > 0 && face.Height > face.Baseline
                ? new SelectedFontLineMetrics(face.Baseline, face.Height - face.Baseline)
                : null;

        /// <summary>Shares the box between ascent and descent in the face's own proportion.</summary>
        public bool TryBoxBaseline(double boxDip, out double baseline)
        {
            baseline = boxDip * Ascent / (Ascent + Descent);
            return double.IsFinite(baseline) && baseline > 0 && baseline < boxDip;
        }
    }

    private static bool IsStaticOutlineFont(GlyphTypeface face)
    {
        if (face.StyleSimulations != StyleSimulations.None) return false;
        try
        {
            using Stream stream = face.GetFontStream();
            using var reader = new BinaryReader(stream);
            uint Read32() { var b = reader.ReadBytes(4); return b.Length < 4 ? throw new EndOfStreamException() : (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
            int Read16() { var b = reader.ReadBytes(2); return b.Length < 2 ? throw new EndOfStreamException() : b[0] << 8 | b[1]; }
            uint version = Read32();
            if (version == 0x74746366) // 'ttcf': a collection; the face index is the URI fragment
            {
                Read32();
                uint count = Read32();
                int index = int.TryParse(face.FontUri.Fragment.TrimStart('#'), out int fragment) ? fragment : 0;
                if (index < 0 || index >= count) return false;
                stream.Position = 12 + 4L * index;
                stream.Position = Read32();
                version = Read32();
            }
            if (version is not (0x00010000 or 0x4F54544F or 0x74727565)) return false; // 1.0, 'OTTO', 'true'
            int tables = Read16();
            reader.ReadBytes(6);
            bool outlines = false;
            for (int i = 0; i < tables; i++)
            {
                uint tag = Read32();
                reader.ReadBytes(12);
                if (tag == 0x66766172) return false; // 'fvar': a variable font
                outlines |= tag is 0x676C7966 or 0x43464620 or 0x43464632; // 'glyf', 'CFF ', 'CFF2'
            }
            return outlines;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }
}
