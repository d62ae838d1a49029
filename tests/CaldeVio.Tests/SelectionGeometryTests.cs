// Drag-box selection on the canvas (SelectionGeometry.Enclosed, used by MainWindow's marquee).
using System.Windows;
using Xunit;

namespace CaldeVio.Tests;

public class SelectionGeometryTests
{
    /// <summary>
    /// Builds an object at x, y with size w by h; rotation is in degrees, as the 90° case below
    /// shows.
    /// </summary>
    private static DesignObjectModel Box(string id, double x, double y, double w, double h, double rotation = 0) =>
        new() { Id = id, Xmm = x, Ymm = y, WidthMm = w, HeightMm = h, Rotation = rotation };

    [Fact]
    public void Drag_box_takes_in_only_wholly_enclosed_objects_in_page_order()
    {
        // "partly" spans x 45–65 and crosses the box's right edge at 50, so it is left out; the
        // result keeps list order, not id order.
        var items = new List<DesignObjectModel> { Box("b", 10, 10, 20, 20), Box("partly", 45, 10, 20, 20), Box("a", 5, 35, 10, 10) };
        Assert.Equal(["b", "a"], SelectionGeometry.Enclosed(items, new Rect(0, 0, 50, 50)));
    }

    [Fact]
    public void Rotated_object_counts_by_its_turned_bounding_box()
    {
        // 100×10 at 90° stands 10 wide and 100 tall about the same centre (x 45–55, y −40–60).
        var bar = Box("bar", 0, 5, 100, 10, 90);
        // This box holds the unturned bar but not its turned bounds, which reach from y −40 to 60.
        Assert.Empty(SelectionGeometry.Enclosed([bar], new Rect(0, 0, 100, 20)));
        Assert.Equal(["bar"], SelectionGeometry.Enclosed([bar], new Rect(40, -45, 20, 110)));
    }

    [Fact]
    public void Objects_without_finite_positive_size_are_never_selected()
    {
        // A NaN position and a zero width are both rejected, even inside a box that covers them.
        var items = new List<DesignObjectModel> { Box("nan", double.NaN, 0, 5, 5), Box("flat", 1, 1, 0, 5), Box("ok", 1, 1, 5, 5) };
        Assert.Equal(["ok"], SelectionGeometry.Enclosed(items, new Rect(0, 0, 100, 100)));
    }
}
