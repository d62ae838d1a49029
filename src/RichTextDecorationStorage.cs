/*
 * What a rich text frame's RTF does not carry, kept beside it as character spans in
 * TextRange.Text offsets: per-range letter spacing (RichTextTracking), the source kerning policy,
 * strikethrough and super/subscript. Capture reads them from a FlowDocument and Apply puts them back
 * on a document loaded from the RTF. CharacterRanges cuts a range at run edges for per-run reading
 * and formatting. Walks are bounded like SourceKerningStorage's.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;

namespace CaldeVio;

/// <summary>Letter spacing in points stored on rich-text runs; NaN (unset) follows the frame's value.</summary>
public static class RichTextTracking
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.RegisterAttached(
        "Points", typeof(double), typeof(RichTextTracking),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetPoints(DependencyObject element, double points) => element.SetValue(PointsProperty, points);

    /// <summary>The tracking in effect at an element, or null when it follows the frame.</summary>
    public static double? Read(DependencyObject? element) =>
        element?.GetValue(PointsProperty) is double points && double.IsFinite(points) ? points : null;

    /// <summary>
    /// Gives the characters of the range their own tracking, splitting runs at the range's edges.
    /// A value within 0.0001 pt of baselineValue is stored as unset, so that text follows the frame.
    /// </summary>
    public static void Apply(TextRange range, double points, double baselineValue)
    {
        if (range.IsEmpty || !double.IsFinite(points)) return;
        double value = Math.Abs(points - baselineValue) < .0001 ? double.NaN : points;
        foreach (Run run in RichTextDecorationStorage.IsolateRuns(range))
            run.SetValue(PointsProperty, value);
    }
}

public static class RichTextDecorationStorage
{
    private const int MaxSpans = 100_000;
    private const int MaxTraversalSteps = 1_000_000;
    private const int MaxContentAncestors = 256;

    /// <summary>
    /// The spans of the document whose characters carry own tracking, a source kerning policy,
    /// strikethrough or super/subscript; neighbouring runs alike are merged. Null-free, possibly empty.
    /// </summary>
    public static List<RichTextDecorationSpanModel> Capture(FlowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        List<RichTextDecorationSpanModel> spans = [];
        foreach (var (pointer, offset, length) in TextSegments(document.ContentStart, document.ContentEnd, document.ContentStart))
        {
            if (pointer.Parent is not Run run) continue;
            var span = new RichTextDecorationSpanModel
            {
                Start = offset,
                Length = length,
                LetterSpacingPt = RichTextTracking.Read(run),
                SourceKerning = SourceKerningStorage.Read(run),
                HasStrikethrough = HasDecorationInEffect(run, TextDecorationLocation.Strikethrough),
                Superscript = BaselineInEffect(run) == BaselineAlignment.Superscript,
                Subscript = BaselineInEffect(run) == BaselineAlignment.Subscript
            };
            if (span.LetterSpacingPt is null && span.SourceKerning is null && !span.HasStrikethrough && !span.Superscript && !span.Subscript) continue;
            if (spans.Count > 0 && spans[^1] is var last && last.Start + last.Length == offset && SameStyle(last, span))
            {
                last.Length += length;
                continue;
            }
            if (spans.Count >= MaxSpans) throw new InvalidDataException("This text has too many separately styled ranges to store.");
            spans.Add(span);
        }
        return spans;
    }

    /// <summary>Puts stored spans back onto a document built from the same text; spans outside the text are skipped.</summary>
    public static void Apply(FlowDocument document, IReadOnlyList<RichTextDecorationSpanModel>? spans)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (spans is null) return;
        foreach (var span in spans.Take(MaxSpans))
        {
            if (span is null || span.Start < 0 || span.Length <= 0 || span.Start > int.MaxValue - span.Length) continue;
            if (span.LetterSpacingPt is { } points && double.IsFinite(points))
                RichTextTracking.Apply(RangeAt(document, span), points, double.NaN);
            if (span.SourceKerning is not null) SourceKerningStorage.Apply(RangeAt(document, span), span.SourceKerning);
            if (span.HasStrikethrough) SetDecoration(RangeAt(document, span), TextDecorationLocation.Strikethrough, true);
            if (span.Superscript || span.Subscript)
                RangeAt(document, span).ApplyPropertyValue(Inline.BaselineAlignmentProperty, span.Superscript ? BaselineAlignment.Superscript : BaselineAlignment.Subscript);
        }
    }

    /// <summary>The range cut at run edges: one range per stretch of text, in order; empty when it holds no text.</summary>
    public static List<TextRange> CharacterRanges(TextRange range)
    {
        List<TextRange> parts = [];
        foreach (var (pointer, _, length) in TextSegments(range.Start, range.End, null))
            parts.Add(new TextRange(pointer, pointer.GetPositionAtOffset(length) ?? range.End));
        return parts;
    }

    /// <summary>Turns one kind of decoration on or off run by run, keeping the other kinds each run has.</summary>
    public static void SetDecoration(TextRange range, TextDecorationLocation location, bool enabled)
    {
        List<TextRange> parts = CharacterRanges(range);
        if (parts.Count == 0) parts.Add(range);
        foreach (TextRange part in parts)
        {
            var decorations = new TextDecorationCollection();
            if (part.GetPropertyValue(Inline.TextDecorationsProperty) is TextDecorationCollection current)
                foreach (var decoration in current)
                    if (decoration.Location != location) decorations.Add(decoration);
            if (enabled)
                decorations.Add(location switch
                {
                    TextDecorationLocation.Underline => TextDecorations.Underline,
                    TextDecorationLocation.OverLine => TextDecorations.OverLine,
                    TextDecorationLocation.Baseline => TextDecorations.Baseline,
                    _ => TextDecorations.Strikethrough
                });
            part.ApplyPropertyValue(Inline.TextDecorationsProperty, decorations);
        }
    }

    /// <summary>
    /// Splits the runs at the range's edges and returns the runs that now hold exactly its text.
    /// A run whose parent holds no inline list is returned whole.
    /// </summary>
    internal static List<Run> IsolateRuns(TextRange range)
    {
        List<(Run Run, int Start, int Length)> pieces = [];
        foreach (var (pointer, _, length) in TextSegments(range.Start, range.End, null))
            if (pointer.Parent is Run run)
                pieces.Add((run, Math.Clamp(run.ContentStart.GetOffsetToPosition(pointer), 0, run.Text.Length), length));
        List<Run> result = [];
        // Back to front, so the earlier pieces' runs are still in place when they are split.
        for (int i = pieces.Count - 1; i >= 0; i--)
        {
            var (run, start, length) = pieces[i];
            string text = run.Text;
            length = Math.Clamp(length, 0, text.Length - start);
            InlineCollection? inlines = run.Parent switch { Paragraph p => p.Inlines, Span s => s.Inlines, _ => null };
            if ((start == 0 && length == text.Length) || inlines is null)
            {
                result.Add(run);
                continue;
            }
            if (start > 0) inlines.InsertBefore(run, CopyRun(run, text[..start]));
            Run middle = CopyRun(run, text.Substring(start, length));
            inlines.InsertBefore(run, middle);
            if (start + length < text.Length) inlines.InsertBefore(run, CopyRun(run, text[(start + length)..]));
            inlines.Remove(run);
            result.Add(middle);
        }
        result.Reverse();
        return result;
    }

    private static Run CopyRun(Run source, string text)
    {
        var copy = new Run(text);
        var values = source.GetLocalValueEnumerator();
        while (values.MoveNext())
        {
            var entry = values.Current;
            if (entry.Property.ReadOnly || entry.Property == Run.TextProperty || entry.Property == FrameworkContentElement.NameProperty) continue;
            copy.SetValue(entry.Property, entry.Value);
        }
        return copy;
    }

    /// <summary>
    /// The stretches of text between start and end: where each begins, its TextRange.Text offset
    /// from origin (0 when origin is null) and its length.
    /// </summary>
    private static IEnumerable<(TextPointer Pointer, int Offset, int Length)> TextSegments(TextPointer start, TextPointer end, TextPointer? origin)
    {
        int steps = 0, consumed = 0;
        TextPointer last = origin ?? start;
        for (TextPointer? position = start; position is not null && position.CompareTo(end) < 0;)
        {
            if (++steps > MaxTraversalSteps) throw new InvalidDataException("The text structure exceeds its safe limit.");
            if (position.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text)
            {
                position = position.GetNextContextPosition(LogicalDirection.Forward);
                continue;
            }
            int length = Math.Min(position.GetTextRunLength(LogicalDirection.Forward), position.GetOffsetToPosition(end));
            if (length <= 0) break;
            if (origin is not null)
            {
                // Separators (paragraph ends, line breaks) between two stretches count as TextRange.Text does.
                consumed += new TextRange(last, position).Text.Length;
                last = position.GetPositionAtOffset(length) ?? end;
            }
            yield return (position, consumed, length);
            if (origin is not null) consumed += length;
            position = position.GetPositionAtOffset(length, LogicalDirection.Forward);
        }
    }

    /// <summary>The span's characters in the document, found by their TextRange.Text offsets.</summary>
    private static TextRange RangeAt(FlowDocument document, RichTextDecorationSpanModel span)
    {
        TextPointer? begin = null, finish = null;
        int startOffset = span.Start, endOffset = span.Start + span.Length;
        foreach (var (pointer, offset, length) in TextSegments(document.ContentStart, document.ContentEnd, document.ContentStart))
        {
            if (begin is null && startOffset < offset + length)
                begin = pointer.GetPositionAtOffset(Math.Max(0, startOffset - offset));
            if (begin is not null && endOffset <= offset + length)
            {
                finish = endOffset <= offset ? pointer : pointer.GetPositionAtOffset(endOffset - offset);
                break;
            }
        }
        begin ??= document.ContentEnd;
        finish ??= document.ContentEnd;
        return finish.CompareTo(begin) < 0 ? new TextRange(begin, begin) : new TextRange(begin, finish);
    }

    private static bool SameStyle(RichTextDecorationSpanModel a, RichTextDecorationSpanModel b) =>
        a.LetterSpacingPt == b.LetterSpacingPt && a.HasStrikethrough == b.HasStrikethrough && a.Superscript == b.Superscript
        && a.Subscript == b.Subscript && SourceKerningStorage.SamePolicy(a.SourceKerning, b.SourceKerning);

    /// <summary>Decorations are not inherited values: the run's own and its inline ancestors' all draw.</summary>
    private static bool HasDecorationInEffect(Run run, TextDecorationLocation location)
    {
        int depth = 0;
        for (DependencyObject? current = run; current is Inline inline && ++depth <= MaxContentAncestors; current = inline.Parent)
            if (inline.TextDecorations?.Any(decoration => decoration.Location == location) == true) return true;
        return false;
    }

    /// <summary>The innermost non-default baseline alignment among the run and its inline ancestors.</summary>
    private static BaselineAlignment BaselineInEffect(Run run)
    {
        int depth = 0;
        for (DependencyObject? current = run; current is Inline inline && ++depth <= MaxContentAncestors; current = inline.Parent)
            if (inline.BaselineAlignment != BaselineAlignment.Baseline) return inline.BaselineAlignment;
        return BaselineAlignment.Baseline;
    }
}
