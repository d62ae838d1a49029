/*
 * Records per-paragraph line heights of a FlowDocument as index-keyed models, restores them later,
 * and applies clamped page padding. Capture and Apply both number paragraphs in the same
 * depth-first order through sections, list items and table cells, so a stored index only reaches
 * the intended paragraph when the block structure is unchanged. Three attached properties keep a
 * source line advance next to a snapshot of the line box in points. The advance is reported only
 * while the paragraph's LineHeight still matches that snapshot, so any later change to the line
 * height drops it. Normalize cleans a stored model's padding and metric list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq; using System;
using System.Windows;
using System.Windows.Documents;

namespace CaldeVio;

public static class RichTextParagraphMetricStorage
{
    /// <summary>
    /// Caps both the number of models read and the paragraph index itself, since Valid requires an
    /// index below this value.
    /// </summary>
    public const int MaximumMetrics = 100_000;
    /// <summary>
    /// Upper bound in points shared by ValidHeight, Capture, Valid and Normalize.
    /// </summary>
    public const double MaximumLineHeightPt = 6000.0;
    public const double MaximumPagePaddingMm = 100.0;
    /// <summary>
    /// Going past either traversal limit makes Paragraphs throw InvalidDataException.
    /// </summary>
    private const int MaximumTraversalBlocks = 1_000_000;
    private const int MaximumTraversalDepth = 128;
    /// <summary>
    /// A NaN default means unset, and ValidHeight rejects NaN.
    /// </summary>
    private static readonly DependencyProperty SourceLineAdvancePtProperty = DependencyProperty.RegisterAttached("SourceLineAdvancePt", typeof(double), typeof(RichTextParagraphMetricStorage), new PropertyMetadata(double.NaN));
    /// <summary>
    /// Snapshot of the paragraph's LineHeight in points, taken when the advance was set, used to
    /// notice later edits.
    /// </summary>
    private static readonly DependencyProperty SourceLineBoxPtProperty = DependencyProperty.RegisterAttached("SourceLineBoxPt", typeof(double), typeof(RichTextParagraphMetricStorage), new PropertyMetadata(double.NaN));
    private static readonly DependencyProperty SourceNaturalLineBoxProperty = DependencyProperty.RegisterAttached("SourceNaturalLineBox", typeof(bool), typeof(RichTextParagraphMetricStorage), new PropertyMetadata(false));

    public static void ApplyPagePadding(FlowDocument document, double? millimetres)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A null or non-finite value leaves PagePadding as it is; otherwise the value is clamped
        // to 0..100 mm and applied to all four sides, e.g. 150 becomes 100 mm and -5 becomes 0.
        if (millimetres is { } value && double.IsFinite(value)) document.PagePadding = new Thickness(Units.MmToDip(Math.Clamp(value, 0, MaximumPagePaddingMm)));
    }

    public static bool UsesSourceNaturalLineBox(Paragraph paragraph)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        return GetLineAdvancePt(paragraph) is not null && (bool)paragraph.GetValue(SourceNaturalLineBoxProperty);
    }

    public static double? GetLineAdvancePt(Paragraph paragraph)
    {
        var advance = (double)paragraph.GetValue(SourceLineAdvancePtProperty);
        var snapshot = (double)paragraph.GetValue(SourceLineBoxPtProperty);
        // LineHeight is in device-independent units of 1/96 inch, so 16 becomes 12 pt; an
        // automatic (NaN) height never matches the snapshot and gives null.
        var current = paragraph.LineHeight * 72.0 / 96.0;
        // Allows 0.00001 pt of drift for round-tripping between units.
        return ValidHeight(advance) && ValidHeight(snapshot) && paragraph.LineStackingStrategy == LineStackingStrategy.BlockLineHeight && Math.Abs(current - snapshot) <= 0.00001 ? advance : null;
    }

    public static void SetSourceLineAdvancePt(Paragraph paragraph, double points, bool sourceNaturalLineBox = false)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        var current = paragraph.LineHeight * 72.0 / 96.0;
        // Apply passes NaN for "no advance", which clears all three values so no stale flag
        // outlives its advance.
        if (!ValidHeight(points) || !ValidHeight(current) || paragraph.LineStackingStrategy != LineStackingStrategy.BlockLineHeight)
        {
            paragraph.ClearValue(SourceLineAdvancePtProperty);
            paragraph.ClearValue(SourceLineBoxPtProperty);
            paragraph.ClearValue(SourceNaturalLineBoxProperty);
            return;
        }
        paragraph.SetValue(SourceLineAdvancePtProperty, points);
        // The snapshot must be taken after LineHeight is final, or GetLineAdvancePt will report
        // null.
        paragraph.SetValue(SourceLineBoxPtProperty, current);
        paragraph.SetValue(SourceNaturalLineBoxProperty, sourceNaturalLineBox);
    }

    private static bool ValidHeight(double points) => double.IsFinite(points) && points > 0 && points <= MaximumLineHeightPt;

    /// <summary>
    /// Returns null instead of an empty list when no paragraph has an explicit line height.
    /// </summary>
    public static List<RichTextParagraphMetricModel>? Capture(FlowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var metrics = new List<RichTextParagraphMetricModel>(); var index = 0;
        foreach (var paragraph in Paragraphs(document))
        {
            // Paragraphs with automatic height are skipped, but index still advances so it stays
            // equal to the paragraph's position in traversal order.
            var height = paragraph.LineHeight * 72.0 / 96.0;
            if (double.IsFinite(height) && height > 0 && height <= MaximumLineHeightPt)
            {
                // Throws instead of truncating; e.g. an explicit height on paragraph 100000 throws
                // even if few metrics were collected.
                if (index >= MaximumMetrics || metrics.Count >= MaximumMetrics) throw new InvalidDataException("The rich paragraph layout exceeds its safe metric limit.");
                // The natural-line-box flag is stored only as true or null, never false.
                metrics.Add(new RichTextParagraphMetricModel { ParagraphIndex = index, LineHeightPt = height, BlockLineHeight = paragraph.LineStackingStrategy == LineStackingStrategy.BlockLineHeight, LineAdvancePt = GetLineAdvancePt(paragraph), SourceNaturalLineBox = UsesSourceNaturalLineBox(paragraph) ? true : null });
            }
            index++;
        }
        return metrics.Count == 0 ? null : metrics;
    }

    public static void Apply(FlowDocument document, IReadOnlyList<RichTextParagraphMetricModel>? metrics)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (metrics is null || metrics.Count == 0) return;
        var byIndex = new Dictionary<int, RichTextParagraphMetricModel>();
        // Later entries with the same index overwrite earlier ones.
        foreach (var candidate in metrics.Take(MaximumMetrics).Where(Valid)) byIndex[candidate.ParagraphIndex] = candidate;
        if (byIndex.Count == 0) return;
        // The highest stored index lets the walk stop once no further paragraph needs a value.
        var maximum = byIndex.Keys.Max(); var index = 0;
        foreach (var paragraph in Paragraphs(document))
        {
            if (byIndex.TryGetValue(index, out var metric))
            {
                // Points to device-independent units, e.g. 12 pt becomes 16. LineHeight and the
                // stacking strategy must be set before SetSourceLineAdvancePt, which snapshots the
                // current height and clears everything unless the strategy is BlockLineHeight.
                paragraph.LineHeight = metric.LineHeightPt * 96.0 / 72.0;
                paragraph.LineStackingStrategy = metric.BlockLineHeight ? LineStackingStrategy.BlockLineHeight : LineStackingStrategy.MaxHeight;
                SetSourceLineAdvancePt(paragraph, metric.LineAdvancePt ?? double.NaN, metric.SourceNaturalLineBox == true);
            }
            // Compares before incrementing, so the paragraph at the maximum index is handled
            // before the break.
            if (index++ >= maximum) break;
        }
    }

    public static void Normalize(DesignObjectModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Padding is kept only when RTF content is present and is clamped like ApplyPagePadding.
        model.RichTextPagePaddingMm = string.IsNullOrWhiteSpace(model.RichTextRtfBase64) || model.RichTextPagePaddingMm is not { } value || !double.IsFinite(value) ? null : Math.Clamp(value, 0, MaximumPagePaddingMm);
        if (string.IsNullOrWhiteSpace(model.RichTextRtfBase64) || model.RichTextParagraphMetrics is null)
        {
            model.RichTextParagraphMetrics = null;
            return;
        }
        var merged = new Dictionary<int, RichTextParagraphMetricModel>();
        foreach (var source in model.RichTextParagraphMetrics.Take(MaximumMetrics).Where(Valid))
        {
            var item = source.Clone();
            // An advance survives only under block line height and within range.
            if (!item.BlockLineHeight || item.LineAdvancePt is not (double advance and > 0 and <= MaximumLineHeightPt)) item.LineAdvancePt = null;
            if (item.LineAdvancePt is null || item.SourceNaturalLineBox != true) item.SourceNaturalLineBox = null;
            // Keys by index so a later duplicate wins; the output is sorted by index.
            merged[source.ParagraphIndex] = item;
        }
        model.RichTextParagraphMetrics = merged.Count == 0 ? null : merged.OrderBy(static p => p.Key).Select(static p => p.Value).ToList();
    }

    private static bool Valid(RichTextParagraphMetricModel metric) => metric is not null && metric.ParagraphIndex is >= 0 and < MaximumMetrics && double.IsFinite(metric.LineHeightPt) && metric.LineHeightPt is > 0 and <= MaximumLineHeightPt;

    private static IEnumerable<Paragraph> Paragraphs(FlowDocument document)
    {
        // An explicit stack replaces recursion so that nesting depth can be bounded.
        var stack = new Stack<(Block Block, int Depth)>();
        static void Push(IEnumerable<Block> blocks, int depth, ref Stack<(Block Block, int Depth)> stack)
        {
            // Pushing in reverse makes the first child pop first, which keeps document order.
            foreach (var block in blocks.Reverse()) stack.Push((block, depth));
        }
        Push(document.Blocks.Cast<Block>(), 0, ref stack);
        var visitedBlocks = 0;
        while (stack.Count > 0)
        {
            var (block, depth) = stack.Pop();
            // Counts every block, not only paragraphs. Because this is a lazy iterator, the
            // exception can come after Apply has already changed earlier paragraphs.
            if (++visitedBlocks > MaximumTraversalBlocks || depth > MaximumTraversalDepth) throw new InvalidDataException("The rich paragraph layout exceeds its safe nesting or block limit.");
            // Only paragraphs are yielded; sections, list items and table cells are opened one
            // level deeper, and other block types are skipped without using an index.
            if (block is Paragraph paragraph) yield return paragraph;
            else if (block is Section section) Push(section.Blocks.Cast<Block>(), depth + 1, ref stack);
            else if (block is System.Windows.Documents.List list) Push(list.ListItems.Cast<ListItem>().SelectMany(item => item.Blocks.Cast<Block>()), depth + 1, ref stack);
            else if (block is Table table) Push(table.RowGroups.Cast<TableRowGroup>().SelectMany(group => group.Rows.Cast<TableRow>()).SelectMany(row => row.Cells.Cast<TableCell>()).SelectMany(cell => cell.Blocks.Cast<Block>()), depth + 1, ref stack);
        }
    }
}
