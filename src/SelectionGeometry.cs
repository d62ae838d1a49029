/*
 * Drag-box selection on the page: which objects a box drawn over the canvas takes in. Kept free
 * of WPF controls so the rule can be tested; only System.Windows.Rect is used for the boxes.
 */
using System.Windows;

namespace CaldeVio;

public static class SelectionGeometry
{
    /// <summary>
    /// The ids, in page order, of the objects whose rotated bounding box lies wholly inside the
    /// region (millimetres). A region drawn right-to-left or bottom-to-top counts the same;
    /// objects with non-finite or empty geometry are never taken in.
    /// </summary>
    public static List<string> Enclosed(IEnumerable<DesignObjectModel> items, Rect regionMm)
    {
        double left = Math.Min(regionMm.Left, regionMm.Right), right = Math.Max(regionMm.Left, regionMm.Right);
        double top = Math.Min(regionMm.Top, regionMm.Bottom), bottom = Math.Max(regionMm.Top, regionMm.Bottom);
        var ids = new List<string>();
        foreach (var item in items)
        {
            if (item is null || string.IsNullOrEmpty(item.Id) || !TryRotatedBounds(item, out var x, out var y, out var width, out var height)) continue;
            if (x >= left && y >= top && x + width <= right && y + height <= bottom) ids.Add(item.Id);
        }
        return ids;
    }

    /// <summary>The box of the frame turned about its centre, e.g. 100×50 at 90° becomes 50×100 on the same centre.</summary>
    private static bool TryRotatedBounds(DesignObjectModel item, out double x, out double y, out double width, out double height)
    {
        x = y = width = height = 0;
        if (!new[] { item.Xmm, item.Ymm, item.WidthMm, item.HeightMm, item.Rotation }.All(double.IsFinite) || item.WidthMm <= 0 || item.HeightMm <= 0)
            return false;
        double r = item.Rotation * Math.PI / 180, c = Math.Abs(Math.Cos(r)), s = Math.Abs(Math.Sin(r));
        width = item.WidthMm * c + item.HeightMm * s;
        height = item.WidthMm * s + item.HeightMm * c;
        x = item.Xmm + (item.WidthMm - width) / 2;
        y = item.Ymm + (item.HeightMm - height) / 2;
        return true;
    }
}
