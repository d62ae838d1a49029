/*
 * Lays out and paints the rich text of one design object, and maps between screen points and text
 * positions for the editor. BuildLayout turns the FlowDocument into ParagraphSpec lists of
 * per-grapheme GlyphItems, or uses the model's plain text when there is no document. It wraps each
 * paragraph into LineLayout rows, either by plain width or around obstacles from the page, and
 * caches the result per content width until InvalidateTracking is called. OnRender, hit-testing,
 * caret rectangles, vertical navigation and scrolling all apply the same padding and vertical
 * offset to that cached layout, so painted text and caret math agree. The static Supports* checks
 * decide whether a document's structure is within what this layout handles.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace CaldeVio;

/// <summary>
/// Turns off its own hit testing and focus; callers map points to text through HitTestTextPosition,
/// CaretRectangle, VerticalPosition and LineEdge instead.
/// </summary>
internal sealed class TrackedTextPresenter : FrameworkElement
{
    private readonly DesignObjectModel _model;
    private readonly Func<FlowDocument?> _documentProvider;
    private readonly Func<IReadOnlyList<DesignObjectModel>> _pageItemsProvider;
    /// <summary>
    /// Fallback editing flag, read only when EditingProvider is null.
    /// </summary>
    private bool _isEditing;
    /// <summary>
    /// Supplies the current selection as two TextPointers; DrawSelection draws nothing when this is
    /// null or the range is collapsed.
    /// </summary>
    internal Func<(TextPointer Start, TextPointer End)>? SelectionProvider { get; set; }
    internal Func<bool>? EditingProvider { get; set; }
    /// <summary>
    /// The provider wins when set, so the setter only changes the fallback field and has no visible
    /// effect while EditingProvider is assigned.
    /// </summary>
    internal bool IsEditing { get => EditingProvider?.Invoke() ?? _isEditing; set => _isEditing = value; }
    /// <summary>
    /// Scroll position in dips. It is subtracted from the vertical offset only while editing, and
    /// ScrollEditor keeps it between zero and the overflow height.
    /// </summary>
    private double _editorScrollOffset;
    /// <summary>
    /// Last layout and the content width it was built for. The cache is keyed only by width, so any
    /// change to the text or the model must go through InvalidateTracking. The initial -1 never
    /// matches a real width.
    /// </summary>
    private DocumentLayout? _cachedLayout; private double _cachedWidth = -1;

    public TrackedTextPresenter(DesignObjectModel model, Func<FlowDocument?> documentProvider, Func<IReadOnlyList<DesignObjectModel>>? pageItemsProvider = null)
    {
        _model = model;
        _documentProvider = documentProvider;
        // Without a provider, the fallback delegate returns null, and that null is what
        // TextWrapGeometry.Obstacles receives.
        _pageItemsProvider = pageItemsProvider ?? (() => null!);
        IsHitTestVisible = false;
        Focusable = false;
        // When the WordArt effects report paint, the element is not clipped to its bounds, and
        // GetLayoutClip below also returns no clip, so nothing WordArtDrawing.Draw emits is cut by
        // layout clipping.
        ClipToBounds = model.WordArtEffects?.HasPaint != true;
        SnapsToDevicePixels = true;
    }

    protected override Geometry? GetLayoutClip(Size layoutSlotSize) => _model.WordArtEffects?.HasPaint == true ? null : base.GetLayoutClip(layoutSlotSize);
    /// <summary>
    /// Clears the width-keyed cache and asks for both a new measure and a new repaint, because
    /// content changes can alter the required height as well as the drawn lines.
    /// </summary>
    public void InvalidateTracking() { _cachedLayout = null; InvalidateMeasure(); InvalidateVisual(); }
    /// <summary>
    /// Height the frame needs to show all content at the given width. Example: frame width 200 with
    /// 5 dip padding on every side gives a content width of 190; a content height of 47.3 gives
    /// ceil(57.3) + 2 = 60. The result is never below 8.
    /// </summary>
    public double MeasureRequiredHeight(double frameWidth)
    {
        var p = PaddingFromModel(); var width = Math.Max(1, frameWidth - p.Left - p.Right);
        var layout = BuildLayout(width);
        return Math.Max(8, Math.Ceiling(layout.ContentHeight + p.Top + p.Bottom) + 2);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A zero-sized element paints nothing, which also keeps the later Math.Max(1, ...) content
        // width from laying out text that cannot be seen.
        var width = Math.Max(0, RenderSize.Width); var height = Math.Max(0, RenderSize.Height); if (width <= 0 || height <= 0) return;
        var p = PaddingFromModel(); var contentWidth = Math.Max(1, width - p.Left - p.Right); var availableHeight = Math.Max(0, height - p.Top - p.Bottom);
        var layout = BuildLayout(contentWidth);
        // Includes the editor scroll offset while editing, so scrolled text moves up.
        var verticalOffset = PaintingVerticalOffset(availableHeight, layout.ContentHeight);
        var effects = _model.WordArtEffects;
        // WordArt path: lines are drawn into a DrawingGroup clipped to the frame, and that group
        // is handed to WordArtDrawing.Draw instead of being drawn directly.
        if (effects?.HasPaint == true)
        {
            var group = new DrawingGroup { ClipGeometry = new RectangleGeometry(new Rect(0, 0, width, height)) };
            using (var gdc = group.Open())
            {
                foreach (var line in layout.Lines)
                {
                    var ly = p.Top + verticalOffset + layout.TopByLine[line];
                    // Outside editing, lines that fail the complete-line-fit test are skipped.
                    // While editing, every line is drawn whatever its position.
                    if (!IsEditing && !CompleteLineFits(line, layout.TopByLine[line], availableHeight)) continue;
                    DrawLine(gdc, line, p.Left, ly);
                }
            }
            if (IsEditing)
            {
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
                // Selection rectangles go straight to the context before WordArtDrawing.Draw runs,
                // so they sit beneath the effect-rendered text.
                foreach (var line in layout.Lines) DrawSelection(dc, line, p.Left, p.Top + verticalOffset + layout.TopByLine[line]);
                dc.Pop();
            }
            WordArtDrawing.Draw(dc, group, effects);
            return;
        }
        // Plain path: one clip for the whole frame, popped in finally so an exception while
        // drawing a line cannot leave the clip pushed.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
        try
        {
            foreach (var line in layout.Lines)
            {
                var ly = p.Top + verticalOffset + layout.TopByLine[line];
                if (!IsEditing && !CompleteLineFits(line, layout.TopByLine[line], availableHeight)) continue;
                // Each line's selection is drawn before its glyphs, so the translucent highlight
                // lies under the text.
                if (IsEditing) DrawSelection(dc, line, p.Left, ly);
                DrawLine(dc, line, p.Left, ly);
            }
        }
        finally { dc.Pop(); }
    }

    /// <summary>
    /// Two steps. First it picks the nearest visible line, where vertical distance to the caret
    /// band's centre is weighted 1000 times more than horizontal distance outside the line's span.
    /// Then it picks the caret stop nearest to the point's X. Example: 3 dip off line A vertically
    /// scores 3000, while 10 dip off line B scores 10000, even with a horizontal gap of 500 dip on
    /// line A.
    /// </summary>
    public TextPointer? HitTestTextPosition(Point point)
    {
        // Rejects NaN and infinite coordinates. It also returns null when there is no document,
        // because fallback plain-text glyphs carry no TextPointers.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || _documentProvider() is null)
            return null;
        var p = PaddingFromModel(); var width = Math.Max(1, ActualWidth - p.Left - p.Right);
        var layout = BuildLayout(width);
        var height = Math.Max(0, ActualHeight - p.Top - p.Bottom);
        // Converts the point into layout coordinates by removing the top padding and the same
        // alignment and scroll offset that painting uses.
        var y = point.Y - p.Top - PaintingVerticalOffset(height, layout.ContentHeight);
        LineLayout? nearest = null;
        var best = double.PositiveInfinity;
        foreach (var line in layout.Lines)
        {
            var top = layout.TopByLine[line];
            // Mirrors OnRender so that lines hidden by the complete-line-fit rule cannot receive
            // the caret outside editing.
            if (!IsEditing && !CompleteLineFits(line, top, height))
                continue;
            var left = LineTextLeft(line, p.Left);
            // Uses the wider of the text width and the available width, so a click in the empty
            // part of a short line counts as inside it.
            var right = left + Math.Max(line.Width, line.AvailableWidth);
            var dx = point.X < left ? left - point.X : point.X > right ? point.X - right : 0;
            var score = Math.Abs(y - (top + CaretTop(line) + CaretHeight(line) / 2)) * 1000 + dx;
            if (score < best) { nearest = line; best = score; }
        }
        if (nearest is null)
            return null;
        if (nearest.Glyphs.Count == 0)
            return nearest.CaretStart?.GetInsertionPosition(LogicalDirection.Forward);
        var selectedLeft = LineTextLeft(nearest, p.Left);
        // OrderBy is stable, so when two stops are equally near, the earlier one in the line (an
        // end stop before the next glyph's start stop) wins.
        var selected = StopsFor(nearest).OrderBy(s => Math.Abs(point.X - selectedLeft - s.X)).FirstOrDefault();
        return selected?.Position.GetInsertionPosition(LogicalDirection.Forward);
    }

    /// <summary>
    /// The fit rule applies only when the model asks for complete-line fitting in a fixed frame; in
    /// every other case all lines count as fitting.
    /// </summary>
    private bool CompleteLineFits(LineLayout line, double top, double availableHeight)
    {
        if (_model.RichTextCompleteLineFit != true || _model.TextFrameMode != TextFrameMode.FixedFrame)
            return true;
        // For lines with a source line box and a non-empty indexed drawing, the test uses the
        // drawing's ink bounds rather than the line box. The bottom limit extends into the bottom
        // padding, so ink may reach the padding edge but not past it.
        if (line.UsesSourceLineBox && line.Indexed is { } source && source.Drawing.Bounds is { IsEmpty: false } b)
        {
            var inset = line.UsesSourceLineBox ? 0.0
                : Math.Max(0, (line.Height - line.NaturalHeight) / 2);
            return top + inset + b.Top >= -0.00001
                && top + inset + b.Bottom <= availableHeight + PaddingFromModel().Bottom + 0.00001;
        }
        // Otherwise the whole line box must lie between zero and the available height. The 1e-5
        // tolerance absorbs floating-point drift from summed advances.
        return top >= -0.00001 && top + line.Height <= availableHeight + 0.00001;
    }

    /// <summary>
    /// Alignment offset minus the scroll offset, and the scroll offset only while editing, so a
    /// stored scroll value has no effect on non-editing renders.
    /// </summary>
    private double PaintingVerticalOffset(double availableHeight, double contentHeight)
        => VerticalOffset(availableHeight, contentHeight) - (IsEditing ? _editorScrollOffset : 0);

    internal void ScrollEditor(double delta)
    {
        var p = PaddingFromModel();
        var layout = BuildLayout(Math.Max(1, ActualWidth - p.Left - p.Right));
        // The maximum scroll is how far content plus padding overflows the element. Example:
        // content 300 with 10 dip top and bottom padding in a 200 dip element gives 120. Content
        // that fits gives 0, so no scrolling.
        var maximum = Math.Max(0, layout.ContentHeight + p.Top + p.Bottom - ActualHeight);
        var next = Math.Clamp(_editorScrollOffset + delta, 0, maximum);
        // Moves under 0.01 dip are ignored to avoid repaints that change nothing visible.
        if (Math.Abs(next - _editorScrollOffset) < 0.01) return;
        _editorScrollOffset = next;
        // Only a repaint is needed: the layout does not depend on the scroll offset.
        InvalidateVisual();
    }

    /// <summary>
    /// CaretRectangle already includes the current scroll, so a negative top or a bottom past
    /// ActualHeight is exactly the scroll distance needed. Example: top at -12 scrolls by -12;
    /// bottom at 230 in a 200 dip element scrolls by +30. Either amount is then clamped by
    /// ScrollEditor.
    /// </summary>
    internal void EnsureCaretVisible(TextPointer position)
    {
        if (!IsEditing) return;
        var rect = CaretRectangle(position);
        if (rect.IsEmpty) return;
        if (rect.Top < 0)
            ScrollEditor(rect.Top);
        else if (rect.Bottom > ActualHeight)
            ScrollEditor(rect.Bottom - ActualHeight);
    }

    /// <summary>
    /// Wrapped-around-obstacle layouts and native-aligned origins always start at the top, because
    /// their rows are placed against fixed page geometry. Otherwise "bottom", "top" or, for any
    /// other value or null, centre. The offset is never negative, so overflowing text stays pinned
    /// to the top. Example: 100 available, 60 content, centred gives 20.
    /// </summary>
    private double VerticalOffset(double availableHeight, double contentHeight) => HasWrapObstacles()
        ? 0
        : _model.TextLayoutOrigin?.Mode == TextLayoutOriginMode.NativeAligned
        ? 0
        : (_model.TextVerticalAlignment?.ToLowerInvariant() switch { "bottom" => Math.Max(0, availableHeight - contentHeight), "top" => 0, _ => Math.Max(0, (availableHeight - contentHeight) / 2) });

    /// <summary>
    /// Text origin = frame left + paragraph margin + list indent + marker area + obstacle segment
    /// offset, plus the first-line indent for left-to-right paragraphs. Leftover width then shifts
    /// the line for centre and right alignment. Example: 200 available, 150 used, centred adds 25.
    /// Justify and left add nothing.
    /// </summary>
    private double LineTextLeft(LineLayout line, double frameLeft)
    {
        var origin = frameLeft + ParagraphLeft(line.Paragraph) + MarkerArea(line.Paragraph) + line.LeftOffset
            + (line.FirstLine && !IsRtl(line.Paragraph) ? FirstLineIndent(line.Paragraph) : 0);
        var extra = Math.Max(0, line.AvailableWidth - line.Width);
        // A paragraph's own alignment wins over the model's string; ParseTextAlignment maps
        // unknown model values to Center.
        var alignment = line.Paragraph.Paragraph?.TextAlignment ?? ParseTextAlignment(_model.TextAlignment);
        return origin + (alignment == TextAlignment.Center ? extra / 2 :
            alignment == TextAlignment.Right ? extra : 0);
    }

    /// <summary>
    /// For a justified line that is not the paragraph's last, the leftover width is shared equally
    /// among its whitespace glyphs, hard breaks excluded. Example: 30 dip leftover and 3 spaces
    /// gives 10 dip per space. Lines with no spaces get no extra.
    /// </summary>
    private double JustificationExtra(LineLayout line)
    {
        var alignment = line.Paragraph.Paragraph?.TextAlignment ?? ParseTextAlignment(_model.TextAlignment);
        var spaces = alignment == TextAlignment.Justify && !line.IsLastInParagraph
            ? line.Glyphs.Count(g => g.IsWhitespace && !g.HardBreak) : 0;
        return spaces > 0 ? Math.Max(0, line.AvailableWidth - line.Width) / spaces : 0;
    }

    private void DrawLine(DrawingContext dc, LineLayout line, double frameLeft, double top)
    {
        var paragraphLeft = ParagraphLeft(line.Paragraph);
        var left = LineTextLeft(line, frameLeft);
        // The marker is drawn only on a paragraph's first line, at the start of the marker area
        // (before the text origin), with its baseline aligned to the line's baseline.
        if (line.FirstLine && !string.IsNullOrEmpty(line.Paragraph.Marker) && line.Paragraph.MarkerStyle is { } ms)
        {
            var marker = MakeFormatted(line.Paragraph.Marker!, ms);
            var markerX = frameLeft + paragraphLeft + line.LeftOffset; var markerY = top + Math.Max(0, line.Baseline - marker.Baseline);
            dc.DrawText(marker, new Point(markerX, markerY));
        }
        var extraPerWhitespace = JustificationExtra(line);
        var justifiedByIndexed = line.Indexed;
        // Indexed lines are drawn as one prepared drawing. When justification applies, the line is
        // formatted again with the per-space extra, so DrawLine and StopsFor use the same widened
        // layout.
        if (justifiedByIndexed is not null)
        {
            if (extraPerWhitespace > 0)
                justifiedByIndexed = FormatIndexed(line.Glyphs, line.Paragraph, line.UsesSourceLineBox ? line.Height : 0, extraPerWhitespace);
            var lineInset = line.UsesSourceLineBox ? 0.0
                : Math.Max(0, (line.Height - line.NaturalHeight) / 2);
            // The translation places the drawing's native origin at the aligned text left. Lines
            // without a source line box are centred vertically when their box is taller than their
            // natural height.
            dc.PushTransform(new TranslateTransform(left - justifiedByIndexed.NativeOriginX, top + lineInset));
            try { dc.DrawDrawing(justifiedByIndexed.Drawing); } finally { dc.Pop(); }
            return;
        }
        // Non-indexed path: consecutive glyphs with equal styles form one run, drawn in a single
        // shaped call, while left still advances glyph by glyph so decorations land per glyph.
        for (var i = 0; i < line.Glyphs.Count; i++)
        {
            var style = line.Glyphs[i].Style;
            var end = i + 1;
            while (end < line.Glyphs.Count && line.Glyphs[end].Style == style) end++;
            var run = string.Concat(line.Glyphs.Skip(i).Take(end - i).Select(g => g.Text));
            var baseline = top + GlyphTop(line, line.Glyphs[i]);
            // The last argument is true when another run follows, so DrawShapedText adds tracking
            // after this run's final glyph. Only the line's last glyph has no trailing tracking,
            // matching WidthOf.
            DrawShapedText(dc, run, style, new Point(left, baseline), extraPerWhitespace, end < line.Glyphs.Count);
            for (var k = i; k < end; k++)
            {
                DrawDecorations(dc, line.Glyphs[k], left, baseline);
                left += line.Glyphs[k].Width;
                if (line.Glyphs[k].IsWhitespace) left += extraPerWhitespace;
                if (k < line.Glyphs.Count - 1) left += line.Glyphs[k].Style.Tracking;
            }
            // Set to end - 1 because the for loop's increment then lands on the first glyph of the
            // next run.
            i = end - 1;
        }
    }

    /// <summary>
    /// With a source line box, glyph baselines are aligned directly to the line baseline, which can
    /// place the glyph above the line top. Otherwise a box taller than the natural height is
    /// centred and the baseline alignment is clamped at zero. Example: height 30, natural 20, line
    /// baseline 16, glyph baseline 12 gives 5 + 4 = 9.
    /// </summary>
    private static double GlyphTop(LineLayout line, GlyphItem glyph) => line.UsesSourceLineBox
        ? line.Baseline - glyph.Baseline
        : Math.Max(0, (line.Height - line.NaturalHeight) / 2) + Math.Max(0, line.Baseline - glyph.Baseline);
    /// <summary>
    /// With a source line box, the caret starts at the painted top and spans the natural height;
    /// otherwise it spans the whole line box from its top.
    /// </summary>
    private static double CaretTop(LineLayout line) => line.UsesSourceLineBox ? PaintExtent(line).Top : 0;
    private static double CaretHeight(LineLayout line) => line.UsesSourceLineBox ? line.NaturalHeight : line.Height;
    /// <summary>
    /// Vertical ink extent relative to the line top, widened to at least the range from 0 to
    /// Advance. Layout uses it for content height, and obstacle wrapping uses it for the band it
    /// tests. An empty line reports the larger of its height and advance.
    /// </summary>
    private static (double Top, double Bottom) PaintExtent(LineLayout line)
    {
        if (line.Glyphs.Count == 0) return (0, Math.Max(line.Height, line.Advance));
        var top = line.Glyphs.Min(g => GlyphTop(line, g));
        var bottom = line.Glyphs.Max(g => GlyphTop(line, g) + g.Height);
        return (Math.Min(0, top), Math.Max(line.Advance, bottom));
    }

    private static void DrawDecorations(DrawingContext dc, GlyphItem glyph, double x, double y)
    {
        if (!glyph.Style.Underline && !glyph.Style.Strikethrough) return;
        // Stroke width grows with font size at one twenty-second of it, but never below 0.75.
        // Example: a 22 dip font gives a 1 dip line. The pen is frozen because it is not changed
        // after creation.
        var weight = Math.Max(.75, glyph.Style.Size / 22);
        var pen = new Pen(glyph.Style.Brush, weight); if (pen.CanFreeze) pen.Freeze();
        if (glyph.Style.Underline)
        {
            // The underline sits one stroke width below the baseline, but is pulled up so it stays
            // one stroke width above the glyph's bottom.
            var lineY = y + Math.Min(glyph.Height - weight, glyph.Baseline + weight);
            dc.DrawLine(pen, new Point(x, lineY), new Point(x + glyph.Width, lineY));
        }
        if (glyph.Style.Strikethrough)
        {
            // Strikethrough at 58% of the baseline depth from the glyph top. Example: baseline 16
            // gives 9.28.
            var lineY = y + glyph.Baseline * .58;
            dc.DrawLine(pen, new Point(x, lineY), new Point(x + glyph.Width, lineY));
        }
    }

    /// <summary>
    /// An obstacle counts only if its bounds intersect the rectangle at the origin spanning the
    /// model's width and height, converted from millimetres and at least 8 dip each way.
    /// </summary>
    internal bool HasWrapObstacles()
    {
        var frameWidth = Math.Max(8, Units.MmToDip(_model.WidthMm));
        var frameHeight = Math.Max(8, Units.MmToDip(_model.HeightMm));
        return TextWrapGeometry.Obstacles(_model, _pageItemsProvider())
            .Any(x => x.Bounds.IntersectsWith(new Rect(0, 0, frameWidth, frameHeight)));
    }

    /// <summary>
    /// A cached layout is reused when the width differs by less than 0.01 dip. The kerned-width
    /// memo is cleared before and after each build, so measured widths never carry over between
    /// builds. If building throws, the old cache and width stay as they were.
    /// </summary>
    private DocumentLayout BuildLayout(double contentWidth)
    {
        if (_cachedLayout is not null && Math.Abs(_cachedWidth - contentWidth) < .01)
            return _cachedLayout;
        _sourceWidthCache.Clear();
        try
        {
            var layout = BuildUncachedLayout(contentWidth);
            _cachedWidth = contentWidth;
            _cachedLayout = layout;
            return layout;
        }
        finally { _sourceWidthCache.Clear(); }
    }

    private DocumentLayout BuildUncachedLayout(double contentWidth)
    {
        var paragraphs = BuildParagraphs();
        var lines = new List<LineLayout>();
        var topByLine = new Dictionary<LineLayout, double>();
        var paragraphMargins = new Dictionary<ParagraphSpec, (double Top, double Bottom)>();
        var y = 0.0;
        // Obstacle wrapping is used only when at least one obstacle intersects the frame. In that
        // case, every obstacle TextWrapGeometry returns takes part in the wrap.
        var obstacles = HasWrapObstacles() ? TextWrapGeometry.Obstacles(_model, _pageItemsProvider()) : new List<TextWrapGeometry.Obstacle>();
        foreach (var paragraph in paragraphs)
        {
            var paragraphMargin = paragraph.Paragraph?.Margin ?? new Thickness();
            // Margins are made finite and non-negative before they move y, so NaN or negative
            // values cannot pull paragraphs upward.
            var topMargin = ResolveParagraphMargin(paragraphMargin.Top);
            var bottomMargin = ResolveParagraphMargin(paragraphMargin.Bottom);
            paragraphMargins[paragraph] = (topMargin, bottomMargin);
            y += topMargin;
            var paragraphLines = obstacles.Count == 0
                ? WrapParagraph(paragraph, contentWidth)
                : WrapAroundObstacles(paragraph, contentWidth, y, obstacles);
            // A paragraph that produced no lines still gets one empty line, so it keeps a caret
            // position and a height.
            if (paragraphLines.Count == 0) paragraphLines.Add(CreateEmptyLine(paragraph, contentWidth, true));
            foreach (var line in paragraphLines)
            {
                // Obstacle rows carry their own RowTop; lines from plain wrapping have none and
                // stack at the running y.
                topByLine[line] = line.RowTop ?? y;
                lines.Add(line);
                // Several segments of one obstacle row share a RowTop, so y is raised to the row's
                // bottom instead of being summed per line. This keeps the row from being counted
                // once per segment.
                y = Math.Max(y, (line.RowTop ?? y) + line.Advance);
            }
            y += bottomMargin;
        }
        // With no paragraphs, a single empty fallback line keeps Lines non-empty, which callers
        // rely on and which Lines.Max below requires.
        if (paragraphs.Count == 0)
        {
            var empty = CreateEmptyLine(CreateFallbackParagraph(string.Empty), contentWidth, true);
            topByLine[empty] = 0; lines.Add(empty); y = empty.Advance;
        }
        // Content height is the larger of the stacked advances and the deepest painted bottom, so
        // ink hanging below the last advance still counts for fitting and scrolling.
        return new DocumentLayout { Lines = lines, TopByLine = topByLine, ParagraphMargins = paragraphMargins, ContentHeight = Math.Max(y, lines.Max(l => topByLine[l] + PaintExtent(l).Bottom)) };
    }

    /// <summary>
    /// Fills rows top to bottom. Each row asks TextWrapGeometry for segments within a band as tall
    /// as the paragraph's painted extent, then fills those segments with word tokens in reading
    /// order. A token too wide for a segment is split glyph by glyph, and glyphIndex remembers
    /// where a split token resumes.
    /// </summary>
    private List<LineLayout> WrapAroundObstacles(ParagraphSpec paragraph, double contentWidth, double startY, IReadOnlyList<TextWrapGeometry.Obstacle> obstacles)
    {
        var output = new List<LineLayout>();
        var padding = PaddingFromModel();
        var paragraphLeft = ParagraphLeft(paragraph) + MarkerArea(paragraph);
        // Keeps at least 1 dip of room past the paragraph's left edge, even when the right margin
        // would leave less.
        var minimumWidth = paragraphLeft + 1;
        var rightLimit = Math.Max(minimumWidth,
            contentWidth - ResolveParagraphMargin(paragraph.Paragraph?.Margin.Right ?? 0));
        // A measure-only line over all non-break glyphs gives one advance and paint extent for the
        // paragraph. Every row uses them, so the band handed to TextWrapGeometry has the same
        // height on every row.
        var template = CreateLine(paragraph,
            [.. paragraph.Glyphs.Where(x => !x.HardBreak)],
            0, Math.Max(1, rightLimit - paragraphLeft), true, true, measureOnly: true);
        var atomAdvance = template.Advance;
        var paint = PaintExtent(template);
        var paintTop = paint.Top;
        var paintHeight = Math.Max(1, paint.Bottom - paint.Top);
        var tokens = Tokenize(paragraph.Glyphs);
        var tokenIndex = 0;
        var glyphIndex = 0;
        var caret = paragraph.Paragraph?.ContentStart;
        var currentY = startY;
        var firstOutputLine = true;
        // Bounds the row loop at 100,000 iterations, so geometry that never yields a segment
        // cannot loop forever.
        var guard = 0;
        // The second condition makes an empty paragraph still emit one line.
        while (tokenIndex < tokens.Count || output.Count == 0)
        {
            if (++guard > 100_000)
                break;
            // The first-line indent shortens the row from the left for left-to-right paragraphs
            // and from the right for right-to-left ones.
            var start = paragraphLeft + (firstOutputLine && !IsRtl(paragraph)
                ? FirstLineIndent(paragraph) : 0);
            var end = rightLimit - (firstOutputLine && IsRtl(paragraph)
                ? FirstLineIndent(paragraph) : 0);
            // Coordinates are converted to frame space by adding padding, and the band starts at
            // the painted top of the row rather than at its box top.
            var segments = TextWrapGeometry.Segments(
                obstacles,
                padding.Left + start,
                padding.Left + end,
                padding.Top + currentY + paintTop,
                paintHeight);
            // No segment in this band: jump to the top that NextClearTop reports, converted back
            // to paragraph coordinates, and try the row again.
            if (segments.Count == 0)
            {
                currentY = TextWrapGeometry.NextClearTop(
                    obstacles,
                    padding.Left + start,
                    padding.Left + end,
                    padding.Top + currentY + paintTop,
                    paintHeight) - padding.Top - paintTop;
                continue;
            }
            var consumedAll = false;
            // Right-to-left paragraphs fill segments from the rightmost one.
            var ordered = IsRtl(paragraph) ? segments.AsEnumerable().Reverse() : segments;
            foreach (var segment in ordered)
            {
                var available = Math.Max(1, segment.Width);
                var selected = new List<GlyphItem>();
                var selectedWidth = 0.0;
                while (tokenIndex < tokens.Count)
                {
                    var source = tokens[tokenIndex];
                    // A hard break ends the whole row: consumedAll stops the segment loop after
                    // this line is emitted, and the caret moves past the break.
                    if (source.Count == 1 && source[0].HardBreak)
                    {
                        caret = source[0].End;
                        tokenIndex++;
                        glyphIndex = 0;
                        consumedAll = true;
                        break;
                    }
                    var candidate = source.Skip(glyphIndex).ToList();
                    var whitespace = candidate.All(g => g.IsWhitespace);
                    var candidateWidth = WidthOf(candidate);
                    // Tracking is added between the last selected glyph and the candidate,
                    // matching WidthOf's rule of tracking between glyphs but not after the last.
                    var leading = selected.Count > 0 ? selected[^1].Style.Tracking : 0;
                    // Any glyph with source kerning forces a full re-measure of the combined
                    // glyphs, because kerning across the join cannot be found by adding widths.
                    var candidateCluster = selected.Concat(candidate).Any(g => g.Style.SourceKerning is not null);
                    var nextWidth = candidateCluster
                        ? WidthOf(selected.Concat(candidate).ToList()) : selectedWidth + leading + candidateWidth;
                    // A token never overflows a segment that already holds glyphs; it waits for
                    // the next segment or row.
                    if (selected.Count > 0 && nextWidth > available)
                        break;
                    // Whitespace at the start of a segment is dropped once the paragraph has
                    // output a line. Only the paragraph's very first segment keeps leading spaces.
                    if (whitespace && selected.Count == 0 && output.Count > 0)
                    {
                        caret = candidate.LastOrDefault()?.End ?? caret;
                        tokenIndex++;
                        glyphIndex = 0;
                        continue;
                    }
                    // A token wider than the whole segment is split. At least one glyph is always
                    // taken, so every segment makes progress even when a single glyph is wider
                    // than it.
                    if (candidateWidth > available)
                    {
                        for (; glyphIndex < source.Count; glyphIndex++)
                        {
                            var glyph = source[glyphIndex];
                            var glyphLeading = selected.Count > 0 ? selected[^1].Style.Tracking : 0;
                            var atomicWidth = glyph.Width + glyphLeading;
                            var atomicNextWidth = selected.Append(glyph).Any(g => g.Style.SourceKerning is not null)
                                ? WidthOf(selected.Append(glyph).ToList()) : selectedWidth + atomicWidth;
                            if (selected.Count > 0 && atomicNextWidth > available)
                                break;
                            selected.Add(glyph);
                            selectedWidth = atomicNextWidth;
                            caret = glyph.End;
                        }
                        // Glyphs of this token remain, so tokenIndex and glyphIndex stay put and
                        // the remainder continues in the next segment or row.
                        if (glyphIndex < source.Count)
                            break;
                        tokenIndex++;
                        glyphIndex = 0;
                        break;
                    }
                    if (selected.Count > 0)
                        selectedWidth += selected[^1].Style.Tracking;
                    selected.AddRange(candidate);
                    selectedWidth += candidateWidth;
                    if (selected.Any(g => g.Style.SourceKerning is not null))
                        selectedWidth = WidthOf(selected);
                    caret = candidate.LastOrDefault()?.End ?? caret;
                    tokenIndex++;
                    glyphIndex = 0;
                }
                // Trailing spaces are kept out of the line's glyphs and width, so they do not
                // affect alignment or justification.
                var rendered = TrimTrailingWhitespace(selected);
                var line = CreateLine(
                    paragraph, rendered, WidthOf(rendered), available,
                    tokenIndex >= tokens.Count, firstOutputLine, caret);
                // Converts the segment's frame-space left back to an offset from the paragraph's
                // text origin. The first-line indent is subtracted because LineTextLeft adds it
                // back. Example: padding 10, paragraph left 0, segment at 130 gives 120.
                line.LeftOffset = segment.Left - padding.Left - paragraphLeft
                    - (firstOutputLine && !IsRtl(paragraph) ? FirstLineIndent(paragraph) : 0);
                line.RowTop = currentY;
                // Every row gets the template advance. Lines without a source line box also get it
                // as their height, so all rows of the paragraph are the same size.
                line.Advance = atomAdvance;
                if (!line.UsesSourceLineBox)
                    line.Height = atomAdvance;
                output.Add(line);
                firstOutputLine = false;
                if (consumedAll)
                    break;
                // Once all tokens are placed, the remaining segments of the row stay empty.
                if (tokenIndex >= tokens.Count)
                    break;
            }
            currentY += atomAdvance;
            if (tokenIndex >= tokens.Count)
                break;
        }
        // A paragraph ending in a hard break gets one more empty line, so the caret has a place
        // after the break. It goes in the first row that TextWrapGeometry gives segments for,
        // using the outermost segment in reading order.
        if (tokens.Count > 0 && tokens[^1].Count == 1 && tokens[^1][0].HardBreak)
        {
            var segments = TextWrapGeometry.Segments(
                obstacles,
                padding.Left + paragraphLeft,
                padding.Left + rightLimit,
                padding.Top + currentY + paintTop,
                paintHeight);
            while (segments.Count == 0)
            {
                currentY = TextWrapGeometry.NextClearTop(
                    obstacles,
                    padding.Left + paragraphLeft,
                    padding.Left + rightLimit,
                    padding.Top + currentY + paintTop,
                    paintHeight) - padding.Top - paintTop;
                segments = TextWrapGeometry.Segments(
                    obstacles,
                    padding.Left + paragraphLeft,
                    padding.Left + rightLimit,
                    padding.Top + currentY + paintTop,
                    paintHeight);
            }
            var segment = IsRtl(paragraph) ? segments[^1] : segments[0];
            var lineBreak = CreateLine(
                paragraph,
                [],
                0,
                segment.Width,
                true,
                false,
                caret);
            lineBreak.RowTop = currentY;
            lineBreak.LeftOffset = segment.Left - padding.Left - paragraphLeft;
            lineBreak.Advance = atomAdvance;
            if (!lineBreak.UsesSourceLineBox)
                lineBreak.Height = atomAdvance;
            output.Add(lineBreak);
        }
        return output;
    }

    private void DrawSelection(DrawingContext dc, LineLayout line, double frameLeft, double top)
    {
        // Nothing is drawn without a provider, or when start and end are the same position.
        if (SelectionProvider?.Invoke() is not ({ } start, { } end) || start.CompareTo(end) == 0) return;
        var left = LineTextLeft(line, frameLeft);
        // Semi-transparent blue, alpha 90 out of 255, so the text under the highlight stays
        // readable.
        var brush = new SolidColorBrush(Color.FromArgb(90, 30, 120, 235));
        var stops = StopsFor(line);
        foreach (var glyph in line.Glyphs)
        {
            // Glyphs without TextPointers, such as fallback plain text, are never highlighted.
            // Otherwise a glyph is highlighted if it overlaps the selection at all.
            if (glyph.Start is null || glyph.End is null || glyph.End.CompareTo(start) <= 0 || glyph.Start.CompareTo(end) >= 0) continue;
            var first = stops.FirstOrDefault(s => s.IsStart && s.Position.CompareTo(glyph.Start) == 0);
            var last = stops.LastOrDefault(s => !s.IsStart && s.Position.CompareTo(glyph.End) == 0);
            if (first == null || last == null) continue;
            // Min and Abs keep the rectangle valid for right-to-left glyphs, whose end stop lies
            // left of their start. The 0.5 dip minimum keeps zero-width glyphs visible.
            // Source-line-box lines highlight each glyph's own height; other lines use the full
            // line height.
            dc.DrawRectangle(brush, null, new Rect(left + Math.Min(first.X, last.X),
                top + (line.UsesSourceLineBox ? GlyphTop(line, glyph) : 0), Math.Max(.5, Math.Abs(last.X - first.X)),
                line.UsesSourceLineBox ? glyph.Height : line.Height));
        }
    }

    /// <summary>
    /// Returns a 1 dip wide caret in element coordinates, including padding, alignment and scroll.
    /// A position that both ends one glyph and starts the next, such as at a wrap, resolves to the
    /// start stop when the pointer leans forward. Otherwise the last matching stop found wins.
    /// </summary>
    internal Rect CaretRectangle(TextPointer position)
    {
        var p = PaddingFromModel(); var layout = BuildLayout(Math.Max(1, ActualWidth - p.Left - p.Right));
        var vertical = PaintingVerticalOffset(Math.Max(0, ActualHeight - p.Top - p.Bottom), layout.ContentHeight);
        var result = Rect.Empty;
        foreach (var line in layout.Lines)
        {
            var left = LineTextLeft(line, p.Left);
            var top = p.Top + vertical + layout.TopByLine[line];
            foreach (var stop in StopsFor(line))
            {
                if (stop.Position.CompareTo(position) == 0)
                {
                    var rect = new Rect(left + stop.X, top + CaretTop(line), 1, CaretHeight(line));
                    if (stop.IsStart && position.LogicalDirection == LogicalDirection.Forward) return rect;
                    result = rect;
                }
            }
            // Empty lines have no stops, so they match through their stored caret start.
            if (line.Glyphs.Count == 0 && line.CaretStart?.CompareTo(position) == 0)
                result = new Rect(left, top + CaretTop(line), 1, CaretHeight(line));
        }
        if (!result.IsEmpty) return result;
        var last = layout.Lines.LastOrDefault();
        // A position that matches no stop falls back to the end of the last line. Rect.Empty is
        // returned only when there are no lines.
        return last is null ? Rect.Empty : new Rect(LineTextLeft(last, p.Left) + last.Width, p.Top + vertical + layout.TopByLine[last] + CaretTop(last), 1, CaretHeight(last));
    }

    /// <summary>
    /// Maps each glyph's start and end TextPointers to X offsets from the line's text origin. The
    /// result is stored on the line, so it is computed at most once per layout.
    /// </summary>
    private List<CaretStop> StopsFor(LineLayout line)
    {
        if (line.CaretStops is not null) return line.CaretStops;
        var stops = new List<CaretStop>();
        var indexed = line.Indexed;
        // Finds the formatted run that contains a source character index. Start lookups take the
        // run beginning at or containing the index. End lookups take the run ending at or
        // containing it, so an index on a run boundary resolves to the earlier run's end. Odd bidi
        // levels measure leftward. The result is made relative to NativeOriginX, matching the
        // translation in DrawLine.
        double At(int index, bool start = false)
        {
            var run = indexed!.Runs.FirstOrDefault(run =>
                start ? index >= run.SourceStart && index < run.SourceStart + run.SourceLength
                      : index > run.SourceStart && index <= run.SourceStart + run.SourceLength);
            if (run is null) return 0;
            var hit = run.Run.GetDistanceFromCaretCharacterHit(
                new CharacterHit(index - run.SourceStart, 0));
            return run.Run.BaselineOrigin.X + ((run.Run.BidiLevel & 1) == 0 ? hit : -hit) - indexed.NativeOriginX;
        }
        if (indexed is not null)
        {
            var justificationExtra = JustificationExtra(line);
            // Formatted again with the same justification as DrawLine, so stops match the widened
            // drawn text.
            if (justificationExtra > 0)
                indexed = FormatIndexed(line.Glyphs, line.Paragraph,
                    line.UsesSourceLineBox ? line.Height : 0,
                    justificationExtra);
            var index = 0;
            foreach (var glyph in line.Glyphs)
            {
                if (glyph.Start is not null)
                    stops.Add(new(glyph.Start, At(index, true), true));
                index += glyph.Text.Length;
                if (glyph.End is not null)
                    stops.Add(new(glyph.End, At(index), false));
            }
            return line.CaretStops = stops;
        }
        // Non-indexed path: each same-style run is drawn off-screen with DrawShapedText, so the
        // measured glyph runs already include tracking and justification. Caret X positions are
        // then read from those runs.
        var x = 0.0;
        var extra = JustificationExtra(line);
        for (var i = 0; i < line.Glyphs.Count; )
        {
            var style = line.Glyphs[i].Style;
            var end = i + 1;
            while (end < line.Glyphs.Count && line.Glyphs[end].Style == style) end++;
            var glyphs = line.Glyphs.Skip(i).Take(end - i).ToList();
            var text = string.Concat(glyphs.Select(g => g.Text));
            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen()) DrawShapedText(dc, text, style, new(0, 0), extra, end < line.Glyphs.Count);
            List<(GlyphRun Run, int SourceStart, int SourceLength)> locatedRuns;
            double originLeft;
            var runs = new List<GlyphRun>();
            void Collect(Drawing d)
            {
                if (d is GlyphRunDrawing gr && gr.GlyphRun is { } run) runs.Add(run);
                else if (d is DrawingGroup g) foreach (var child in g.Children) Collect(child);
            }
            // Maps a character index within the run's text to an X offset. A boundary index
            // belongs to the first located glyph run whose range includes it. An index outside
            // every range maps to the run's origin.
            double PositionAt(int index)
            {
                foreach (var located in locatedRuns)
                {
                    if (index < located.SourceStart || index > located.SourceStart + located.SourceLength) continue;
                    var hit = located.Run.GetDistanceFromCaretCharacterHit(new CharacterHit(index - located.SourceStart, 0));
                    return originLeft + located.Run.BaselineOrigin.X + ((located.Run.BidiLevel & 1) == 0 ? hit : -hit);
                }
                return originLeft;
            }
            Collect(drawing.Drawing);
            locatedRuns = new List<(GlyphRun Run, int SourceStart, int SourceLength)>();
            var searchFrom = 0;
            foreach (var run in runs)
            {
                var runText = run.Characters == null ? string.Empty : new string(run.Characters.ToArray());
                // Each glyph run's characters are searched for after the previous match, so
                // repeated text maps to successive positions. The search restarts from the
                // beginning only when that fails, and runs that cannot be found are left out.
                var at = text.IndexOf(runText, Math.Min(searchFrom, text.Length), StringComparison.Ordinal);
                if (at < 0) at = text.IndexOf(runText, StringComparison.Ordinal);
                if (at < 0) continue;
                locatedRuns.Add((run, at, runText.Length));
                searchFrom = at + runText.Length;
            }
            originLeft = x; var textIndex = 0;
            foreach (var glyph in glyphs)
            {
                if (glyph.Start is not null)
                    stops.Add(new(glyph.Start, PositionAt(textIndex), true));
                textIndex += glyph.Text.Length;
                if (glyph.End is not null)
                    stops.Add(new(glyph.End, PositionAt(textIndex), false));
                // x moves to the next style run's origin by adding glyph widths, tracking after
                // every glyph and the justification extra for spaces.
                x += glyph.Width + glyph.Style.Tracking + (glyph.IsWhitespace ? extra : 0);
            }
            i = end;
        }
        return line.CaretStops = stops;
    }

    /// <summary>
    /// Moves the caret one row up (negative direction) or down (positive). Rows are the distinct
    /// line tops, so the obstacle segments of one row count once. The target is hit-tested at the
    /// caret's current X in the middle of the target row's caret band. Null is returned at the
    /// first or last row.
    /// </summary>
    internal TextPointer? VerticalPosition(TextPointer position, int direction)
    {
        var rect = CaretRectangle(position);
        if (rect.IsEmpty) return null;
        var p = PaddingFromModel();
        var layout = BuildLayout(Math.Max(1, ActualWidth - p.Left - p.Right));
        var origin = p.Top + PaintingVerticalOffset(Math.Max(0, ActualHeight - p.Top - p.Bottom), layout.ContentHeight);
        var rows = layout.Lines.Select(line => layout.TopByLine[line]).Distinct().OrderBy(y => y).ToList();
        // A line where the position is a start stop is preferred, matching CaretRectangle's
        // forward choice at wrap boundaries.
        var current = layout.Lines.FirstOrDefault(line => StopsFor(line).Any(stop => stop.Position.CompareTo(position) == 0 && stop.IsStart))
                      ?? layout.Lines.FirstOrDefault(line => StopsFor(line).Any(stop => stop.Position.CompareTo(position) == 0));
        // When no line owns the position, the row whose top is nearest the caret rectangle's top
        // is used.
        var currentIndex = current == null ? rows.Select((y, i) => (i, Math.Abs(origin + y - rect.Top))).OrderBy(x => x.Item2).First().i : rows.IndexOf(layout.TopByLine[current]);
        var next = currentIndex + Math.Sign(direction);
        if (next < 0 || next >= rows.Count) return null;
        var line = layout.Lines.First(line => Math.Abs(layout.TopByLine[line] - rows[next]) < .01);
        // The target X is the current caret X. Because HitTestTextPosition picks the nearest stop,
        // a shorter target row puts the caret at its nearest end.
        return HitTestTextPosition(new Point(rect.X, origin + rows[next] + CaretTop(line) + CaretHeight(line) / 2));
    }

    /// <summary>
    /// Hit-tests just outside the element's left or right edge at the caret's vertical centre. The
    /// nearest-stop rule then picks the extreme stop of the nearest line in that row; with obstacle
    /// segments, that is the outermost segment on that side.
    /// </summary>
    internal TextPointer? LineEdge(TextPointer position, bool end)
    {
        var rect = CaretRectangle(position);
        return rect.IsEmpty ? null : HitTestTextPosition(new Point(end ? ActualWidth + 1 : -1, rect.Y + rect.Height / 2));
    }


    /// <summary>
    /// Greedy wrapping by tokens. Words are added while they fit, the line is emitted when the next
    /// word would overflow, and words wider than a line are split glyph by glyph. Only the first
    /// line is shortened by the first-line indent. Hard breaks emit the current line even when it
    /// is empty.
    /// </summary>
    private List<LineLayout> WrapParagraph(ParagraphSpec paragraph, double contentWidth)
    {
        var output = new List<LineLayout>();
        var paragraphLeft = ParagraphLeft(paragraph);
        var paragraphRight = ResolveParagraphMargin(paragraph.Paragraph?.Margin.Right ?? 0);
        var marker = MarkerArea(paragraph);
        var availableNormal = Math.Max(1, contentWidth - paragraphLeft - paragraphRight - marker);
        var available = Math.Max(1, availableNormal - FirstLineIndent(paragraph));
        var current = new List<GlyphItem>();
        var currentWidth = 0.0;
        TextPointer? lastCaret = paragraph.Paragraph?.ContentStart;
        foreach (var source in Tokenize(paragraph.Glyphs))
        {
            if (source.Count == 1 && source[0].HardBreak)
            {
                // The caret of the previous hard break becomes this line's empty-line caret, so an
                // empty line between two breaks can still take the caret.
                output.Add(CreateLine(paragraph, current, currentWidth, available, false, output.Count == 0, lastCaret));
                lastCaret = source[0].End;
                available = availableNormal;
                current = [];
                currentWidth = 0;
                continue;
            }
            var whitespace = source.All(g => g.IsWhitespace);
            var sourceWidth = WidthOf(source);
            var leading = current.Count > 0 && source.Count > 0 ? current[^1].Style.Tracking : 0;
            // Whitespace at a line's start is kept only if it fits whole; otherwise it is dropped.
            if (whitespace && current.Count == 0)
            {
                if (sourceWidth <= available)
                {
                    current.AddRange(source);
                    currentWidth = sourceWidth;
                }
                continue;
            }
            var candidate = (current.Any(g => g.Style.SourceKerning is not null) || source.Any(g => g.Style.SourceKerning is not null))
                ? WidthOf(current.Concat(source).ToList()) : currentWidth + leading + sourceWidth;
            if (current.Count > 0 && candidate > available)
            {
                // The line is emitted with trailing spaces trimmed. A whitespace token that caused
                // the overflow is then dropped, so the next line does not begin with it.
                output.Add(CreateLine(paragraph, TrimTrailingWhitespace(current), WidthOf(TrimTrailingWhitespace(current)), available, false, output.Count == 0));
                available = availableNormal;
                current = [];
                currentWidth = 0;
                if (whitespace) continue;
            }
            // A word wider than the available width is split. Each piece fills the line before a
            // break, and at least one glyph goes on each line.
            if (!whitespace && sourceWidth > available)
            {
                foreach (var glyph in source)
                {
                    var glyphLeading = current.Count > 0 ? current[^1].Style.Tracking : 0;
                    var glyphCandidate = (current.Any(g => g.Style.SourceKerning is not null) || glyph.Style.SourceKerning is not null)
                        ? WidthOf(current.Append(glyph).ToList()) : currentWidth + glyph.Width + glyphLeading;
                    if (current.Count > 0 && glyphCandidate > available)
                    {
                        output.Add(CreateLine(paragraph, current, currentWidth, available, false, output.Count == 0));
                        available = availableNormal; current = []; currentWidth = 0;
                    }
                    currentWidth += glyph.Width + (current.Count > 0 ? current[^1].Style.Tracking : 0);
                    current.Add(glyph);
                    if (current.Any(g => g.Style.SourceKerning is not null)) currentWidth = WidthOf(current);
                }
                continue;
            }
            // Tracking is added once between the previous glyph and the new token, so the running
            // width matches WidthOf's between-glyph rule.
            if (current.Count > 0 && source.Count > 0) currentWidth += current[^1].Style.Tracking;
            current.AddRange(source); currentWidth += sourceWidth;
            if (current.Any(g => g.Style.SourceKerning is not null)) currentWidth = WidthOf(current);
        }
        var final = TrimTrailingWhitespace(current);
        var finalWidth = WidthOf(final);
        output.Add(CreateLine(paragraph, final, finalWidth, available, true, output.Count == 0, lastCaret));
        // Only the paragraph's final line counts as last. Justification therefore applies to every
        // earlier line, including lines that end at a hard break. A single-line paragraph was
        // already created with the last flag set.
        if (output.Count > 1)
        {
            for (var i = 0; i < output.Count - 1; i++) output[i] = CopyWithLastFlag(output[i], false);
            output[^1] = CopyWithLastFlag(output[^1], true);
        }
        return output;
    }

    /// <summary>
    /// Unless measureOnly, glyph advances are shaped again over just this line and the width is
    /// recomputed, so the width argument is then replaced. Height comes from the glyph metrics, a
    /// designed block line height, or a stored source line advance. Indexed formatting, when
    /// needed, replaces width, natural height and baseline.
    /// </summary>
    private LineLayout CreateLine(ParagraphSpec paragraph, List<GlyphItem> glyphs, double width, double available, bool last, bool first, TextPointer? emptyCaret = null, bool measureOnly = false)
    {
        if (!measureOnly)
        {
            ShapeAdvances(glyphs);
            width = WidthOf(glyphs);
        }
        var (height, baseline) = MetricsFor(glyphs, paragraph);
        var naturalHeight = height;
        // A designed BlockLineHeight replaces the line height but leaves naturalHeight as
        // measured. GlyphTop uses the difference to centre glyphs in the taller box.
        if (paragraph.Paragraph is { LineStackingStrategy: LineStackingStrategy.BlockLineHeight,
            LineHeight: var designedLineHeight }
            && double.IsFinite(designedLineHeight) && designedLineHeight > 0)
            height = designedLineHeight;
        var lineAdvancePt = paragraph.Paragraph is null ? null : RichTextParagraphMetricStorage.GetLineAdvancePt(paragraph.Paragraph);
        // With a stored source line advance, the baseline is recomputed from a two-letter sample
        // in each distinct style with the paragraph's LineHeight applied. The largest result is
        // used, and for empty lines the sample uses the marker or default style.
        if (lineAdvancePt is not null)
        {
            var sourceBox = paragraph.Paragraph!;
            var styles = glyphs.Select(g => g.Style).Distinct();
            if (!styles.Any()) styles = [paragraph.MarkerStyle ?? DefaultStyle()];
            baseline = styles.Max(style =>
            {
                var formatted = MakeFormatted("Ag", style);
                formatted.LineHeight = sourceBox.LineHeight;
                return formatted.Baseline;
            });
        }
        var indexed = !measureOnly && NeedsIndexedLine(paragraph, glyphs) ? FormatIndexed(glyphs, paragraph,
            lineAdvancePt is null ? 0 : height) : null;
        if (indexed is not null)
        {
            width = indexed.Width;
            naturalHeight = indexed.TextHeight;
            baseline = indexed.Baseline;
        }
        // Advance comes from the stored point value converted to dips when one exists, otherwise
        // from the height, and is at least 1. CaretStart and CaretEnd fall back from glyph
        // pointers to the supplied empty caret, then to the paragraph start.
        return new LineLayout { Glyphs = glyphs, Paragraph = paragraph, IsLastInParagraph = last, Width = width, NaturalHeight = naturalHeight, Baseline = baseline, Height = Math.Max(1, height), Advance = Math.Max(1, lineAdvancePt is null ? height : Units.PtToDip(lineAdvancePt.Value)), UsesSourceLineBox = lineAdvancePt is not null, Indexed = indexed, AvailableWidth = available, FirstLine = first,
            CaretStart = glyphs.FirstOrDefault()?.Start ?? emptyCaret ?? paragraph.Paragraph?.ContentStart,
            CaretEnd = glyphs.LastOrDefault()?.End ?? emptyCaret ?? paragraph.Paragraph?.ContentStart };
    }

    private LineLayout CreateEmptyLine(ParagraphSpec paragraph, double contentWidth, bool last)
    {
        // Available width also subtracts the first-line indent, because an empty line is always a
        // paragraph's first line.
        var available = Math.Max(1, contentWidth - ParagraphLeft(paragraph) - MarkerArea(paragraph) - FirstLineIndent(paragraph));
        return CreateLine(paragraph, [], 0, available, last, true, paragraph.Paragraph?.ContentStart);
    }

    /// <summary>
    /// Copies everything except CaretStops, which StopsFor fills on demand, so the copy computes
    /// its own stops.
    /// </summary>
    private static LineLayout CopyWithLastFlag(LineLayout source, bool last) => new()
    {
        Glyphs = source.Glyphs, Paragraph = source.Paragraph, IsLastInParagraph = last, Width = source.Width, NaturalHeight = source.NaturalHeight,
        Baseline = source.Baseline, Height = source.Height, Advance = source.Advance, UsesSourceLineBox = source.UsesSourceLineBox,
        Indexed = source.Indexed, AvailableWidth = source.AvailableWidth, FirstLine = source.FirstLine,
        CaretStart = source.CaretStart, CaretEnd = source.CaretEnd, LeftOffset = source.LeftOffset, RowTop = source.RowTop
    };

    /// <summary>
    /// An empty line takes its metrics from a two-letter sample in the marker or default style.
    /// Otherwise height is the highest baseline plus the deepest descent. Example: baseline 18 with
    /// height 24 and baseline 9 with height 12 give 18 + max(6, 3) = 24.
    /// </summary>
    private (double Height, double Baseline) MetricsFor(List<GlyphItem> glyphs, ParagraphSpec paragraph)
    {
        if (glyphs.Count == 0) { var sample = MakeFormatted("Ag", paragraph.MarkerStyle ?? DefaultStyle()); return (sample.Height, sample.Baseline); }
        var baseline = glyphs.Max(g => g.Baseline);
        var descent = glyphs.Max(g => Math.Max(0, g.Height - g.Baseline));
        return (Math.Max(1, baseline + descent), baseline);
    }

    /// <summary>
    /// Splits glyphs into alternating runs of whitespace and non-whitespace, with each hard break
    /// as its own token. Example: "ab  c", break, "d" gives [ab], [two spaces], [c], [break], [d].
    /// </summary>
    private static List<List<GlyphItem>> Tokenize(List<GlyphItem> glyphs)
    {
        var result = new List<List<GlyphItem>>();
        List<GlyphItem>? current = null; bool? kind = null;
        foreach (var glyph in glyphs)
        {
            if (glyph.HardBreak) { if (current?.Count > 0) result.Add(current); current = null; kind = null; result.Add([glyph]); continue; }
            if (current is not null && kind == glyph.IsWhitespace) { current.Add(glyph); continue; }
            if (current?.Count > 0) result.Add(current); current = []; kind = glyph.IsWhitespace; current.Add(glyph);
        }
        if (current?.Count > 0) result.Add(current);
        return result;
    }

    /// <summary>
    /// Always returns a new list, so callers may change the result without affecting the source
    /// list. Hard breaks are never trimmed.
    /// </summary>
    private static List<GlyphItem> TrimTrailingWhitespace(List<GlyphItem> glyphs)
    {
        var last = glyphs.Count; while (last > 0 && glyphs[last - 1].IsWhitespace && !glyphs[last - 1].HardBreak) last--;
        return last == glyphs.Count ? [.. glyphs] : [.. glyphs.Take(last)];
    }

    /// <summary>
    /// Memo of kerned widths keyed by the first glyph, last glyph and count. A hit also needs the
    /// exact glyph sequence to match, compared by reference. When it reaches 4096 entries it is
    /// cleared entirely.
    /// </summary>
    private readonly Dictionary<(GlyphItem Start,GlyphItem End,int Count),(GlyphItem[] Glyphs,double Width)> _sourceWidthCache = new();

    /// <summary>
    /// Kerned glyph lists are measured by indexed formatting. Otherwise width is the sum of glyph
    /// widths plus tracking between glyphs, none after the last. Example: widths 10, 8 and 12 with
    /// tracking 1 give 32. Negative tracking can push the sum below zero, so it is clamped.
    /// </summary>
    private double WidthOf(IReadOnlyList<GlyphItem> glyphs)
    {
        if (glyphs.Count == 0) return 0;
        if (glyphs.Any(g => g.Style.SourceKerning is not null))
        {
            var key = (glyphs[0], glyphs[^1], glyphs.Count);
            if (_sourceWidthCache.TryGetValue(key, out var cached) && cached.Glyphs.SequenceEqual(glyphs))
                return cached.Width;
            var width = FormatIndexed(glyphs,
                new ParagraphSpec { Paragraph = null, Glyphs = [.. glyphs] }, measureOnly: true).Width;
            if (_sourceWidthCache.Count >= 4096) _sourceWidthCache.Clear();
            _sourceWidthCache[key] = (glyphs.ToArray(), width);
            return width;
        }
        var result = glyphs.Sum(g => g.Width);
        for (var i = 0; i < glyphs.Count - 1; i++) result += glyphs[i].Style.Tracking;
        return Math.Max(0, result);
    }
    internal static bool SupportsPlainText(string? text)
    {
        var lineLength = 0;
        return SupportsPlainText(text, ref lineLength);
    }

    /// <summary>
    /// Rejects tabs, vertical tabs, form feeds and Unicode line separators, and any line longer
    /// than 9,600 characters. lineLength is passed by ref and resets only at CR or LF, so a line
    /// split across several runs is counted as a whole.
    /// </summary>
    private static bool SupportsPlainText(string? text, ref int lineLength)
    {
        var value = text ?? string.Empty;
        for (var i = 0; i < value.Length; i++)
        {
            var character = value[i];
            if (character is '\t' or '\v' or '\f' or '\u0085' or '\u2028' or '\u2029')
                return false;
            if (character is '\r' or '\n') { lineLength = 0; continue; }
            if (++lineLength > IndexedTrackedTextLine.MaximumSourceLength)
                return false;
        }
        return true;
    }

    /// <summary>
    /// One visited counter is shared by the whole walk, capping it at a million elements. Nesting
    /// is capped at 128 levels.
    /// </summary>
    internal static bool SupportsDocument(FlowDocument document)
    {
        var visited = 0;
        return SupportsBlocks(document.Blocks, 0, ref visited);
    }

    /// <summary>
    /// Rejects inlines with non-baseline alignment, a background, font variants, or a local flow
    /// direction different from the parent's. Runs with acceptable text and line breaks pass, and
    /// spans are checked recursively. Any other inline makes the document unsupported.
    /// </summary>
    private static bool SupportsInlines(InlineCollection inlines, int depth, ref int lineLength, ref int visited)
    {
        if (depth > 128) return false;
        foreach (var inline in inlines)
        {
            if (++visited > 1_000_000
                || inline.BaselineAlignment != BaselineAlignment.Baseline || inline.Background is not null
                || Typography.GetVariants(inline) != FontVariants.Normal)
                return false;
            if (inline.ReadLocalValue(Inline.FlowDirectionProperty) is FlowDirection direction
                && inline.Parent is FrameworkContentElement { } parent
                && parent.GetValue(Inline.FlowDirectionProperty) is FlowDirection parentDirection
                && direction != parentDirection)
                return false;
            // A run whose text fails the plain-text test falls through to the span check below and
            // is rejected there.
            if (inline is Run run && SupportsPlainText(run.Text, ref lineLength)) continue;
            if (inline is LineBreak) { lineLength = 0; continue; }
            if (inline is not Span span || !SupportsInlines(span.Inlines, depth + 1, ref lineLength, ref visited))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts paragraphs without padding, border or background; right-to-left paragraphs are
    /// accepted only outside lists. Lists are accepted if not right-to-left and every item's blocks
    /// pass. Sections are accepted only with zero margin, padding and border and no background. Any
    /// other block, or a list that fails, reaches the final check and returns false.
    /// </summary>
    private static bool SupportsBlocks(BlockCollection blocks, int depth, ref int visited, bool inList = false)
    {
        if (depth > 128) return false;
        foreach (var block in blocks)
        {
            if (++visited > 1_000_000) return false;
            if (block is Paragraph { FlowDirection: var outerDirection } paragraph
                && (!inList || outerDirection != FlowDirection.RightToLeft)
                && paragraph.Padding == new Thickness() && paragraph.BorderThickness == new Thickness()
                && paragraph.Background is null)
            {
                // Line length starts at zero for each paragraph; it only carries across runs
                // within the same paragraph.
                var lineLength = 0;
                if (SupportsInlines(paragraph.Inlines, depth + 1, ref lineLength, ref visited))
                    continue;
                return false;
            }
            if (block is List { FlowDirection: var listDirection } list
                && listDirection != FlowDirection.RightToLeft)
            {
                var itemsSupported = true;
                foreach (var item in list.ListItems)
                {
                    if (!SupportsBlocks(item.Blocks, depth + 1, ref visited, inList: true))
                    {
                        itemsSupported = false;
                        break;
                    }
                }
                if (itemsSupported)
                    continue;
            }
            if (block is not Section { Margin.Left: 0, Margin.Right: 0, Margin.Top: 0, Margin.Bottom: 0,
                    Padding.Left: 0, Padding.Right: 0, Padding.Top: 0, Padding.Bottom: 0,
                    BorderThickness.Left: 0, BorderThickness.Right: 0, BorderThickness.Top: 0,
                    BorderThickness.Bottom: 0, Background: null } section
                || !SupportsBlocks(section.Blocks, depth + 1, ref visited, inList))
                return false;
        }
        return true;
    }

    private List<ParagraphSpec> BuildParagraphs()
    {
        var document = _documentProvider();
        // With no document, the model's plain text becomes one paragraph whose glyphs have no
        // TextPointers. Layout and painting still work, but positions cannot be mapped back.
        if (document is null) return [CreateFallbackParagraph(_model.Text ?? string.Empty)];
        var output = new List<ParagraphSpec>();
        foreach (var block in document.Blocks) AppendBlock(output, block, 0, null);
        return output;
    }

    /// <summary>
    /// Flattens blocks into paragraphs. Sections pass the pending marker to their first child only.
    /// Lists raise the depth by one and number items from StartIndex, never below 1. Block types
    /// other than paragraph, section and list add nothing.
    /// </summary>
    private void AppendBlock(List<ParagraphSpec> output, Block block, int depth, string? marker)
    {
        if (block is Paragraph paragraph)
        {
            var glyphs = GlyphsFromInlines(paragraph.Inlines);
            // The marker uses the style of the paragraph's first real glyph, so it matches the
            // start of the text. Paragraphs with only breaks or no text fall back to the paragraph
            // element's own style.
            var style = glyphs.FirstOrDefault(g => !g.HardBreak)?.Style ?? StyleFromElement(paragraph);
            ShapeAdvances(glyphs);
            output.Add(new ParagraphSpec { Paragraph = paragraph, Glyphs = glyphs, Marker = marker, MarkerStyle = style, ListDepth = depth });
            return;
        }
        if (block is Section section)
        {
            var first = true;
            foreach (var child in section.Blocks) { AppendBlock(output, child, depth, first ? marker : null); first = false; }
            return;
        }
        if (block is not List list) return;
        // Number goes up once per list item whatever its number of blocks, so numbering follows
        // items rather than paragraphs.
        var number = Math.Max(1, list.StartIndex);
        foreach (var item in list.ListItems)
        {
            var itemFirst = true;
            foreach (var child in item.Blocks)
            {
                // Children of one ListItem describe a single marker.
                var itemMarker = itemFirst ? MarkerFor(list.MarkerStyle, number) : null;
                AppendBlock(output, child, depth + 1, itemMarker);
                itemFirst = false;
            }
            number++;
        }
    }

    private ParagraphSpec CreateFallbackParagraph(string text)
    {
        var style = DefaultStyle();
        var glyphs = new List<GlyphItem>();
        AppendTextGlyphs(glyphs, text, style);
        ShapeAdvances(glyphs);
        return new ParagraphSpec { Paragraph = null, Glyphs = glyphs, Marker = null, MarkerStyle = style, ListDepth = 0 };
    }

    /// <summary>
    /// Runs give one glyph per grapheme in the run's style, line breaks give hard-break glyphs, and
    /// spans are flattened recursively. Other inline types add no glyphs.
    /// </summary>
    private List<GlyphItem> GlyphsFromInlines(InlineCollection inlines)
    {
        var glyphs = new List<GlyphItem>();
        foreach (var inline in inlines)
            if (inline is Run run) AppendTextGlyphs(glyphs, run.Text ?? string.Empty, StyleFromElement(run), run);
            else if (inline is LineBreak br) glyphs.Add(HardBreakGlyph(br.ElementStart, br.ElementEnd));
            else if (inline is Span span) glyphs.AddRange(GlyphsFromInlines(span.Inlines));
        return glyphs;
    }

    private void AppendTextGlyphs(List<GlyphItem> output, string text, GlyphStyle style, Run? source = null)
    {
        // Text elements keep grapheme clusters such as combining sequences together, so wrapping
        // and caret stops never split them.
        var enumerator = StringInfo.GetTextElementEnumerator(text ?? string.Empty);
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            // Within a run, each character is one TextPointer offset from ContentStart, so the
            // element index converts directly to start and end pointers.
            var start = source?.ContentStart.GetPositionAtOffset(enumerator.ElementIndex);
            var end = source?.ContentStart.GetPositionAtOffset(enumerator.ElementIndex + element.Length);
            // CR, LF and CRLF inside a run become hard breaks just like a LineBreak element.
            if (element is "\n" or "\r" or "\r\n") output.Add(HardBreakGlyph(start, end));
            else
            {
                // A tab is drawn as four spaces, but its pointers still span the single tab
                // character, so it remains one caret step.
                if (element == "\t") element = "    ";
                var formatted = MakeFormatted(element, style);
                output.Add(new GlyphItem { Text = element, Style = style, Formatted = formatted, IsWhitespace = string.IsNullOrWhiteSpace(element), HardBreak = false, Start = start, End = end });
            }
        }
    }

    /// <summary>
    /// Measured as a space in the default style. IsWhitespace is false, so trimming and
    /// justification never treat the break as a space.
    /// </summary>
    private GlyphItem HardBreakGlyph(TextPointer? start = null, TextPointer? end = null)
    {
        var style = DefaultStyle();
        return new GlyphItem { Text = "\n", Style = style, Formatted = MakeFormatted(" ", style), IsWhitespace = false, HardBreak = true, Start = start, End = end };
    }

    /// <summary>
    /// Each property falls back to the model: brush to the model colour, family to the model font,
    /// size to the model's point size clamped to 3–400. Decorations are read only from inlines.
    /// Tracking uses the element's stored value, or else the model's letter spacing in points,
    /// converted to dips.
    /// </summary>
    private GlyphStyle StyleFromElement(TextElement element)
    {
        var brush = element.Foreground ?? Units.BrushFromHex(_model.TextColor, Brushes.Black);
        var decorations = (element as Inline)?.TextDecorations;
        var underline = decorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true;
        var strikethrough = decorations?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true;
        var family = element.FontFamily ?? new FontFamily(_model.FontFamily);
        var size = double.IsFinite(element.FontSize) && element.FontSize > 0 ? element.FontSize : Units.PtToDip(Math.Clamp(_model.FontSizePt, 3, 400));
        return new(family, size, element.FontWeight, element.FontStyle, element.FontStretch, brush, underline, strikethrough,
            Units.PtToDip(RichTextTracking.Read(element) ?? _model.LetterSpacingPt), CultureFromElement(element), element.GetValue(Inline.FlowDirectionProperty) is FlowDirection direction ? direction : FlowDirection.LeftToRight, SourceKerningStorage.Read(element));
    }

    private GlyphStyle DefaultStyle()
    {
        // Falls back to "Segoe UI" when the model names no family. Letter spacing goes through
        // TrackingDip, which clamps it to between -5 and 20 points.
        var family = new FontFamily(string.IsNullOrWhiteSpace(_model.FontFamily) ? "Segoe UI" : _model.FontFamily);
        return new(family, Units.PtToDip(Math.Clamp(_model.FontSizePt, 3, 400)), _model.Bold ? FontWeights.Bold : FontWeights.Normal,
            _model.Italic ? FontStyles.Italic : FontStyles.Normal, FontStretches.Normal, Units.BrushFromHex(_model.TextColor, Brushes.Black), _model.Underline, _model.Strikethrough, TrackingDip());
    }

    /// <summary>
    /// Draws text with extra advance after each text element for tracking, plus the justification
    /// extra after whitespace elements. It lays the text out normally, then rebuilds each glyph run
    /// with widened advances. When there is neither tracking nor justification, it draws the
    /// formatted text directly.
    /// </summary>
    private void DrawShapedText(DrawingContext dc, string text, GlyphStyle style, Point origin, double justification, bool trailingTracking)
    {
        var formatted = MakeFormatted(text, style);
        if (Math.Abs(style.Tracking) < .0001 && justification == 0) { dc.DrawText(formatted, origin); return; }
        var visual = new DrawingVisual();
        using (var dc2 = visual.RenderOpen()) dc2.DrawText(formatted, new Point(0, 0));
        var runs = new List<GlyphRunDrawing>();
        void Collect(Drawing drawing)
        {
            if (drawing is GlyphRunDrawing run) runs.Add(run);
            else if (drawing is DrawingGroup group) foreach (var child in group.Children) Collect(child);
        }
        Collect(visual.Drawing);
        if (runs.Count == 0) { dc.DrawText(formatted, origin); return; }
        var runNumber = 0;
        var precedingExtra = 0.0;
        // Rebuilds the drawing tree recursively, keeping group transforms, clips and opacity. Each
        // glyph run is rebuilt with its advances widened, and everything that is not a glyph run
        // is returned unchanged.
        Drawing Rebuild(Drawing drawing)
        {
            if (drawing is DrawingGroup group)
            {
                var rebuilt = new DrawingGroup { Transform = group.Transform, ClipGeometry = group.ClipGeometry, Opacity = group.Opacity };
                foreach (var child in group.Children) rebuilt.Children.Add(Rebuild(child));
                return rebuilt;
            }
            if (drawing is not GlyphRunDrawing { GlyphRun: { } source } runDrawing) return drawing;
            var sourceNumber = runNumber++;
            var advances = source.AdvanceWidths.ToArray();
            var extra = new double[advances.Length];
            var characters = source.Characters == null ? string.Empty : new string(source.Characters.ToArray());
            var combining = StringInfo.ParseCombiningCharacters(characters);
            // Distinct, sorted cluster-map values are the first glyph index of each cluster.
            // Without a cluster map, each character is treated as its own one-glyph cluster.
            var clusterStarts = source.ClusterMap == null
                ? Enumerable.Range(0, advances.Length).ToArray()
                : source.ClusterMap.Select(x => (int)x).Distinct().OrderBy(x => x).ToArray();
            for (var i = 0; i < combining.Length; i++)
            {
                var start = combining[i];
                var cluster = source.ClusterMap is { Count: > 0 } ? source.ClusterMap[start] : Math.Min(start, advances.Length - 1);
                // The extra goes on the last glyph of the element's cluster. Example: cluster map
                // 0, 0, 1, 3 gives starts 0, 1, 3; an element at character 2 maps to glyph 1, the
                // next start is 3, so glyph 2 gets the extra.
                var clusterIndex = clusterStarts.FirstOrDefault(x => x > cluster, advances.Length) - 1;
                clusterIndex = Math.Clamp(clusterIndex, 0, advances.Length - 1);
                // Tracking is skipped only on the final element of the final run when no further
                // run follows on the line, so lines carry no trailing tracking.
                if (!(sourceNumber == runs.Count - 1 && i == combining.Length - 1 && !trailingTracking))
                    extra[clusterIndex] += style.Tracking;
                var next = i + 1 < combining.Length ? combining[i + 1] : characters.Length;
                if (string.IsNullOrWhiteSpace(characters.Substring(start, next - start)))
                    extra[clusterIndex] += justification;
            }
            // Advances are clamped at zero, so strong negative tracking cannot reverse glyph
            // order.
            for (var i = 0; i < advances.Length; i++) advances[i] = Math.Max(0, advances[i] + extra[i]);
            var delta = advances.Sum() - source.AdvanceWidths.Sum();
            var baseline = source.BaselineOrigin;
            // Later runs move right by the growth of earlier runs. A run with an odd bidi level
            // also moves its own origin right by its growth, because it is laid out leftward from
            // that origin, so its left edge stays where it was.
            baseline.X += precedingExtra + ((source.BidiLevel & 1) != 0 ? delta : 0);
            precedingExtra += delta;
            var measured = new GlyphRun(source.GlyphTypeface, source.BidiLevel, source.IsSideways,
                source.FontRenderingEmSize, source.PixelsPerDip, source.GlyphIndices, baseline, advances,
                source.GlyphOffsets, source.Characters, source.DeviceFontName, source.ClusterMap,
                source.CaretStops, source.Language);
            return new GlyphRunDrawing(runDrawing.ForegroundBrush, measured);
        }
        dc.PushTransform(new TranslateTransform(origin.X, origin.Y));
        try { dc.DrawDrawing(Rebuild(visual.Drawing)); }
        finally { dc.Pop(); }
    }

    /// <summary>
    /// Gives each glyph the extra width it adds to its run, measured as cumulative prefixes.
    /// Kerning and shaping between neighbours therefore show in per-glyph widths. Example: if the
    /// first glyph measures 10 alone and the first two together measure 18.5, the second gets 8.5.
    /// </summary>
    private void ShapeAdvances(List<GlyphItem> glyphs)
    {
        var start = 0;
        while (start < glyphs.Count)
        {
            if (glyphs[start].HardBreak)
            {
                start++;
                continue;
            }
            var end = start + 1;
            // Runs stop at hard breaks and style changes, and at 256 glyphs, which limits the cost
            // of measuring longer and longer prefixes.
            while (end < glyphs.Count && end - start < 256
                && !glyphs[end].HardBreak && glyphs[end].Style == glyphs[start].Style)
                end++;
            // Glyphs with source kerning keep their unshaped widths here; WidthOf measures them
            // through indexed formatting instead.
            if (glyphs[start].Style.SourceKerning is not null)
            {
                start = end;
                continue;
            }
            var text = string.Empty;
            var prefix = 0.0;
            for (var index = start; index < end; index++)
            {
                text += glyphs[index].Text;
                var width = MakeFormatted(text, glyphs[start].Style).WidthIncludingTrailingWhitespace;
                glyphs[index].ShapedWidth = Math.Max(0, width - prefix);
                prefix = width;
            }
            start = end;
        }
    }

    private FormattedText MakeFormatted(string text, GlyphStyle style)
    {
        // Uses a DPI scale of 1 when GetDpi throws. Font size is never below 1 dip.
        double pixelsPerDip = 1; try { pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { }
        return new(text, style.Culture ?? CultureInfo.CurrentUICulture, style.Direction, new Typeface(style.Family, style.Style, style.Weight, style.Stretch), Math.Max(1, style.Size), style.Brush, pixelsPerDip);
    }

    private static CultureInfo CultureFromElement(TextElement element)
    {
        // Some languages have no specific culture; in that case the current UI culture is used.
        try { return element.Language.GetSpecificCulture(); }
        catch (InvalidOperationException) { return CultureInfo.CurrentUICulture; }
    }

    private static bool NeedsIndexedLine(ParagraphSpec paragraph,
        IReadOnlyList<GlyphItem> glyphs)
    {
        // Source kerning or a right-to-left paragraph always uses indexed formatting. Otherwise a
        // line needs it when it has a character from U+0590 to U+08FF, or from the Hebrew
        // presentation forms through Arabic presentation forms B.
        if (glyphs.Any(g => g.Style.SourceKerning is not null)
            || paragraph.Paragraph?.FlowDirection == FlowDirection.RightToLeft)
            return true;
        // Test codepoints directly instead of running the shaper merely to
        // decide whether this run needs the indexed path.
        return glyphs.Any(g => g.Text.Any(c => c is >= '\u0590' and <= '\u08FF'
            or >= '\uFB1D' and <= '\uFEFC'));
    }

    private IndexedTrackedTextLine FormatIndexed(
        IReadOnlyList<GlyphItem> glyphs, ParagraphSpec paragraph,
        double lineHeight = 0, double justification = 0, bool measureOnly = false)
    {
        // Builds one style range per glyph, with offsets into the line's joined text, so each
        // range's start and length index the same string that caret stops count through.
        var text = string.Concat(glyphs.Select(g => g.Text));
        var ranges = new List<IndexedTextStyleRange>();
        var offset = 0;
        foreach (var glyph in glyphs)
        {
            var style = glyph.Style;
            ranges.Add(new(offset, glyph.Text.Length,
                new Typeface(style.Family, style.Style, style.Weight, style.Stretch),
                style.Size, style.Brush,
                style.Culture ?? CultureInfo.CurrentUICulture, style.Tracking,
                style.Underline, style.Strikethrough, BaselineAlignment.Baseline,
                style.SourceKerning));
            offset += glyph.Text.Length;
        }
        // An empty line still gets one zero-length range in the marker or default style, so the
        // formatter has font metrics for its height and baseline.
        if (ranges.Count == 0)
        {
            var style = paragraph.MarkerStyle ?? DefaultStyle();
            ranges.Add(new(0, 0,
                new Typeface(style.Family, style.Style, style.Weight, style.Stretch),
                style.Size, style.Brush,
                style.Culture ?? CultureInfo.CurrentUICulture,
                style.Tracking, false, false, BaselineAlignment.Baseline,
                style.SourceKerning));
        }
        // Same DPI fallback as MakeFormatted, so indexed and plain measurements use the same
        // scale.
        double pixelsPerDip = 1;
        try { pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { }
        return IndexedTrackedTextLine.Create(text, ranges,
            paragraph.Paragraph?.FlowDirection ?? FlowDirection.LeftToRight, pixelsPerDip, lineHeight,
            justification, paragraph.Paragraph is { } sourceNaturalBox
                && RichTextParagraphMetricStorage.UsesSourceNaturalLineBox(sourceNaturalBox),
            Publisher90DegreeTextOrigin.IsEligible(_model, paragraph.Paragraph, ranges, lineHeight),
            measureOnly);
    }

    private double TrackingDip() => Units.PtToDip(Math.Clamp(_model.LetterSpacingPt, -5, 20));
    /// <summary>
    /// NaN, infinite and negative margins become zero.
    /// </summary>
    private static double ResolveParagraphMargin(double value) =>
        double.IsFinite(value) ? Math.Max(0, value) : 0;
    /// <summary>
    /// Adds 18 dip per list level to the paragraph's left margin. Example: margin 10 at depth 2
    /// gives 46.
    /// </summary>
    private double ParagraphLeft(ParagraphSpec paragraph)
    {
        var margin = ResolveParagraphMargin(paragraph.Paragraph?.Margin.Left ?? 0);
        var listIndent = paragraph.ListDepth <= 0 ? 0 : paragraph.ListDepth * 18.0;
        return margin + listIndent;
    }
    private static bool IsRtl(ParagraphSpec paragraph)
        => paragraph.Paragraph?.FlowDirection == FlowDirection.RightToLeft;
    /// <summary>
    /// Non-finite indents count as zero. Negative finite indents are kept, so a first line can
    /// start left of the others.
    /// </summary>
    private static double FirstLineIndent(ParagraphSpec paragraph)
        => paragraph.Paragraph is { } p && double.IsFinite(p.TextIndent) ? p.TextIndent : 0;
    /// <summary>
    /// A paragraph with a marker reserves 24 dip for it, whatever the marker's measured width.
    /// </summary>
    private static double MarkerArea(ParagraphSpec paragraph) => string.IsNullOrEmpty(paragraph.Marker) ? 0 : 24;
    /// <summary>
    /// Text margins from the model, in millimetres with negatives clamped to zero, plus the padding
    /// reported for the model's text layout origin.
    /// </summary>
    private Thickness PaddingFromModel()
    {
        var originPadding = TextLayoutOriginStorage.PagePadding(_model);
        return new(Units.MmToDip(Math.Max(0, _model.TextMarginLeftMm)) + originPadding.Left,
            Units.MmToDip(Math.Max(0, _model.TextMarginTopMm)) + originPadding.Top,
            Units.MmToDip(Math.Max(0, _model.TextMarginRightMm)) + originPadding.Right,
            Units.MmToDip(Math.Max(0, _model.TextMarginBottomMm)) + originPadding.Bottom);
    }
    /// <summary>
    /// Null or unrecognised values map to Center, not Left.
    /// </summary>
    private static TextAlignment ParseTextAlignment(string? value) => value?.ToLowerInvariant() switch { "left" => TextAlignment.Left, "right" => TextAlignment.Right, "justify" => TextAlignment.Justify, _ => TextAlignment.Center };
    /// <summary>
    /// Unrecognised marker styles fall back to a bullet, and non-numbered styles ignore the number.
    /// </summary>
    private static string MarkerFor(TextMarkerStyle style, int number) => style switch
    {
        TextMarkerStyle.Disc => "•",
        TextMarkerStyle.Circle => "○",
        TextMarkerStyle.Square => "▪",
        TextMarkerStyle.Box => "□",
        TextMarkerStyle.Decimal => $"{number}.",
        TextMarkerStyle.LowerLatin => $"{Latin(number, false)}.",
        TextMarkerStyle.UpperLatin => $"{Latin(number, true)}.",
        TextMarkerStyle.LowerRoman => $"{Roman(number).ToLowerInvariant()}.",
        TextMarkerStyle.UpperRoman => $"{Roman(number)}.",
        _ => "•",
    };
    /// <summary>
    /// Bijective base 26: decrementing before each digit makes 26 give "z" and 27 give "aa". Trace
    /// for 27: 26 gives 'a', 26/26 = 1, then 0 gives 'a', so "aa". Values below 1 are treated as 1.
    /// </summary>
    private static string Latin(int value, bool upper)
    {
        value = Math.Max(1, value);
        var result = string.Empty;
        for (; value > 0; value /= 26) { value--; var c = (char)('a' + value % 26); result = c + result; }
        return upper ? result.ToUpperInvariant() : result;
    }
    /// <summary>
    /// Greedy subtraction from the largest value, with the subtractive pairs listed in the table.
    /// Example: 1994 gives M, CM, XC, IV. Input is clamped to 1–3999.
    /// </summary>
    private static string Roman(int value)
    {
        value = Math.Clamp(value, 1, 3999);
        var parts = new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") };
        var output = new StringBuilder();
        foreach (var (part, text) in parts) while (value >= part) { output.Append(text); value -= part; }
        return output.ToString();
    }

    /// <summary>
    /// Value equality of this record decides which glyphs share a run when drawing, shaping and
    /// computing caret stops.
    /// </summary>
    private sealed record GlyphStyle(FontFamily Family, double Size, FontWeight Weight, FontStyle Style, FontStretch Stretch, Brush Brush,
        bool Underline, bool Strikethrough, double Tracking, CultureInfo? Culture = null, FlowDirection Direction = FlowDirection.LeftToRight,
        SourceKerningModel? SourceKerning = null);
    /// <summary>
    /// One grapheme, or a single hard break, with its style, formatted measurement and optional
    /// document pointers. Width uses the shaped width when ShapeAdvances has set one.
    /// </summary>
    private sealed class GlyphItem
    {
        public required string Text { get; init; }
        public required GlyphStyle Style { get; init; }
        public required FormattedText Formatted { get; init; }
        public bool IsWhitespace { get; init; }
        public bool HardBreak { get; init; }
        public TextPointer? Start { get; init; }
        public TextPointer? End { get; init; }
        /// <summary>
        /// Set by ShapeAdvances. It stays null for hard breaks and source-kerned runs, which then
        /// use their standalone formatted width.
        /// </summary>
        public double? ShapedWidth { get; set; }
        public double Width => ShapedWidth ?? Formatted.WidthIncludingTrailingWhitespace;
        public double Height => Formatted.Height;
        public double Baseline => Formatted.Baseline;
    }
    /// <summary>
    /// A flattened paragraph: the source Paragraph (null for fallback text), its glyphs, its marker
    /// text and style, and its list depth for indentation.
    /// </summary>
    private sealed class ParagraphSpec
    {
        public required Paragraph? Paragraph { get; init; }
        public required List<GlyphItem> Glyphs { get; init; }
        public string? Marker { get; init; }
        public GlyphStyle? MarkerStyle { get; init; }
        public int ListDepth { get; init; }
    }
    /// <summary>
    /// One laid-out line. Height is the line box, NaturalHeight the measured text height, and
    /// Advance the distance to the next row. LeftOffset and RowTop are set only by obstacle
    /// wrapping, and CaretStops is filled by StopsFor.
    /// </summary>
    private sealed class LineLayout
    {
        public required List<GlyphItem> Glyphs { get; init; }
        public required ParagraphSpec Paragraph { get; init; }
        public required bool IsLastInParagraph { get; init; }
        public double Width { get; init; }
        public double NaturalHeight { get; init; }
        public double Baseline { get; init; }
        public double Height { get; set; }
        public double Advance { get; set; }
        public bool UsesSourceLineBox { get; init; }
        public IndexedTrackedTextLine? Indexed { get; init; }
        public List<CaretStop>? CaretStops { get; set; }
        public double AvailableWidth { get; init; }
        public bool FirstLine { get; init; }
        public double LeftOffset { get; set; }
        public double? RowTop { get; set; }
        public TextPointer? CaretStart { get; init; }
        public TextPointer? CaretEnd { get; init; }
    }
    /// <summary>
    /// A caret position with its X offset from the line's text origin; IsStart tells a glyph's
    /// start from its end at the same position.
    /// </summary>
    private sealed record CaretStop(TextPointer Position, double X, bool IsStart);
    /// <summary>
    /// Result of one layout pass. TopByLine gives each line's top relative to the content origin,
    /// before padding, alignment or scroll are applied.
    /// </summary>
    private sealed class DocumentLayout
    {
        public required List<LineLayout> Lines { get; init; }
        public required Dictionary<LineLayout, double> TopByLine { get; init; }
        public required Dictionary<ParagraphSpec, (double Top, double Bottom)> ParagraphMargins { get; init; }
        public double ContentHeight { get; init; }
    }
}
