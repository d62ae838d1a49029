// Test-only: TableModel.cs (table model and rules) is linked into this plain net10.0 project, and its
// TableMoveHandleLayout names System.Windows.Rect. This minimal struct lets that file compile here;
// no test runs TableMoveHandleLayout against it.
namespace System.Windows;

public struct Rect
{
    public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public bool IsEmpty => Width < 0;
    public static Rect Empty => new(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);
    public bool Contains(Rect r) => r.Left >= Left && r.Top >= Top && r.Right <= Right && r.Bottom <= Bottom;
    public bool IntersectsWith(Rect r) => r.Left <= Right && r.Right >= Left && r.Top <= Bottom && r.Bottom >= Top;
}
