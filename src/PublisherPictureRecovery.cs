/*
 * Proves a Publisher picture crop before the cropped-away pixels are kept: the crop edges follow
 * from the visible and the uncropped picture rectangles, and the uncropped render must show, inside
 * those edges, the same pixels as the cropped render (compared on a bounded grid of samples).
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CaldeVio;

internal static class PublisherPictureRecovery
{
    private const double EdgeTolerance = 0.5;
    private const int SampleGrid = 24;
    private const double MaxMeanDifference = 16;

    /// <summary>Crop edges as fractions of the uncropped picture; false unless the visible rectangle lies inside it.</summary>
    public static bool TryGeometry(Rect visible, Rect full, out CropEdges crop)
    {
        crop = default;
        if (visible.IsEmpty || full.IsEmpty || full.Width <= 0 || full.Height <= 0 || visible.Width <= 0 || visible.Height <= 0) return false;
        if (visible.Left < full.Left - EdgeTolerance || visible.Top < full.Top - EdgeTolerance ||
            visible.Right > full.Right + EdgeTolerance || visible.Bottom > full.Bottom + EdgeTolerance) return false;
        static double Edge(double value) => Math.Clamp(value, 0, 0.98);
        crop = new CropEdges(
            Edge((visible.Left - full.Left) / full.Width), Edge((visible.Top - full.Top) / full.Height),
            Edge((full.Right - visible.Right) / full.Width), Edge((full.Bottom - visible.Bottom) / full.Height));
        return crop.Left + crop.Right < 0.98 && crop.Top + crop.Bottom < 0.98;
    }

    public static bool Matches(BitmapSource full, BitmapSource cropped, CropEdges crop)
    {
        var source = new FormatConvertedBitmap(full, PixelFormats.Bgra32, null, 0);
        var visible = new FormatConvertedBitmap(cropped, PixelFormats.Bgra32, null, 0);
        double x0 = crop.Left * source.PixelWidth, y0 = crop.Top * source.PixelHeight;
        double width = (1 - crop.Left - crop.Right) * source.PixelWidth, height = (1 - crop.Top - crop.Bottom) * source.PixelHeight;
        if (width < 1 || height < 1 || visible.PixelWidth < 1 || visible.PixelHeight < 1) return false;
        double difference = 0;
        var a = new byte[4];
        var b = new byte[4];
        for (int row = 0; row < SampleGrid; row++)
            for (int column = 0; column < SampleGrid; column++)
            {
                double u = (column + 0.5) / SampleGrid, v = (row + 0.5) / SampleGrid;
                source.CopyPixels(new Int32Rect(Math.Min(source.PixelWidth - 1, (int)(x0 + u * width)), Math.Min(source.PixelHeight - 1, (int)(y0 + v * height)), 1, 1), a, 4, 0);
                visible.CopyPixels(new Int32Rect(Math.Min(visible.PixelWidth - 1, (int)(u * visible.PixelWidth)), Math.Min(visible.PixelHeight - 1, (int)(v * visible.PixelHeight)), 1, 1), b, 4, 0);
                for (int channel = 0; channel < 4; channel++) difference += Math.Abs(a[channel] - b[channel]);
            }
        return difference / (SampleGrid * SampleGrid * 4) <= MaxMeanDifference;
    }
}
