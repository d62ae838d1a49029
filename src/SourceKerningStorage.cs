/*
 * Splits rich-text runs so that selected text sits inside a SourceKerningSpan, which holds a
 * normalized kerning policy and the font size at capture. Kerning on each affected run is then
 * switched by comparing the policy's source size with its minimum. Read recovers a policy from an
 * element, and IsEnabled makes the on/off decision that Apply, UpdateNativeTypography and
 * FontCompatibilityWarning share. Every path first passes through NormalizePolicy, which returns a
 * validated clone or null. Walks are bounded by the constants below.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CaldeVio;

public static class SourceKerningStorage
{
    /// <summary>
    /// Most SourceKerningSpan ancestors a run may have; Apply refuses to add one at 64, and the
    /// depth walk throws above it.
    /// </summary>
    private const int MaxSourcePolicyScopes = 64;
    /// <summary>
    /// Cap on content-element parents walked upward from one run.
    /// </summary>
    private const int MaxContentAncestors = 256;
    /// <summary>
    /// Cap on TextPointer moves per walk; each text segment or element edge costs one step.
    /// </summary>
    private const int MaxTraversalSteps = 1_000_000;

    /// <summary>
    /// Returns a normalized copy the caller may change, or null when no policy resolves or it fails
    /// validation.
    /// </summary>
    public static SourceKerningModel? Read(DependencyObject element)
    {
        if (element.GetValue(SourceKerningSpan.PolicyProperty) is not SourceKerningModel policy)
        {
            return null;
        }
        SourceKerningModel? normalized = NormalizePolicy(policy);
        if (normalized is null)
        {
            return null;
        }
        double fontSize = element.GetValue(TextElement.FontSizeProperty) is double size
            ? size
            : double.NaN;
        double captured = (double)element.GetValue(SourceKerningSpan.CapturedFontSizeProperty);
        // When the current size differs from the captured one, the current size replaces the
        // source size and the EMU value is dropped, because IsEnabled prefers EMU. E.g. captured
        // 16 DIP, now 24: SourceFontSizePt becomes DipToPt(24).
        if (double.IsFinite(fontSize) && fontSize > 0
            && (!double.IsFinite(captured) || Math.Abs(fontSize - captured) > 0.00001))
        {
            normalized.SourceFontSizePt = Units.DipToPt(fontSize);
            normalized.SourceFontSizeEmu = null;
        }
        return normalized;
    }

    /// <summary>
    /// No policy means kerning on. Source size comes from EMU, then points, then the text's own
    /// size; the minimum comes from ThresholdEmu, then MinimumFontSizePt. E.g. 152,400 EMU / 12,700
    /// = 12 pt against a 14 pt minimum gives false, as does any non-finite value.
    /// </summary>
    public static bool IsEnabled(SourceKerningModel? policy, double fontSizeDip)
    {
        if (policy is null)
        {
            return true;
        }
        if (!policy.Enabled)
        {
            return false;
        }
        double sourceSize = policy.SourceFontSizeEmu is > 0 and var emu
            ? emu / 12_700.0
            : policy.SourceFontSizePt ?? Units.DipToPt(fontSizeDip);
        double minimum = policy.ThresholdEmu is >= 0 and var threshold
            ? threshold / 12_700.0
            : policy.MinimumFontSizePt;
        return double.IsFinite(sourceSize) && double.IsFinite(minimum) && sourceSize >= minimum;
    }

    /// <summary>
    /// Wraps each Run piece inside the range in its own SourceKerningSpan, keeping the text before
    /// and after as separate copies. The parent and depth checks run over every piece before any
    /// run is split.
    /// </summary>
    public static void Apply(TextRange range, SourceKerningModel? policy)
    {
        if (range.IsEmpty || policy is null)
        {
            return;
        }
        SourceKerningModel? normalizedPolicy = NormalizePolicy(policy);
        if (normalizedPolicy is null)
        {
            return;
        }

        // First pass only reads the tree, recording per Run the offset into its text and the count
        // of selected characters.
        List<(Run Run, int Start, int Length)> runs = [];
        int traversalSteps = 0;
        for (TextPointer? position = range.Start;
            position is not null && position.CompareTo(range.End) < 0;)
        {
            if (++traversalSteps > MaxTraversalSteps)
            {
                throw new InvalidDataException("Source typography structure exceeds its safe limit.");
            }
            if (position.GetPointerContext(LogicalDirection.Forward)
                == TextPointerContext.Text)
            {
                if (position.Parent is Run run)
                {
                    // E.g. in a run "Hello world", with the range starting at 'w' and ending past
                    // the run: localStart 6, length min(5, distance to range end) = 5.
                    int localStart = Math.Clamp(
                        run.ContentStart.GetOffsetToPosition(position),
                        0,
                        run.Text.Length);
                    int localRemaining = Math.Min(
                        position.GetTextRunLength(LogicalDirection.Forward),
                        position.GetOffsetToPosition(range.End));
                    localRemaining = Math.Clamp(
                        localRemaining,
                        0,
                        run.Text.Length - localStart);
                    if (localRemaining > 0)
                    {
                        runs.Add((run, localStart, localRemaining));
                    }
                    // Moving at least one symbol keeps the walk advancing when the length is zero.
                    position = position.GetPositionAtOffset(
                        Math.Max(1, localRemaining),
                        LogicalDirection.Forward);
                    continue;
                }
            }
            position = position.GetNextContextPosition(LogicalDirection.Forward);
        }

        List<(Run Run, int Start, int Length, bool AlreadySource)> plans = new(runs.Count);
        foreach ((Run run, int localStart, int localLength) in runs)
        {
            DependencyObject parent = run.Parent;
            var isSupportedParent = parent is Paragraph or Span;
            if (!isSupportedParent)
            {
                throw new InvalidOperationException(
                    "Unsupported source kerning run parent.");
            }
            int sourceScopeDepth = InspectSourcePolicyDepth(run);
            bool alreadySource = SamePolicy(Read(run), normalizedPolicy);
            // A run already resolving an equal policy needs no new span, so only new wrapping is
            // refused at the limit.
            if (!alreadySource && sourceScopeDepth >= MaxSourcePolicyScopes)
            {
                throw new InvalidDataException(
                    "Source typography exceeds the safe limit of 64 nested "
                    + "policy scopes.");
            }
            plans.Add((run, localStart, localLength, alreadySource));
        }

        foreach ((Run originalRun, int localStart, int localLength, bool alreadySource)
            in plans.AsEnumerable().Reverse())
        {
            // The same policy is already in effect: only the kerning flag is refreshed, with no
            // split.
            if (alreadySource)
            {
                bool enabled = IsEnabled(
                    normalizedPolicy,
                    originalRun.FontSize);
                if (Typography.GetKerning(originalRun) != enabled)
                {
                    Typography.SetKerning(originalRun, enabled);
                }
                continue;
            }

            DependencyObject? parent = originalRun.Parent;
            InlineCollection inlines = parent switch
            {
                Paragraph paragraph => paragraph.Inlines,
                Span span => span.Inlines,
                _ => throw new InvalidOperationException(
                    "Unsupported source kerning run parent."),
            };
            string text = originalRun.Text;

            if (localStart > 0)
            {
                inlines.InsertBefore(
                    originalRun,
                    CopyRun(originalRun, text[..localStart]));
            }

            // The span owns its own policy clone plus the size at capture, which Read later
            // compares with the current size.
            SourceKerningSpan sourceSpan = new();
            sourceSpan.SetValue(
                SourceKerningSpan.PolicyProperty,
                normalizedPolicy.Clone());
            sourceSpan.SetValue(
                SourceKerningSpan.CapturedFontSizeProperty,
                originalRun.FontSize);
            Run sourceRun = CopyRun(
                originalRun,
                text.Substring(localStart, localLength));
            // Copied local values of these two properties are removed so they live only on the new
            // span.
            sourceRun.ClearValue(SourceKerningSpan.PolicyProperty);
            sourceRun.ClearValue(SourceKerningSpan.CapturedFontSizeProperty);
            Typography.SetKerning(
                sourceRun,
                IsEnabled(normalizedPolicy, originalRun.FontSize));
            sourceSpan.Inlines.Add(sourceRun);
            inlines.InsertBefore(originalRun, sourceSpan);

            // E.g. for "Hello world", start 6, length 5: remainder 11 equals the length, so no
            // trailing copy is made.
            int remainder = localStart + localLength;
            if (remainder < text.Length)
            {
                inlines.InsertBefore(
                    originalRun,
                    CopyRun(originalRun, text[remainder..]));
            }
            // The original stays in place until last because it is the anchor the pieces are
            // inserted before.
            inlines.Remove(originalRun);
        }
    }

    /// <summary>
    /// Counts SourceKerningSpan parents up to the FlowDocument, stopping at the first non-content
    /// parent. Throws past 256 ancestors or 64 spans.
    /// </summary>
    private static int InspectSourcePolicyDepth(Run run)
    {
        int ancestors = 0;
        int scopes = 0;
        for (FrameworkContentElement? current = run.Parent as FrameworkContentElement;
            current is not null;
            current = current.Parent as FrameworkContentElement)
        {
            if (++ancestors > MaxContentAncestors)
            {
                throw new InvalidDataException(
                    "Source typography structure exceeds its safe nesting limit.");
            }
            if (current is SourceKerningSpan && ++scopes > MaxSourcePolicyScopes)
            {
                throw new InvalidDataException(
                    "Source typography exceeds the safe limit of 64 nested "
                    + "policy scopes.");
            }
            if (current is FlowDocument)
            {
                break;
            }
        }
        return scopes;
    }

    /// <summary>
    /// Re-decides kerning for each run with a policy. Because Read substitutes the current size, a
    /// span captured at 16 DIP and resized to 32 is judged on DipToPt(32). Throws past the step
    /// cap.
    /// </summary>
    public static void UpdateNativeTypography(FlowDocument document)
    {
        int steps = 0;
        for (TextPointer? position = document.ContentStart;
            position is not null && position.CompareTo(document.ContentEnd) < 0;)
        {
            if (++steps > MaxTraversalSteps)
            {
                throw new InvalidDataException("Source typography structure exceeds its safe limit.");
            }
            if (position.GetPointerContext(LogicalDirection.Forward)
                == TextPointerContext.Text
                && position.Parent is Run run)
            {
                SourceKerningModel? policy = Read(run);
                if (policy is not null)
                {
                    bool enabled = IsEnabled(policy, run.FontSize);
                    if (Typography.GetKerning(run) != enabled)
                    {
                        Typography.SetKerning(run, enabled);
                    }
                }
                // Skips the whole text segment in one move, and always at least one symbol.
                int length = Math.Max(
                    1,
                    position.GetTextRunLength(LogicalDirection.Forward));
                position = position.GetPositionAtOffset(length, LogicalDirection.Forward);
                continue;
            }
            position = position.GetNextContextPosition(LogicalDirection.Forward);
        }
    }

    /// <summary>
    /// Copies the source's writable local values except Text. Freezables are cloned at their
    /// current value, so the copy shares no brush or similar object with the source.
    /// </summary>
    private static Run CopyRun(Run source, string text)
    {
        Run copy = new(text);
        LocalValueEnumerator values = source.GetLocalValueEnumerator();
        while (values.MoveNext())
        {
            DependencyProperty property = values.Current.Property;
            if (property.ReadOnly || property == Run.TextProperty)
            {
                continue;
            }
            object? value = source.GetValue(property);
            if (value is Freezable freezable)
            {
                value = freezable.CloneCurrentValue();
            }
            copy.SetValue(property, value);
        }
        return copy;
    }

    /// <summary>
    /// Returns a message for the first run whose enabled policy meets a face with no glyph
    /// typeface, or one LegacyFontKerning.IsAvailable rejects; otherwise null. The step cap yields
    /// a message, not an exception.
    /// </summary>
    internal static string? FontCompatibilityWarning(FlowDocument document)
    {
        int steps = 0;
        for (TextPointer? position = document.ContentStart;
            position is not null && position.CompareTo(document.ContentEnd) < 0;)
        {
            if (++steps > MaxTraversalSteps)
            {
                return "This source typography structure exceeds the supported "
                    + "layout limit; its native layout is retained.";
            }
            if (position.GetPointerContext(LogicalDirection.Forward)
                == TextPointerContext.Text
                && position.Parent is Run run)
            {
                SourceKerningModel? policy = Read(run);
                if (policy is not null
                    && IsEnabled(policy, run.FontSize)
                    && (!new Typeface(
                            run.FontFamily,
                            run.FontStyle,
                            run.FontWeight,
                            run.FontStretch)
                        .TryGetGlyphTypeface(out GlyphTypeface? typeface)
                        || !LegacyFontKerning.IsAvailable(typeface)))
                {
                    return "The installed face uses source kerning tables that Studio "
                        + "cannot safely reproduce. Native text is retained; custom letter "
                        + "spacing, wrap and imported source layout are unavailable for "
                        + "this frame.";
                }
                int length = Math.Max(
                    1,
                    position.GetTextRunLength(LogicalDirection.Forward));
                position = position.GetPositionAtOffset(length, LogicalDirection.Forward);
                continue;
            }
            position = position.GetNextContextPosition(LogicalDirection.Forward);
        }
        return null;
    }

    /// <summary>
    /// Two nulls are equal and one null is not; otherwise all six fields must match exactly.
    /// </summary>
    public static bool SamePolicy(SourceKerningModel? first, SourceKerningModel? second)
    {
        if (first is null || second is null)
        {
            return first is null && second is null;
        }
        return first.Enabled == second.Enabled
            && first.MinimumFontSizePt == second.MinimumFontSizePt
            && first.SourceFontSizePt == second.SourceFontSizePt
            && first.SourceFontSizeEmu == second.SourceFontSizeEmu
            && first.ThresholdEmu == second.ThresholdEmu
            && first.PolicyOrigin == second.PolicyOrigin;
    }

    /// <summary>
    /// Null when the minimum is not finite within 0–6000 pt; otherwise a clone with out-of-range
    /// optional fields cleared. 76,200,000 EMU is 6000 pt. A zero threshold is kept and lets any
    /// finite, non-negative source size pass.
    /// </summary>
    internal static SourceKerningModel? NormalizePolicy(SourceKerningModel? policy)
    {
        if (policy is null || !double.IsFinite(policy.MinimumFontSizePt)
            || policy.MinimumFontSizePt < 0 || policy.MinimumFontSizePt > 6000)
        {
            return null;
        }
        SourceKerningModel copy = policy.Clone();
        if (copy.SourceFontSizePt is double documentSize
            && (!double.IsFinite(documentSize) || documentSize <= 0 || documentSize > 6000))
        {
            copy.SourceFontSizePt = null;
        }
        if (copy.SourceFontSizeEmu is long sourceEmu
            && (sourceEmu <= 0 || sourceEmu > 76_200_000))
        {
            copy.SourceFontSizeEmu = null;
        }
        if (copy.ThresholdEmu is long thresholdEmu
            && (thresholdEmu < 0 || thresholdEmu > 76_200_000))
        {
            copy.ThresholdEmu = null;
        }
        // Any origin string outside these three becomes null.
        if (copy.PolicyOrigin
            is not null
            and not "explicit"
            and not "style"
            and not "measured-quill-default")
        {
            copy.PolicyOrigin = null;
        }
        return copy;
    }

    /// <summary>
    /// Clears the line-fit value when no RTF is stored, and normalizes each decoration span's
    /// policy, turning invalid ones into null.
    /// </summary>
    internal static void Normalize(DesignObjectModel item)
    {
        if (string.IsNullOrWhiteSpace(item.RichTextRtfBase64))
        {
            item.RichTextCompleteLineFit = null;
        }
        if (item.RichTextDecorations is null)
        {
            return;
        }
        foreach (RichTextDecorationSpanModel decoration
            in item.RichTextDecorations.OfType<RichTextDecorationSpanModel>())
        {
            decoration.SourceKerning = NormalizePolicy(decoration.SourceKerning);
        }
    }
}
