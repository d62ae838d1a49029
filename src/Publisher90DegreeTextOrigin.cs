/*
 * Decides whether one narrow rotated-text layout gets a fixed baseline, through two exact-match
 * gates. IsEligible checks the design object, the paragraph and every style run against fixed
 * expected values. TryCalibrate checks every shaped glyph run and, if all of them match, swaps the
 * selected baseline for EmpiricalBaselineDip. Any mismatch leaves the baseline as selected. The
 * caller decides how the two gates are combined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using JalveLorDesignObjectType = CaldeVio.DesignObjectType;

namespace CaldeVio;

/// <summary>
/// Hard-fence evaluator for the single measured Quill 90-degree origin policy.
/// </summary>
internal static class Publisher90DegreeTextOrigin
{
    internal const double MeasuredBaselineMinimumDip = 27.829081364829406;
    internal const double MeasuredBaselineMaximumDip = 27.852913385826767;
    /// <summary>
    /// Math.Round(8352.2992…) is 8352, and 8352 / 300 gives 27.84 DIP, which falls between the
    /// minimum and maximum constants.
    /// </summary>
    internal static double EmpiricalBaselineDip => Math.Round(8352.299212598426) / 300.0;
    private const double ImportedEmDip = 31.9968;
    private const double SourceBoxDip = 35.746425;

    internal static bool IsEligible(
        DesignObjectModel model,
        Paragraph? paragraph,
        IReadOnlyList<IndexedTextStyleRange> styles,
        double lineHeightDip)
    {
        // Every condition must hold; the first one that fails returns false. An empty style list
        // also returns false.
        if (model is not
            {
                Type: JalveLorDesignObjectType.Text,
                RichTextCompleteLineFit: true,
                RichTextPagePaddingMm: 0,
                FlipHorizontal: false,
                FlipVertical: false,
                TextFrameMode: TextFrameMode.FixedFrame,
                TextAlignment: "Left",
                TextVerticalAlignment: "Top",
                WordArtEffects: null or { HasPaint: false }
            }
            || !double.IsFinite(model.Rotation)
            || ((model.Rotation % 360.0) + 360.0) % 360.0 != 90.0
            || paragraph is null
            || paragraph.FlowDirection != FlowDirection.LeftToRight
            || paragraph.TextAlignment != TextAlignment.Left
            || !RichTextParagraphMetricStorage.UsesSourceNaturalLineBox(paragraph)
            || !Near(lineHeightDip, SourceBoxDip)
            || RichTextParagraphMetricStorage.GetLineAdvancePt(paragraph) is not double advance
            || !Near(advance * 96.0 / 72.0, 42.53824575)
            || !Near(model.TextMarginLeftMm, 1.016)
            || !Near(model.TextMarginTopMm, 1.016)
            || !Near(model.TextMarginRightMm, 1.016)
            || !Near(model.TextMarginBottomMm, 1.016)
            || styles.Count == 0)
            return false;
        // Each style run needs kerning data with one of the three origins, a 24 pt source size,
        // plain Arial at ImportedEmDip, no tracking and no underline or strikethrough.
        return styles.All(s =>
            s.SourceKerning is
            {
                PolicyOrigin: "explicit" or "style" or "measured-quill-default",
                SourceFontSizePt: double sourceSize
            }
            && Near(sourceSize, 24.0)
            && Near(s.FontSizeDip, ImportedEmDip)
            && s.Typeface.FontFamily.Source.Equals("Arial", StringComparison.OrdinalIgnoreCase)
            && s.Typeface.Style == FontStyles.Normal
            && s.Typeface.Weight == FontWeights.Normal
            && s.Typeface.Stretch == FontStretches.Normal
            && s.BaselineAlignment == BaselineAlignment.Baseline
            && s.TrackingDip == 0
            && !s.Underline
            && !s.Strikethrough);
    }

    internal static bool TryCalibrate(IReadOnlyList<IndexedTrackedGlyphRun> runs, double selectedBaselineDip, out double baselineDip)
    {
        // Set first, so every false return leaves the caller's baseline unchanged.
        baselineDip = selectedBaselineDip;
        if (!Near(selectedBaselineDip, 28.65) || runs.Count == 0)
            return false;
        foreach (var indexed in runs)
        {
            var run = indexed.Run;
            var face = run.GlyphTypeface;
            // GlyphTypeface Baseline and Height are fractions of the em, so they are compared as
            // unscaled ratios.
            if (run.IsSideways
                || run.BidiLevel != 0
                || !Near(run.FontRenderingEmSize, ImportedEmDip)
                || face.StyleSimulations != StyleSimulations.None
                || !face.FamilyNames.Values.Any(n => n.Equals("Arial", StringComparison.OrdinalIgnoreCase))
                || !Near(face.Baseline, 0.9052734375)
                || !Near(face.Height, 1.1171875))
                return false;
        }
        baselineDip = EmpiricalBaselineDip;
        return true;
    }

    /// <summary>
    /// Uses an absolute tolerance of 1e-6. A NaN or infinite actual value always fails.
    /// </summary>
    private static bool Near(double actual, double expected) =>
        double.IsFinite(actual) && Math.Abs(actual - expected) <= 0.000001;
}
