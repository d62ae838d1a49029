/*
 * Formats one styled, tab-free line with the WPF TextFormatter, then rebuilds its glyph runs with
 * letter tracking, whitespace justification and optional legacy pair kerning folded into the glyph
 * advances. Create drives the whole pass. StyledSource feeds merged visual style ranges to the
 * formatter, while StyleAt answers per-character tracking and kerning queries from the unmerged
 * ranges. The indexed glyph runs are copied, widened, kerned and then shifted right by the extra
 * width of every run to their left. Carets come from text-element boundaries of the final runs,
 * and the baseline may be replaced from font line metrics. The result is WPF's own drawing or a
 * rebuilt, style-clipped one that may be turned into outlines; with measureOnly only the widths
 * and metrics are produced.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace CaldeVio;

/// <summary>
/// One WPF-formatted logical line. The drawing contains only positioned glyphs; all caret
/// and hit-test data are exact glyph runs rather than font-metric estimates.
/// </summary>
internal sealed partial class IndexedTrackedTextLine
{
    // Bounds formatter work rather than silently formatting an unbounded generated line.
    internal const int MaximumSourceLength = 9_600;

    /// <summary>
    /// Final drawing: WPF's own line drawing when nothing changed the glyph positions, otherwise
    /// the rebuilt tracked drawing, possibly converted to outline geometry.
    /// </summary>
    public DrawingGroup Drawing { get; }
    /// <summary>
    /// What TextLine.Draw produced for the untouched line; it stays an empty group when Create runs
    /// with measureOnly.
    /// </summary>
    public DrawingGroup NativeDrawing { get; }
    public IReadOnlyList<IndexedTrackedGlyphRun> Runs { get; }
    public IReadOnlyList<IndexedTextCaret> Carets { get; }
    /// <summary>
    /// Native line width including trailing whitespace plus every advance added by tracking,
    /// justification and kerning; kerning can lower it, but it is clamped at zero.
    /// </summary>
    public double Width { get; }
    public double NativeWidth { get; }
    public double Height { get; }
    public double TextHeight { get; }
    /// <summary>
    /// The formatter's baseline, or the box baseline chosen from selected font metrics when that
    /// path succeeds.
    /// </summary>
    public double Baseline { get; }
    /// <summary>
    /// Left edge of the leftmost indexed run before tracking, or 0 when the line produced no glyph
    /// runs.
    /// </summary>
    public double NativeOriginX { get; }

    private IndexedTrackedTextLine(
        DrawingGroup drawing,
        DrawingGroup nativeDrawing,
        List<IndexedTrackedGlyphRun> runs,
        List<IndexedTextCaret> carets,
        double width,
        double nativeWidth,
        double height,
        double textHeight,
        double baseline,
        double nativeOriginX)
    {
        Drawing = drawing;
        NativeDrawing = nativeDrawing;
        Runs = runs;
        Carets = carets;
        Width = width;
        NativeWidth = nativeWidth;
        Height = height;
        TextHeight = textHeight;
        Baseline = baseline;
        NativeOriginX = nativeOriginX;
    }

    public static IndexedTrackedTextLine Create(
        string text,
        IReadOnlyList<IndexedTextStyleRange> styles,
        FlowDirection paragraphDirection,
        double pixelsPerDip = 1,
        double lineHeightDip = 0,
        double justificationDip = 0,
        bool useSelectedSourceMetrics = false,
        bool applyPublisher90DegreeEmpiricalOrigin = false,
        bool measureOnly = false)
    {
        // Text and styles are checked before any WPF object is built, so a bad argument fails
        // before the formatter is created.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(styles);
        if (text.Length > MaximumSourceLength)
            throw new NotSupportedException("The text fragment exceeds the bounded line formatter limit.");
        // The formatter sees the line as a single run of characters, so line breaks and tabs must
        // already be handled by the caller; a tab would get WPF's own tab handling, not the
        // caller's.
        if (text.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0)
            throw new ArgumentException("The caller must supply one broken line and resolve tabs before formatting.", nameof(text));
        // All three numeric parameters must be finite; pixelsPerDip must be positive, while line
        // height and justification may be zero.
        if (!double.IsFinite(pixelsPerDip) || pixelsPerDip <= 0 || !double.IsFinite(lineHeightDip)
            || lineHeightDip < 0 || !double.IsFinite(justificationDip) || justificationDip < 0)
            throw new ArgumentOutOfRangeException(nameof(pixelsPerDip));
        ValidateStyles(text.Length, styles);

        // Only the merged visual ranges reach the formatter; tracking is read later per character
        // from the original ranges through StyleAt.
        var source = new StyledSource(text, styles, pixelsPerDip);
        var paragraph = new ParagraphProperties(source.DefaultProperties, paragraphDirection, lineHeightDip);
        var nativeDrawing = new DrawingGroup();
        // Ideal mode keeps glyph advances in device-independent units, which the tracked advance
        // arithmetic below relies on.
        using var formatter = TextFormatter.Create(TextFormattingMode.Ideal);
        using var line = formatter.FormatLine(source, 0, 0, paragraph, null);
        // The source ends with a one-character end-of-paragraph run, so subtracting NewlineLength
        // compares only real text characters with the text length; anything shorter means WPF
        // stopped before the end of the fragment.
        if (line.Length - line.NewlineLength < text.Length)
            throw new NotSupportedException("WPF could not format the complete text fragment on one line.");
        if (!measureOnly)
        {
            // Disposing the context at the end of this block closes it and commits the drawn line
            // into nativeDrawing; measureOnly skips drawing entirely.
            using var context = nativeDrawing.Open();
            line.Draw(context, new Point(0, 0), InvertAxes.None);
        }

        var indexed = line.GetIndexedGlyphRuns()!.ToList();
        var pending = new List<(IndexedGlyphRun Indexed, GlyphRun Run, double[] Advances, double SourceX, double AddedWidth)>();
        var sourceUnits = StringInfo.ParseCombiningCharacters(text);

        // Decides whether one glyph takes part in legacy kerning by mapping it back to a source
        // character and asking that character's style. Right-to-left and sideways runs never
        // qualify. With a cluster map, the first character whose cluster entry equals the glyph
        // index is used, and a glyph no character points at is excluded; without one, glyph and
        // character indices are treated as equal, capped at the run's last character.
        bool UsesSourceKerning(
            (IndexedGlyphRun Indexed, GlyphRun Run, double[] Advances, double SourceX, double AddedWidth) entry,
            int glyph)
        {
            var glyphRun = entry.Run;
            if ((glyphRun.BidiLevel & 1) != 0 || glyphRun.IsSideways)
                return false;
            int offset;
            if (glyphRun.ClusterMap is { Count: > 0 })
            {
                offset = Enumerable.Range(0, glyphRun.ClusterMap.Count)
                    .FirstOrDefault(c => glyphRun.ClusterMap[c] == glyph, -1);
                if (offset < 0)
                    return false;
            }
            else
            {
                offset = Math.Min(glyph, entry.Indexed.TextSourceLength - 1);
            }
            var style = source.StyleAt(entry.Indexed.TextSourceCharacterIndex + offset);
            return style.SourceKerning != null && SourceKerningStorage.IsEnabled(style.SourceKerning, style.FontSizeDip);
        }

        // Adds the pair adjustment to the first glyph's advance only, so the second glyph and
        // everything after it move. The pair is skipped unless both glyphs allow source kerning
        // and share font file, em size, bidi level and baseline within 1e-5 DIP. The advance is
        // clamped at zero, so a large negative adjustment cannot make the glyph step backwards.
        void ApplyPairwiseLegacyKerning(int firstRun, int firstGlyph, int secondRun, int secondGlyph)
        {
            var firstEntry = pending[firstRun];
            var secondEntry = pending[secondRun];
            var leftRun = firstEntry.Run;
            var rightRun = secondEntry.Run;
            if (!UsesSourceKerning(firstEntry, firstGlyph) || !UsesSourceKerning(secondEntry, secondGlyph)
                || leftRun.GlyphTypeface.FontUri != rightRun.GlyphTypeface.FontUri
                || leftRun.FontRenderingEmSize != rightRun.FontRenderingEmSize
                || leftRun.BidiLevel != rightRun.BidiLevel
                || Math.Abs(leftRun.BaselineOrigin.Y - rightRun.BaselineOrigin.Y) > 1e-5)
                return;
            var adjustment = LegacyFontKerning.Adjustment(
                leftRun.GlyphTypeface,
                leftRun.GlyphIndices[firstGlyph],
                rightRun.GlyphIndices[secondGlyph],
                leftRun.FontRenderingEmSize);
            if (adjustment == 0)
                return;
            firstEntry.Advances[firstGlyph] = Math.Max(0, firstEntry.Advances[firstGlyph] + adjustment);
        }

        foreach (var indexedRun in indexed)
        {
            var run = indexedRun.GlyphRun;
            // The distance of the run's first character from the line start gives its visual
            // position; in a right-to-left paragraph that distance is measured from the other
            // side, hence the negation.
            var sourceX = line.GetDistanceFromCharacterHit(new CharacterHit(indexedRun.TextSourceCharacterIndex, 0));
            var intendedX = paragraphDirection == FlowDirection.RightToLeft ? -sourceX : sourceX;
            var intendedY = line.Baseline;
            var indexedOrigin = run.BaselineOrigin;
            // Each copy sits on the formatter's baseline plus whatever vertical offset the indexed
            // run already carried, such as a superscript shift.
            var intendedOrigin = new Point(intendedX, intendedY + indexedOrigin.Y);
            var placedRun = CopyAt(run, intendedOrigin, run.AdvanceWidths);
            // The per-character tracking below indexes the run's Characters by source offset, so
            // each run must carry exactly one character per source character it covers.
            if (placedRun.Characters is null || placedRun.Characters.Count != indexedRun.TextSourceLength)
                throw new NotSupportedException("This text requires a nonliteral source-to-glyph mapping.");
            if (indexedRun.TextSourceCharacterIndex < 0 || indexedRun.TextSourceCharacterIndex
                + indexedRun.TextSourceLength > text.Length)
                throw new NotSupportedException("WPF returned a glyph range outside the text fragment.");

            var advances = placedRun.AdvanceWidths.ToArray();
            if (advances.Length == 0)
                continue;
            // Extra width per glyph, collected separately so tracking and justification from
            // several text elements can add up on the same glyph before the advances are clamped.
            var sourceAdjustments = new double[advances.Length];
            // Sorted distinct cluster starts let a character's glyph be widened at the last glyph
            // of its cluster, so space is never inserted inside a multi-glyph cluster.
            var clusterStarts = placedRun.ClusterMap is { Count: > 0 }
                ? placedRun.ClusterMap.Select(value => (int)value).Distinct().OrderBy(value => value).ToArray()
                : Enumerable.Range(0, advances.Length).ToArray();
            // Tracking is added after each cluster that still has following source text.
            var firstMapped = Array.BinarySearch(sourceUnits, indexedRun.TextSourceCharacterIndex);
            // A run can start inside a text element; the complement of the insertion point minus
            // one is then the element containing the run start, for example units [0, 2, 3] and
            // start 1 give element 0.
            if (firstMapped < 0)
                firstMapped = Math.Max(0, ~firstMapped - 1);
            for (var sourceIndex = firstMapped; sourceIndex < sourceUnits.Length; sourceIndex++)
            {
                var unitStart = sourceUnits[sourceIndex];
                var unitEnd = sourceIndex + 1 < sourceUnits.Length ? sourceUnits[sourceIndex + 1] : text.Length;
                // Elements are in text order, so the first one starting at or after the run's end
                // ends the scan.
                if (unitStart >= indexedRun.TextSourceCharacterIndex + indexedRun.TextSourceLength)
                    break;
                // Offset of the element's last character inside this run; elements whose last
                // character lies in a neighbouring run add their spacing there instead.
                var last = unitEnd - 1 - indexedRun.TextSourceCharacterIndex;
                if (last < 0 || last >= indexedRun.TextSourceLength)
                    continue;
                var glyphIndex = placedRun.ClusterMap is { Count: > 0 }
                    ? placedRun.ClusterMap[last]
                    : Math.Min(last, advances.Length - 1);
                // Picks the glyph just before the next cluster start. For cluster map [0, 0, 1]
                // and two glyphs, the element covering characters 0–1 gets glyph 0, and character
                // 2 has no later cluster start, so it falls back to advances.Length − 1, glyph 1.
                var visibleIndex = Math.Clamp(
                    clusterStarts.FirstOrDefault(value => value > glyphIndex, advances.Length) - 1,
                    0,
                    advances.Length - 1);
                // The element ending the text gets no tracking, so "AB" with 2 DIP tracking widens
                // only A and the line does not end in trailing space.
                if (unitEnd < text.Length)
                    sourceAdjustments[visibleIndex] += source.StyleAt(unitStart).TrackingDip;
                // Justification is added once per whitespace element, on top of any tracking it
                // already received.
                if (string.IsNullOrWhiteSpace(text[unitStart..unitEnd]))
                    sourceAdjustments[visibleIndex] += justificationDip;
            }
            for (var i = 0; i < advances.Length; i++)
                advances[i] = Math.Max(0, advances[i] + sourceAdjustments[i]);
            var naturalWidth = placedRun.AdvanceWidths.Sum();
            var addedWidth = advances.Sum() - naturalWidth;
            // Odd bidi levels put the origin at the run's right edge, so subtracting the natural
            // width gives the left edge used for visual ordering.
            var startX = placedRun.BaselineOrigin.X - ((placedRun.BidiLevel & 1) != 0 ? naturalWidth : 0);
            pending.Add((indexedRun, placedRun, advances, startX, addedWidth));
        }

        // First pass kerns adjacent glyphs within each run, in glyph order.
        for (var first = 0; first < pending.Count; first++)
            for (var glyph = 0; glyph + 1 < pending[first].Advances.Length; glyph++)
                ApplyPairwiseLegacyKerning(first, glyph, first, glyph + 1);
        // Runs sorted by left edge give their visual order, used to find pairs that meet across a
        // run boundary.
        var order = Enumerable.Range(0, pending.Count)
            .OrderBy(index => pending[index].SourceX).ToArray();
        for (var position = 0; position + 1 < order.Length; position++)
        {
            var leftIndex = order[position];
            var rightIndex = order[position + 1];
            var leftEntry = pending[leftIndex];
            var rightEntry = pending[rightIndex];
            // Kerning across a boundary needs the runs to be contiguous in the text and to touch
            // visually within 0.02 DIP at their natural widths; style changes that keep the font
            // then still kern at the join.
            if (leftEntry.Indexed.TextSourceCharacterIndex + leftEntry.Indexed.TextSourceLength
                    == rightEntry.Indexed.TextSourceCharacterIndex
                && !(Math.Abs(leftEntry.SourceX + leftEntry.Run.AdvanceWidths.Sum() - rightEntry.SourceX) > 0.02))
                ApplyPairwiseLegacyKerning(leftIndex, leftEntry.Advances.Length - 1, rightIndex, 0);
        }
        // The extra width is recomputed after kerning, so a negative pair adjustment reduces the
        // shift applied to every run to the right.
        for (var index = 0; index < pending.Count; index++)
        {
            var p = pending[index];
            var addedWidth = p.Advances.Sum() - p.Run.AdvanceWidths.Sum();
            pending[index] = (p.Indexed, p.Run, p.Advances, p.SourceX, addedWidth);
        }
        // Measuring returns the same widths and metrics as a full layout, but with the empty
        // nativeDrawing as both drawings and no runs or carets.
        if (measureOnly)
        {
            return new IndexedTrackedTextLine(
                nativeDrawing,
                nativeDrawing,
                [],
                [],
                Math.Max(0, line.WidthIncludingTrailingWhitespace
                    + pending.OrderBy(p => p.SourceX).ThenBy(p => p.Indexed.TextSourceCharacterIndex).Sum(p => p.AddedWidth)),
                line.WidthIncludingTrailingWhitespace,
                line.Height,
                line.TextHeight,
                line.Baseline,
                pending.Count == 0 ? 0 : pending.Min(p => p.SourceX));
        }
        var trackedRuns = new List<IndexedTrackedGlyphRun>();
        // Running total of added width from all runs visually to the left of the current one.
        var addedWidthToLeft = 0.0;
        foreach (var item in pending.OrderBy(p => p.SourceX).ThenBy(p => p.Indexed.TextSourceCharacterIndex))
        {
            var placed = item.Run;
            var intended = placed.BaselineOrigin;
            // Each run moves right by the growth of the runs before it. A right-to-left run also
            // moves by its own growth, since its glyphs extend leftwards from the origin and its
            // left edge must stay at the shifted position.
            intended.X = intended.X + (addedWidthToLeft +
                ((placed.BidiLevel & 1) != 0 ? item.AddedWidth : 0));
            var trackedRun = CopyAt(placed, intended, item.Advances);
            trackedRuns.Add(new IndexedTrackedGlyphRun(
                item.Indexed.TextSourceCharacterIndex,
                item.Indexed.TextSourceLength,
                placed,
                trackedRun,
                item.SourceX,
                item.SourceX + addedWidthToLeft,
                item.AddedWidth));
            // Added after the run is built, so a run is never shifted by its own growth through
            // this total.
            addedWidthToLeft += item.AddedWidth;
        }
        var baseline = line.Baseline;
        // Whitespace-only text skips the metric baseline and keeps the formatter's baseline.
        if (useSelectedSourceMetrics
            && !string.IsNullOrWhiteSpace(text)
            && TrySelectedSourceBaseline(trackedRuns, styles, lineHeightDip, line.Baseline, out var selectedBaseline))
        {
            if (applyPublisher90DegreeEmpiricalOrigin
                && Publisher90DegreeTextOrigin.TryCalibrate(trackedRuns, selectedBaseline, out var calibratedBaseline))
            {
                selectedBaseline = calibratedBaseline;
            }
            // Only the Run glyph run of each entry is moved vertically, and NativeRun keeps the
            // formatter's baseline; once their origins differ, the drawing check below always
            // rebuilds the drawing.
            var baselineDip = selectedBaseline - line.Baseline;
            if (baselineDip != 0)
            {
                for (var i = 0; i < trackedRuns.Count; i++)
                {
                    var run = trackedRuns[i];
                    var origin = run.Run.BaselineOrigin;
                    origin.Y += baselineDip;
                    trackedRuns[i] = run with { Run = CopyAt(run.Run, origin, run.Run.AdvanceWidths) };
                }
                baseline = selectedBaseline;
            }
        }

        var carets = new List<IndexedTextCaret>();
        foreach (var run in trackedRuns)
        {
            // Here the complement is the first element starting at or after the run start, so a
            // run starting mid-element gets no caret inside that element.
            var firstBoundary = Array.BinarySearch(sourceUnits, run.SourceStart);
            if (firstBoundary < 0)
                firstBoundary = ~firstBoundary;
            // Going one past the last element adds the text end as a boundary, so the final run
            // also gets a caret after its last character.
            for (var sourceBoundary = firstBoundary; sourceBoundary <= sourceUnits.Length; sourceBoundary++)
            {
                var boundary = sourceBoundary < sourceUnits.Length ? sourceUnits[sourceBoundary] : text.Length;
                // Boundaries equal to the run's end are kept, so the boundary between two runs
                // yields two carets, one from each run, and only the second is flagged as a run
                // start.
                if (boundary > run.SourceStart + run.SourceLength)
                    break;
                if (boundary < run.SourceStart)
                    continue;
                var position = Position(run.Run, boundary - run.SourceStart);
                carets.Add(new IndexedTextCaret(boundary, position, boundary == run.SourceStart));
            }
        }
        // One caret at offset 0 is added so empty text always has a caret.
        if (text.Length == 0)
            carets.Add(new IndexedTextCaret(0, 0, true));
        // WPF's own drawing is reused only when every run kept its origin and advances (within
        // 1e-7) and no justification was requested; otherwise the runs are redrawn with the visual
        // styles.
        var drawing = trackedRuns.All(r => r.Run.BaselineOrigin == r.NativeRun.BaselineOrigin
                && r.Run.AdvanceWidths.Zip(r.NativeRun.AdvanceWidths).All(a => Math.Abs(a.First - a.Second) < 1e-7))
            && justificationDip == 0
            ? nativeDrawing
            : BuildTrackedDrawing(trackedRuns, source.VisualStyles);
        // Outline conversion is attempted only when every style carries a source kerning policy;
        // if conversion fails, the drawing chosen above is kept.
        if (!string.IsNullOrWhiteSpace(text) && styles.All(s => s.SourceKerning is not null)
            && TrySourceOutlineDrawing(drawing, trackedRuns, out var outline))
        {
            drawing = outline;
        }
        return new IndexedTrackedTextLine(
            drawing,
            nativeDrawing,
            trackedRuns,
            carets,
            Math.Max(0, line.WidthIncludingTrailingWhitespace + addedWidthToLeft),
            line.WidthIncludingTrailingWhitespace,
            line.Height,
            line.TextHeight,
            baseline,
            pending.Count == 0 ? 0 : pending.Min(p => p.SourceX));
    }

    /// <summary>
    /// Chooses a baseline from the font's own line metrics for a box of boxDip height, only for
    /// simple lines. It requires 1 to 16 runs, a positive finite box, and every style on the plain
    /// baseline. All runs must share em size, font file, style simulations and typeface baseline
    /// and height, and must sit on the native baseline. On any refusal the out value stays the
    /// native baseline.
    /// </summary>
    private static bool TrySelectedSourceBaseline(
        IReadOnlyList<IndexedTrackedGlyphRun> runs,
        IReadOnlyList<IndexedTextStyleRange> styles,
        double boxDip,
        double nativeBaseline,
        out double baseline)
    {
        baseline = nativeBaseline;
        if (runs.Count is < 1 or > 16 || !double.IsFinite(boxDip) || boxDip <= 0
            || styles.Any(s => s.BaselineAlignment != BaselineAlignment.Baseline))
            return false;
        var first = runs[0].Run;
        var firstTypeface = first.GlyphTypeface;
        double emSize = first.FontRenderingEmSize;
        if (!double.IsFinite(emSize) || emSize <= 0 || first.IsSideways || first.GlyphIndices.Count == 0)
            return false;
        foreach (var item in runs)
        {
            var run = item.Run;
            if (run.IsSideways || run.GlyphIndices.Count == 0 || run.FontRenderingEmSize != emSize
                || run.GlyphTypeface.FontUri != firstTypeface.FontUri
                || run.GlyphTypeface.StyleSimulations != firstTypeface.StyleSimulations
                || run.GlyphTypeface.Baseline != firstTypeface.Baseline
                || run.GlyphTypeface.Height != firstTypeface.Height)
                return false;
            // Run origins were set to the native baseline plus the indexed vertical offset, so
            // this accepts only runs whose offset is zero within 1e-7, which rules out raised or
            // lowered runs.
            if (double.IsFinite(run.BaselineOrigin.Y) && Math.Abs(run.BaselineOrigin.Y - nativeBaseline) <= 1e-7)
                continue;
            return false;
        }
        if (SelectedFontLineMetrics.Read(firstTypeface) is { } m)
            return m.TryBoxBaseline(boxDip, out baseline);
        return false;
    }

    /// <summary>
    /// Converts a drawing of glyph runs into an equal tree of geometry drawings, so the text is
    /// drawn from glyph outlines. Groups are cloned with their children converted, and glyph
    /// drawings become filled geometries with the same solid brush. Existing geometry drawings are
    /// cloned, and any other drawing kind, or more than 64 levels or 256 glyph drawings, stops the
    /// conversion. Conversion errors of the caught kinds return false with the original drawing.
    /// </summary>
    private static bool TrySourceOutlineDrawing(
        DrawingGroup original,
        IReadOnlyList<IndexedTrackedGlyphRun> runs,
        out DrawingGroup outline)
    {
        outline = original;
        if (runs.Count is < 1 or > 16 || runs.Any(r => r.Run.IsSideways || r.Run.GlyphIndices.Count == 0
            || !double.IsFinite(r.Run.FontRenderingEmSize) || r.Run.FontRenderingEmSize <= 0)
            || !runs.Select(r => r.Run.GlyphTypeface).DistinctBy(f => (f.FontUri, f.StyleSimulations)).All(IsStaticOutlineFont))
            return false;

        try
        {
            var glyphLeaves = 0;
            Drawing Convert(Drawing drawing, int depth)
            {
                if (depth > 64)
                    throw new NotSupportedException("Source drawing depth exceeded.");
                if (drawing is DrawingGroup group)
                {
                    var converted = group.CloneCurrentValue();
                    for (var i = 0; i < group.Children.Count; i++)
                        converted.Children[i] = Convert(group.Children[i], depth + 1);
                    return converted;
                }
                if (drawing is GlyphRunDrawing glyph)
                {
                    var run = glyph.GlyphRun ?? throw new NotSupportedException("Missing source glyph run.");
                    // Only solid brushes qualify, so gradient or image fills, which would be laid
                    // out over different bounds after conversion, make the whole conversion fail.
                    if (unchecked(++glyphLeaves) > 256 || run.IsSideways || run.GlyphIndices.Count == 0
                        || glyph.ForegroundBrush is not SolidColorBrush)
                        throw new NotSupportedException("Unsupported source glyph drawing.");
                    var geometry = run.BuildGeometry();
                    var bounds = geometry.Bounds;
                    // Empty bounds are allowed, for example for a run of spaces; only non-empty
                    // bounds with non-finite values are rejected.
                    if (!bounds.IsEmpty && (!double.IsFinite(bounds.X) || !double.IsFinite(bounds.Y) ||
                        !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)))
                        throw new NotSupportedException("Nonfinite source glyph outline.");
                    return new GeometryDrawing(glyph.ForegroundBrush, null, geometry);
                }
                if (drawing is GeometryDrawing geometryDrawing)
                    return geometryDrawing.CloneCurrentValue();
                throw new NotSupportedException("Unsupported source drawing family.");
            }

            // A tree without any glyph drawing gains nothing from conversion and is reported as
            // unchanged.
            if (Convert(original, 0) is not DrawingGroup converted || glyphLeaves == 0)
                return false;
            outline = converted;
            return true;
        }
        catch (Exception exception) when (exception is NotSupportedException or ArgumentException
            or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// X of a caret before the given character of a run: the caret distance is added for
    /// left-to-right runs and subtracted for right-to-left runs, whose origin is their right edge.
    /// </summary>
    private static double Position(GlyphRun run, int characterIndex)
    {
        var advance = run.GetDistanceFromCaretCharacterHit(new CharacterHit(characterIndex, 0));
        return run.BaselineOrigin.X + ((run.BidiLevel & 1) != 0 ? -advance : advance);
    }

    /// <summary>
    /// Rebuilds a glyph run with a new origin and advance list, keeping glyphs, offsets,
    /// characters, cluster map and caret stops, so source mapping and caret hit-testing stay valid
    /// on the copy.
    /// </summary>
    private static GlyphRun CopyAt(GlyphRun source, Point origin, IList<double> advances)
    {
        return new GlyphRun(
            source.GlyphTypeface,
            source.BidiLevel,
            source.IsSideways,
            source.FontRenderingEmSize,
            source.PixelsPerDip,
            source.GlyphIndices,
            origin,
            advances,
            source.GlyphOffsets,
            source.Characters,
            source.DeviceFontName,
            source.ClusterMap,
            source.CaretStops,
            source.Language);
    }

    /// <summary>
    /// Draws every run once per visual style range overlapping it, so colour or decoration changes
    /// inside a shaped run, such as within a ligature, are drawn without reshaping. Each part draws
    /// the whole glyph run with that style's brush, clipped to the style's horizontal span, and
    /// adds its own underline and strikethrough lines.
    /// </summary>
    private static DrawingGroup BuildTrackedDrawing(
        IReadOnlyList<IndexedTrackedGlyphRun> runs,
        IReadOnlyList<IndexedTextStyleRange> styles)
    {
        var group = new DrawingGroup();
        foreach (var item in runs)
        {
            var styleParts = styles
                .Where(style => style.Start < item.SourceStart + item.SourceLength
                    && style.Start + style.Length > item.SourceStart)
                .ToList();
            foreach (var style in styleParts)
            {
                // Start and end are character offsets relative to the run, so the caret positions
                // below map them to x within the run.
                var start = Math.Max(style.Start, item.SourceStart) - item.SourceStart;
                var end = Math.Min(style.Start + style.Length, item.SourceStart + item.SourceLength)
                    - item.SourceStart;

                // Clip between exact glyph-run x positions. This lets different visual styles
                // share one shaped glyph run without splitting ligatures.
                var startX = Position(item.Run, start);
                var endX = Position(item.Run, end);
                var left = Math.Min(startX, endX);
                var right = Math.Max(startX, endX);
                var part = new DrawingGroup();
                // With only one style over the run, no clip is set, so ink outside the advance box
                // is never cut.
                if (styleParts.Count > 1)
                {
                    // The outer edges of the run get a large overhang so ink beyond the
                    // advance is not clipped; only inner style boundaries clip.
                    var bidiReversed = (item.Run.BidiLevel & 1) != 0;
                    var clippedLeft = left;
                    var clippedRight = right;
                    const double outerEdgeClipOverhang = 100000;
                    // In a right-to-left run the run's end is drawn at the left edge, so the side
                    // that gets the overhang swaps with the bidi level.
                    if ((!bidiReversed && start == 0) || (bidiReversed && end == item.SourceLength))
                        clippedLeft -= outerEdgeClipOverhang;
                    if ((!bidiReversed && end == item.SourceLength) || (bidiReversed && start == 0))
                        clippedRight += outerEdgeClipOverhang;
                    part.ClipGeometry = new RectangleGeometry(
                        new Rect(clippedLeft, -outerEdgeClipOverhang,
                            Math.Max(0, clippedRight - clippedLeft), outerEdgeClipOverhang * 2));
                }
                part.Children.Add(new GlyphRunDrawing(style.Foreground, item.Run));

                /*
                 * Metrics belong to the actual source typeface. Using a host control's typeface
                 * here would produce an offset line.
                 */
                var typeface = item.Run.GlyphTypeface;
                void AddLine(double position, double thickness)
                {
                    var y = item.Run.BaselineOrigin.Y - position * item.Run.FontRenderingEmSize;
                    // The pen never gets thinner than 0.25 DIP, so a very small size or a zero
                    // thickness in the font still leaves a visible line.
                    var pen = new Pen(style.Foreground, Math.Max(0.25, thickness * item.Run.FontRenderingEmSize));
                    part.Children.Add(new GeometryDrawing(null, pen,
                        new LineGeometry(new Point(left, y), new Point(right, y))));
                }
                if (style.Underline)
                    AddLine(typeface.UnderlinePosition, typeface.UnderlineThickness);
                if (style.Strikethrough)
                    AddLine(typeface.StrikethroughPosition, typeface.StrikethroughThickness);

                group.Children.Add(part);
            }
        }
        return group;
    }

    /// <summary>
    /// Requires at least one style and ranges that start at 0, follow each other without gap or
    /// overlap, and end exactly at the text end. Zero-length ranges are allowed only for empty
    /// text. Font size must be finite and positive, tracking finite (it may be negative), and
    /// typeface, brush and culture present.
    /// </summary>
    private static void ValidateStyles(int length, IReadOnlyList<IndexedTextStyleRange> styles)
    {
        if (styles.Count == 0)
            throw new ArgumentException("At least one default style is required.", nameof(styles));
        var cursor = 0;
        foreach (var style in styles)
        {
            if (style.Start != cursor || style.Length < 0 || (length > 0 && style.Length == 0)
                || style.Length > length - cursor || !double.IsFinite(style.FontSizeDip) || style.FontSizeDip <= 0
                || !double.IsFinite(style.TrackingDip))
                throw new ArgumentException("Style ranges must cover the complete source in order.", nameof(styles));
            ArgumentNullException.ThrowIfNull(style.Typeface, "style.Typeface");
            ArgumentNullException.ThrowIfNull(style.Foreground, "style.Foreground");
            ArgumentNullException.ThrowIfNull(style.Culture, "style.Culture");
            cursor += style.Length;
        }
        if (cursor != length)
            throw new ArgumentException("Style ranges do not cover the text.", nameof(styles));
    }

    /// <summary>
    /// Feeds text to the WPF formatter in runs that match merged visual styles. Adjacent ranges
    /// that differ only in fields the comparison ignores, such as tracking, become one formatter
    /// run, so shaping and kerning continue across them. StyleAt still resolves each character
    /// against the unmerged ranges.
    /// </summary>
    private sealed class StyledSource : TextSource
    {
        private readonly string _text;
        private readonly IReadOnlyList<IndexedTextStyleRange> _styles;
        private readonly IReadOnlyList<IndexedTextStyleRange> _visualStyles;
        /// <summary>
        /// One run-properties object per merged range, indexed like _visualStyles; the first one is
        /// also the paragraph's default.
        /// </summary>
        private readonly RunProperties[] _visualProperties;
        public IReadOnlyList<IndexedTextStyleRange> VisualStyles => _visualStyles;

        public RunProperties DefaultProperties => _visualProperties[0];
        public StyledSource(string text, IReadOnlyList<IndexedTextStyleRange> styles, double pixelsPerDip)
        {
            _text = text;
            _styles = styles;
            PixelsPerDip = pixelsPerDip;
            var visual = new List<IndexedTextStyleRange>();
            foreach (var style in styles)
            {
                // Merging a range into the previous one keeps the previous range's own fields and
                // extends only its length.
                if (visual.Count > 0 && SameVisualStyle(visual[^1], style))
                    visual[^1] = visual[^1] with { Length = visual[^1].Length + style.Length };
                else
                    visual.Add(style);
            }
            _visualStyles = visual;
            _visualProperties = _visualStyles.Select(s => new RunProperties(s, pixelsPerDip)).ToArray();
        }

        /// <summary>
        /// Finds the original style range containing a source index; indexes outside every range
        /// fall back to the first style.
        /// </summary>
        public IndexedTextStyleRange StyleAt(int index)
        {
            // Binary search: per-character source with per-character style properties yields
            // O(N) style ranges; a linear scan per glyph would be O(N^2).
            var low = 0;
            var high = _styles.Count - 1;
            while (low <= high)
            {
                var mid = low + ((high - low) / 2);
                var style = _styles[mid];
                if (index < style.Start) high = mid - 1;
                else if (index >= style.Start + style.Length) low = mid + 1;
                else return style;
            }
            return _styles[0];
        }

        public override TextRun GetTextRun(int index)
        {
            // Past the text the source ends the paragraph with a one-character marker, which
            // Create subtracts through NewlineLength.
            if (index >= _text.Length)
                return new TextEndOfParagraph(1);
            var visualIndex = VisualIndexAt(index);
            var style = _visualStyles[visualIndex];
            // Each text run reaches to the end of its merged visual range, so the formatter is
            // asked for a new run only at visual style changes.
            return new TextCharacters(_text, index, style.Start + style.Length - index, _visualProperties[visualIndex]);
        }

        /// <summary>
        /// Returns the text from the start of the visual range containing limit − 1 up to limit,
        /// with that range's culture; limit 0 gives an empty span.
        /// </summary>
        public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int limit)
        {
            var end = Math.Clamp(limit, 0, _text.Length);
            var current = _visualStyles[VisualIndexAt(Math.Max(0, end - 1))];
            var start = end == 0 ? 0 : current.Start;
            var length = end - start;
            return new TextSpan<CultureSpecificCharacterBufferRange>(length,
                new CultureSpecificCharacterBufferRange(current.Culture, new CharacterBufferRange(_text, start, length)));
        }

        /// <summary>
        /// No text effects are used, so effect indices equal source indices.
        /// </summary>
        public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int index) => index;

        /// <summary>
        /// Binary search over the merged ranges returning the range index; indexes outside every
        /// range fall back to range 0.
        /// </summary>
        private int VisualIndexAt(int index)
        {
            var low = 0;
            var high = _visualStyles.Count - 1;
            while (low <= high)
            {
                var mid = low + ((high - low) / 2);
                var style = _visualStyles[mid];
                if (index < style.Start) high = mid - 1;
                else if (index >= style.Start + style.Length) low = mid + 1;
                else return mid;
            }
            return 0;
        }

        /// <summary>
        /// Tracking is not compared, so ranges that differ only in tracking share one formatter
        /// run.
        /// </summary>
        private static bool SameVisualStyle(IndexedTextStyleRange a, IndexedTextStyleRange b) =>
            a.Typeface.Equals(b.Typeface) && a.FontSizeDip == b.FontSizeDip
            && SameBrush(a.Foreground, b.Foreground) && a.Culture.Equals(b.Culture)
            && a.Underline == b.Underline && a.Strikethrough == b.Strikethrough
            && a.BaselineAlignment == b.BaselineAlignment
            && SourceKerningStorage.SamePolicy(a.SourceKerning, b.SourceKerning);

        /// <summary>
        /// Only solid brushes that can freeze, with the same colour, opacity and transforms, count
        /// as equal; any other pair of distinct brush objects counts as different, even if it would
        /// paint the same.
        /// </summary>
        private static bool SameBrush(Brush? a, Brush? b)
        {
            if (ReferenceEquals(a, b)) return true;
            return a is SolidColorBrush sa && b is SolidColorBrush sb && sa.CanFreeze && sb.CanFreeze &&
                sa.Color == sb.Color && sa.Opacity == sb.Opacity &&
                (sa.Transform?.Value ?? Matrix.Identity) == (sb.Transform?.Value ?? Matrix.Identity) &&
                (sa.RelativeTransform?.Value ?? Matrix.Identity) == (sb.RelativeTransform?.Value ?? Matrix.Identity);
        }
    }

    private sealed class RunProperties : TextRunProperties
    {
        private readonly IndexedTextStyleRange _style;
        private readonly TextRunTypographyProperties? _typography;
        private readonly TextDecorationCollection _decorations = [];
        public RunProperties(IndexedTextStyleRange style, double pixelsPerDip)
        {
            _style = style;
            // Styles without a source kerning policy leave typography at WPF's defaults; otherwise
            // the typography object is built with whether kerning is enabled for this font size.
            _typography = style.SourceKerning is null ? null
                : new SourceKerningTypography(SourceKerningStorage.IsEnabled(style.SourceKerning, style.FontSizeDip));
            PixelsPerDip = pixelsPerDip;
            if (style.Underline)
                foreach (var decoration in System.Windows.TextDecorations.Underline)
                    _decorations.Add(decoration);
            if (style.Strikethrough)
                foreach (var decoration in System.Windows.TextDecorations.Strikethrough)
                    _decorations.Add(decoration);
        }

        public override Typeface Typeface => _style.Typeface;
        public override double FontRenderingEmSize => _style.FontSizeDip;
        /// <summary>
        /// Hinting size is fixed at 12 for every size, so hinting does not follow the rendering
        /// size.
        /// </summary>
        public override double FontHintingEmSize => 12;
        public override TextDecorationCollection TextDecorations => _decorations;
        public override Brush ForegroundBrush => _style.Foreground;
        public override Brush? BackgroundBrush => null;
        public override CultureInfo CultureInfo => _style.Culture;
        public override TextEffectCollection? TextEffects => null;
        public override BaselineAlignment BaselineAlignment => _style.BaselineAlignment;
        public override TextRunTypographyProperties? TypographyProperties => _typography;
    }

    private sealed class ParagraphProperties : TextParagraphProperties
    {
        private readonly TextRunProperties _default;
        private readonly FlowDirection _direction;
        private readonly double _height;

        public ParagraphProperties(TextRunProperties defaults, FlowDirection direction, double height)
        {
            _default = defaults;
            _direction = direction;
            _height = height;
        }

        /// <summary>
        /// Alignment is left, wrapping is off and indent zero, so the formatter lays the whole
        /// fragment on one line from x = 0.
        /// </summary>
        public override FlowDirection FlowDirection => _direction;
        public override TextAlignment TextAlignment => TextAlignment.Left;
        public override double LineHeight => _height;
        public override bool FirstLineInParagraph => true;
        public override TextRunProperties DefaultTextRunProperties => _default;
        public override TextWrapping TextWrapping => TextWrapping.NoWrap;
        public override TextMarkerProperties? TextMarkerProperties => null;
        public override double Indent => 0;
    }
}
