/*
 * Computes where a text object's lines may run around other objects. Normalize repairs wrap
 * settings, and Obstacles turns each other wrapping object or group into a gap-padded,
 * axis-aligned rectangle in the text's own unrotated space. It does this by chaining each object's
 * ObjectTransform with the inverse of the text's transform. Segments and NextClearTop only read
 * that obstacle list for one line band at a time, so Obstacles must run first and again whenever
 * objects move.
 */
using System.Windows;
using System.Windows.Media;

namespace CaldeVio;

/// <summary>Pure text-flow geometry. No UI state: safe for renderer, hit testing and export.</summary>
internal static class TextWrapGeometry
{
    internal static void Normalize(DesignObjectModel item)
    {
        TextLayoutOriginStorage.Normalize(item);
        SourceKerningStorage.Normalize(item);
        // Enum.IsDefined catches integers cast into the enum that match no member, such as values
        // read from a file.
        if (!Enum.IsDefined(item.TextWrapMode)) item.TextWrapMode = TextWrapMode.None;
        if (!Enum.IsDefined(item.TextWrapSide)) item.TextWrapSide = TextWrapSide.Both;
        item.TextWrapGapLeftMm = Gap(item.TextWrapGapLeftMm);
        item.TextWrapGapTopMm = Gap(item.TextWrapGapTopMm);
        item.TextWrapGapRightMm = Gap(item.TextWrapGapRightMm);
        item.TextWrapGapBottomMm = Gap(item.TextWrapGapBottomMm);
    }

    /// <summary>
    /// A NaN or infinite gap becomes 2 mm; finite gaps are clamped, so -5 gives 0 and 250 gives
    /// 100.
    /// </summary>
    private static double Gap(double value) => !double.IsFinite(value) ? 2d : Math.Clamp(value, 0d, 100d);

    internal static List<Obstacle> Obstacles(DesignObjectModel text, IReadOnlyList<DesignObjectModel>? items)
    {
        List<Obstacle> result = [];
        if (items is null || text.Type != DesignObjectType.Text) return result;
        Matrix toTextLocal = ObjectTransform(text);
        // Without an inverse there is no text-local space to map into, so no obstacles are
        // reported.
        if (!toTextLocal.HasInverse) return result;
        toTextLocal.Invert();
        HashSet<string> processedGroups = new(StringComparer.Ordinal);
        foreach (DesignObjectModel item in items)
        {
            if (item.Id == text.Id || !item.Visible || item.TextWrapMode == TextWrapMode.None) continue;
            // Objects grouped with the text never push the text away.
            if (!string.IsNullOrWhiteSpace(item.GroupId) && item.GroupId == text.GroupId) continue;
            IReadOnlyList<DesignObjectModel> members = [item];
            if (!string.IsNullOrWhiteSpace(item.GroupId))
            {
                // A group is handled once, at its first wrapping member met; later members of that
                // group are skipped.
                if (!processedGroups.Add(item.GroupId)) continue;
                // Members are taken regardless of their own wrap mode, and the whole group uses
                // the mode, side and gaps of item.
                members = items.Where(x => x.Visible && x.GroupId == item.GroupId && x.Id != text.Id).ToArray();
            }
            Rect local = Rect.Empty;
            foreach (DesignObjectModel member in members)
            {
                double width = Units.MmToDip(Math.Max(0d, member.WidthMm));
                double height = Units.MmToDip(Math.Max(0d, member.HeightMm));
                Rect paint = LocalPaintBounds(member, width, height);
                // The paint box is grown by item's four gaps before it is transformed.
                Rect expanded = new(paint.Left - Units.MmToDip(Gap(item.TextWrapGapLeftMm)),
                    paint.Top - Units.MmToDip(Gap(item.TextWrapGapTopMm)),
                    paint.Width + Units.MmToDip(Gap(item.TextWrapGapLeftMm) + Gap(item.TextWrapGapRightMm)),
                    paint.Height + Units.MmToDip(Gap(item.TextWrapGapTopMm) + Gap(item.TextWrapGapBottomMm)));
                Matrix objectToText = ObjectTransform(member);
                objectToText.Append(toTextLocal);
                Point[] corners =
                [
                    expanded.TopLeft, expanded.TopRight, expanded.BottomRight, expanded.BottomLeft
                ];
                // All four corners are transformed because rotation moves them. A 10×10 square
                // turned 45° yields a box about 14.14 wide.
                objectToText.Transform(corners);
                foreach (Point point in corners)
                {
                    // Non-finite corners are left out of the union rather than spoiling it.
                    if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) continue;
                    if (local.IsEmpty) local = new Rect(point, point);
                    else local.Union(point);
                }
            }
            // Zero-area results are dropped so they never split a line.
            if (!local.IsEmpty && local.Width > 0 && local.Height > 0)
                result.Add(new Obstacle(local, item.TextWrapMode, item.TextWrapSide));
        }
        return result;
    }

    /// <summary>Use the exact Shape.Geometry.RenderBounds used by FrameEdgeVectorPresenter, not the authored box.</summary>
    private static Rect LocalPaintBounds(DesignObjectModel item, double width, double height)
    {
        // The authored width and height box is used whenever the vector geometry is absent,
        // unusable or throws.
        Rect fallback = new(0d, 0d, width, height);
        if (item.Type != DesignObjectType.Rectangle ||
            item.VectorFrameMetadata is null || string.IsNullOrWhiteSpace(item.VectorPathData)) return fallback;
        try
        {
            GeometryDrawing drawing = FrameEdgeVectorPresenter.CreateDrawing(item);
            Rect bounds = drawing.Geometry.GetRenderBounds(drawing.Pen);
            return !bounds.IsEmpty && double.IsFinite(bounds.X) && double.IsFinite(bounds.Y)
                && double.IsFinite(bounds.Width) && double.IsFinite(bounds.Height) ? bounds : fallback;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException) { return fallback; }
    }

    internal static Matrix ObjectTransform(DesignObjectModel item)
    {
        double w = Units.MmToDip(Math.Max(0d, item.WidthMm));
        double h = Units.MmToDip(Math.Max(0d, item.HeightMm));
        Matrix matrix = Matrix.Identity;
        // Each call appends to the matrix, so a point is first flipped about the centre, then
        // rotated about the centre, then moved to its page position. With w = 100, a horizontal
        // flip sends (0,0) to (100,0).
        matrix.ScaleAt(item.FlipHorizontal ? -1 : 1, item.FlipVertical ? -1 : 1, w / 2d, h / 2d);
        matrix.RotateAt(double.IsFinite(item.Rotation) ? item.Rotation : 0d, w / 2d, h / 2d);
        matrix.Translate(Units.MmToDip(item.Xmm), Units.MmToDip(item.Ymm));
        return matrix;
    }

    internal static List<Segment> Segments(IReadOnlyList<Obstacle> obstacles, double left, double right, double top, double height)
    {
        // The free list starts as the full line span, and each overlapping obstacle cuts pieces
        // out of it.
        List<Segment> free = [new Segment(left, right)];
        foreach (Obstacle obstacle in obstacles)
        {
            Rect r = obstacle.Bounds;
            // Overlap is strict, so an obstacle whose edge only touches the band or the span does
            // not block.
            if (r.Bottom <= top || r.Top >= top + height || r.Right <= left || r.Left >= right) continue;
            // TopAndBottom leaves no room on this band; callers can use NextClearTop to find where
            // to resume.
            if (obstacle.Mode == TextWrapMode.TopAndBottom) return [];
            double blockLeft = r.Left, blockRight = r.Right;
            // Side Left keeps text only to the obstacle's left by blocking through to the right
            // edge; Right does the reverse.
            if (obstacle.Side == TextWrapSide.Left) blockRight = right;
            if (obstacle.Side == TextWrapSide.Right) blockLeft = left;
            List<Segment> next = [];
            foreach (Segment segment in free)
            {
                // A free span of [0,200] cut by a block at [50,120] becomes [0,50] and [120,200].
                if (blockRight <= segment.Left || blockLeft >= segment.Right) { next.Add(segment); continue; }
                if (blockLeft > segment.Left) next.Add(new Segment(segment.Left, Math.Min(segment.Right, blockLeft)));
                if (blockRight < segment.Right) next.Add(new Segment(Math.Max(segment.Left, blockRight), segment.Right));
            }
            // Slivers narrower than 1 DIP are discarded.
            free = next.Where(x => x.Width >= 1d).ToList();
            // For Largest, only the widest piece survives, and the earliest piece wins a tie.
            if (obstacle.Side == TextWrapSide.Largest && free.Count > 1) free = [free.OrderByDescending(x => x.Width).First()];
        }
        return free;
    }

    internal static double NextClearTop(IReadOnlyList<Obstacle> obstacles, double left, double right, double top, double height)
    {
        // Takes the nearest bottom among obstacles overlapping the band; with none, the band's own
        // bottom.
        double bottom = obstacles.Where(x => x.Bounds.Bottom > top && x.Bounds.Top < top + height && x.Bounds.Right > left && x.Bounds.Left < right)
            .Select(x => x.Bounds.Bottom).DefaultIfEmpty(top + height).Min();
        // The result is always at least half a unit below top, so a loop calling this keeps moving
        // down.
        return Math.Max(top + 0.5, bottom);
    }

    internal readonly record struct Obstacle(Rect Bounds, TextWrapMode Mode, TextWrapSide Side);
    internal readonly record struct Segment(double Left, double Right)
    {
        internal double Width => Math.Max(0d, Right - Left);
    }
}
