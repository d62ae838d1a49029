/*
 * Paints text with its WordArt effects: a shadow (the text's shape in the shadow colour, offset
 * down and right), the text itself, then an outline stroked along the glyph outlines.
 */
using System.Windows;
using System.Windows.Media;

namespace CaldeVio;

internal static class WordArtDrawing
{
    /// <summary>Shadow offset to the right and down, in DIP.</summary>
    public const double ShadowOffsetDip = 3;

    public static void Draw(DrawingContext dc, DrawingGroup text, WordArtEffects effects)
    {
        Rect bounds = text.Bounds;
        if (effects.HasShadow && !bounds.IsEmpty)
        {
            dc.PushTransform(new TranslateTransform(ShadowOffsetDip, ShadowOffsetDip));
            dc.PushOpacityMask(new DrawingBrush(text)
            {
                Stretch = Stretch.None,
                ViewboxUnits = BrushMappingMode.Absolute, Viewbox = bounds,
                ViewportUnits = BrushMappingMode.Absolute, Viewport = bounds,
            });
            dc.DrawRectangle(Units.BrushFromHex(effects.ShadowColor, Brushes.Gray), null, bounds);
            dc.Pop();
            dc.Pop();
        }
        dc.DrawDrawing(text);
        if (effects.HasOutline)
        {
            var outline = new GeometryGroup();
            Collect(text, Transform.Identity, outline, 0);
            var pen = new Pen(Units.BrushFromHex(effects.OutlineColor, Brushes.Black), Units.PtToDip(effects.OutlineWidthPt)) { LineJoin = PenLineJoin.Round };
            if (text.ClipGeometry is { } clip) dc.PushClip(clip);
            dc.DrawGeometry(null, pen, outline);
            if (text.ClipGeometry is not null) dc.Pop();
        }
    }

    /// <summary>Glyph outlines and shapes of the drawing, placed by the transforms of its groups.</summary>
    private static void Collect(Drawing drawing, Transform transform, GeometryGroup into, int depth)
    {
        if (depth > 64) return;
        switch (drawing)
        {
            case DrawingGroup group:
                Transform inner = group.Transform is null ? transform : new MatrixTransform(group.Transform.Value * transform.Value);
                foreach (Drawing child in group.Children) Collect(child, inner, into, depth + 1);
                break;
            case GlyphRunDrawing glyphs:
                Add(glyphs.GlyphRun.BuildGeometry());
                break;
            case GeometryDrawing shape when shape.Geometry is not null:
                Add(shape.Geometry);
                break;
        }

        void Add(Geometry geometry)
        {
            Geometry placed = geometry.Clone();
            placed.Transform = new MatrixTransform(geometry.Transform.Value * transform.Value);
            into.Children.Add(placed);
        }
    }
}
