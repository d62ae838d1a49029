/*
 * The pixel size of a rendered piece of artwork: its size in DIP at the wanted DPI, scaled down
 * evenly when a side would pass MaxSide or the whole bitmap MaxPixels, and never below 1 × 1.
 */
namespace CaldeVio;

internal static class RenderBudget
{
    public const int MaxSide = 12_000;
    public const double MaxPixels = 60_000_000;

    public static (int Width, int Height) Calculate(double widthDip, double heightDip, double dpi)
    {
        double width = Math.Max(1, widthDip * dpi / 96), height = Math.Max(1, heightDip * dpi / 96);
        double scale = Math.Min(1, Math.Min(MaxSide / Math.Max(width, height), Math.Sqrt(MaxPixels / (width * height))));
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }
}
