/*
 * Reads parts of an ODG drawing package from a zip archive: page size, shape placement and
 * rotation, shape kind, paragraph text, embedded images and colours. Lengths are converted to
 * millimetres, or to points where needed. Every XML part is loaded through one reader
 * configuration that forbids DTDs and external resolution and caps size with MaxOdgXmlBytes.
 * Images are copied to a temporary file, decoded through ImageHelpers and returned as base64 PNG.
 * The helpers keep no state beyond the shared namespace fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Fonts;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class LibreOfficeOdgImporter
    {
        private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        private static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
        private static readonly XNamespace Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
        private static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
        private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
        private static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
        private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";

        /// <summary>
        /// Checks styles before content and returns the first element whose page-width and
        /// page-height attributes, in any namespace, both parse to at least 20 mm. For example,
        /// "21cm" by "29.7cm" gives 210 by 297. A null document is skipped, and if nothing matches
        /// the result is 210 by 297 mm.
        /// </summary>
        private static (double WidthMm, double HeightMm) ExtractPageSize(XDocument content, XDocument styles)
        {
            var documents = new[] { styles, content }.Where(x => x != null);
            foreach (var doc in documents)
            {
                foreach (var element in doc.Descendants())
                {
                    var widthText = element.Attributes()
                        .FirstOrDefault(a => a.Name.LocalName == "page-width")?.Value;
                    var heightText = element.Attributes()
                        .FirstOrDefault(a => a.Name.LocalName == "page-height")?.Value;
                    double width = ParseLengthMm(widthText, 0);
                    double height = ParseLengthMm(heightText, 0);
                    if (width >= 20 && height >= 20)
                        return (width, height);
                }
            }

            return (210, 297);
        }

        /// <summary>
        /// Returns a box in millimetres and an angle in degrees within [0, 360). A missing width or
        /// height defaults to 40 or 20 mm, and neither ever falls below 0.5 mm.
        /// </summary>
        private static (double X, double Y, double Width, double Height, double Angle) ReadOdgPlacement(XElement node)
        {
            double x = ParseLengthMm((string)node.Attribute(Svg + "x"), 0);
            double y = ParseLengthMm((string)node.Attribute(Svg + "y"), 0);
            double width = Math.Max(0.5, ParseLengthMm((string)node.Attribute(Svg + "width"), 40));
            double height = Math.Max(0.5, ParseLengthMm((string)node.Attribute(Svg + "height"), 20));

            // Lines are placed from their endpoints instead: x1 = 50 and x2 = 10 give x = 10 and
            // width = 40, and a horizontal line gets the 0.5 mm minimum height.
            if (node.Name == Draw + "line")
            {
                double x1 = ParseLengthMm((string)node.Attribute(Svg + "x1"), x);
                double y1 = ParseLengthMm((string)node.Attribute(Svg + "y1"), y);
                double x2 = ParseLengthMm((string)node.Attribute(Svg + "x2"), x + width);
                double y2 = ParseLengthMm((string)node.Attribute(Svg + "y2"), y + height);
                x = Math.Min(x1, x2);
                y = Math.Min(y1, y2);
                width = Math.Max(0.5, Math.Abs(x2 - x1));
                height = Math.Max(0.5, Math.Abs(y2 - y1));
            }

            string transform = (string)node.Attribute(Draw + "transform");
            if (string.IsNullOrWhiteSpace(transform))
                return (x, y, width, height, 0);

            // ODG transforms are authored around a shape's local origin. JalveLor stores
            // rotated rectangles as a bounding box plus rotation around the box centre,
            // so preserve that centre while applying the LibreOffice transform.
            double centreX = x + (width / 2);
            double centreY = y + (height / 2);
            double radians = 0;
            bool applied = false;

            // Only rotate and translate are recognised, and they are applied left to right; any
            // other transform function in the string is ignored.
            foreach (Match match in Regex.Matches(transform, @"(?<name>rotate|translate)\s*\((?<args>[^)]*)\)", RegexOptions.IgnoreCase))
            {
                string name = match.Groups["name"].Value;
                string argText = match.Groups["args"].Value.Trim();
                if (name.Equals("rotate", StringComparison.OrdinalIgnoreCase))
                {
                    // The rotate argument is taken directly as radians, and the centre is rotated
                    // about the origin. With centre (20, 10) and rotate(1.5708), cos is about 0
                    // and sin about 1, so the centre moves to (10, -20).
                    if (double.TryParse(argText, NumberStyles.Float, CultureInfo.InvariantCulture, out double angle))
                    {
                        double cos = Math.Cos(angle);
                        double sin = Math.Sin(angle);
                        double nextX = centreX * cos + centreY * sin;
                        double nextY = -centreX * sin + centreY * cos;
                        centreX = nextX;
                        centreY = nextY;
                        radians += angle;
                        applied = true;
                    }
                }
                else
                {
                    // Translate values go through ParseLengthMm, so a bare number counts as
                    // millimetres. Continuing the example, translate(10mm 50mm) moves the centre
                    // to (20, 30).
                    string[] args = argText.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (args.Length >= 1)
                    {
                        double dx = ParseLengthMm(args[0], 0);
                        double dy = args.Length > 1 ? ParseLengthMm(args[1], 0) : 0;
                        centreX += dx;
                        centreY += dy;
                        applied = true;
                    }
                }
            }

            // If the string held no usable rotate or translate, the shape stays unrotated at its
            // svg position.
            if (!applied)
                return (x, y, width, height, 0);

            // The summed radians are negated and converted to degrees, so rotate(1.5708) gives -90
            // and then 270. The box is rebuilt around the moved centre: a 40 by 20 box in the
            // example ends at x = 0, y = 20.
            double angleDegrees = NormalizeOdgAngle(-(radians * 180d / Math.PI));
            return (centreX - (width / 2), centreY - (height / 2), width, height, angleDegrees);
        }

        private static double NormalizeOdgAngle(double angle)
        {
            // NaN and infinity become 0. Because the % operator keeps the sign, -450 gives -90 and
            // then 270.
            if (!double.IsFinite(angle)) return 0;
            angle %= 360d;
            if (angle < 0) angle += 360d;
            return angle;
        }

        /// <summary>
        /// Matches on local names only, without checking the namespace. For custom shapes, the
        /// first enhanced-geometry type is searched by substring, and the order of tests settles
        /// overlaps: a type containing both "round" and "rect" becomes RoundedRectangle before the
        /// plain rect test is reached. Unknown or missing types return null.
        /// </summary>
        private static DesignObjectType? MapOdgShape(XElement node)
        {
            string local = node.Name.LocalName;
            if (local == "rect") return DesignObjectType.Rectangle;
            if (local == "ellipse" || local == "circle") return DesignObjectType.Ellipse;
            if (local == "line") return DesignObjectType.Line;
            if (local == "custom-shape")
            {
                string type = (string)node.Descendants(Draw + "enhanced-geometry").FirstOrDefault()?.Attribute(Draw + "type") ?? "";
                type = type.ToLowerInvariant();
                if (type.Contains("diamond")) return DesignObjectType.Diamond;
                if (type.Contains("hexagon")) return DesignObjectType.Hexagon;
                if (type.Contains("pentagon")) return DesignObjectType.Pentagon;
                if (type.Contains("heart")) return DesignObjectType.Heart;
                if (type.Contains("star")) return DesignObjectType.Star;
                if (type.Contains("right-arrow")) return DesignObjectType.ArrowRight;
                if (type.Contains("left-arrow")) return DesignObjectType.ArrowLeft;
                if (type.Contains("round") && type.Contains("rect")) return DesignObjectType.RoundedRectangle;
                if (type.Contains("triangle")) return DesignObjectType.Triangle;
                if (type.Contains("ellipse") || type.Contains("circle")) return DesignObjectType.Ellipse;
                if (type.Contains("rect")) return DesignObjectType.Rectangle;
            }
            return null;
        }

        /// <summary>
        /// Each text:p descendant becomes one line built from all its nested text nodes, so spans
        /// are flattened. Lines are joined with the platform newline and trailing whitespace is
        /// trimmed, which gives an empty string when there are no paragraphs.
        /// </summary>
        private static string ReadOdgText(XElement node)
        {
            var paragraphs = node.Descendants(Text + "p")
                .Select(p => string.Concat(p.DescendantNodes().OfType<XText>().Select(t => t.Value)))
                .ToList();
            return string.Join(Environment.NewLine, paragraphs).TrimEnd();
        }

        /// <summary>
        /// Returns false, with a null output, when the entry is missing, empty, larger than 300 MiB
        /// uncompressed, or not one of the listed raster extensions.
        /// </summary>
        private static bool TryLoadOdgImage(ZipArchive archive, string href, out string pngBase64)
        {
            pngBase64 = null;
            // All leading dots and slashes are trimmed and percent escapes decoded, so
            // "./Pictures/a%20b.png" looks up "Pictures/a b.png".
            string normalized = Uri.UnescapeDataString(href.TrimStart('.', '/').Replace('\\', '/'));
            var entry = archive.GetEntry(normalized);
            if (entry == null || entry.Length <= 0 || entry.Length > MaxOdgImageBytes) return false;
            var extension = Path.GetExtension(normalized).ToLowerInvariant();
            if (extension != ".png" && extension != ".jpg" && extension != ".bmp" && extension != ".gif" && extension != ".tif" && extension != ".jpeg" && extension != ".tiff")
                return false;

            // The bitmap loader takes a file path, so the entry is copied to a uniquely named
            // temporary file. The finally block deletes it and ignores any error from the
            // deletion.
            string temp = Path.Combine(Path.GetTempPath(), "JalveLor-img-" + Guid.NewGuid().ToString("N") + extension);
            try
            {
                using (var source = entry.Open())
                using (var target = File.Create(temp)) source.CopyTo(target);

                var bitmap = ImageHelpers.LoadBitmap(temp);
                pngBase64 = ImageHelpers.ToPngBase64(bitmap);
                return true;
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }

        /// <summary>
        /// Used for required parts: a missing entry throws InvalidDataException, and so does an
        /// empty entry or one whose uncompressed length exceeds MaxOdgXmlBytes.
        /// </summary>
        private static XDocument LoadXml(ZipArchive archive, string path)
        {
            var entry = archive.GetEntry(path) ?? throw new InvalidDataException("ODG package is missing " + path + ".");
            if (entry.Length <= 0 || entry.Length > MaxOdgXmlBytes)
                throw new InvalidDataException("ODG package entry " + path + " is empty or too large to parse safely.");

            using (var stream = entry.Open())
            using (var reader = CreateSafeXmlReader(stream))
                return XDocument.Load(reader, LoadOptions.None);
        }

        /// <summary>
        /// Used for optional parts: a missing entry returns null, which ExtractPageSize skips, but
        /// an empty or oversized entry still throws.
        /// </summary>
        private static XDocument TryLoadXml(ZipArchive archive, string path)
        {
            var entry = archive.GetEntry(path);
            if (entry == null) return null;
            if (entry.Length <= 0 || entry.Length > MaxOdgXmlBytes)
                throw new InvalidDataException("ODG package entry " + path + " is empty or too large to parse safely.");

            using (var stream = entry.Open())
            using (var reader = CreateSafeXmlReader(stream))
                return XDocument.Load(reader, LoadOptions.None);
        }

        /// <summary>
        /// With DTDs prohibited, any DOCTYPE raises an XmlException, and the null resolver stops
        /// external resources from being fetched. MaxCharactersInDocument caps the parsed
        /// characters at the same limit as the entry size. Comments and processing instructions are
        /// left out of the loaded tree.
        /// </summary>
        private static XmlReader CreateSafeXmlReader(Stream stream)
        {
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxOdgXmlBytes,
                MaxCharactersFromEntities = 0,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            };
            return XmlReader.Create(stream, readerSettings);
        }

        /// <summary>
        /// Converts by suffix: "2.5cm" gives 25, "12pt" and "1pc" each about 4.23, "96px" 25.4, and
        /// a bare number is already in millimetres. Empty text, an unit the code does not know such
        /// as "50%", or an overflowing value like "1e400" returns the fallback.
        /// </summary>
        private static double ParseLengthMm(string value, double fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            string text = value.Trim().ToLowerInvariant();
            string unit = new[] { "mm", "cm", "in", "pt", "pc", "px" }
                .FirstOrDefault(u => text.EndsWith(u, StringComparison.Ordinal));
            string numberText = unit == null ? text : text.Substring(0, text.Length - unit.Length);
            if (!double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return fallback;
            if (!double.IsFinite(number)) return fallback;
            return unit switch
            {
                "cm" => number * 10,
                "in" => number * 25.4,
                "pt" => number * 25.4 / 72,
                "pc" => number * 12 * 25.4 / 72,
                "px" => number * 25.4 / 96,
                _ => number
            };
        }

        private static double ParseLengthPt(string value, double fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            // LibreOffice can occasionally serialise line stroke as a relative width.
            // Do not treat that unit suffix as an absolute ODG millimetre value.
            if (value.Trim().EndsWith("%", StringComparison.Ordinal)) return fallback;
            // The fallback is given in points, so it is converted to millimetres for ParseLengthMm
            // and the result converted back. For example, "0.35mm" gives about 0.99 pt.
            return ParseLengthMm(value, fallback * 25.4 / 72d) * 72d / 25.4;
        }

        /// <summary>
        /// 25.4 mm gives 72 pt.
        /// </summary>
        private static double MmToPt(double mm) => mm * 72 / 25.4;

        /// <summary>
        /// Returns ARGB hex: "#1a2b3c" becomes "#FF1A2B3C" with opaque alpha, a nine-character
        /// value is only uppercased, and any other form returns the fallback.
        /// </summary>
        private static string NormalizeOdfColor(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            string text = value.Trim();
            if (text.Length == 7 && text[0] == '#') return "#FF" + text.Substring(1).ToUpperInvariant();
            if (text.Length == 9 && text[0] == '#') return "#" + text.Substring(1).ToUpperInvariant();
            return fallback;
        }
    }
}
