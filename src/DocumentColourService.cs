/*
 * Builds a colour inventory for a document and prepares colour changes to its pages and design
 * objects. Palette walks page backgrounds, table cells and bordered edges, WordArt outlines and
 * shadows, plain or rich text, shape fills and strokes, and solid placeholder images, normalising
 * each value to #AARRGGBB and counting uses. PrepareObject edits one object and returns an edited
 * snapshot. PrepareReplacement swaps one colour document-wide, collecting live, before and next
 * triples in a Replacement whose Apply or Rollback moves them through CopyColourFields. Both
 * whole-document paths run ValidateEditBudget first. Rich text is decoded, recoloured and
 * re-encoded through a WPF FlowDocument under byte, segment and step limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CaldeVio;

/// <summary>A visible colour and the number of colour fields using it.</summary>
public sealed record DocumentColourSwatch(string Hex, int Uses);

/// <summary>
/// Whole-document colour inventory and find/replace.
/// Replacements are prepared first, converted transactionally by the caller, and render
/// exactly as saved. Locked objects are not changed because Lock must protect them from Studio.
/// </summary>
public static class DocumentColourService
{
    /// <summary>
    /// Caps decoded RTF and re-saved RTF at 15 MiB (15,728,640 bytes); LoadRichText,
    /// RecolourRichText and BoundedRichStream all test against it.
    /// </summary>
    private const int MaxRichBytes = 15 * 1024 * 1024;
    /// <summary>
    /// Upper bound on the text segments RichSegments may collect from one document; one more
    /// throws.
    /// </summary>
    private const int MaxRichSegments = 100000;

    /// <summary>Conservative cap for a colour inventory or replacement attempt.</summary>
    public const int MaxPaletteObjects = 20000;

    /// <summary>Conservative total rich-text character budget for one colour operation.</summary>
    public const long MaxPaletteRichCharacters = 64000000L;

    /// <summary>
    /// Throws before any colour work when items exceed either budget; an empty sequence passes.
    /// Each item counts as one object plus one per table cell, so a 3×4 table adds 13. Characters
    /// are the summed base64 rich-text lengths. The test runs after every item, so it stops at the
    /// first item that crosses a limit.
    /// </summary>
    public static void ValidateEditBudget(IEnumerable<DesignObjectModel> items)
    {
        int objects = 0;
        long characters = 0;
        foreach (DesignObjectModel item in items)
        {
            characters += item.RichTextRtfBase64?.Length ?? 0;
            objects += (item.Table?.Rows ?? 0) * (item.Table?.Columns ?? 0);
            // The prefix increment adds the item itself before comparing, so a total of exactly
            // 20000 passes and 20001 throws.
            if (++objects > MaxPaletteObjects || characters > MaxPaletteRichCharacters)
                throw new InvalidOperationException(
                    "This colour operation is too large to prepare safely. Select fewer objects or work on one page at a time.");
        }
    }

    /// <summary>
    /// Accepts only #RRGGBB or #AARRGGBB after trimming, with no colour names. Six digits gain an
    /// opaque FF alpha, so " #246b75 " becomes "#FF246B75", while "#80246b75" becomes "#80246B75".
    /// On failure hex stays empty and the result is false.
    /// </summary>
    public static bool TryNormalize(string? value, out string hex)
    {
        hex = "";
        string s = value?.Trim() ?? "";
        if (!System.Text.RegularExpressions.Regex.IsMatch(s, "^#[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$"))
            return false;
        hex = s.Length == 7 ? "#FF" + s[1..].ToUpperInvariant() : s.ToUpperInvariant();
        return true;
    }

    public static string Normalize(string? value) =>
        TryNormalize(value, out string hex) ? hex : throw new ArgumentException(
            "Use #RRGGBB or #AARRGGBB, for example #246B75 or #FF246B75.");

    /// <summary>
    /// Going through Normalize means the converter only ever sees canonical #AARRGGBB text, and
    /// invalid input throws ArgumentException first.
    /// </summary>
    public static System.Windows.Media.Color Parse(string hex) =>
        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Normalize(hex));

    /// <summary>
    /// Compares normalised forms, so "#246b75" and "#FF246B75" match; a null or invalid value on
    /// either side gives false.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        TryNormalize(a, out string x) && TryNormalize(b, out string y) && x == y;

    /// <summary>
    /// Anything that is not text, image or table counts as a shape, Line included.
    /// </summary>
    public static bool IsShape(DesignObjectModel item) => item.Type is not
        (DesignObjectType.Text or DesignObjectType.Image or DesignObjectType.Table);

    /// <summary>
    /// Lines get an outline but no fill, text gets an outline only when its WordArt has paint, and
    /// Placeholder applies only to image placeholders.
    /// </summary>
    public static bool Supports(DesignObjectModel item, DocumentColourRole role) => role switch
    {
        DocumentColourRole.Text => item.Type is DesignObjectType.Text or DesignObjectType.Table,
        DocumentColourRole.Fill => item.Type == DesignObjectType.Table || IsShape(item) && item.Type != DesignObjectType.Line,
        DocumentColourRole.Outline =>
            item.Type == DesignObjectType.Table || IsShape(item) ||
            (item.Type == DesignObjectType.Text && item.WordArtEffects is { HasPaint: true }),
        DocumentColourRole.Placeholder => item.Type == DesignObjectType.Image && item.IsImagePlaceholder,
        _ => false
    };

    /// <summary>
    /// For tables the first cell and first horizontal border stand for the whole table, so at least
    /// one of each must exist, and the Placeholder role throws. Placeholders read their solid pixel
    /// colour, or a fixed fallback when the image is not a single colour.
    /// </summary>
    public static string Read(DesignObjectModel item, DocumentColourRole role)
    {
        if (item.Table is { } t)
            return role switch
            {
                DocumentColourRole.Text => t.Cells[0].TextColor,
                DocumentColourRole.Fill => t.Cells[0].FillColor,
                DocumentColourRole.Outline => t.HorizontalBorders[0].Color,
                _ => throw new ArgumentOutOfRangeException(nameof(role))
            };

        return role switch
        {
            DocumentColourRole.Text => item.TextColor,
            DocumentColourRole.Fill => item.FillColor,
            DocumentColourRole.Outline => item.Type == DesignObjectType.Text && item.WordArtEffects is { } wa ? wa.OutlineColor : item.StrokeColor,
            DocumentColourRole.Placeholder => SolidPlaceholderColour(item) ?? "#FFE8E5DE",
            _ => throw new ArgumentOutOfRangeException(nameof(role))
        };
    }

    /// <summary>
    /// Returns an edited snapshot; the live object is never mutated before the editor commits.
    /// Rich-text edits recolour all runs and still save the text colour as the plain fallback.
    /// </summary>
    public static DesignObjectModel PrepareObject(DesignObjectModel source, DocumentColourRole role, string hex)
    {
        // All checks run before the snapshot is taken: a locked object, an unsupported role or an
        // invalid hex throws, and nothing has been copied or edited.
        if (source.Locked) throw new InvalidOperationException("Unlock the object before changing its colour.");
        if (!Supports(source, role)) throw new ArgumentException("That colour property is not used by this object.");
        hex = Normalize(hex);
        DesignObjectModel next = source.CreateSnapshot();
        // For tables the role is written to every cell or to every horizontal and vertical border
        // regardless of width. The method returns without touching object-level colours.
        if (next.Table is { } table)
        {
            if (role == DocumentColourRole.Outline)
                foreach (TableBorderModel border in table.HorizontalBorders.Concat(table.VerticalBorders))
                    border.Color = hex;
            else
                foreach (TableCellModel cell in table.Cells)
                    if (role == DocumentColourRole.Text) cell.TextColor = hex;
                    else if (role == DocumentColourRole.Fill) cell.FillColor = hex;
            return next;
        }

        switch (role)
        {
            case DocumentColourRole.Text:
                next.TextColor = hex;
                // The source decides whether rich text exists, but the snapshot is rewritten.
                // Passing null recolours every run, and a non-opaque hex throws there.
                if (!string.IsNullOrEmpty(source.RichTextRtfBase64)) RecolourRichText(next, null, hex);
                break;
            case DocumentColourRole.Fill:
                next.FillColor = hex;
                break;
            case DocumentColourRole.Outline:
                if (next.Type == DesignObjectType.Text && next.WordArtEffects is { } wa)
                {
                    wa.OutlineColor = hex;
                    // A non-transparent outline at zero width would have no size, so the width is
                    // raised to 1 pt. A fully transparent colour leaves the width as it was.
                    if (Parse(hex).A != 0 && wa.OutlineWidthPt <= 0) wa.OutlineWidthPt = 1;
                    WordArtEffects.Normalize(next);
                }
                else
                {
                    next.StrokeColor = hex;
                    if (Parse(hex).A != 0 && next.StrokeWidthPt <= 0) next.StrokeWidthPt = 1;
                }
                break;
            case DocumentColourRole.Placeholder:
                // The placeholder image is replaced by a 2×2 swatch, which SolidPlaceholderColour
                // reads back as one solid colour.
                next.ImagePngBase64 = MakeSwatch(hex);
                break;
        }
        return next;
    }

    /// <summary>Copies visual colour values while retaining the target's identity and geometry.</summary>
    public static void CopyColourFields(DesignObjectModel source, DesignObjectModel target)
    {
        // The table is replaced only when the source has one and the target is a table; otherwise
        // the target keeps its own table. Every other field is copied unconditionally, nulls
        // included, with nested values passed through Clone or into new lists.
        if (source.Table is { } sourceTable && target.Type == DesignObjectType.Table)
            target.Table = sourceTable.Clone();
        target.WordArtEffects = source.WordArtEffects?.Clone();
        target.TextColor = source.TextColor;
        target.FillColor = source.FillColor;
        target.StrokeColor = source.StrokeColor;
        target.StrokeWidthPt = source.StrokeWidthPt;
        target.RichTextRtfBase64 = source.RichTextRtfBase64;
        target.RichTextCompleteLineFit = source.RichTextCompleteLineFit;
        target.RichTextPagePaddingMm = source.RichTextPagePaddingMm;
        target.TextLayoutOrigin = source.TextLayoutOrigin?.Clone();
        target.RichTextDecorations = source.RichTextDecorations?.Select(span => span.Clone()).ToList();
        target.RichTextParagraphMetrics = source.RichTextParagraphMetrics?.Select(metric => metric.Clone()).ToList();
        target.ImagePngBase64 = source.ImagePngBase64;
    }

    public static IReadOnlyList<DocumentColourSwatch> Palette(IEnumerable<PageModel> pages)
    {
        // Materialised once because the pages are enumerated twice, for the budget and for
        // counting.
        PageModel[] all = pages.ToArray();
        ValidateEditBudget(all.SelectMany(p => p.Items));
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (PageModel page in all)
        {
            Add(page.BackgroundColor);
            foreach (DesignObjectModel item in page.Items)
            {
                if (item.Table is { } table)
                {
                    foreach (TableCellModel cell in table.Cells)
                    {
                        Add(cell.TextColor);
                        Add(cell.FillColor);
                    }
                    // Only borders with positive width count, and the same rule applies to shape
                    // strokes below.
                    foreach (TableBorderModel border in table.HorizontalBorders.Concat(table.VerticalBorders))
                        if (border.WidthPt > 0) Add(border.Color);
                }
                else if (item.Type == DesignObjectType.Text)
                {
                    if (item.WordArtEffects is { } wordArt)
                    {
                        if (wordArt.HasOutline) Add(wordArt.OutlineColor);
                        if (wordArt.HasShadow) Add(wordArt.ShadowColor);
                    }
                    // Plain text counts TextColor once. Rich text counts once per text segment,
                    // and a segment without a solid foreground brush counts as the object's
                    // TextColor, so a paragraph split into three runs adds three uses.
                    if (string.IsNullOrEmpty(item.RichTextRtfBase64)) Add(item.TextColor);
                    else
                    {
                        FlowDocument doc = LoadRichText(item.RichTextRtfBase64);
                        RichTextParagraphMetricStorage.ApplyPagePadding(doc, item.RichTextPagePaddingMm);
                        TextLayoutOriginStorage.Apply(doc, item.TextLayoutOrigin);
                        RichTextDecorationStorage.Apply(doc, item.RichTextDecorations);
                        foreach ((TextRange _, string? fg) in RichSegments(doc))
                            Add(fg ?? item.TextColor);
                    }
                }
                else if (IsShape(item))
                {
                    if (item.Type != DesignObjectType.Line) Add(item.FillColor);
                    if (item.StrokeWidthPt > 0) Add(item.StrokeColor);
                }
                else if (item.IsImagePlaceholder)
                {
                    Add(SolidPlaceholderColour(item));
                }
            }
        }
        // The limit applies to distinct colours after the full count.
        if (counts.Count > 512) throw new InvalidOperationException(
            "This document uses more than 512 colours. Use the individual object colour controls instead.");
        // Sorted by descending use, with ties in ordinal hex order, so the same document always
        // yields the same list.
        return counts.OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal)
            .Select(c => new DocumentColourSwatch(c.Key, c.Value)).ToArray();

        void Add(string? s)
        {
            // Null or malformed values are skipped rather than counted.
            if (TryNormalize(s, out string hex)) counts[hex] = counts.GetValueOrDefault(hex) + 1;
        }
    }

    /// <summary>
    /// Holds prepared changes; nothing live changes until Apply. Items pair each live object with a
    /// before snapshot and an edited snapshot. Pages keep the original background text
    /// unnormalised, so Rollback restores it exactly. Both Apply and Rollback go through
    /// CopyColourFields, so the live objects keep their identity and geometry. Rollback writes the
    /// before values whether or not Apply ran.
    /// </summary>
    public sealed class Replacement
    {
        internal readonly List<(DesignObjectModel Live, DesignObjectModel Before, DesignObjectModel Next)> Items = new();
        internal readonly List<(PageModel Live, string Before, string Next)> Pages = new();
        public int ObjectCount => Items.Count;
        public int PageCount => Pages.Count;

        public void Apply()
        {
            foreach ((DesignObjectModel live, _, DesignObjectModel next) in Items)
                CopyColourFields(next, live);
            foreach ((PageModel live, _, string next) in Pages)
                live.BackgroundColor = next;
        }

        public void Rollback()
        {
            foreach ((DesignObjectModel live, DesignObjectModel before, _) in Items)
                CopyColourFields(before, live);
            foreach ((PageModel live, string before, _) in Pages)
                live.BackgroundColor = before;
        }
    }

    public static Replacement PrepareReplacement(IEnumerable<PageModel> pages, string oldHex, string newHex)
    {
        // Both colours are validated first. Equal normalised colours give an empty Replacement
        // before the budget check runs.
        oldHex = Normalize(oldHex);
        newHex = Normalize(newHex);
        var replacement = new Replacement();
        if (oldHex == newHex) return replacement;
        PageModel[] all = pages.ToArray();
        ValidateEditBudget(all.SelectMany(p => p.Items));

        foreach (PageModel page in all)
        {
            // The background is matched in normalised form, but the raw original string is kept as
            // the before value.
            if (Same(page.BackgroundColor, oldHex)) replacement.Pages.Add((page, page.BackgroundColor, newHex));
            foreach (DesignObjectModel item in page.Items)
            {
                // Locked objects are skipped entirely, with no snapshot.
                if (item.Locked) continue;
                // Edits go to a working snapshot. Unless some branch sets changed, the snapshot is
                // discarded.
                DesignObjectModel next = item.CreateSnapshot();
                bool changed = false;
                if (next.Table is { } table)
                {
                    foreach (TableCellModel cell in table.Cells)
                    {
                        if (Same(cell.TextColor, oldHex)) { cell.TextColor = newHex; changed = true; }
                        if (Same(cell.FillColor, oldHex)) { cell.FillColor = newHex; changed = true; }
                    }
                    foreach (TableBorderModel b in table.HorizontalBorders.Concat(table.VerticalBorders))
                        if (b.WidthPt > 0 && Same(b.Color, oldHex)) { b.Color = newHex; changed = true; }
                }
                else if (item.Type == DesignObjectType.Text)
                {
                    if (next.WordArtEffects is { } wa)
                    {
                        if (wa.HasOutline && Same(wa.OutlineColor, oldHex)) { wa.OutlineColor = newHex; changed = true; }
                        if (wa.HasShadow && Same(wa.ShadowColor, oldHex)) { wa.ShadowColor = newHex; changed = true; }
                        // WordArt is normalised whenever it is present, even if no colour changed;
                        // only changed decides inclusion.
                        WordArtEffects.Normalize(next);
                    }
                    if (Same(item.TextColor, oldHex)) { next.TextColor = newHex; changed = true; }
                    // Only runs whose own solid foreground equals oldHex change; runs without one
                    // never match, even when TextColor did.
                    if (!string.IsNullOrEmpty(item.RichTextRtfBase64) && RecolourRichText(next, oldHex, newHex)) changed = true;
                }
                else if (IsShape(item))
                {
                    if (item.Type != DesignObjectType.Line && Same(item.FillColor, oldHex)) { next.FillColor = newHex; changed = true; }
                    if (item.StrokeWidthPt > 0 && Same(item.StrokeColor, oldHex)) { next.StrokeColor = newHex; changed = true; }
                }
                else if (item.IsImagePlaceholder && SolidPlaceholderColour(item) is { } placeholder && Same(placeholder, oldHex))
                {
                    next.ImagePngBase64 = MakeSwatch(newHex);
                    changed = true;
                }
                // The before snapshot is taken from the still-untouched live item.
                if (changed) replacement.Items.Add((item, item.CreateSnapshot(), next));
            }
        }
        return replacement;
    }

    private static FlowDocument LoadRichText(string base64)
    {
        // 15 MiB decodes from at most 20 MiB of base64 (15,728,640 × 4 ÷ 3 = 20,971,520
        // characters), so longer strings are rejected before decoding. The decoded length is then
        // checked exactly.
        if (base64.Length > 20 * 1024 * 1024 + 4)
            throw new InvalidDataException("Rich text is too large for a safe colour edit.");
        byte[] bytes = Convert.FromBase64String(base64);
        if (bytes.Length > MaxRichBytes)
            throw new InvalidDataException("Rich text is too large for a safe colour edit.");
        var doc = new FlowDocument();
        using var stream = new MemoryStream(bytes, writable: false);
        new TextRange(doc.ContentStart, doc.ContentEnd).Load(stream, DataFormats.Rtf);
        return doc;
    }

    /// <summary>
    /// Walks the document position by position. Every stretch of text between two context positions
    /// becomes a segment, paired with its colour.
    /// </summary>
    private static List<(TextRange Range, string? Foreground)> RichSegments(FlowDocument doc)
    {
        var segments = new List<(TextRange, string?)>();
        TextPointer? p = doc.ContentStart;
        int guard = 0;
        while (p is not null && p.CompareTo(doc.ContentEnd) < 0)
        {
            // Limits the walk to 1,000,000 steps. The loop also stops if a pointer fails to move
            // forward.
            if (++guard > 1000000) throw new InvalidDataException("Rich-text structure is too complex for a safe colour edit.");
            TextPointer? next = p.GetNextContextPosition(LogicalDirection.Forward);
            if (next is null || next.CompareTo(p) <= 0) break;
            if (p.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                var range = new TextRange(p, next);
                // The colour comes from the parent element's Foreground; a brush that is not a
                // SolidColorBrush, or a parent that is not a TextElement, gives null.
                // Color.ToString yields #AARRGGBB, which Same can compare.
                string? fg = (p.Parent as TextElement)?.GetValue(TextElement.ForegroundProperty) is SolidColorBrush brush
                    ? brush.Color.ToString() : null;
                segments.Add((range, fg));
                if (segments.Count > MaxRichSegments) throw new InvalidDataException("Too many rich-text colour runs.");
            }
            p = next;
        }
        return segments;
    }

    /// <summary>When <paramref name="fromHex"/> is null, all runs are recoloured; otherwise only matching runs are.</summary>
    private static bool RecolourRichText(DesignObjectModel target, string? fromHex, string toHex)
    {
        // The stored side data is applied to the loaded document before editing. Decorations are
        // captured back out after recolouring and saved beside the new RTF.
        FlowDocument doc = LoadRichText(target.RichTextRtfBase64);
        RichTextParagraphMetricStorage.ApplyPagePadding(doc, target.RichTextPagePaddingMm);
        TextLayoutOriginStorage.Apply(doc, target.TextLayoutOrigin);
        RichTextDecorationStorage.Apply(doc, target.RichTextDecorations);
        RichTextParagraphMetricStorage.Apply(doc, target.RichTextParagraphMetrics);
        (TextRange range, string? fg)[] matches = RichSegments(doc)
            .Where(x => fromHex is null || (x.Foreground is not null && Same(x.Foreground, fromHex))).ToArray();
        // In replace mode, no matching runs returns false without re-saving. In recolour-all mode
        // it continues even when there are no segments.
        if (matches.Length == 0 && fromHex is not null) return false;
        Color color = Parse(toHex);
        // The opacity test follows the match test, so a replace to a translucent colour throws
        // only when some run matches.
        if (color.A != 255) throw new ArgumentException("Rich-text colour must be opaque. Use the object's Opacity property for transparency.");
        var brushObject = new SolidColorBrush(color);
        if (fromHex is null)
            new TextRange(doc.ContentStart, doc.ContentEnd).ApplyPropertyValue(TextElement.ForegroundProperty, brushObject);
        else foreach ((TextRange range, _) in matches)
            range.ApplyPropertyValue(TextElement.ForegroundProperty, brushObject);

        List<RichTextDecorationSpanModel> decorations = RichTextDecorationStorage.Capture(doc);
        // The bounded stream throws during Save once output would pass 15 MiB. The target fields
        // are set only after a successful save, so a failure leaves the target's rich text as it
        // was.
        using var stream = new BoundedRichStream();
        new TextRange(doc.ContentStart, doc.ContentEnd).Save(stream, DataFormats.Rtf);
        if (stream.Length > MaxRichBytes)
            throw new InvalidDataException("Recoloured rich text exceeds the safety limit; nothing was changed.");
        target.RichTextRtfBase64 = Convert.ToBase64String(stream.ToArray());
        target.RichTextDecorations = decorations;
        return true;
    }

    /// <summary>
    /// Every write override checks the current position plus the incoming count against the cap
    /// before writing, and rejects a negative count.
    /// </summary>
    private sealed class BoundedRichStream : MemoryStream
    {
        private void Guard(int n)
        {
            if (n < 0 || Position + n > MaxRichBytes)
                throw new InvalidDataException("Recoloured rich text exceeds the 15 MB limit; nothing was changed.");
        }
        public override void Write(byte[] buffer, int offset, int count) { Guard(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Guard(buffer.Length); base.Write(buffer); }
        public override void WriteByte(byte value) { Guard(1); base.WriteByte(value); }
    }

    /// <summary>
    /// Builds a 2×2 Bgra32 bitmap with stride 8 (2 pixels × 4 bytes), each pixel written as B, G,
    /// R, A. The bitmap is frozen before encoding to a base64 PNG.
    /// </summary>
    public static string MakeSwatch(string hex)
    {
        Color color = Parse(hex);
        byte[] pixels = [color.B, color.G, color.R, color.A, color.B, color.G, color.R, color.A,
            color.B, color.G, color.R, color.A, color.B, color.G, color.R, color.A];
        var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
            2, 2, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 8);
        bitmap.Freeze();
        return ImageHelpers.ToPngBase64(bitmap);
    }

    /// <summary>Returns #AARRGGBB for a placeholder image made of one solid colour, such as those created by this tool.</summary>
    public static string? SolidPlaceholderColour(DesignObjectModel item)
    {
        if (!item.IsImagePlaceholder || string.IsNullOrEmpty(item.ImagePngBase64)) return null;
        var source = ImageHelpers.FromPngBase64(item.ImagePngBase64);
        // Images over one million pixels, such as 1001×1000, return null without their pixels
        // being read.
        if ((long)source.PixelWidth * source.PixelHeight > 1000000L) return null;
        // Converting to Bgra32 gives four bytes per pixel in a known order, whatever the PNG's own
        // format.
        var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int stride = checked(bgra.PixelWidth * 4);
        byte[] pixels = new byte[checked(stride * bgra.PixelHeight)];
        bgra.CopyPixels(pixels, stride, 0);
        // Each pixel from the second onward is compared with the first; any difference means the
        // image is not solid.
        for (int i = 4; i < pixels.Length; i += 4)
            if (!pixels.AsSpan(i, 4).SequenceEqual(pixels.AsSpan(0, 4))) return null;
        // Bytes at offsets 3, 2, 1, 0 are alpha, red, green and blue, and ToString returns
        // #AARRGGBB.
        return Color.FromArgb(pixels[3], pixels[2], pixels[1], pixels[0]).ToString();
    }
}
