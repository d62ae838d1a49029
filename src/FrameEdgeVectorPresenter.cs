/*
 * Draws an imported vector frame: the model's path data (written relative to the frame's top-left
 * at import) scaled onto the current frame, filled and stroked with the stored pen settings. The
 * stroke is centred on the path, so the painted bounds can reach past the authored box;
 * TextWrapGeometry uses the same drawing for wrap obstacles.
 */
using System.Windows;
using System.Windows.Media;

namespace CaldeVio;

public sealed class FrameEdgeVectorPresenter : FrameworkElement
{
    private readonly DesignObjectModel _model;

    public FrameEdgeVectorPresenter(DesignObjectModel model)
    {
        _model = model;
        ClipToBounds = false;
        SnapsToDevicePixels = true;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = RenderSize;
        double width = size.Width > 0 ? size.Width : Units.MmToDip(Math.Max(0d, _model.WidthMm));
        double height = size.Height > 0 ? size.Height : Units.MmToDip(Math.Max(0d, _model.HeightMm));
        drawingContext.DrawDrawing(CreateDrawing(_model, width, height));
    }

    /// <summary>The drawing at the model's own frame size in DIPs.</summary>
    internal static GeometryDrawing CreateDrawing(DesignObjectModel item) =>
        CreateDrawing(item, Units.MmToDip(Math.Max(0d, item.WidthMm)), Units.MmToDip(Math.Max(0d, item.HeightMm)));

    internal static GeometryDrawing CreateDrawing(DesignObjectModel item, double width, double height)
    {
        var geometry = Geometry.Parse(item.VectorPathData ?? throw new InvalidOperationException("The vector frame has no path data.")).Clone();
        // The path's own bounds are mapped onto the frame; an axis with no extent keeps scale 1.
        Rect natural = geometry.Bounds;
        double scaleX = !natural.IsEmpty && natural.Width > 0 && double.IsFinite(width) ? width / natural.Width : 1;
        double scaleY = !natural.IsEmpty && natural.Height > 0 && double.IsFinite(height) ? height / natural.Height : 1;
        double offsetX = natural.IsEmpty ? 0 : -natural.X * scaleX, offsetY = natural.IsEmpty ? 0 : -natural.Y * scaleY;
        geometry.Transform = new MatrixTransform(scaleX, 0, 0, scaleY, offsetX, offsetY);
        geometry.Freeze();
        double thickness = Units.PtToDip(Math.Max(0d, item.StrokeWidthPt));
        Pen? pen = null;
        if (double.IsFinite(thickness) && thickness > 0)
        {
            var metadata = item.VectorFrameMetadata;
            pen = new Pen(Units.BrushFromHex(item.StrokeColor, Brushes.Transparent), thickness)
            {
                LineJoin = metadata?.StrokeLineJoin switch
                {
                    VectorStrokeLineJoin.Bevel => PenLineJoin.Bevel,
                    VectorStrokeLineJoin.Round => PenLineJoin.Round,
                    _ => PenLineJoin.Miter
                },
                StartLineCap = Cap(metadata?.StrokeStartLineCap),
                EndLineCap = Cap(metadata?.StrokeEndLineCap),
                MiterLimit = metadata is { StrokeMiterLimit: var limit } && double.IsFinite(limit) && limit >= 1 ? limit : 10
            };
            pen.Freeze();
        }
        var drawing = new GeometryDrawing(Units.BrushFromHex(item.FillColor, Brushes.Transparent), pen, geometry);
        drawing.Freeze();
        return drawing;
    }

    private static PenLineCap Cap(VectorStrokeLineCap? cap) => cap switch
    {
        VectorStrokeLineCap.Round => PenLineCap.Round,
        VectorStrokeLineCap.Square => PenLineCap.Square,
        VectorStrokeLineCap.Triangle => PenLineCap.Triangle,
        _ => PenLineCap.Flat
    };
}
