/*
 * Picture-crop arithmetic for DesignerItem. Crop edges are fractions (0 to 0.98) of the full
 * source picture cut from each side. ResolveSourceFrame turns the frame a picture is shown in
 * (with its fit mode) into the frame the whole source picture would take at the same scale, and
 * the edges that keep the shown region in view.
 */
namespace CaldeVio;

public readonly record struct CropEdges(double Left, double Top, double Right, double Bottom)
{
    /// <summary>Visible share of the source width, at least 0.02.</summary>
    public double VisibleX => Math.Max(.02, 1 - Left - Right);
    public double VisibleY => Math.Max(.02, 1 - Top - Bottom);
}

/// <summary>The whole source picture's frame size in DIPs and the crop edges inside it.</summary>
public readonly record struct SourceCropFrame(double Width, double Height, CropEdges Edges);

public static class CropGeometry
{
    private const double MaxFrameDip = 5000 * 96 / 25.4;

    /// <summary>
    /// Stretch shows the crop region filling the frame, so the source frame is the frame divided by
    /// the visible shares. Fit and Fill scale the cropped picture uniformly (smallest or largest
    /// scale); Fill also trims the overflow equally from both sides into the edges. Throws
    /// InvalidOperationException when the sizes are unusable or the result would be too large.
    /// </summary>
    public static SourceCropFrame ResolveSourceFrame(double visibleWidth, double visibleHeight, double pixelWidth, double pixelHeight, CropEdges edges, ImageFitMode fit)
    {
        if (!(visibleWidth > 0) || !(visibleHeight > 0) || !(pixelWidth > 0) || !(pixelHeight > 0)
            || !double.IsFinite(visibleWidth) || !double.IsFinite(visibleHeight) || !double.IsFinite(pixelWidth) || !double.IsFinite(pixelHeight))
            throw new InvalidOperationException("The picture or its frame has no usable size.");
        var e = new CropEdges(Clamp(edges.Left), Clamp(edges.Top), Clamp(edges.Right), Clamp(edges.Bottom));
        double width, height;
        if (fit == ImageFitMode.Stretch)
        {
            width = visibleWidth / e.VisibleX;
            height = visibleHeight / e.VisibleY;
        }
        else
        {
            double croppedWidth = pixelWidth * e.VisibleX, croppedHeight = pixelHeight * e.VisibleY;
            double scaleX = visibleWidth / croppedWidth, scaleY = visibleHeight / croppedHeight;
            double scale = fit == ImageFitMode.Fill ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
            width = pixelWidth * scale;
            height = pixelHeight * scale;
            if (fit == ImageFitMode.Fill)
            {
                // Share of the cropped region that overflows the frame, split over both sides.
                double trimX = e.VisibleX * (1 - Math.Min(1, visibleWidth / (croppedWidth * scale))) / 2;
                double trimY = e.VisibleY * (1 - Math.Min(1, visibleHeight / (croppedHeight * scale))) / 2;
                e = new CropEdges(Clamp(e.Left + trimX), Clamp(e.Top + trimY), Clamp(e.Right + trimX), Clamp(e.Bottom + trimY));
            }
        }
        if (!double.IsFinite(width) || !double.IsFinite(height) || width > MaxFrameDip || height > MaxFrameDip)
            throw new InvalidOperationException("This picture is cropped too tightly to show the whole source picture for editing.");
        return new SourceCropFrame(Math.Max(8, width), Math.Max(8, height), e);
    }

    /// <summary>Grip size for a crop region: 28 normally, down to 12 for small regions.</summary>
    public static double GripSize(double visibleWidth, double visibleHeight) =>
        Math.Clamp(Math.Min(visibleWidth, visibleHeight) / 3, 12, 28);

    /// <summary>
    /// Finds the crop grip at a point. Grips sit inside the region's corners and edge middles, the
    /// way DesignerItem lays them out, and take hits up to 6 DIP around them; the nearest grip
    /// centre wins where grips overlap.
    /// </summary>
    public static CropHandle? HitTest(double x, double y, double left, double top, double width, double height)
    {
        const double slack = 6;
        double grip = GripSize(width, height);
        double far = left + Math.Max(0, width - grip), low = top + Math.Max(0, height - grip);
        double midX = left + width / 2 - grip / 2, midY = top + height / 2 - grip / 2;
        (CropHandle Handle, double X, double Y)[] grips =
        [
            (CropHandle.TopLeft, left, top), (CropHandle.Top, midX, top), (CropHandle.TopRight, far, top), (CropHandle.Right, far, midY),
            (CropHandle.BottomRight, far, low), (CropHandle.Bottom, midX, low), (CropHandle.BottomLeft, left, low), (CropHandle.Left, left, midY)
        ];
        CropHandle? best = null;
        double bestDistance = double.PositiveInfinity;
        foreach (var (handle, gx, gy) in grips)
        {
            if (x < gx - slack || x > gx + grip + slack || y < gy - slack || y > gy + grip + slack) continue;
            double dx = x - (gx + grip / 2), dy = y - (gy + grip / 2), distance = dx * dx + dy * dy;
            if (distance < bestDistance) { best = handle; bestDistance = distance; }
        }
        return best;
    }

    private static double Clamp(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, .98) : 0;
}
