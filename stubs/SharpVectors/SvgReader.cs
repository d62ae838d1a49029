/*
 * Stand-in for the SharpVectors library, which is not served here: only the members the program
 * calls (FileSvgReader.Read and WpfDrawingSettings). It reads an SVG file into a WPF DrawingGroup
 * for real: groups, paths, rectangles, circles, ellipses, lines, polylines, polygons and embedded
 * images, with fills, strokes, opacity and transforms. Text is left to the program's own importer.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Renderers.Wpf
{
    public sealed class WpfDrawingSettings
    {
        public bool IncludeRuntime { get; set; }
        public bool TextAsGeometry { get; set; }
    }
}

namespace SharpVectors.Converters
{
    /// <summary>
    /// Settings and IsEmbedded are only stored and Read never consults them, so TextAsGeometry and
    /// IncludeRuntime change nothing here. This differs from SharpVectors, where TextAsGeometry
    /// decides whether text is drawn as glyphs or as geometry.
    /// </summary>
    public sealed class FileSvgReader(WpfDrawingSettings settings, bool isEmbedded)
    {
        public WpfDrawingSettings Settings { get; } = settings;
        public bool IsEmbedded { get; } = isEmbedded;

        public DrawingGroup? Read(string path)
        {
            var root = XDocument.Load(path).Root;
            if (root is null || root.Name.LocalName != "svg") return null;
            var drawing = new DrawingGroup();
            if (root.Attribute("viewBox")?.Value is { } viewBox)
            {
                var v = Numbers(viewBox);
                double width = Length(root.Attribute("width")?.Value, v[2]), height = Length(root.Attribute("height")?.Value, v[3]);
                drawing.Transform = new MatrixTransform(width / v[2], 0, 0, height / v[3], -v[0] * width / v[2], -v[1] * height / v[3]);
            }
            ReadChildren(root, drawing, new Style(Brushes.Black, null, 1));
            return drawing;
        }

        private sealed record Style(Brush? Fill, Brush? Stroke, double StrokeWidth, FillRule FillRule = FillRule.Nonzero);

        private static void ReadChildren(XElement parent, DrawingGroup target, Style inherited)
        {
            foreach (var element in parent.Elements())
            {
                var style = StyleOf(element, inherited);
                var opacity = Number(Attribute(element, "opacity"), 1);
                // Any element other than these groups, images and shapes gives no drawing in this
                // stub, so SVG text and use references are dropped. SharpVectors renders both.
                Drawing? drawing = element.Name.LocalName switch
                {
                    "g" or "a" or "svg" => Group(element, style),
                    "image" => Image(element),
                    _ => Geometry(element) is { } geometry ? Paint(geometry, style) : null,
                };
                if (drawing is null) continue;
                var transform = Transform(element.Attribute("transform")?.Value);
                if (transform is not null || opacity < 1)
                {
                    var wrapper = new DrawingGroup { Transform = transform, Opacity = opacity };
                    wrapper.Children.Add(drawing);
                    drawing = wrapper;
                }
                target.Children.Add(drawing);
            }
        }

        private static DrawingGroup Group(XElement element, Style style)
        {
            var group = new DrawingGroup();
            ReadChildren(element, group, style);
            return group;
        }

        private static GeometryDrawing? Paint(Geometry geometry, Style style)
        {
            if (style.Fill is null && style.Stroke is null) return null;
            if (geometry is PathGeometry path) path.FillRule = style.FillRule;
            var pen = style.Stroke is null || style.StrokeWidth <= 0 ? null : new Pen(style.Stroke, style.StrokeWidth);
            return new GeometryDrawing(style.Fill, pen, geometry);
        }

        private static Geometry? Geometry(XElement e)
        {
            double N(string name) => Number(e.Attribute(name)?.Value, 0);
            switch (e.Name.LocalName)
            {
                case "path":
                    var d = e.Attribute("d")?.Value;
                    return string.IsNullOrWhiteSpace(d) ? null : PathGeometry.CreateFromGeometry(System.Windows.Media.Geometry.Parse(d));
                case "rect":
                    return N("width") > 0 && N("height") > 0 ? new RectangleGeometry(new Rect(N("x"), N("y"), N("width"), N("height")), N("rx"), e.Attribute("ry") is null ? N("rx") : N("ry")) : null;
                case "circle":
                    return new EllipseGeometry(new Point(N("cx"), N("cy")), N("r"), N("r"));
                case "ellipse":
                    return new EllipseGeometry(new Point(N("cx"), N("cy")), N("rx"), N("ry"));
                case "line":
                    return new LineGeometry(new Point(N("x1"), N("y1")), new Point(N("x2"), N("y2")));
                case "polyline" or "polygon":
                    var p = Numbers(e.Attribute("points")?.Value ?? "");
                    if (p.Length < 4) return null;
                    var figure = new PathFigure { StartPoint = new Point(p[0], p[1]), IsClosed = e.Name.LocalName == "polygon" };
                    for (int i = 2; i + 1 < p.Length; i += 2) figure.Segments.Add(new LineSegment(new Point(p[i], p[i + 1]), true));
                    return new PathGeometry([figure]);
                default:
                    return null;
            }
        }

        private static ImageDrawing? Image(XElement e)
        {
            var href = e.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value;
            // Only base64 data URIs are read here, so an image linked by a file path is skipped,
            // whereas SharpVectors loads linked image files.
            if (href is null || !href.StartsWith("data:", StringComparison.Ordinal) || href.IndexOf(";base64,", StringComparison.Ordinal) is var at && at < 0) return null;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(Convert.FromBase64String(href[(at + 8)..]));
            bitmap.EndInit();
            bitmap.Freeze();
            double N(string name) => Number(e.Attribute(name)?.Value, 0);
            return new ImageDrawing(bitmap, new Rect(N("x"), N("y"), N("width") > 0 ? N("width") : bitmap.Width, N("height") > 0 ? N("height") : bitmap.Height));
        }

        private static Style StyleOf(XElement e, Style inherited)
        {
            var fill = Attribute(e, "fill") is { } f ? BrushOf(f, Attribute(e, "fill-opacity")) : inherited.Fill;
            var stroke = Attribute(e, "stroke") is { } s ? BrushOf(s, Attribute(e, "stroke-opacity")) : inherited.Stroke;
            var width = Number(Attribute(e, "stroke-width"), inherited.StrokeWidth);
            var rule = Attribute(e, "fill-rule") is { } r ? (r == "evenodd" ? FillRule.EvenOdd : FillRule.Nonzero) : inherited.FillRule;
            return new Style(fill, stroke, width, rule);
        }

        /// <summary>A presentation attribute, where an inline style declaration wins over the attribute.</summary>
        private static string? Attribute(XElement e, string name)
        {
            foreach (var declaration in (e.Attribute("style")?.Value ?? "").Split(';'))
            {
                var parts = declaration.Split(':', 2);
                if (parts.Length == 2 && parts[0].Trim() == name) return parts[1].Trim();
            }
            return e.Attribute(name)?.Value.Trim();
        }

        private static Brush? BrushOf(string value, string? opacity)
        {
            // A url(...) paint gives no brush in this stub, so gradient and pattern fills and
            // strokes vanish. SharpVectors paints gradients.
            if (value is "none" or "transparent" || value.StartsWith("url(", StringComparison.Ordinal)) return null;
            Color color;
            var rgb = Regex.Match(value, @"^rgb\(\s*([\d.]+%?)\s*,\s*([\d.]+%?)\s*,\s*([\d.]+%?)\s*\)$");
            if (rgb.Success)
            {
                byte C(Group g) => (byte)Math.Clamp(g.Value.EndsWith('%') ? Number(g.Value.TrimEnd('%'), 0) * 2.55 : Number(g.Value, 0), 0, 255);
                color = Color.FromRgb(C(rgb.Groups[1]), C(rgb.Groups[2]), C(rgb.Groups[3]));
            }
            else if (Regex.IsMatch(value, "^#[0-9a-fA-F]{3}$"))
                color = (Color)ColorConverter.ConvertFromString($"#{value[1]}{value[1]}{value[2]}{value[2]}{value[3]}{value[3]}");
            else
            {
                try { color = (Color)ColorConverter.ConvertFromString(value); }
                catch (FormatException) { return null; }
            }
            color.A = (byte)(color.A * Math.Clamp(Number(opacity, 1), 0, 1));
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static Transform? Transform(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var matrix = Matrix.Identity;
            foreach (Match m in Regex.Matches(text, @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)"))
            {
                var a = Numbers(m.Groups[2].Value);
                var step = Matrix.Identity;
                switch (m.Groups[1].Value)
                {
                    case "matrix" when a.Length == 6: step = new Matrix(a[0], a[1], a[2], a[3], a[4], a[5]); break;
                    case "translate": step.Translate(a.ElementAtOrDefault(0), a.ElementAtOrDefault(1)); break;
                    case "scale": step.Scale(a.ElementAtOrDefault(0), a.Length > 1 ? a[1] : a.ElementAtOrDefault(0)); break;
                    case "rotate" when a.Length == 3: step.RotateAt(a[0], a[1], a[2]); break;
                    case "rotate": step.Rotate(a.ElementAtOrDefault(0)); break;
                    case "skewX": step.Skew(a.ElementAtOrDefault(0), 0); break;
                    case "skewY": step.Skew(0, a.ElementAtOrDefault(0)); break;
                }
                // SVG applies the listed transforms right to left, so each later one comes first.
                matrix = step * matrix;
            }
            return new MatrixTransform(matrix);
        }

        private static double[] Numbers(string text) =>
            Regex.Matches(text, @"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();

        private static double Number(string? text, double fallback) =>
            text is not null && Numbers(text) is { Length: > 0 } n ? n[0] : fallback;

        private static double Length(string? text, double fallback) =>
            text is null || text.EndsWith('%') ? fallback : Number(text, fallback) * text.Trim()[Math.Max(0, text.Trim().Length - 2)..] switch { "mm" => 96 / 25.4, "cm" => 96 / 2.54, "in" => 96.0, "pt" => 96 / 72.0, _ => 1.0 };
    }
}
