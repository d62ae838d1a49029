/*
 * Part of the Publisher converter stand-in (see Program.cs): writes the importer's JSON metadata from
 * pub2xhtml's XHTML alone. Each outermost SVG element is a page; each SVG text becomes one text object
 * (one paragraph, one span per tspan) and each image outside defs one picture, matched by their order on
 * the page. Frames and runs come from the elements' own attributes; lengths are written in mm. SVG text
 * carries no box, so a text frame's size is estimated from its lines and font size.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CaldeVio.NativePub;

public static class PubMetadata
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    public static string FromXhtml(string path)
    {
        // pub2xhtml writes an XHTML DOCTYPE; it is skipped, never fetched.
        using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
        var pages = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Descendants(Svg + "svg").Where(e => !e.Ancestors(Svg + "svg").Any());
        return new JsonObject { ["schemaVersion"] = 1, ["pages"] = new JsonArray([.. pages.Select(Page)]) }.ToJsonString();
    }

    private static JsonObject Page(XElement svg)
    {
        // pub2xhtml gives the page size in inches and a viewBox in points, so one user unit is one point;
        // without a viewBox a user unit is a px at 96 dpi.
        var box = ((string?)svg.Attribute("viewBox"))?.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        var unit = box is { Length: 4 } ? Mm((string?)svg.Attribute("width"), 25.4 / 96) / double.Parse(box[2], CultureInfo.InvariantCulture) : 25.4 / 96;
        var images = svg.Descendants(Svg + "image").Where(e => !e.Ancestors(Svg + "defs").Any()).Select((image, i) => new JsonObject
        {
            ["svgImageIndex"] = i,
            ["properties"] = Frame(Mm(Attr(image, "x"), unit), Mm(Attr(image, "y"), unit), Mm(Attr(image, "width"), unit), Mm(Attr(image, "height"), unit))
        });
        return new JsonObject { ["textObjects"] = new JsonArray([.. svg.Descendants(Svg + "text").Select((text, i) => Text(text, i, unit))]), ["images"] = new JsonArray([.. images]) };
    }

    private static JsonObject Text(XElement text, int index, double unit)
    {
        var runs = text.Elements(Svg + "tspan").ToList();
        if (runs.Count == 0) runs.Add(text);
        // librevenge starts each tspan's text on a new line of its own; that first line break is layout, not text.
        var values = runs.Select(r => r.Value.StartsWith('\n') ? r.Value[1..] : r.Value).ToList();
        var size = runs.Max(r => Mm(Inherited(r, "font-size"), unit, 12 * 25.4 / 72));
        var lines = string.Concat(values).Split('\n');
        // librevenge writes x as the frame's left edge (after its padding) and y as its bottom edge.
        var (width, height) = (Math.Max(1, lines.Max(l => l.Length)) * size * 0.6, lines.Length * size * 1.2);
        var properties = Frame(Mm(Attr(text, "x"), unit), Mm(Attr(text, "y"), unit) - height, width, height);
        var rotate = Regex.Match(Attr(text, "transform") ?? "", @"rotate\(\s*([-+0-9.eE]+)");
        if (rotate.Success) properties["librevenge:rotate"] = rotate.Groups[1].Value;
        var spans = runs.Select((run, i) => new JsonObject { ["properties"] = Run(run, unit), ["text"] = values[i] });
        return new JsonObject
        {
            ["svgTextIndex"] = index, ["properties"] = properties,
            ["paragraphs"] = new JsonArray(new JsonObject { ["properties"] = new JsonObject(), ["spans"] = new JsonArray([.. spans]) })
        };
    }

    private static JsonObject Run(XElement run, double unit)
    {
        var properties = new JsonObject();
        foreach (var (attribute, key) in new[] { ("font-family", "style:font-name"), ("font-weight", "fo:font-weight"), ("font-style", "fo:font-style"), ("text-transform", "fo:text-transform") })
            if (Inherited(run, attribute) is { } value) properties[key] = value;
        if (Inherited(run, "font-size") is { } size) properties["fo:font-size"] = Length(Mm(size, unit));
        // Only plain colours; a gradient or pattern fill is left to the importer's default colour.
        if (Inherited(run, "fill") is { } fill && fill.StartsWith('#')) properties["fo:color"] = fill;
        return properties;
    }

    private static JsonObject Frame(double x, double y, double width, double height) => new()
    { ["svg:x"] = Length(x), ["svg:y"] = Length(y), ["svg:width"] = Length(width), ["svg:height"] = Length(height) };

    private static string? Attr(XElement element, string name) => (string?)element.Attribute(name);
    private static string? Inherited(XElement element, string name) => element.AncestorsAndSelf().Select(e => Attr(e, name)).FirstOrDefault(v => v != null);
    private static string Length(double mm) => mm.ToString("0.####", CultureInfo.InvariantCulture) + "mm";

    /// <summary>A length in mm: absolute units as written, a bare number as user units of unit mm each.</summary>
    private static double Mm(string? value, double unit, double fallback = 0)
    {
        var match = Regex.Match(value ?? "", @"^\s*([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)(in|mm|cm|pt|px)?\s*$");
        if (!match.Success) return fallback;
        var amount = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        return amount * match.Groups[2].Value switch { "in" => 25.4, "cm" => 10, "mm" => 1, "pt" => 25.4 / 72, "px" => 25.4 / 96, _ => unit };
    }
}
