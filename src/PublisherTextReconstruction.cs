/*
 * Rebuilds a text range reached through COM late binding as a WPF FlowDocument and returns it as
 * Base64-encoded RTF. Read walks the range one character at a time: it reads each character's font
 * through ReadStyle, reads paragraph format through ReadParagraph at the first character of each
 * paragraph, and groups characters into runs with AddCharacter. Every COM object fetched for a
 * character is released in a finally block. Number wraps each late-bound property read so that a
 * failing or non-finite value becomes a fallback. Build checks the collected paragraphs against
 * the same limits again before it creates paragraphs, runs, line breaks and native lists.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;

namespace CaldeVio;

public static class PublisherTextReconstruction
{
    /// <summary>
    /// Shared by Read and Build, so data passed straight to Build is held to the same bounds as
    /// data Read collects.
    /// </summary>
    private const int MaximumCharacters = 50_000;
    private const int MaximumParagraphs = 2000;

    /// <summary>
    /// Removes at most one trailing '\a' and then one line terminator (CRLF, CR or LF). For
    /// example, "ab\r\a" becomes "ab", while "ab\r\r" becomes "ab\r", so a deliberate blank last
    /// line survives.
    /// </summary>
    public static string RemoveStructuralTerminator(string raw)
    {
        if (raw.EndsWith('\a')) raw = raw[..^1];
        if (raw.EndsWith("\r\n", StringComparison.Ordinal)) return raw[..^2];
        return raw.EndsWith('\r') || raw.EndsWith('\n') ? raw[..^1] : raw;
    }

    /// <summary>
    /// After the terminator is stripped, any remaining CRLF or lone CR becomes LF. For example,
    /// "a\r\nb\rc\r" becomes "a\nb\nc".
    /// </summary>
    public static string CleanText(string raw)
        => RemoveStructuralTerminator(raw).Replace("\r\n", "\n").Replace('\r', '\n');

    public static PublisherTextImport Read(object sourceRange, string fallbackAlignment)
    {
        dynamic range = sourceRange;
        // A null Text is treated as empty. The length limit below is checked after the terminator
        // is stripped.
        string raw = Convert.ToString(range.Text, CultureInfo.InvariantCulture) ?? "";
        raw = RemoveStructuralTerminator(raw);
        if (raw.Length > MaximumCharacters)
            return new(null, false, ["Character/paragraph formatting exceeded the bounded 50,000-character reader. Plain text was retained; review typography."]);
        // An empty range gives no RTF and no warnings.
        if (raw.Length == 0) return new(null, false, []);

        // A HashSet keeps each distinct warning only once, however many characters trigger it.
        var warnings = new HashSet<string>(StringComparer.Ordinal);
        var paragraphs = new List<PublisherParagraphData>();
        PublisherParagraphData? paragraph = null;
        // The first character's style is the baseline. Any later difference from it means the text
        // has formatting that plain text would lose.
        PublisherRunStyle? sourceStyle = null;
        bool preserved = false;
        bool paragraphNeeded = true;
        // The index runs from 1 because it is passed directly to Characters, while raw is read at
        // index - 1. Indices stay aligned with the source because CRLF pairs are skipped rather
        // than removed from raw.
        for (int index = 1; index <= raw.Length; index++)
        {
            char c = raw[index - 1];
            // The skip happens before the try block, so no COM objects are fetched for the LF of a
            // CRLF pair.
            if (c == '\n' && index > 1 && raw[index - 2] == '\r') continue; // second half of a CRLF terminator
            object? item = null, font = null, source = null;
            try
            {
                item = range.Characters(index, 1);
                if (item is null) throw new InvalidDataException("Publisher returned no character object.");
                dynamic character = item;
                font = character.Font;
                if (font is null) throw new InvalidDataException("Publisher returned no character font.");
                var style = ReadStyle(font, warnings);
                sourceStyle ??= style;
                // Superscript and subscript count as formatting even when every character shares
                // them.
                if (style != sourceStyle || style.Superscript || style.Subscript) preserved = true;
                if (paragraphNeeded)
                {
                    // The limit is checked before a new paragraph is read. When it is exceeded,
                    // the exception reaches the catch below and the whole import returns without
                    // RTF.
                    if (paragraphs.Count >= MaximumParagraphs)
                        throw new InvalidDataException("More than 2,000 paragraphs in one text frame.");
                    source = character.ParagraphFormat;
                    paragraph = source is null
                        ? new PublisherParagraphData { Alignment = fallbackAlignment }
                        : ReadParagraph(source, fallbackAlignment, warnings);
                    paragraphs.Add(paragraph);
                    paragraphNeeded = false;
                    // Any paragraph metric or list marker that differs from the neutral defaults
                    // is enough to require RTF output.
                    preserved |= paragraph.SpaceBeforePt != 0 || paragraph.SpaceAfterPt != 0 ||
                        paragraph.LeftIndentPt != 0 || paragraph.RightIndentPt != 0 || paragraph.FirstLineIndentPt != 0 ||
                        paragraph.LineMultiple != 1 || paragraph.Marker != System.Windows.TextMarkerStyle.None;
                }
                if (c is '\n' or '\r')
                {
                    // A paragraph with no text still gets a zero-length run carrying the
                    // terminator's style. Build takes the paragraph font and size from its first
                    // run, so the blank line keeps its source height.
                    if (paragraph.Runs.Count == 0) paragraph.Runs.Add(new("", style));
                    paragraphNeeded = true;
                    preserved = true;
                    // A terminator that is the last character, as in "ab\r", would otherwise
                    // produce no paragraph after it. Here an empty paragraph is added with the
                    // same alignment, so "ab\r" yields two paragraphs.
                    if (index == raw.Length || (c == '\r' && index == raw.Length - 1 && raw[index] == '\n'))
                    {
                        if (paragraphs.Count >= MaximumParagraphs)
                            throw new InvalidDataException("More than 2,000 paragraphs in one text frame.");
                        var empty = new PublisherParagraphData { Alignment = paragraph.Alignment };
                        empty.Runs.Add(new("", style));
                        paragraphs.Add(empty);
                    }
                    continue;
                }
                // A '\a' that is not trailing is dropped from the text.
                if (c == '\a') continue;
                if (c == '\t') warnings.Add("Tab characters were retained; custom tab stops and leaders use WPF's supported layout and require a visual comparison.");
                // '\v' is kept in the run text, and Build turns it into a LineBreak within the
                // paragraph.
                if (c == '\v') preserved = true;
                AddCharacter(paragraph, c, style);
            }
            catch (Exception exc)
            {
                warnings.Add($"Publisher did not expose all character/paragraph formatting: {exc.Message}");
                return new(null, false, warnings.ToArray());
            }
            finally
            {
                // Objects are released in reverse order of acquisition. The range itself is not
                // released because it belongs to the caller.
                Release(source);
                Release(font);
                Release(item);
            }
        }
        preserved |= paragraphs.Count > 1;
        if (!preserved) return new(null, false, warnings.ToArray());
        // The stream is created before Build, so an InvalidDataException from Build propagates out
        // of Read uncaught, unlike per-character errors.
        using var stream = new BoundedWriteStream(15_000_000);
        var document = Build(paragraphs);
        new System.Windows.Documents.TextRange(document.ContentStart, document.ContentEnd).Save(stream, System.Windows.DataFormats.Rtf);
        return new(Convert.ToBase64String(stream.ToArray()), true, warnings.ToArray());
    }

    /// <summary>
    /// Appends the character to the last run when its style matches and that run holds fewer than
    /// 256 characters; otherwise it starts a new run. For example, 300 same-style characters become
    /// runs of 256 and 44.
    /// </summary>
    private static void AddCharacter(PublisherParagraphData paragraph, char c, PublisherRunStyle style)
    {
        if (paragraph.Runs.Count > 0 && paragraph.Runs[^1].Style == style && paragraph.Runs[^1].Text.Length < 256)
        {
            var last = paragraph.Runs[^1];
            paragraph.Runs[^1] = last with { Text = last.Text + c };
        }
        else paragraph.Runs.Add(new(c.ToString(), style));
    }

    private static PublisherRunStyle ReadStyle(object fontObject, HashSet<string> warnings)
    {
        dynamic font = fontObject;
        // A null font name falls back to Segoe UI, and so does any name that IsLocalFamilyList
        // rejects.
        string family = Convert.ToString(font.Name, CultureInfo.InvariantCulture)?.Trim() ?? "Segoe UI";
        if (!FontReferencePolicy.IsLocalFamilyList(family))
        {
            family = "Segoe UI";
            warnings.Add("An unusable or external font reference was replaced with Segoe UI.");
        }
        double size = Number(() => font.Size, 12);
        dynamic? colourObject = null;
        int argb;
        // If reading Color throws, the exception passes through to the per-character catch in
        // Read. The finally block still releases the colour object.
        try { colourObject = font.Color; argb = (int)Number(() => colourObject.RGB, 0x242120); }
        finally { Release(colourObject); }
        // A non-positive size becomes 12, and any size is then clamped to 3–400. The colour
        // integer is written with its lowest byte first: 0x242120 gives "#FF202124", the same
        // value as Build's default colour.
        return new(
            family,
            Math.Clamp(size > 0 ? size : 12, 3, 400),
            Number(() => font.Bold, 0) != 0,
            Number(() => font.Italic, 0) != 0,
            Number(() => font.Underline, 0) != 0,
            Number(() => font.StrikeThrough, 0) != 0,
            Number(() => font.SuperScript, 0) != 0,
            Number(() => font.SubScript, 0) != 0,
            $"#FF{argb & 0xFF:X2}{(argb >> 8) & 0xFF:X2}{(argb >> 16) & 0xFF:X2}");
    }

    /// <summary>
    /// A missing alignment reads as -1, which maps to the fallback. Spacing and indents are clamped
    /// to 0–1000 points, except the first-line indent, which may go down to -1000. ListStart is
    /// kept within 1–999999.
    /// </summary>
    private static PublisherParagraphData ReadParagraph(object value, string fallback, HashSet<string> warnings)
    {
        dynamic p = value;
        var result = new PublisherParagraphData
        {
            Alignment = Alignment((int)Number(() => p.Alignment, -1), fallback),
            SpaceBeforePt = ClampMetric(Number(() => p.SpaceBefore, 0), false, warnings),
            SpaceAfterPt = ClampMetric(Number(() => p.SpaceAfter, 0), false, warnings),
            LeftIndentPt = ClampMetric(Number(() => p.LeftIndent, 0), false, warnings),
            RightIndentPt = ClampMetric(Number(() => p.RightIndent, 0), false, warnings),
            FirstLineIndentPt = ClampMetric(Number(() => p.FirstLineIndent, 0), true, warnings),
            ListStart = Math.Clamp((int)Number(() => p.ListNumberStart, 1), 1, 999999),
        };
        int spacing = (int)Number(() => p.LineSpacingRule, 0);
        // Rule 5 takes the stored LineSpacing as a multiple clamped to 0.5–10. Unlisted rules,
        // including the two that trigger the warning below, use single spacing.
        result.LineMultiple = spacing switch { 0 => 1, 1 => 1.5, 2 => 2, 5 => Math.Clamp(Number(() => p.LineSpacing, 1), 0.5, 10), _ => 1 };
        if (spacing is -9999999 or 4) warnings.Add("Exact or mixed Publisher line spacing was not guessed; standard native spacing is used. Choose Exact Appearance when that spacing must be identical.");
        int marker = (int)Number(() => p.ListType, 255);
        result.Marker = marker switch { 0 => TextMarkerStyle.Decimal, 1 => TextMarkerStyle.UpperRoman, 2 => TextMarkerStyle.LowerRoman, 3 => TextMarkerStyle.UpperLatin, 4 => TextMarkerStyle.LowerLatin, 23 => TextMarkerStyle.Disc, _ => TextMarkerStyle.None };
        // A ListType of 255, the value used when the read fails, means no list and no warning. Any
        // other value produces one of two warnings depending on whether it mapped to a native
        // marker.
        if (marker != 255) warnings.Add(result.Marker == TextMarkerStyle.None ? "An unsupported list marker was not reconstructed; compare this paragraph with the original." : "Lists were rebuilt as native lists; custom bullet glyphs, prefixes and restart rules may differ.");
        return result;
    }

    private static double ClampMetric(double value, bool negativeAllowed, HashSet<string> warnings)
    {
        // For example, a SpaceAfter of 1500 becomes 1000 and adds the out-of-range warning.
        double clamped = Math.Clamp(value, negativeAllowed ? -1000 : 0, 1000);
        if (value != clamped) warnings.Add("An out-of-range paragraph metric was bounded for native layout.");
        return clamped;
    }

    private static string Alignment(int alignment, string fallback) => alignment switch
    {
        0 => "Left", 1 => "Center", 2 => "Right", >= 3 and <= 11 => "Justify", _ => fallback
    };
    /// <summary>
    /// Properties are passed as lambdas so that the late-bound read happens inside the try. A
    /// missing property, a conversion failure, NaN or infinity all return the fallback.
    /// </summary>
    private static double Number(Func<object?> read, double fallback)
    {
        try { double v = Convert.ToDouble(read(), CultureInfo.InvariantCulture); return double.IsFinite(v) ? v : fallback; }
        catch { return fallback; }
    }
    private static void Release(object? value)
    {
        // Errors from releasing are ignored so that cleanup in a finally block cannot replace the
        // real outcome.
        try { if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); }
        catch { }
    }

    /// <summary>
    /// Build is public, so it revalidates limits, metrics, list start, marker and run fonts,
    /// throwing InvalidDataException before any WPF object is created. The first-line indent is the
    /// only metric allowed to be negative.
    /// </summary>
    public static FlowDocument Build(IReadOnlyList<PublisherParagraphData> paragraphs)
    {
        if (paragraphs.Count > MaximumParagraphs) throw new InvalidDataException("Paragraph safety limit exceeded.");
        if (paragraphs.SelectMany(p => p.Runs).Sum(r => (long)r.Text.Length) > MaximumCharacters) throw new InvalidDataException("Text reconstruction safety limit exceeded.");
        foreach (var paragraph in paragraphs)
        {
            if (!new[] { paragraph.SpaceBeforePt, paragraph.SpaceAfterPt, paragraph.LeftIndentPt, paragraph.RightIndentPt, paragraph.FirstLineIndentPt, paragraph.LineMultiple }.All(double.IsFinite)
                || paragraph.SpaceBeforePt < 0 || paragraph.SpaceAfterPt < 0 || paragraph.LeftIndentPt < 0 || paragraph.RightIndentPt < 0
                || paragraph.LineMultiple is <= 0 or > 10 || paragraph.ListStart is < 1 or > 999999 || !Enum.IsDefined(paragraph.Marker))
                throw new InvalidDataException("Invalid paragraph layout metrics.");
            foreach (var run in paragraph.Runs)
            {
                if (!FontReferencePolicy.IsLocalFamilyList(run.Style.Family) || !double.IsFinite(run.Style.SizePt) || run.Style.SizePt <= 0)
                    throw new InvalidDataException("Invalid native text style.");
            }
        }
        var document = new System.Windows.Documents.FlowDocument { PagePadding = new Thickness(0) };
        System.Windows.Documents.List? currentList = null;
        foreach (var paragraph in paragraphs)
        {
            // Paragraph-level font and size come from the first run. An empty paragraph with no
            // runs uses Segoe UI at 12 points in the same default colour ReadStyle produces.
            var paragraphStyle = paragraph.Runs.FirstOrDefault()?.Style ?? new PublisherRunStyle("Segoe UI", 12, false, false, false, false, false, false, "#FF202124");
            var p = new System.Windows.Documents.Paragraph
            {
                Margin = new Thickness(Units.PtToDip(paragraph.LeftIndentPt), Units.PtToDip(paragraph.SpaceBeforePt), Units.PtToDip(paragraph.RightIndentPt), Units.PtToDip(paragraph.SpaceAfterPt)),
                TextIndent = Units.PtToDip(paragraph.FirstLineIndentPt),
                TextAlignment = paragraph.Alignment switch { "Center" => TextAlignment.Center, "Right" => TextAlignment.Right, "Justify" => TextAlignment.Justify, _ => TextAlignment.Left },
                FontFamily = new System.Windows.Media.FontFamily(paragraphStyle.Family),
                FontSize = Units.PtToDip(Math.Clamp(paragraphStyle.SizePt, 3, 400)),
                IsHyphenationEnabled = false
            };
            if (Math.Abs(paragraph.LineMultiple - 1) > 0.001)
            {
                // The line height is the largest run size in DIPs times that family's LineSpacing,
                // then multiplied by the spacing multiple. For example, a largest baseline of 20
                // DIPs with a multiple of 1.5 gives a LineHeight of 30. The MaxHeight strategy
                // lets taller content still expand a line.
                double baseline = paragraph.Runs.Select(r => Units.PtToDip(Math.Clamp(r.Style.SizePt, 3, 400)) * new System.Windows.Media.FontFamily(r.Style.Family).LineSpacing).DefaultIfEmpty(p.FontSize * p.FontFamily.LineSpacing).Max();
                p.LineHeight = baseline * paragraph.LineMultiple;
                p.LineStackingStrategy = System.Windows.LineStackingStrategy.MaxHeight;
            }
            foreach (var run in paragraph.Runs)
            {
                var lines = run.Text.Split('\v');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0) p.Inlines.Add(new LineBreak());
                    var style = run.Style;
                    // This check repeats the validation above, because each run's family is used
                    // again to build a FontFamily.
                    if (!FontReferencePolicy.IsLocalFamilyList(style.Family)) throw new InvalidDataException("External font references are not supported.");
                    var r = new System.Windows.Documents.Run(lines[i])
                    {
                        FontFamily = new System.Windows.Media.FontFamily(style.Family),
                        FontSize = Units.PtToDip(Math.Clamp(style.SizePt, 3, 400)),
                        FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal,
                        FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal,
                        Foreground = Units.BrushFromHex(style.Colour, System.Windows.Media.Brushes.Black),
                        BaselineAlignment = style.Superscript ? BaselineAlignment.Superscript : style.Subscript ? BaselineAlignment.Subscript : BaselineAlignment.Baseline
                    };
                    var decorations = new TextDecorationCollection();
                    if (style.Underline) decorations.Add(TextDecorations.Underline[0]);
                    if (style.Strike) decorations.Add(TextDecorations.Strikethrough[0]);
                    // Decorations are assigned only when at least one is present, so undecorated
                    // runs keep their inherited value.
                    if (decorations.Count > 0) r.TextDecorations = decorations;
                    p.Inlines.Add(r);
                }
            }
            if (paragraph.Marker == System.Windows.TextMarkerStyle.None)
            {
                currentList = null;
                document.Blocks.Add(p);
            }
            else
            {
                // Consecutive paragraphs with the same marker share one List, whose StartIndex
                // comes from the first of them. A change of marker, or a paragraph with no marker
                // in between, starts a new list.
                if (currentList is null || currentList.MarkerStyle != paragraph.Marker)
                {
                    currentList = new System.Windows.Documents.List { MarkerStyle = paragraph.Marker, StartIndex = paragraph.ListStart, Margin = new Thickness(0), Padding = new Thickness(18,0,0,0) };
                    document.Blocks.Add(currentList);
                }
                currentList.ListItems.Add(new ListItem(p));
            }
        }
        return document;
    }
}
