/*
 * Finds a LibreOffice executable, runs it headless to convert a .pub file into an ODG package
 * inside a per-call temp folder, then reads the package's content.xml and styles.xml to rebuild
 * every drawing page as JalveLor design objects. Import drives the fixed order: create the temp
 * folder, ConvertToOdg, ParseOdg, then delete the folder whatever happened. ParseOdg builds the
 * style and fill-image lookup maps once and passes them, the open zip and the shared result into
 * the recursive ImportOdgNode, which sends each element to group, table, image, bitmap-fill, shape
 * or text handling. Limit breaches throw InvalidDataException and abort the whole import; any
 * other per-node failure becomes a warning and the import continues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class LibreOfficeOdgImporter
    {
        public static string? FindSoffice()
        {
            // Non-Windows hosts get null before any lookup, because every candidate below is
            // soffice.exe.
            if (!OperatingSystem.IsWindows()) return null;
            // The environment override wins only when it names an existing file; a set but wrong
            // path falls through to the standard install folders.
            var env = Environment.GetEnvironmentVariable("JALVELOR_LIBREOFFICE");
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
            // 64-bit Program Files is checked before the x86 folder; GetFolderPath can return an
            // empty string, which is skipped.
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                var candidate = Path.Combine(root, "LibreOffice", "program", "soffice.exe");
                if (File.Exists(candidate)) return candidate;
            }
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrWhiteSpace(path))
            {
                // PATH entries are trimmed and tried in order, and any exception from a malformed
                // entry skips only that entry instead of ending the search.
                foreach (var part in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        var candidate = Path.Combine(part.Trim(), "soffice.exe");
                        if (File.Exists(candidate)) return candidate;
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Each call gets its own GUID-named folder, so concurrent imports never share output files
        /// or LibreOffice profiles. ParseOdg disposes its zip before returning, so the folder is no
        /// longer held open when the finally block runs.
        /// </summary>
        public static LegacyPubImportResult Import(string pubPath, string soffice)
        {
            string temp = Path.Combine(Path.GetTempPath(), "JalveLor-ODG-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                string odg = ConvertToOdg(pubPath, soffice, temp);
                return ParseOdg(pubPath, odg);
            }
            finally
            {
                // Recursive deletion also removes the private profile and the .odg; a failure here
                // is swallowed so it cannot replace the import's result or its exception.
                try { Directory.Delete(temp, true); } catch { }
            }
        }

        private static string ConvertToOdg(string pubPath, string soffice, string temp)
        {
            var psi = new ProcessStartInfo
            {
                FileName = soffice,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = temp
            };
            // Use a private cold profile so conversion is deterministic and cannot
            // inherit add-ins, user extensions or a hung job from the operator's
            // normal LibreOffice profile.
            string profile = Path.Combine(temp, "lo-profile");
            Directory.CreateDirectory(profile);
            psi.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.GetFullPath(profile) + Path.DirectorySeparatorChar).AbsoluteUri.TrimEnd('/'));
            psi.ArgumentList.Add("--headless");
            psi.ArgumentList.Add("--nologo");
            psi.ArgumentList.Add("--nodefault");
            psi.ArgumentList.Add("--nolockcheck");
            psi.ArgumentList.Add("--convert-to");
            psi.ArgumentList.Add("odg");
            psi.ArgumentList.Add("--outdir");
            psi.ArgumentList.Add(temp);
            // Using ArgumentList lets Process quote paths that contain spaces, so the input path
            // reaches soffice as one argument.
            psi.ArgumentList.Add(pubPath);
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start LibreOffice.");
            // Both pipes are drained asynchronously before waiting, otherwise a full output buffer
            // could block the child while WaitForExit waits on it.
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            var stderrTask = p.StandardError.ReadToEndAsync();
            // 120000 ms is the two-minute limit; on timeout the whole process tree is killed and
            // the pending reads are abandoned.
            if (!p.WaitForExit(120000))
            {
                try { p.Kill(true); } catch { }
                throw new TimeoutException("LibreOffice did not finish converting the .pub file within two minutes.");
            }
            string stdout = stdoutTask.GetAwaiter().GetResult();
            string stderr = stderrTask.GetAwaiter().GetResult();
            // LibreOffice writes the output under the input's base name, so report.pub becomes
            // temp\report.odg. A nonzero exit or a missing file throws with stderr, or with stdout
            // when stderr is blank.
            string output = Path.Combine(temp, Path.GetFileNameWithoutExtension(pubPath) + ".odg");
            if (p.ExitCode != 0 || !File.Exists(output))
                throw new InvalidOperationException("LibreOffice could not convert this .pub file to an editable intermediate document. " + (string.IsNullOrWhiteSpace(stderr) ? stdout : stderr));
            return output;
        }

        private static LegacyPubImportResult ParseOdg(string sourcePub, string odgPath)
        {
            var odgInfo = new FileInfo(odgPath);
            // The size is checked before the zip is opened: an empty file and anything above 2 GiB
            // are rejected outright.
            if (!odgInfo.Exists || odgInfo.Length <= 0) throw new InvalidDataException("The converted ODG file is missing or empty.");
            if (odgInfo.Length > MaxOdgBytes) throw new InvalidDataException("The converted ODG file is too large to import safely.");
            using var zip = ZipFile.OpenRead(odgPath);
            var content = LoadXml(zip, "content.xml");
            var styles = TryLoadXml(zip, "styles.xml");
            // content.xml is required, while styles.xml may be absent; because content is passed
            // first, a style with the same name in styles.xml replaces the content.xml one.
            var styleMap = BuildStyleMap(content, styles);
            var fillImageMap = BuildFillImageMap(content, styles);
            var pageSize = ExtractPageSize(content, styles);
            var meta = new DocumentImportMetadata { SourceFormat = "Microsoft Publisher (.pub)", SourcePath = Path.GetFileName(sourcePub), ImportEngine = "LibreOffice/libmspub → ODG", ImportedAtUtc = DateTime.UtcNow };
            var doc = new JalveLorDocument
            {
                Title = Path.GetFileNameWithoutExtension(sourcePub),
                Product = "JalveLor Studio",
                FileVersion = 9,
                Pages = new List<PageModel>(),
                ImportMetadata = meta
            };
            var result = new LegacyPubImportResult { Document = doc, Engine = "LibreOffice/libmspub → ODG" };

            // Only the first office:drawing is read, and taking 2001 pages is enough to detect the
            // 2,000-page limit without materialising a larger list.
            var pages = content.Descendants(Office + "drawing").FirstOrDefault()?.Elements(Draw + "page")
                        .Take(2001).ToList() ?? new List<XElement>();
            if (pages.Count == 0) throw new InvalidDataException("LibreOffice created an ODG file but no drawing pages were found.");
            if (pages.Count > 2000) throw new InvalidDataException("The converted publication contains more than 2,000 pages and exceeds JalveLor's safe import limit.");
            int pageNo = 0;
            foreach (var sourcePage in pages)
            {
                pageNo++;
                // Every page gets the same size from ExtractPageSize; unnamed pages fall back to a
                // 1-based label such as "Page 3".
                var page = new PageModel
                {
                    Name = (string?)sourcePage.Attribute(Draw + "name") ?? $"Page {pageNo}",
                    WidthMm = pageSize.Item1,
                    HeightMm = pageSize.Item2,
                    BackgroundColor = "#FFFFFFFF"
                };
                foreach (var node in sourcePage.Elements())
                {
                    // Limit exceptions propagate to abort the import; any other failure is
                    // recorded as, for example, "Page 3, frame: message", and the next node is
                    // processed. The item count is rechecked after each top-level node because one
                    // group can add many objects.
                    try
                    {
                        ImportOdgNode(zip, node, page, result, styleMap, fillImageMap, pageNo, 0);
                        if (page.Items.Count > MaxPublisherObjectsPerPage)
                            throw new InvalidDataException($"Page {pageNo} exceeds JalveLor's 50,000-object safe import limit.");
                    }
                    catch (InvalidDataException) { throw; }
                    catch (Exception ex) { result.Warnings.Add($"Page {pageNo}, {node.Name.LocalName}: {ex.Message}"); }
                }
                doc.Pages.Add(page);
            }
            // The warnings are copied into the metadata only after all pages are built, so this is
            // a snapshot of the complete list.
            meta.ImportWarnings = result.Warnings.ToList();
            DocumentPersistence.Normalize(doc);
            return result;
        }

        /// <summary>
        /// Dispatch order is group, table, image, bitmap fill, then shape or text, and the first
        /// match returns; a frame containing both a table and an image imports only the table.
        /// </summary>
        private static void ImportOdgNode(ZipArchive zip, XElement node, PageModel page, LegacyPubImportResult result, Dictionary<string, XElement> styles, Dictionary<string, string> fillImages, int pageNo, int depth)
        {
            // Depth counts group nesting, starting at 0 for elements directly under a page, so the
            // 129th nested level throws.
            if (depth > 128) throw new InvalidDataException($"Page {pageNo} contains drawing groups nested more than 128 levels deep.");
            if (page.Items.Count > MaxPublisherObjectsPerPage) throw new InvalidDataException($"Page {pageNo} exceeds JalveLor's 50,000-object safe import limit.");
            string tag = node.Name.LocalName;
            // Placement is read even for groups, which ignore it because their children read their
            // own.
            var (x, y, w, h, rot) = ReadOdgPlacement(node);
            string name = (string?)node.Attribute(Draw + "name") ?? tag;
            string id = Guid.NewGuid().ToString("N");
            // Group children are flattened onto the page and receive no GroupId. The warning fires
            // when the group carries its own transform or position.
            if (tag == "g")
            {
                // Preserve nested container structure while letting the individual
                // children carry their own transforms.
                bool hasGroupTransform = node.Attribute(Draw + "transform") != null;
                if (hasGroupTransform || node.Attribute(Svg + "x") != null || node.Attribute(Svg + "y") != null)
                    result.Warnings.Add($"Page {pageNo}, {name}: grouped-object transforms may be simplified by the standalone importer; verify this group against the original publication.");
                foreach (var child in node.Elements()) ImportOdgNode(zip, child, page, result, styles, fillImages, pageNo, depth + 1);
                return;
            }
            // Descendants is searched, so a table anywhere inside the node, such as inside a
            // frame, takes precedence.
            var table = node.Descendants(Table + "table").FirstOrDefault();
            if (table != null)
            {
                ImportOdgTable(table, page, result, styles, x, y, w, h, rot, id, pageNo);
                return;
            }
            var image = node.Descendants(Draw + "image").FirstOrDefault();
            if (image != null)
            {
                string? href = (string?)image.Attribute(Xlink + "href");
                // A missing href or an image that fails to load gives a warning and no object;
                // loaded images stretch to fill the placement box.
                if (!string.IsNullOrWhiteSpace(href) && TryLoadOdgImage(zip, href!, out string dataUrl))
                {
                    page.Items.Add(new DesignObjectModel { Type = DesignObjectType.Image, Name = name, Xmm = x, Ymm = y, WidthMm = w, HeightMm = h, Rotation = rot, ImagePngBase64 = dataUrl, ImageFit = ImageFitMode.Stretch });
                    result.ImageObjects++;
                }
                else result.Warnings.Add($"Page {pageNo}, {name}: image format could not be decoded; object was skipped.");
                return;
            }
            // A shape whose graphic style fills with a named bitmap becomes an Image object. If
            // the lookup or the load fails, processing falls through to shape and text handling
            // without a warning.
            if (TryGetOdgBitmapFillHref(node, styles, fillImages, out string? fillImageHref) && !string.IsNullOrWhiteSpace(fillImageHref) && TryLoadOdgImage(zip, fillImageHref!, out string fillDataUrl))
            {
                page.Items.Add(new DesignObjectModel { Type = DesignObjectType.Image, Name = name, Xmm = x, Ymm = y, WidthMm = w, HeightMm = h, Rotation = rot, ImagePngBase64 = fillDataUrl, ImageFit = ImageFitMode.Stretch });
                result.ImageObjects++;
                return;
            }

            string text = ReadOdgText(node);
            var shape = MapOdgShape(node);
            // Frames are excluded even when MapOdgShape recognises them, so a frame contributes
            // text only.
            if (shape != null && tag != "frame")
            {
                var shapeObject = NewOdgGeometry(shape.Value, node, styles, name, x, y, w, h, rot);
                // The shape and its text share the node's fresh GUID as GroupId so they stay
                // linked; the text is named "<name> text".
                if (!string.IsNullOrWhiteSpace(text)) shapeObject.GroupId = id;
                page.Items.Add(shapeObject);
                result.ShapeObjects++;
            }
            if (!string.IsNullOrWhiteSpace(text))
            {
                var textObject = NewOdgText(node, styles, text, name + (shape == null ? "" : " text"), x, y, w, h, rot);
                if (shape != null && tag != "frame") textObject.GroupId = id;
                page.Items.Add(textObject);
                result.TextObjects++;
                // A text-only result is warned about unless the source was a frame or text-box,
                // where text was the expected outcome.
                if (shape == null && tag != "frame" && tag != "text-box")
                    result.Warnings.Add($"Page {pageNo}, {name}: unsupported drawing geometry was simplified to editable text.");
            }
            else if (shape == null && tag != "g" && tag != "page-thumbnail")
            {
                // Nodes with neither a shape nor text are reported here, while page thumbnails are
                // dropped silently.
                result.Warnings.Add($"Page {pageNo}, {name}: LibreOffice imported an unsupported {tag} object that JalveLor could not recreate natively.");
            }
        }

        /// <summary>
        /// Each cell becomes a bordered rectangle plus an optional text object, all sharing groupId
        /// and laid out row by row inside the node's placement box.
        /// </summary>
        private static void ImportOdgTable(XElement table, PageModel page, LegacyPubImportResult result, Dictionary<string, XElement> styles, double x, double y, double w, double h, double rotation, string groupId, int pageNo)
        {
            var rows = table.Elements(Table + "table-row").ToList();
            int rowCount = rows.Count;
            // The column count is the widest row's cell count; shorter rows are padded with empty
            // bordered cells.
            int colCount = rows.Select(r => r.Elements(Table + "table-cell").Count()).DefaultIfEmpty(0).Max();
            // An empty table returns without any object or warning.
            if (rowCount == 0 || colCount == 0) return;
            if (rowCount > 128 || colCount > 128)
                throw new InvalidDataException($"Page {pageNo} contains a {rowCount} × {colCount} table above JalveLor's editable-table safety limit.");
            // The worst case is two objects per cell; for example, a 100 × 100 table projects
            // 20,000 objects, so with 35,000 items already on the page the total of 55,000 throws.
            if (page.Items.Count + (long)rowCount * colCount * 2L > MaxPublisherObjectsPerPage)
                throw new InvalidDataException($"Page {pageNo} table would exceed JalveLor's 50,000-object safe import limit.");
            // Column widths default to 1.0 and are used only as relative weights, because they are
            // scaled to the box width below.
            double[] cols = Enumerable.Repeat(1.0, colCount).ToArray();
            var columns = table.Elements(Table + "table-column").ToList();
            for (int i = 0; i < Math.Min(colCount, columns.Count); i++)
            {
                var style = styles.GetValueOrDefault((string?)columns[i].Attribute(Table + "style-name") ?? "");
                double width = ParseLengthMm((string?)style?.Descendants(Style + "table-column-properties").FirstOrDefault()?.Attribute(Style + "column-width"), 0);
                if (width > 0) cols[i] = width;
            }
            double[] rowsMm = Enumerable.Repeat(1.0, rowCount).ToArray();
            for (int r = 0; r < rowCount; r++)
            {
                var style = styles.GetValueOrDefault((string?)rows[r].Attribute(Table + "style-name") ?? "");
                double height = ParseLengthMm((string?)style?.Descendants(Style + "table-row-properties").FirstOrDefault()?.Attribute(Style + "row-height"), 0);
                if (height > 0) rowsMm[r] = height;
            }
            // Totals normalise the weights: columns styled 20 mm and 60 mm inside a 40 mm box
            // become 10 mm and 30 mm.
            double cw = cols.Sum(), rh = rowsMm.Sum();
            double cy = y;
            for (int r = 0; r < rowCount; r++)
            {
                double rowH = h * rowsMm[r] / rh;
                double cx = x;
                var cells = rows[r].Elements(Table + "table-cell").ToList();
                for (int c = 0; c < colCount; c++)
                {
                    double cellW = w * cols[c] / cw;
                    var cellNode = c < cells.Count ? cells[c] : null;
                    string cellText = cellNode == null ? "" : ReadOdgText(cellNode);
                    // Cells are at least 0.5 mm in each direction, and each cell carries the
                    // table's rotation individually.
                    var border = new DesignObjectModel { Type = DesignObjectType.Rectangle, Name = $"Table R{r + 1}C{c + 1}", Xmm = cx, Ymm = cy, WidthMm = Math.Max(.5, cellW), HeightMm = Math.Max(.5, rowH), Rotation = rotation, FillColor = "#FFFFFFFF", StrokeColor = "#FF505050", StrokeWidthPt = .75, GroupId = groupId };
                    page.Items.Add(border);
                    result.ShapeObjects++;
                    result.TableCells++;
                    if (!string.IsNullOrWhiteSpace(cellText))
                    {
                        // Text is inset 0.5 mm horizontally and 0.4 mm vertically inside its cell,
                        // keeping the same 0.5 mm minimum size.
                        var textObj = NewOdgText(cellNode ?? table, styles, cellText, border.Name + " text", cx + .5, cy + .4, Math.Max(.5, cellW - 1), Math.Max(.5, rowH - .8), rotation);
                        textObj.GroupId = groupId;
                        page.Items.Add(textObj);
                        result.TextObjects++;
                    }
                    cx += cellW;
                }
                cy += rowH;
            }
            // This warning is added once for every table that produced cells.
            result.Warnings.Add($"Page {pageNo}: table imported as editable grouped cells. Merged cells and advanced border styles may be simplified.");
        }

        /// <summary>
        /// Missing style values default to a white fill, a dark stroke and a 0.35 mm line; stroke
        /// widths are converted to points and negative results clamped to 0.
        /// </summary>
        private static DesignObjectModel NewOdgGeometry(DesignObjectType type, XElement node, Dictionary<string, XElement> styles, string name, double x, double y, double w, double h, double rotation)
        {
            var style = ResolveStyle(node, styles);
            var gs = style?.Descendants(Style + "graphic-properties").FirstOrDefault();
            string fill = NormalizeOdfColor((string?)gs?.Attribute(Draw + "fill-color"), "#FFFFFFFF");
            string stroke = NormalizeOdfColor((string?)gs?.Attribute(Svg + "stroke-color"), "#FF202124");
            double lineMm = ParseLengthMm((string?)gs?.Attribute(Svg + "stroke-width"), .35);
            double lineWidth = MmToPt(lineMm);
            return new DesignObjectModel { Type = type, Name = name, Xmm = x, Ymm = y, WidthMm = w, HeightMm = h, Rotation = rotation, FillColor = fill, StrokeColor = stroke, StrokeWidthPt = Math.Max(0, lineWidth) };
        }

        private static DesignObjectModel NewOdgText(XElement node, Dictionary<string, XElement> styles, string text, string name, double x, double y, double w, double h, double rotation)
        {
            // Style lookup tries the first span, else the first paragraph, else the node itself,
            // and falls back to the node's own style when that element has none; the whole text
            // object uses this one style.
            var textStyle = ResolveStyle(node.Descendants(Text + "span").FirstOrDefault() ?? node.Descendants(Text + "p").FirstOrDefault() ?? node, styles) ?? ResolveStyle(node, styles);
            var tgs = textStyle?.Descendants(Style + "text-properties").FirstOrDefault();
            string family = (string?)tgs?.Attribute(Style + "font-name") ?? (string?)tgs?.Attribute(Fo + "font-family") ?? "Segoe UI";
            // Quotes are trimmed because ODF font families may be written like 'Times New Roman'.
            family = family.Trim('\'', '"');
            double fontPt = ParseLengthPt((string?)tgs?.Attribute(Fo + "font-size"), 12);
            // Only the literal value "bold" counts, so numeric weights such as 700 import as
            // regular.
            bool bold = string.Equals((string?)tgs?.Attribute(Fo + "font-weight"), "bold", StringComparison.OrdinalIgnoreCase);
            bool italic = string.Equals((string?)tgs?.Attribute(Fo + "font-style"), "italic", StringComparison.OrdinalIgnoreCase);
            string color = NormalizeOdfColor((string?)tgs?.Attribute(Fo + "color"), "#FF202124");
            // The font size defaults to 12 pt and is clamped to 3–400 pt; frames are fixed,
            // left-aligned, with the frame height as their minimum height.
            return new DesignObjectModel { Type = DesignObjectType.Text, Name = name, Xmm = x, Ymm = y, WidthMm = w, HeightMm = h, Rotation = rotation, Text = text, FontFamily = string.IsNullOrWhiteSpace(family) ? "Segoe UI" : family, FontSizePt = Math.Clamp(fontPt, 3, 400), Bold = bold, Italic = italic, TextColor = color, TextFrameMode = TextFrameMode.FixedFrame, TextMinimumHeightMm = h, TextAlignment = "Left" };
        }

        /// <summary>
        /// Style names are matched ordinally, so case matters, and a later document overrides an
        /// earlier one with the same name.
        /// </summary>
        private static Dictionary<string, XElement> BuildStyleMap(params XDocument?[] docs)
        {
            var map = new Dictionary<string, XElement>(StringComparer.Ordinal);
            foreach (var doc in docs)
            {
                if (doc == null) continue;
                foreach (var style in doc.Descendants(Style + "style"))
                {
                    string? name = (string?)style.Attribute(Style + "name");
                    if (!string.IsNullOrWhiteSpace(name)) map[name] = style;
                }
            }
            return map;
        }

        /// <summary>
        /// Maps each named fill image to its package href; entries missing either value are
        /// skipped, and later documents win on duplicate names.
        /// </summary>
        private static Dictionary<string, string> BuildFillImageMap(params XDocument?[] docs)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var doc in docs)
            {
                if (doc == null) continue;
                foreach (var fillImage in doc.Descendants(Draw + "fill-image"))
                {
                    string? name = (string?)fillImage.Attribute(Draw + "name");
                    string? href = (string?)fillImage.Attribute(Xlink + "href");
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(href)) map[name] = href;
                }
            }
            return map;
        }

        /// <summary>
        /// Returns true only when the node's graphic style fills with "bitmap", compared
        /// case-insensitively, and its image name resolves to a non-blank href.
        /// </summary>
        private static bool TryGetOdgBitmapFillHref(XElement node, Dictionary<string, XElement> styles, Dictionary<string, string> fillImages, out string? href)
        {
            href = null;
            var style = ResolveStyle(node, styles);
            var gs = style?.Descendants(Style + "graphic-properties").FirstOrDefault();
            if (!string.Equals((string?)gs?.Attribute(Draw + "fill"), "bitmap", StringComparison.OrdinalIgnoreCase)) return false;
            string? imageName = (string?)gs?.Attribute(Draw + "fill-image-name");
            if (string.IsNullOrWhiteSpace(imageName) || !fillImages.TryGetValue(imageName, out var found) || string.IsNullOrWhiteSpace(found)) return false;
            href = found;
            return true;
        }

        private static XElement? ResolveStyle(XElement node, Dictionary<string, XElement> styles)
        {
            // draw:style-name takes precedence over text:style-name, then table:style-name; null
            // results when no attribute exists or the name is not in the map.
            string? styleName = (string?)node.Attribute(Draw + "style-name") ?? (string?)node.Attribute(Text + "style-name") ?? (string?)node.Attribute(Table + "style-name");
            return styleName != null && styles.TryGetValue(styleName, out var s) ? s : null;
        }
    }
}
