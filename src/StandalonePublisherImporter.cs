/*
 * Converts a .pub file into the document model by running the hash-checked bundled converter on a
 * private copy of the file, then turning its SVG pages and JSON metadata into page objects. Import
 * verifies the bundle and snapshots the source. It runs the converter under time, memory and
 * output-size limits, then checks each top-level SVG page against element, nesting, reference and
 * decoded-pixel limits. ImportStructuredSvg walks each page in document order: text and pictures
 * are built from the JSON metadata, and the remaining artwork is sliced into one-object SVG files.
 * SharpVectors renders each slice, and ImportDrawing breaks the result into vector shapes, glyph
 * text, images or rasters. All intermediate files live in a per-call temporary folder, and the
 * only mutable shared state is the verified-file cache guarded by BundleLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace CaldeVio;

/// <summary>
/// Runs the bundled native libmspub 0.1.4 converter. No local installation or network connection is required.
/// </summary>
public static class StandalonePublisherImporter
{
    /// <summary>
    /// Wall-clock budget for one converter run, checked on each polling tick in RunConverter; when
    /// it is exceeded, the process tree is killed in that method's finally block.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Serializes VerifyBundle so that concurrent imports never read and update VerifiedFiles at
    /// the same time; the whole manifest walk, hashing included, runs under this lock.
    /// </summary>
    private static readonly object BundleLock = new();
    /// <summary>
    /// Bundle files whose SHA-256 already matched the manifest, keyed by full path and stamped with
    /// length and last-write time. A file is hashed again only when either stamp differs, so repeat
    /// imports in one process skip the hashing.
    /// </summary>
    private static readonly Dictionary<string, (long Length, DateTime Modified)> VerifiedFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every element lookup goes through this namespace, and ValidateSvg rejects elements in any
    /// other namespace.
    /// </summary>
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Cap on the source file's reported length and on the bytes actually copied into the snapshot.
    /// </summary>
    private const long MaxSourceBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Cap on each converter output file, enforced while the converter runs and again before
    /// parsing; it also limits the characters the XHTML reader accepts.
    /// </summary>
    private const long MaxIntermediateBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Working-set ceiling for the converter process, sampled about every 100 ms while it runs.
    /// </summary>
    private const long MaxWorkerMemory = 1536L * 1024 * 1024;

    /// <summary>
    /// Only checks that the bridge executable exists; hashes are checked per import by
    /// VerifyBundle, so a true value does not mean an import will pass verification.
    /// </summary>
    public static bool IsAvailable => File.Exists(Path.Combine(AppContext.BaseDirectory, "NativePub", "bin", "JalveLorPubBridge.exe"));
    public static string AvailabilityText => IsAvailable
        ? "Offline Publisher import is ready through the built-in libmspub engine."
        : "The built-in Publisher import component is missing. Repair or reinstall JalveLor Studio.";

    /// <summary>
    /// Returns the built document with its object counters and warnings. Validation failures
    /// surface as InvalidDataException, a missing file as FileNotFoundException, cancellation as
    /// OperationCanceledException and an over-long conversion as TimeoutException.
    /// </summary>
    public static LegacyPubImportResult Import(string source, LegacyPubImportMode mode = LegacyPubImportMode.Editable, CancellationToken cancellationToken = default)
    {
        // The WPF objects used later (bitmaps, drawing visuals, FlowDocument, glyph typefaces)
        // need an STA thread, so a call from any other apartment re-enters Import on a dedicated
        // STA thread through StaTask and blocks until it returns.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            return StaTask.Run(() => Import(source, mode, cancellationToken), "JalveLor offline Publisher import")
                .GetAwaiter().GetResult();
        cancellationToken.ThrowIfCancellationRequested();
        var sourceFile = new FileInfo(source);
        if (!sourceFile.Exists) throw new FileNotFoundException("The Publisher file could not be found.", source);
        if (!LegacyPubImportService.IsPubPath(source)) throw new InvalidDataException("Choose a Publisher .pub file.");
        // Zero-length files are rejected here as well as oversized ones, before any work is done.
        if (sourceFile.Length <= 0 || sourceFile.Length > MaxSourceBytes) throw new InvalidDataException("The Publisher file is empty or exceeds the 512 MB import limit.");
        // The bundle is verified before any temporary folder exists, so a damaged install fails
        // without leaving files behind.
        var converter = VerifyBundle();
        // A GUID-named folder per call keeps concurrent imports from sharing intermediate files;
        // the finally block deletes it, ignoring failures.
        var temporary = Path.Combine(Path.GetTempPath(), "JalveLor-NativePUB-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            var snapshot = Path.Combine(temporary, "source.pub");
            // Length and last-write time are captured before copying and compared afterwards to
            // detect a source that changed mid-copy.
            long expected = sourceFile.Length; var expectedModified = sourceFile.LastWriteTimeUtc;
            {
                // ReadWrite and Delete sharing lets the copy open a file that another program
                // still holds open for writing; the checks after the copy catch any change made
                // meanwhile.
                using var input = new FileStream(sourceFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var output = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[128 * 1024]; int count; long copied = 0;
                // Counting bytes during the copy bounds the snapshot even if the file grows after
                // its length was read; the token is checked once per 128 KiB block.
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { cancellationToken.ThrowIfCancellationRequested(); copied += count; if (copied > MaxSourceBytes) throw new InvalidDataException("The source grew beyond the safe import limit."); output.Write(buffer, 0, count); }
                // A copy that ends short or long of the length read earlier means the file changed
                // during the copy.
                if (copied != expected) throw new InvalidDataException("The source file changed while its working copy was being created. Save the source and retry.");
            }
            // This second comparison runs after both streams are closed: the refreshed length and
            // timestamp must still match, otherwise the snapshot could mix old and new content.
            cancellationToken.ThrowIfCancellationRequested(); sourceFile.Refresh(); if (!sourceFile.Exists || sourceFile.Length != expected || sourceFile.LastWriteTimeUtc != expectedModified) throw new InvalidDataException("The source file changed while its working copy was being created. Save the source and retry.");
            var xhtml = Path.Combine(temporary, "publication.xhtml"); var metadata = Path.Combine(temporary, "publication.json");
            // The converter reads only the snapshot and writes the XHTML pages and JSON metadata
            // into the same private folder.
            RunConverter(converter, snapshot, xhtml, metadata, cancellationToken);
            var meta = new FileInfo(metadata);
            // The XHTML size was checked inside RunConverter; the metadata file is checked here,
            // before it is read into memory.
            if (!meta.Exists || meta.Length <= 0 || meta.Length > MaxIntermediateBytes) throw new InvalidDataException("The native Publisher metadata is missing or exceeds its safe size.");
            using var json = JsonDocument.Parse(File.ReadAllText(metadata));
            // Only schema version 1 is accepted, and pages must be an array, because it is paired
            // with the SVG pages by index; GetInt32 throws if schemaVersion is not an integer.
            if (!json.RootElement.TryGetProperty("schemaVersion", out var version) || version.GetInt32() != 1 || !json.RootElement.TryGetProperty("pages", out var nativePages) || nativePages.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("The native Publisher metadata schema is invalid.");
            // DTDs are ignored and no resolver is set, so loading fetches nothing outside the
            // file, and the reader stops at MaxIntermediateBytes characters.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = MaxIntermediateBytes, MaxCharactersFromEntities = 0 };
            using var reader = XmlReader.Create(xhtml, readerSettings);
            // Only outermost svg elements count as pages; nested ones stay part of their page.
            // Taking 2001 is enough to detect the over-limit case without listing every element.
            var pages = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Descendants(Svg + "svg")
                .Where(e => !e.Ancestors(Svg + "svg").Any()).Take(2001).ToList();
            // The metadata pages array must have exactly one entry per SVG page, because
            // nativePages[i] is used with pages[i] below.
            if (pages.Count == 0 || pages.Count > 2000 || nativePages.GetArrayLength() != pages.Count)
                throw new InvalidDataException("The Publisher engine did not return a supported set of document pages.");
            var document = new JalveLorDocument
            {
                Title = Path.GetFileNameWithoutExtension(source),
                Pages = new List<PageModel>(),
                ImportMetadata = new DocumentImportMetadata
                {
                    SourceFormat = "Microsoft Publisher (.pub)", SourcePath = Path.GetFileName(source),
                    ImportEngine = "Bundled libmspub 0.1.4 - SVG", ImportedAtUtc = DateTime.UtcNow
                }
            };
            // Counters and warnings on this result accumulate across all pages; only the engine
            // label depends on the mode.
            var result = new LegacyPubImportResult
            { Document = document, Engine = mode == LegacyPubImportMode.ExactVisual
                ? "Bundled libmspub 0.1.4 - SVG (converted SVG preview)"
                : "Bundled libmspub 0.1.4 - editable SVG objects" };
            for (var i = 0; i < pages.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The XElement copy constructor detaches the page, so shadow expansion and slicing
                // edit the copy, and ancestor and nesting checks stop at this page's root.
                var svg = new XElement(pages[i]);
                ValidateSvg(svg);
                // Width and height attributes go through ReadLengthMm; a missing or unparseable
                // attribute yields NaN, which the next check rejects.
                var width = ReadLengthMm((string?)svg.Attribute("width"));
                var height = ReadLengthMm((string?)svg.Attribute("height"));
                // Page sides must lie between 1 and 10,000 mm; NaN fails the IsFinite test.
                if (!double.IsFinite(width) || !double.IsFinite(height) || width < 1 || height < 1 || width > 10000 || height > 10000)
                    throw new InvalidDataException($"Page {i + 1} has unsupported dimensions.");
                var page = new PageModel
                {
                    Name = $"Page {i + 1}",
                    WidthMm = width,
                    HeightMm = height
                };
                if (mode == LegacyPubImportMode.ExactVisual)
                {
                    // The page is built as editable objects first and then rendered into one page image.
                    var previewResult = new LegacyPubImportResult { Document = document, Engine = result.Engine };
                    ImportStructuredSvg(svg, nativePages[i], temporary, page, previewResult, cancellationToken);
                    result.Warnings.AddRange(previewResult.Warnings);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The page is first built in full as structured objects, and only then
                    // rendered, so the bitmap shows exactly what the editable path would produce.
                    var rendered = MainWindow.RenderPageBitmap(page, 300, false);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Millimetres become 96-per-inch units: 210 mm gives about 793.7, which
                    // NewFrame converts back to 210 mm, so the image covers the whole page.
                    var frameWidth = width * 96.0 / 25.4;
                    var frameHeight = height * 96.0 / 25.4;
                    var image = NewFrame(new Rect(0, 0, frameWidth, frameHeight), DesignObjectType.Image, "Converted page", 1);
                    image.ImagePngBase64 = ImageHelpers.ToPngBase64(rendered);
                    image.ImageFit = ImageFitMode.Stretch;
                    // The structured objects only served as the render source and are replaced by
                    // the single page image.
                    page.Items.Clear();
                    page.Items.Add(image);
                    result.ImageObjects++;
                    result.FlattenedObjects++;
                }
                else
                    ImportStructuredSvg(svg, nativePages[i], temporary, page, result, cancellationToken);
                document.Pages.Add(page);
            }
            // Added once after all pages, so every successful import carries at least this
            // warning.
            result.Warnings.Add("The standalone engine reconstructs supported Publisher content. Compare the converted pages with your original: Publisher-specific effects and text layout can differ.");
            // The metadata receives a snapshot of the warnings at this point; later additions to
            // result.Warnings do not reach it.
            document.ImportMetadata.ImportWarnings = result.Warnings.ToList();
            DocumentPersistence.Normalize(document);
            return result;
        }
        finally { try { Directory.Delete(temporary, true); } catch { } }
    }

    /// <summary>
    /// Checks every file listed in the manifest's Files object against its hex SHA-256 and returns
    /// the converter path. The manifest must list the bridge executable itself, so a converter that
    /// is not listed is never started.
    /// </summary>
    private static string VerifyBundle()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "NativePub");
        var bin = Path.Combine(root, "bin");
        var manifest = Path.Combine(root, "manifest.json");
        if (!File.Exists(manifest)) throw new InvalidDataException("The Publisher import component manifest is missing. Repair the installation.");
        using var json = JsonDocument.Parse(File.ReadAllText(manifest));
        if (!json.RootElement.TryGetProperty("Files", out var files) || files.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The Publisher import component manifest is invalid.");
        var converterPresent = false;
        lock (BundleLock)
        foreach (var file in files.EnumerateObject())
        {
            // Entries must be bare file names; a name with a directory part or a separator is
            // refused before it is combined with bin.
            if (Path.GetFileName(file.Name) != file.Name || file.Name.Contains('/') || file.Name.Contains('\\'))
                throw new InvalidDataException("The Publisher component manifest contains an invalid filename.");
            var path = Path.Combine(bin, file.Name);
            var info = new FileInfo(path);
            if (!info.Exists) throw new InvalidDataException("A built-in Publisher component is missing: " + file.Name);
            var stamp = (info.Length, info.LastWriteTimeUtc);
            // A cache hit needs path, length and last-write time to match; otherwise the file is
            // hashed again, and the cache is updated only after the hash matches.
            if (!VerifiedFiles.TryGetValue(path, out var verified) || verified.Length != stamp.Length || verified.Modified != stamp.LastWriteTimeUtc)
            {
                using var stream = File.OpenRead(path);
                var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                // The comparison ignores case, so the manifest may use upper- or lowercase hex;
                // GetString throws if a manifest value is not a string.
                if (!actual.Equals(file.Value.GetString(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A built-in Publisher component failed its integrity check: " + file.Name);
                VerifiedFiles[path] = stamp;
            }
            if (file.Name.Equals("JalveLorPubBridge.exe", StringComparison.OrdinalIgnoreCase)) converterPresent = true;
        }
        // Every listed file is checked even when the converter appears early, so a mismatch
        // anywhere in the bundle blocks the import.
        if (!converterPresent) throw new InvalidDataException("The Publisher converter is absent from its component manifest.");
        return Path.Combine(bin, "JalveLorPubBridge.exe");
    }

    /// <summary>
    /// Starts the converter with the snapshot, XHTML and JSON paths as three arguments, then polls
    /// until it exits. Each 100 ms tick enforces cancellation, the time limit, the memory ceiling
    /// and the output-size cap. A nonzero exit code becomes InvalidDataException carrying up to
    /// 4000 characters of stderr.
    /// </summary>
    private static void RunConverter(string converter, string source, string output, string metadata, CancellationToken cancellationToken)
    {
        // Reads a redirected stream to its end so that the child never blocks on a full pipe,
        // keeping only the first 4000 characters; later text is read and discarded. Line breaks
        // become spaces so that the text fits into one error message.
        static async Task<string> DrainAsync(StreamReader reader)
        {
            var buffer = new char[4096]; var retained = new StringBuilder(); int count;
            while ((count = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false)) > 0)
            {
                // Takes only what still fits: with 3,998 characters retained and 4,096 read, 2 are
                // appended; once 4,000 are retained, take is 0.
                var take = Math.Min(count, Math.Max(0, 4000 - retained.Length));
                if (take > 0) retained.Append(buffer, 0, take);
            }
            return retained.ToString().Replace('\r', ' ').Replace('\n', ' ');
        }
        var start = new ProcessStartInfo(converter)
        {
            WorkingDirectory = Path.GetDirectoryName(converter)!, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true
        };
        // ArgumentList passes each path as its own argument, so spaces in the temporary path need
        // no manual quoting.
        start.ArgumentList.Add(source); start.ArgumentList.Add(output); start.ArgumentList.Add(metadata);
        var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The child's PATH is replaced with the converter folder and the Windows system
        // directories instead of the inherited value.
        start.Environment["PATH"] = Path.GetDirectoryName(converter) + ";" + Path.Combine(systemRoot, "System32") + ";" + systemRoot;
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The built-in Publisher converter could not start.");
        // Both drains start before the wait loop, so neither pipe can fill up while the parent is
        // only polling.
        var errorTask = DrainAsync(process.StandardError);
        var outputTask = DrainAsync(process.StandardOutput);
        var waiting = Stopwatch.StartNew();
        try
        {
            // WaitForExit(100) doubles as the polling interval; the loop ends as soon as the
            // process exits.
            while (!process.WaitForExit(100))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (waiting.Elapsed > Timeout) throw new TimeoutException("This Publisher file exceeded the three-minute conversion limit.");
                // Refresh is needed because Process caches its counters. If the process exits
                // between the wait and the read, the InvalidOperationException is taken as normal
                // completion and the loop ends.
                try { process.Refresh(); if (process.WorkingSet64 > MaxWorkerMemory) throw new InvalidDataException("The Publisher conversion exceeded its safe memory limit."); }
                catch (InvalidOperationException) when (process.HasExited) { break; }
                // Output files are measured while the converter is still writing, so a runaway
                // output is stopped before it is ever parsed.
                if ((File.Exists(output) && new FileInfo(output).Length > MaxIntermediateBytes) ||
                    (File.Exists(metadata) && new FileInfo(metadata).Length > MaxIntermediateBytes))
                    throw new InvalidDataException("The converted publication exceeded the safe intermediate size limit.");
            }
            // Checked again after exit so that a cancelled import does not go on to read the
            // converter's output.
            cancellationToken.ThrowIfCancellationRequested();
            // Waiting on both drains after exit makes sure all output was consumed; only the
            // stderr text is used, in the error message.
            var error = errorTask.GetAwaiter().GetResult();
            outputTask.GetAwaiter().GetResult();
            if (process.ExitCode != 0)
                throw new InvalidDataException("The built-in Publisher engine could not decode this file." + (string.IsNullOrWhiteSpace(error) ? "" : " " + error));
            // The XHTML output must exist, be non-empty and be within the cap; the metadata file
            // is checked by the caller.
            var info = new FileInfo(output);
            if (!info.Exists || info.Length <= 0 || info.Length > MaxIntermediateBytes)
                throw new InvalidDataException("The Publisher engine produced no valid bounded output.");
        }
        finally
        {
            // Any early exit (cancellation, timeout or a limit) leaves the process running, so it
            // and its child processes are killed here. The 5-second wait lets the kill complete,
            // and errors are swallowed so that the original exception propagates.
            try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(5000); } } catch { }
        }
    }

    /// <summary>
    /// Walks one page element by element and throws at the first breach. The limits are 500,000
    /// elements, 128 ancestors, SVG-namespace elements only, no script or foreignObject, no event
    /// attributes, and references only to '#' fragments or embedded raster images. The decoded
    /// pixels of all images on the page share one budget.
    /// </summary>
    private static void ValidateSvg(XElement svg)
    {
        long decodedPixels = 0;
        int nodeCount = 0;
        foreach (var node in svg.DescendantsAndSelf())
        {
            if (++nodeCount > 500000) throw new InvalidDataException("The converted SVG exceeds its safe element limit.");
            // Take(130) stops the ancestor walk early; an element with more than 128 ancestors is
            // rejected.
            if (node.Ancestors().Take(130).Count() > 128) throw new InvalidDataException("The converted SVG exceeds its safe nesting limit.");
            // Only elements are visited here, so this rejects any non-SVG element, including XHTML
            // that was copied into the page.
            if (node.Name.Namespace != Svg) throw new InvalidDataException("The converted SVG contains unsupported external content.");
            if (node.Name.LocalName is "script" or "foreignObject") throw new InvalidDataException("The converted SVG contains active or foreign content.");
            // Style element text is scanned for @import and url() the same way as attribute
            // values.
            if (node.Name.LocalName == "style") ValidateResourceReferences(node.Value);
            foreach (var attribute in node.Attributes())
            {
                // Namespace declarations are skipped because their values are http: URIs that
                // ValidateResourceReferences would reject.
                if (attribute.IsNamespaceDeclaration) continue;
                var name = attribute.Name.LocalName; var value = attribute.Value.Trim();
                // Any attribute name beginning with "on", in any case, is treated as an event
                // handler.
                if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The converted SVG contains active attributes.");
                // Only the local name is compared, so both href and xlink:href are covered.
                if (name == "href")
                {
                    if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only common raster formats are accepted as embedded data; every other data URI is rejected.
                        var comma = value.IndexOf(',');
                        // Without a comma the prefix is empty and fails the list;
                        // "data:image/png;base64,iVBOR..." yields the prefix
                        // "data:image/png;base64". The comparison is case-sensitive.
                        var mime = comma < 0 ? "" : value.Substring(0, comma);
                        if (mime is not ("data:image/png;base64" or "data:image/jpeg;base64" or "data:image/gif;base64" or "data:image/bmp;base64" or "data:image/tiff;base64"))
                            throw new InvalidDataException("The converted publication contains an unsupported embedded image type.");
                        const int MaxEncodedEmbeddedBytes = 128 * 1024 * 1024;
                        var encoded = value.Substring(comma + 1);
                        // The encoded length is checked before decoding, so an oversized payload
                        // is refused without allocating its bytes.
                        if (encoded.Length > MaxEncodedEmbeddedBytes)
                            throw new InvalidDataException("An embedded Publisher image exceeds its safe size.");
                        // Convert.FromBase64String throws FormatException on malformed base64,
                        // which ends the import.
                        using var stream = new MemoryStream(Convert.FromBase64String(encoded), false);
                        BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        // Multi-frame images such as animated GIFs or multi-page TIFFs are
                        // refused; exactly one frame is required.
                        if (decoder.Frames.Count != 1)
                            throw new InvalidDataException("The converted image does not contain one supported frame.");
                        BitmapSource frame = decoder.Frames[0];
                        // checked turns an overflow of the running total into an
                        // OverflowException. The budget is per page: two 10,000 × 6,000 images
                        // reach exactly 120,000,000 pixels, and any further pixel fails.
                        checked { decodedPixels += (long)frame.PixelWidth * frame.PixelHeight; }
                        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 || decodedPixels > 120_000_000L)
                            throw new InvalidDataException("The converted page exceeds its safe decoded-image budget.");
                        // An accepted data URI skips the url() and scheme scan below.
                        continue;
                    }
                    else if (!value.StartsWith('#'))
                        throw new InvalidDataException("The converted publication references external artwork.");
                }
                // Every other attribute value, for example style, fill, clip-path and filter, is
                // scanned for url(), @import and scheme prefixes.
                ValidateResourceReferences(value);
            }
        }
    }
    /// <summary>
    /// Rejects text that imports a stylesheet, uses url() with anything other than a non-empty '#'
    /// fragment, or contains http:, https: or file: anywhere. For example, url('#grad1') passes,
    /// while url(#) and url(data:...) throw.
    /// </summary>
    private static void ValidateResourceReferences(string value)
    {
        if (value.Contains("@import", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The converted SVG contains an external stylesheet.");
        foreach (Match match in Regex.Matches(value, @"url\s*\(([^)]*)\)", RegexOptions.IgnoreCase))
        {
            var reference = match.Groups[1].Value.Trim().Trim('\'', '"');
            if (!reference.StartsWith('#') || reference.Length < 2)
                throw new InvalidDataException("The converted SVG references an external resource.");
        }
        if (value.Contains("http:", StringComparison.OrdinalIgnoreCase) || value.Contains("https:", StringComparison.OrdinalIgnoreCase) || value.Contains("file:", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The converted SVG contains an external resource reference.");
    }

    private static double ReadLengthMm(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return double.NaN;
        // Accepts a signed decimal with an optional exponent and one of in, mm, cm, pt or px
        // written directly after it, case-sensitive. Values such as "50%", "1em" or "10 mm" fail
        // and give NaN.
        var match = Regex.Match(value.Trim(), @"^([+-]?[0-9]*\.?[0-9]+(?:[eE][+-]?[0-9]+)?)(in|mm|cm|pt|px)?$");
        if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)) return double.NaN;
        // Unitless values are read like px at 96 per inch: "96" and "96px" both give 25.4 mm,
        // "72pt" gives 25.4 mm, "1in" gives 25.4 mm and "2.5cm" gives 25 mm.
        return match.Groups[2].Value switch { "in" => amount * 25.4, "cm" => amount * 10, "pt" => amount * 25.4 / 72, "mm" => amount, _ => amount * 25.4 / 96 };
    }

    /// <summary>
    /// Recursively turns a SharpVectors drawing tree into page items. Leaves become vector, text or
    /// image objects when their converters accept them; anything else is rendered to a bitmap by
    /// AddRaster. parent is the combined transform of all enclosing groups, and opacity is the
    /// product of their opacities.
    /// </summary>
    private static void ImportDrawing(Drawing drawing, Matrix parent, double opacity, PageModel page, LegacyPubImportResult result, CancellationToken cancellationToken, int depth)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Depth and the page's item count are checked before anything is added, so deep or huge
        // trees throw instead of recursing further.
        if (depth > 128 || page.Items.Count >= 50000) throw new InvalidDataException("The converted publication exceeds its safe object or nesting limit.");
        if (drawing is DrawingGroup group)
        {
            // Append makes the group's own transform apply first and the inherited one after it.
            // For example, a group scaled by 2 inside a parent translated by (10,0) maps x = 1 to
            // 12.
            var matrix = group.Transform?.Value ?? Matrix.Identity; matrix.Append(parent); var nextOpacity = opacity * group.Opacity;
            // A clipped or masked group is represented as one composite raster so
            // its content and mask are never lost in separate children.
            if (group.ClipGeometry != null || group.OpacityMask != null)
            {
                // The group itself is passed with the parent's matrix and opacity, because
                // rendering the group applies its own transform, clip, mask and opacity.
                AddRaster(group, parent, opacity, page, result, "Clipped artwork");
                return;
            }
            // Children receive the combined matrix and opacity, so every leaf is placed directly
            // in page coordinates.
            foreach (var child in group.Children) ImportDrawing(child, matrix, nextOpacity, page, result, cancellationToken, depth + 1);
            return;
        }
        // When TryGeometry or TryText declines, control falls through to the raster call at the
        // end instead of dropping the drawing.
        if (drawing is GeometryDrawing geometry && TryGeometry(geometry, parent, opacity, out var shape)) { page.Items.Add(shape); result.ShapeObjects++; return; }
        if (drawing is GlyphRunDrawing glyphRun && TryText(glyphRun, parent, opacity, out var text)) { page.Items.Add(text); result.TextObjects++; return; }
        // Images become picture frames only under scale-and-translate transforms; rotated or
        // sheared images, and image sources that are not bitmaps, fall through to AddRaster.
        if (drawing is ImageDrawing image && image.ImageSource is BitmapSource source && IsSimpleTransform(parent))
        {
            var rect = new MatrixTransform(parent).TransformBounds(image.Rect);
            if (!rect.IsEmpty && rect.Width > 0 && rect.Height > 0)
            {
                var picture = NewFrame(rect, DesignObjectType.Image, "Publisher image", opacity);
                picture.ImagePngBase64 = ImageHelpers.ToPngBase64(source);
                picture.ImageFit = ImageFitMode.Stretch;
                // TransformBounds yields a positive-size box, so a negative scale on an axis has
                // to be recorded separately as a flip.
                picture.FlipHorizontal = parent.M11 < 0; picture.FlipVertical = parent.M22 < 0;
                page.Items.Add(picture); result.ImageObjects++; return;
            }
        }
        // Also reached for a zero-size image; AddRaster then finds empty bounds and adds nothing.
        AddRaster(drawing, parent, opacity, page, result, drawing is GlyphRunDrawing ? "Decorative lettering" : "Publisher artwork");
    }

    /// <summary>
    /// Converts a geometry with solid, fully opaque brushes into a vector object whose path data is
    /// relative to its frame. It returns false, sending the drawing to rasterization, for other
    /// brush types, translucent brushes, unsupported pens or transforms on stroked shapes, path
    /// content that cannot be written, or degenerate bounds.
    /// </summary>
    private static bool TryGeometry(GeometryDrawing drawing, Matrix parent, double opacity, out DesignObjectModel? model)
    {
        model = null;
        if (drawing.Geometry == null
            || (drawing.Brush != null && drawing.Brush is not SolidColorBrush)
            || (drawing.Pen?.Brush != null && drawing.Pen.Brush is not SolidColorBrush)) return false;
        // The brush's own Opacity must be exactly 1; transparency carried in the colour's alpha is
        // still kept through Color.ToString.
        if (drawing.Brush is SolidColorBrush fillBrush && fillBrush.Opacity != 1) return false;
        if (drawing.Pen?.Brush is SolidColorBrush strokeBrush && strokeBrush.Opacity != 1) return false;
        // Stroked vector output is limited to uniform, unsheared transforms and
        // plain pen settings; anything else falls back to a composite raster.
        var xLength = Math.Sqrt(parent.M11 * parent.M11 + parent.M12 * parent.M12);
        var yLength = Math.Sqrt(parent.M21 * parent.M21 + parent.M22 * parent.M22);
        // xLength and yLength are the lengths of the transformed unit axes, and this is the cosine
        // between them. A 30° rotation at scale 2 gives 2, 2 and 0 and is accepted; a scale of
        // (2,1) gives an anisotropy of 0.5 and is refused when stroked.
        var orthogonality = (parent.M11 / xLength) * (parent.M21 / yLength) + (parent.M12 / xLength) * (parent.M22 / yLength);
        var anisotropy = Math.Abs(xLength - yLength) / Math.Max(xLength, yLength);
        // These transform and pen rules apply only when a pen exists, because the stroke is stored
        // as one width; fills alone pass under any finite transform. Dashed pens are always
        // refused.
        if (drawing.Pen != null && (!double.IsFinite(xLength) || !double.IsFinite(yLength) || xLength <= 0 || yLength <= 0 ||
            Math.Abs(xLength - yLength) > 0.0001 || !double.IsFinite(anisotropy) || anisotropy > 0.0001 ||
            !double.IsFinite(orthogonality) || Math.Abs(orthogonality) > 0.0001 ||
            drawing.Pen.DashStyle.Dashes.Count > 0 || !double.IsFinite(drawing.Pen.MiterLimit) ||
            drawing.Pen.MiterLimit < 0 || drawing.Pen.MiterLimit > 100 ||
            !Enum.IsDefined(typeof(PenLineJoin), drawing.Pen.LineJoin) ||
            !Enum.IsDefined(typeof(PenLineCap), drawing.Pen.StartLineCap) ||
            !Enum.IsDefined(typeof(PenLineCap), drawing.Pen.EndLineCap))) return false;
        // Any geometry type is converted to a PathGeometry so that its figures and segments can be
        // inspected.
        var original = PathGeometry.CreateFromGeometry(drawing.Geometry);
        // Inspection rejects invalid paths and reports whether arcs or other segment types require
        // flattening.
        if (original == null || !TryInspectVectorPath(original, out var requiresFlattening)) return false;
        // The path's own transform applies first, then the inherited page transform.
        var matrix = original.Transform?.Value ?? Matrix.Identity; matrix.Append(parent);
        if (!FiniteVectorMatrix(matrix)) return false;
        PathGeometry transformedPath;
        if (requiresFlattening)
        {
            // Arcs and other unsupported segments are flattened into a fresh path;
            // the drawing's own geometry is never mutated.
            var flattened = drawing.Geometry.GetFlattenedPathGeometry(0.01, ToleranceType.Absolute);
            // The flattened geometry carries its own transform, so the matrix is rebuilt from it
            // rather than reused.
            matrix = flattened.Transform?.Value ?? Matrix.Identity; matrix.Append(parent);
            if (!FiniteVectorMatrix(matrix) || !TryTransformVectorPath(flattened, matrix, true, out transformedPath)) return false;
        }
        else if (!TryTransformVectorPath(original, matrix, false, out transformedPath)) return false;
        // The bounds of the already-transformed path, in page units, become the object's frame.
        var frame = transformedPath.Bounds;
        // Frames narrower or shorter than this threshold are refused, so hairline-thin paths go to
        // rasterization.
        if (frame.IsEmpty || !FiniteVectorPoint(frame.TopLeft) || !double.IsFinite(frame.Width) ||
            !double.IsFinite(frame.Height) || frame.Width < 0.0037795275590551186 || frame.Height < 0.0037795275590551186) return false;
        // Path points are written relative to the frame's top-left, so the data stays valid when
        // the frame is moved.
        if (!TryWriteVectorPath(transformedPath, frame.TopLeft, out var vectorData)) return false;
        // The pen thickness is scaled by the uniform transform length and converted from
        // 96-per-inch units to points: a thickness of 2 under scale 1.5 gives 3 units, which is
        // 2.25 pt.
        var stroke = drawing.Pen == null ? 0 : drawing.Pen.Thickness * xLength * 72.0 / 96.0;
        if (!double.IsFinite(stroke)) return false;
        model = NewFrame(frame, DesignObjectType.Rectangle, "Publisher vector", opacity);
        model.VectorPathData = vectorData;
        // A missing fill or stroke becomes a fully transparent colour, so that part of the object
        // draws nothing.
        model.FillColor = drawing.Brush is SolidColorBrush f ? f.Color.ToString() : "#00FFFFFF";
        model.StrokeColor = drawing.Pen?.Brush is SolidColorBrush s ? s.Color.ToString() : "#00FFFFFF"; model.StrokeWidthPt = stroke;
        model.VectorFrameMetadata = new VectorFrameMetadataModel();
        if (drawing.Pen is { } strokePen)
        {
            // Every join other than Bevel and Round, which here can only be Miter, maps to Miter.
            model.VectorFrameMetadata.StrokeLineJoin = strokePen.LineJoin switch { PenLineJoin.Bevel => VectorStrokeLineJoin.Bevel, PenLineJoin.Round => VectorStrokeLineJoin.Round, _ => VectorStrokeLineJoin.Miter };
            model.VectorFrameMetadata.StrokeStartLineCap = SourceLineCap(strokePen.StartLineCap);
            model.VectorFrameMetadata.StrokeEndLineCap = SourceLineCap(strokePen.EndLineCap);
            model.VectorFrameMetadata.StrokeMiterLimit = strokePen.MiterLimit;
        }
        return true;
    }

    /// <summary>
    /// Checks a path before it is transformed: a defined fill rule, a finite transform and points,
    /// at most 50,000 points across all figures, every figure filled, and every segment stroked
    /// without smooth joins. It returns true only if at least one point was seen; arcs and segment
    /// types without their own case set needsFlattening.
    /// </summary>
    private static bool TryInspectVectorPath(PathGeometry path, out bool needsFlattening)
    {
        needsFlattening = false;
        if (!Enum.IsDefined(typeof(FillRule), path.FillRule) || !FiniteVectorMatrix(path.Transform?.Value ?? Matrix.Identity)) return false;
        int points = 0;
        foreach (var figure in path.Figures)
        {
            // The start point counts toward the budget; unfilled figures, such as open stroke-only
            // lines, make the whole path fall back to rasterization.
            if (!figure.IsFilled || !FiniteVectorPoint(figure.StartPoint) || ++points > 50000) return false;
            foreach (var segment in figure.Segments)
            {
                if (!segment.IsStroked || segment.IsSmoothJoin) return false;
                switch (segment)
                {
                    case LineSegment line:
                        if (!CheckVectorPoints([line.Point], ref points)) return false;
                        break;
                    case BezierSegment bezier:
                        if (!CheckVectorPoints([bezier.Point1, bezier.Point2, bezier.Point3], ref points)) return false;
                        break;
                    case QuadraticBezierSegment quadratic:
                        if (!CheckVectorPoints([quadratic.Point1, quadratic.Point2], ref points)) return false;
                        break;
                    case PolyLineSegment poly:
                        if (!CheckVectorPoints(poly.Points, ref points)) return false;
                        break;
                    case PolyBezierSegment polyBezier:
                        // Poly-Bézier points must come in threes and poly-quadratic points in
                        // pairs, otherwise the C and Q commands written later would be malformed.
                        if (polyBezier.Points.Count % 3 != 0 || !CheckVectorPoints(polyBezier.Points, ref points)) return false;
                        break;
                    case PolyQuadraticBezierSegment polyQuad:
                        if (polyQuad.Points.Count % 2 != 0 || !CheckVectorPoints(polyQuad.Points, ref points)) return false;
                        break;
                    case ArcSegment arc:
                        if (!CheckVectorPoints([arc.Point], ref points) || !double.IsFinite(arc.Size.Width) || !double.IsFinite(arc.Size.Height) || !double.IsFinite(arc.RotationAngle) || !Enum.IsDefined(typeof(SweepDirection), arc.SweepDirection)) return false;
                        // An arc has no direct path command here and is flattened.
                        needsFlattening = true; break;
                    default:
                        // Other segment types are left to flattening rather than being refused
                        // here.
                        needsFlattening = true; break;
                }
            }
        }
        // A path without any figure has counted no point and is refused.
        return points > 0;
    }

    /// <summary>
    /// Shares one running count with the caller, so the 50,000-point limit covers the whole path;
    /// it stops at the first non-finite point.
    /// </summary>
    private static bool CheckVectorPoints(IEnumerable<Point> values, ref int count)
    {
        foreach (var point in values) if (++count > 50000 || !FiniteVectorPoint(point)) return false;
        return true;
    }

    /// <summary>
    /// Builds a new path whose points are the source points mapped through matrix, up to 50,000
    /// points. Each segment is cloned before its points are replaced, so stroke and join flags
    /// carry over. In flattened mode only line and polyline segments are accepted.
    /// </summary>
    private static bool TryTransformVectorPath(PathGeometry source, Matrix matrix, bool flattened, out PathGeometry transformed)
    {
        transformed = new PathGeometry { FillRule = source.FillRule };
        // The container's inherited matrix is already baked into these points;
        // a consumer must not apply it a second time.
        transformed.Transform = Transform.Identity;
        int pointCount = 0;
        bool valid = true;
        // Map records a failure in valid instead of throwing; the caller checks valid after the
        // start point and after each segment.
        Point Map(Point point) { if (++pointCount > 50000 || !FiniteVectorPoint(point)) valid = false; var mapped = matrix.Transform(point); if (!FiniteVectorPoint(mapped)) valid = false; return mapped; }
        PointCollection MapMany(PointCollection values)
        {
            // A collection that would exceed the remaining budget is refused before any of its
            // points is mapped.
            if (values.Count > 50000 - pointCount) { valid = false; return new PointCollection(); }
            var mapped = new PointCollection(values.Count);
            foreach (var value in values) mapped.Add(Map(value));
            return mapped;
        }
        foreach (var figure in source.Figures)
        {
            var mappedFigure = new PathFigure { StartPoint = Map(figure.StartPoint), IsClosed = figure.IsClosed, IsFilled = figure.IsFilled };
            if (!valid) return false;
            foreach (var segment in figure.Segments)
            {
                PathSegment replacement;
                switch (segment)
                {
                    case LineSegment line: var l = line.CloneCurrentValue(); l.Point = Map(line.Point); replacement = l; break;
                    case PolyLineSegment poly: var p = poly.CloneCurrentValue(); p.Points = MapMany(poly.Points); replacement = p; break;
                    case BezierSegment bezier when !flattened: var b = bezier.CloneCurrentValue(); b.Point1 = Map(bezier.Point1); b.Point2 = Map(bezier.Point2); b.Point3 = Map(bezier.Point3); replacement = b; break;
                    case QuadraticBezierSegment quadratic when !flattened: var q = quadratic.CloneCurrentValue(); q.Point1 = Map(quadratic.Point1); q.Point2 = Map(quadratic.Point2); replacement = q; break;
                    case PolyBezierSegment polyBezier when !flattened: var pb = polyBezier.CloneCurrentValue(); pb.Points = MapMany(polyBezier.Points); replacement = pb; break;
                    case PolyQuadraticBezierSegment polyQuad when !flattened: var pq = polyQuad.CloneCurrentValue(); pq.Points = MapMany(polyQuad.Points); replacement = pq; break;
                    // Arcs, curves in flattened mode and unknown segment types make the whole
                    // conversion fail, so the caller falls back to rasterization.
                    default: return false;
                }
                if (!valid) return false; mappedFigure.Segments.Add(replacement);
            }
            transformed.Figures.Add(mappedFigure);
        }
        return valid && pointCount > 0;
    }

    /// <summary>
    /// Writes a path as WPF path markup: F0 for even-odd or F1 for nonzero, then M, L, C, Q and Z
    /// commands with points shifted so that origin becomes 0,0. Output longer than 32,000
    /// characters fails. A unit square at (10,20) drawn as one polyline, with origin (10,20), gives
    /// "F1 M 0,0 L 1,0 1,1 0,1 Z ".
    /// </summary>
    private static bool TryWriteVectorPath(PathGeometry path, Point origin, out string data)
    {
        data = string.Empty;
        var value = new System.Text.StringBuilder(path.FillRule == FillRule.EvenOdd ? "F0 " : "F1 ");
        foreach (var figure in path.Figures)
        {
            if (!AppendCommand('M', [figure.StartPoint])) return false;
            foreach (var segment in figure.Segments)
            {
                var ok = segment switch
                {
                    LineSegment line => AppendCommand('L', [line.Point]),
                    PolyLineSegment poly => AppendCommand('L', poly.Points),
                    BezierSegment bezier => AppendCommand('C', [bezier.Point1, bezier.Point2, bezier.Point3]),
                    PolyBezierSegment polyBezier => AppendCommand('C', polyBezier.Points),
                    QuadraticBezierSegment quadratic => AppendCommand('Q', [quadratic.Point1, quadratic.Point2]),
                    PolyQuadraticBezierSegment polyQuad => AppendCommand('Q', polyQuad.Points),
                    _ => false
                };
                if (!ok) return false;
            }
            if (figure.IsClosed && !AppendText("Z ")) return false;
        }
        data = value.ToString();
        return true;
        bool AppendText(string text) { if (value.Length + text.Length > 32000) return false; value.Append(text); return true; }
        // G12 with the invariant culture keeps '.' as the decimal separator, so ',' separates only
        // x from y.
        bool Position(Point point) { var x = point.X - origin.X; var y = point.Y - origin.Y; return double.IsFinite(x) && double.IsFinite(y) && AppendText(x.ToString("G12", CultureInfo.InvariantCulture)) && AppendText(",") && AppendText(y.ToString("G12", CultureInfo.InvariantCulture)) && AppendText(" "); }
        // An empty PointCollection writes nothing, not even its command letter, so an empty
        // polyline leaves no dangling L.
        bool AppendCommand(char command, IEnumerable<Point> points) { if (points is PointCollection collectionPoints && collectionPoints.Count == 0) return true; if (!AppendText(command + " ")) return false; foreach (var point in points) if (!Position(point)) return false; return true; }
    }

    private static bool FiniteVectorPoint(Point point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
    private static bool FiniteVectorMatrix(Matrix matrix) => double.IsFinite(matrix.M11) && double.IsFinite(matrix.M12) &&
        double.IsFinite(matrix.M21) && double.IsFinite(matrix.M22) && double.IsFinite(matrix.OffsetX) && double.IsFinite(matrix.OffsetY);
    /// <summary>
    /// Flat covers Flat and any value outside the named cases; TryGeometry already refuses
    /// undefined caps.
    /// </summary>
    private static VectorStrokeLineCap SourceLineCap(PenLineCap cap) => cap switch { PenLineCap.Square => VectorStrokeLineCap.Square, PenLineCap.Round => VectorStrokeLineCap.Round, PenLineCap.Triangle => VectorStrokeLineCap.Triangle, _ => VectorStrokeLineCap.Flat };

    /// <summary>
    /// Turns a glyph run into a fixed-frame text object placed where the glyphs render. This
    /// happens only when the run reads left to right, is not sideways, has characters and a solid
    /// brush, and sits under a nonzero uniform, unsheared transform; otherwise it returns false and
    /// the run is rasterized.
    /// </summary>
    private static bool TryText(GlyphRunDrawing drawing, Matrix parent, double opacity, out DesignObjectModel? model)
    {
        model = null; var run = drawing.GlyphRun;
        // Only left-to-right horizontal text with a solid brush and a uniform,
        // unsheared transform becomes native text; everything else is rasterized.
        if (run.Characters == null || run.Characters.Count == 0 || run.IsSideways || run.BidiLevel % 2 != 0 || drawing.ForegroundBrush is not SolidColorBrush brush) return false;
        var xLength = Math.Sqrt(parent.M11 * parent.M11 + parent.M12 * parent.M12);
        var yLength = Math.Sqrt(parent.M21 * parent.M21 + parent.M22 * parent.M22);
        // Refuses zero scale, unequal axis scales and axes that are not perpendicular (a nonzero
        // dot product), so the frame can be rebuilt from a centre, one scale and an angle.
        if (xLength <= 0 || Math.Abs(xLength - yLength) > 0.0001 || Math.Abs(parent.M11 * parent.M21 + parent.M12 * parent.M22) > 0.0001) return false;
        var value = new string(run.Characters.ToArray());
        // A run of only spaces or other whitespace produces no text object.
        if (string.IsNullOrWhiteSpace(value)) return false;
        // ComputeAlignmentBox is relative to the baseline origin, so offsetting by that origin
        // places the box in the run's own coordinates.
        var box = run.ComputeAlignmentBox(); box.Offset(run.BaselineOrigin.X, run.BaselineOrigin.Y);
        if (box.IsEmpty || box.Width <= 0 || box.Height <= 0) return false;
        // Only the box centre goes through the transform. The frame is rebuilt around it at scaled
        // but unrotated size and rotated separately, so a rotated run keeps its centre.
        var center = parent.Transform(new Point(box.X + box.Width / 2, box.Y + box.Height / 2));
        var unrotated = new Rect(center.X - box.Width * xLength / 2, center.Y - box.Height * yLength / 2, box.Width * xLength, box.Height * yLength);
        model = NewFrame(unrotated, DesignObjectType.Text, "Publisher text", opacity);
        // The transform is uniform, so rotation and flipping can be recovered from it.
        model.Rotation = Math.Atan2(parent.M12, parent.M11) * 180 / Math.PI;
        // A negative determinant means the transform includes a reflection, which is stored as a
        // vertical flip.
        model.FlipVertical = parent.Determinant < 0;
        model.Text = value; model.FontFamily = run.GlyphTypeface.FamilyNames.Values.FirstOrDefault() ?? "Segoe UI";
        // The em size in 96-per-inch units is scaled and converted to points: em 16 at scale 1
        // gives 12 pt. Face weights of 600 and above count as bold.
        model.FontSizePt = run.FontRenderingEmSize * xLength * 72.0 / 96.0; model.Bold = run.GlyphTypeface.Weight.ToOpenTypeWeight() >= 600;
        model.Italic = run.GlyphTypeface.Style == FontStyles.Italic || run.GlyphTypeface.Style == FontStyles.Oblique; model.TextColor = brush.Color.ToString();
        model.TextFrameMode = TextFrameMode.FixedFrame;
        // The fixed frame keeps the measured glyph box height, and zero margins start the text
        // exactly at the box edge.
        model.TextMinimumHeightMm = model.HeightMm;
        model.TextAlignment = "Left"; model.TextVerticalAlignment = "Top"; model.TextMarginTopMm = model.TextMarginRightMm = model.TextMarginBottomMm = model.TextMarginLeftMm = 0;
        return true;
    }

    /// <summary>
    /// No rotation or shear terms beyond 1e-6; negative scales pass and are handled as flips by the
    /// caller.
    /// </summary>
    private static bool IsSimpleTransform(Matrix matrix) => Math.Abs(matrix.M12) < 0.000001 && Math.Abs(matrix.M21) < 0.000001;
    /// <summary>
    /// Converts a frame in 96-per-inch units into millimetres, with each side at least 0.001 mm,
    /// opacity clamped to 0..1, and fill and stroke fully transparent.
    /// </summary>
    private static DesignObjectModel NewFrame(Rect frame, DesignObjectType type, string name, double opacity) => new()
    {
        Type = type, Name = name, Xmm = frame.X * 25.4 / 96, Ymm = frame.Y * 25.4 / 96,
        WidthMm = Math.Max(0.001, frame.Width * 25.4 / 96), HeightMm = Math.Max(0.001, frame.Height * 25.4 / 96),
        Opacity = Math.Clamp(opacity, 0, 1), FillColor = "#00FFFFFF", StrokeColor = "#00FFFFFF", StrokeWidthPt = 0
    };
    /// <summary>
    /// Adds nothing and counts nothing when the transformed bounds are empty or have zero size. The
    /// generic rasterization warning is added once per result, when its first raster is counted.
    /// </summary>
    private static void AddRaster(Drawing drawing, Matrix matrix, double opacity, PageModel page, LegacyPubImportResult result, string name)
    {
        var bounds = new MatrixTransform(matrix).TransformBounds(drawing.Bounds); if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return;
        page.Items.Add(Raster(drawing, bounds, matrix, opacity, name)); result.ImageObjects++; result.FlattenedObjects++;
        if (result.FlattenedObjects == 1) result.Warnings.Add("Complex clipping, gradients or unsupported lettering were retained as separate rendered artwork.");
    }
    /// <summary>
    /// Renders the drawing into a bitmap that covers frame, at the pixel size RenderBudget chooses
    /// for 300 DPI. The drawing is wrapped in a group that carries matrix and opacity, so the
    /// bitmap already includes both and the returned frame uses opacity 1.
    /// </summary>
    private static DesignObjectModel Raster(Drawing drawing, Rect frame, Matrix matrix, double opacity, string name)
    {
        const double dpi = 300;
        var size = RenderBudget.Calculate(frame.Width, frame.Height, dpi);
        var rendered = new DrawingGroup { Transform = new MatrixTransform(matrix), Opacity = opacity };
        rendered.Children.Add(drawing);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The scale maps the frame's extent onto the bitmap's pixel size. The translate is
            // pushed after it, so it applies first and moves the frame's top-left corner to the
            // origin.
            context.PushTransform(new ScaleTransform(size.Width / frame.Width, size.Height / frame.Height));
            context.PushTransform(new TranslateTransform(-frame.X, -frame.Y)); context.DrawDrawing(rendered);
        }
        // At 96 DPI one bitmap pixel equals one unit of the scaled drawing; Freeze makes the
        // bitmap immutable before it is encoded.
        var bitmap = new RenderTargetBitmap(size.Width, size.Height, 96, 96, PixelFormats.Pbgra32); bitmap.Render(visual); bitmap.Freeze();
        var model = NewFrame(frame, DesignObjectType.Image, name, 1); model.ImagePngBase64 = ImageHelpers.ToPngBase64(bitmap); model.ImageFit = ImageFitMode.Stretch; return model;
    }

    /// <summary>
    /// Builds a picture frame from the image's JSON properties (position and size in mm, rotation,
    /// mirroring and crop) and from the bytes in the SVG node's data URI. ValidateSvg has already
    /// checked the data URI's type, size and frame count.
    /// </summary>
    private static DesignObjectModel BuildNativeImage(XElement node, JsonElement source, LegacyPubImportResult result)
    {
        var p = ReadProperties(source.GetProperty("properties"));
        // Placement, crop and rotation values come from the native JSON metadata.
        var x = Length(p, "svg:x"); var y = Length(p, "svg:y"); var w = Length(p, "svg:width"); var h = Length(p, "svg:height");
        if (!new[] { x, y, w, h }.All(double.IsFinite) || w <= 0 || h <= 0) throw new InvalidDataException("The native Publisher picture frame has invalid dimensions.");
        var href = node.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value;
        if (href == null) throw new InvalidDataException("The native Publisher picture has no embedded source.");
        var comma = href.IndexOf(',');
        // A missing comma or an over-long payload throws before anything is decoded.
        if (comma < 0 || href.Length - comma - 1 > 128 * 1024 * 1024) throw new InvalidDataException("The embedded Publisher picture exceeds its safe size.");
        var mime = href.Substring(0, comma); var encoded = href.Substring(comma + 1);
        string pngBase64;
        if (mime == "data:image/png;base64") pngBase64 = encoded; // Keep the producer's validated PNG bytes exactly.
        else
        {
            // Bound the decoded frame separately from the encoded size. A small
            // compressed image cannot request unlimited pixels.
            using var stream = new MemoryStream(Convert.FromBase64String(encoded), false);
            // OnLoad decodes the pixels at once, so the frame stays usable after the stream is
            // disposed.
            var native = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (native.Frames.Count != 1) throw new InvalidDataException("The Publisher picture has an unsupported number of frames.");
            var frame = native.Frames[0];
            // The product is computed in long to avoid int overflow: 20,000 × 10,000 = 200,000,000
            // pixels is refused.
            if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 || (long)frame.PixelWidth * frame.PixelHeight > 120_000_000L)
                throw new InvalidDataException("The Publisher picture exceeds its safe decoded-image limit.");
            pngBase64 = ImageHelpers.ToPngBase64(frame);
        }
        // jalvelor:image-rotation-degrees wins when it parses to a finite number, otherwise the
        // generic rotation is used. NativeRotation is evaluated as the fallback argument either
        // way, so a malformed generic rotation throws even when the explicit key is present.
        var model = new DesignObjectModel
        {
            Type = DesignObjectType.Image, Name = "Publisher picture", Xmm = x, Ymm = y, WidthMm = w, HeightMm = h,
            ImagePngBase64 = pngBase64, ImageFit = ImageFitMode.Stretch, FillColor = "#00FFFFFF", StrokeColor = "#00FFFFFF", StrokeWidthPt = 0,
            Rotation = Number(Get(p, "jalvelor:image-rotation-degrees", ""), NativeRotation(p)),
            FlipVertical = Get(p, "jalvelor:image-mirror-vertical") == "true"
        };
        if (!double.IsFinite(model.Rotation)) throw new InvalidDataException("The Publisher picture has an invalid rotation.");
        // % keeps the sign: -450 becomes -90 and 370 becomes 10.
        model.Rotation %= 360;
        // A missing or unparseable crop value reads as 0.
        double Crop(string edge) => Number(Get(p, "jalvelor:crop-" + edge), 0);
        // Outward or extreme crops are not applied; the original image and frame
        // are kept and a warning asks the user to review the crop.
        var left = Crop("left"); var top = Crop("top"); var right = Crop("right"); var bottom = Crop("bottom");
        if (!new[] { left, top, right, bottom }.All(double.IsFinite))
            throw new InvalidDataException("The Publisher picture has invalid crop metadata.");
        // Each crop value must lie in 0..0.98, and opposite sides may sum to at most 0.98. With
        // left 0.5 and right 0.5 the sum is 1.0, so no crop is applied and a warning is added
        // instead.
        if (new[] { left, top, right, bottom }.Any(c => c < 0 || c > 0.98) || left + right > 0.98 || top + bottom > 0.98)
            result.Warnings.Add("A picture uses an outward or extreme crop outside Studio's supported crop range. Its original image and frame were retained; review and correct its crop.");
        else { model.CropLeft = left; model.CropTop = top; model.CropRight = right; model.CropBottom = bottom; }
        return model;
    }

    /// <summary>
    /// Throws unless each SVG text element has exactly one metadata entry, matched by svgTextIndex,
    /// its position among the page's text elements in document order. Pictures are matched by
    /// svgImageIndex among images outside defs; an image without a metadata entry is rendered as
    /// artwork instead.
    /// </summary>
    private static void ImportStructuredSvg(XElement svg, JsonElement nativePage, string temporary, PageModel page, LegacyPubImportResult result, CancellationToken cancellationToken)
    {
        // Simple drop-shadow filters are expanded into plain shapes before import.
        ExpandNativeShadows(svg, result);
        // libmspub's native text/image objects are authoritative metadata, but the
        // visual artwork still comes from its SVG. Every SVG text/image element is
        // therefore emitted as a native Studio object in its original order; the
        // remaining artwork is imported between them.
        var textObjects = nativePage.GetProperty("textObjects");
        // GetProperty throws if a page entry has no textObjects, so that list is mandatory, unlike
        // images.
        if (textObjects.ValueKind != JsonValueKind.Array || textObjects.GetArrayLength() > 50000)
            throw new InvalidDataException("The native text-object list exceeds its safe limit.");
        var nodes = svg.Descendants(Svg + "text").ToList();
        // Element references act as keys, so nodes yielded by SemanticNodes map back to their
        // indices.
        var nodeIndex = nodes.Select((n, i) => (n, i)).ToDictionary(x => x.n, x => x.i);
        var nativeByIndex = new Dictionary<int, JsonElement>();
        foreach (var item in textObjects.EnumerateArray())
        {
            var i = item.GetProperty("svgTextIndex").GetInt32();
            // TryAdd refuses a second entry for the same index, and an out-of-range index throws
            // as well.
            if (i < 0 || i >= nodes.Count || !nativeByIndex.TryAdd(i, item)) throw new InvalidDataException("The native text-object order does not match the visual intermediate.");
        }
        // With duplicates and out-of-range indices already refused, equal counts mean every text
        // element has its entry.
        if (nativeByIndex.Count != nodes.Count) throw new InvalidDataException("Some Publisher text was not represented in the native metadata.");
        var pictures = svg.Descendants(Svg + "image").Where(n => !n.Ancestors(Svg + "defs").Any()).ToList();
        var pictureIndex = pictures.Select((n, i) => (n, i)).ToDictionary(x => x.n, x => x.i);
        var nativePicturesByIndex = new Dictionary<int, JsonElement>();
        if (nativePage.TryGetProperty("images", out var nativePictures))
        {
            if (nativePictures.ValueKind != JsonValueKind.Array || nativePictures.GetArrayLength() > 50000) throw new InvalidDataException("The native picture list exceeds its safe limit.");
            foreach (var item in nativePictures.EnumerateArray())
            {
                var i = item.GetProperty("svgImageIndex").GetInt32();
                if (i < 0 || i >= pictures.Count || !nativePicturesByIndex.TryAdd(i, item)) throw new InvalidDataException("The native picture order does not match the visual intermediate.");
            }
        }
        int emitted = 0;
        foreach (var node in SemanticNodes(svg))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (node.Name == Svg + "text")
            {
                // The count check above guarantees an entry for every text element, so this lookup
                // cannot miss.
                page.Items.Add(BuildNativeText(nativeByIndex[nodeIndex[node]], result)); result.TextObjects++;
            }
            else if (node.Name == Svg + "image" && pictureIndex.TryGetValue(node, out var idx) && nativePicturesByIndex.TryGetValue(idx, out var nativePicture))
            {
                page.Items.Add(BuildNativeImage(node, nativePicture, result)); result.ImageObjects++;
            }
            else
            {
                // FileSvgReader reads from a path, so each artwork node becomes its own small SVG
                // file in the private folder.
                var artSvg = SliceSvg(svg, node);
                var artPath = Path.Combine(temporary, $"art-{Guid.NewGuid():N}.svg");
                artSvg.Save(artPath, SaveOptions.DisableFormatting);
                // TextAsGeometry false keeps any text as glyph runs, which ImportDrawing can turn
                // into text objects.
                var settings = new WpfDrawingSettings { IncludeRuntime = false, TextAsGeometry = false };
                var drawing = new FileSvgReader(settings, false).Read(artPath) ?? throw new InvalidDataException("Publisher artwork could not be rendered.");
                var pageBox = new Rect(0, 0, page.WidthMm * 96 / 25.4, page.HeightMm * 96 / 25.4);
                // A root clip that matches the page box within 0.01 clips nothing, and it is
                // removed because ImportDrawing rasterizes any clipped group.
                if (drawing.ClipGeometry != null && SameRect(drawing.ClipGeometry.Bounds, pageBox)) drawing.ClipGeometry = null;
                var before = page.Items.Count;
                ImportDrawing(drawing, Matrix.Identity, 1, page, result, cancellationToken, 0);
                // The warning is added for each artwork node that yields no item.
                if (page.Items.Count == before && node.Name.LocalName is not ("title" or "desc" or "metadata"))
                    result.Warnings.Add("An empty or non-rendering Publisher artwork object was omitted.");
                // Each slice is deleted right away; a failed delete is ignored because the whole
                // folder is removed at the end.
                try { File.Delete(artPath); } catch { }
            }
            // The semantic nodes and the page items are each limited to 50,000 per page.
            if (++emitted > 50000 || page.Items.Count > 50000) throw new InvalidDataException("The converted page exceeds the safe object limit.");
        }
    }
    /// <summary>
    /// Replaces a recognized drop-shadow filter on a basic shape with an offset, flat-coloured copy
    /// drawn beneath the shape, then removes the filter from the shape. Only a uniquely identified
    /// filter made of feOffset, feColorMatrix and feMerge, wired as SourceGraphic → offset →
    /// offset-color → merge with SourceGraphic, is recognized. Any other filter stays in place and
    /// adds one shared warning.
    /// </summary>
    private static void ExpandNativeShadows(XElement svg, LegacyPubImportResult result)
    {
        // Filters are grouped by id so that a duplicated id shows up as more than one match and is
        // not expanded.
        var filters = svg.Descendants(Svg + "filter").Where(f => f.Attribute("id") != null)
            .GroupBy(f => (string)f.Attribute("id")!).ToDictionary(g => g.Key, g => g.ToArray());
        // ToArray takes a fixed list first, because inserting shadow groups while lazily walking
        // Descendants would change the tree being walked.
        foreach (var node in svg.Descendants().Where(n => !n.Ancestors(Svg + "defs").Any() && (((string?)n.Attribute("style"))?.Contains("filter:", StringComparison.Ordinal) ?? false)).ToArray())
        {
            var parts = ((string)node.Attribute("style")!).Split(';', StringSplitOptions.RemoveEmptyEntries);
            var filterRefs = parts.Where(p => p.TrimStart().StartsWith("filter:", StringComparison.Ordinal)).ToArray();
            bool expanded = false;
            // Exactly one filter declaration, written as filter:url(#id), on a path, rect, circle,
            // ellipse, polygon or polyline.
            if (filterRefs.Length == 1 && filterRefs[0].Trim().StartsWith("filter:url(#", StringComparison.Ordinal) && filterRefs[0].Trim().EndsWith(')') && node.Name.LocalName is "path" or "rect" or "circle" or "ellipse" or "polygon" or "polyline")
            {
                // "filter:url(#" is 12 characters long, so "filter:url(#shadow1)" (20 characters)
                // gives Substring(12, 7), which is "shadow1".
                var id = filterRefs[0].Trim().Substring(12, filterRefs[0].Trim().Length - 13);
                if (filters.TryGetValue(id, out var matching) && matching.Length == 1)
                {
                    var primitives = matching[0].Elements().ToArray();
                    // A missing dx or dy means 0, and offsets are limited to ±100,000.
                    if (primitives.Length == 3 && primitives[0].Name == Svg + "feOffset" && primitives[1].Name == Svg + "feColorMatrix" && primitives[2].Name == Svg + "feMerge" &&
                        ((string?)primitives[0].Attribute("in")) == "SourceGraphic" && ((string?)primitives[0].Attribute("result")) == "offset" &&
                        ((string?)primitives[1].Attribute("in")) == "offset" && ((string?)primitives[1].Attribute("result")) == "offset-color" && ((string?)primitives[1].Attribute("type")) == "matrix" &&
                        primitives[2].Elements().Select(e => (string?)e.Attribute("in")).SequenceEqual(["offset-color", "SourceGraphic"]) &&
                        double.TryParse((string?)primitives[0].Attribute("dx") ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out var dx) &&
                        double.TryParse((string?)primitives[0].Attribute("dy") ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out var dy) && double.IsFinite(dx) && double.IsFinite(dy) && Math.Abs(dx) <= 100000 && Math.Abs(dy) <= 100000)
                    {
                        // Values are split on any whitespace.
                        var values = ((string?)primitives[1].Attribute("values") ?? "").Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
                        var matrix = new double[20];
                        // The 20 values form the standard 4×5 row-major colour matrix. Every entry
                        // must be zero except the red, green and blue constants (indices 4, 9 and
                        // 14) and the alpha factor (18), each within 0..1. The shadow is therefore
                        // one flat colour, with opacity equal to the source alpha times
                        // matrix[18].
                        if (values.Length == 20 && values.Select((value, i) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out matrix[i]) && double.IsFinite(matrix[i])).All(ok => ok) &&
                            Enumerable.Range(0, 20).Where(i => i is not (4 or 9 or 14 or 18)).All(i => matrix[i] == 0) &&
                            new[] { 4, 9, 14, 18 }.All(i => matrix[i] >= 0 && matrix[i] <= 1))
                        {
                            // The constants become bytes: 0.2, 0.2 and 0.2 give 51 each, so the
                            // colour is #333333.
                            var colour = $"#{(int)Math.Round(matrix[4] * 255):X2}{(int)Math.Round(matrix[9] * 255):X2}{(int)Math.Round(matrix[14] * 255):X2}";
                            var projection = new XElement(node);
                            // The copy's id is removed so that the page does not contain two
                            // elements with the same id.
                            projection.SetAttributeValue("id", null);
                            // The copy drops its filter, fill, fill-opacity and stroke
                            // declarations, then receives the shadow colour and no stroke; its
                            // other style declarations stay.
                            var styles = parts.Where(p => !p.TrimStart().StartsWith("filter:", StringComparison.Ordinal) && !p.TrimStart().StartsWith("fill:", StringComparison.Ordinal) && !p.TrimStart().StartsWith("fill-opacity:", StringComparison.Ordinal) && !p.TrimStart().StartsWith("stroke:", StringComparison.Ordinal)).ToArray();
                            projection.SetAttributeValue("style", string.Join(';', styles) + ";fill:" + colour + ";stroke:none");
                            // Inserted before the shape so that it paints underneath; the wrapping
                            // group carries the matrix's alpha factor as opacity and the offset as
                            // a translate.
                            node.AddBeforeSelf(new XElement(Svg + "g", new XAttribute("opacity", matrix[18].ToString(CultureInfo.InvariantCulture)), new XAttribute("transform", $"translate({dx.ToString(CultureInfo.InvariantCulture)} {dy.ToString(CultureInfo.InvariantCulture)})"), projection));
                            // The original shape keeps every style declaration except the filter.
                            node.SetAttributeValue("style", string.Join(';', parts.Where(p => !p.TrimStart().StartsWith("filter:", StringComparison.Ordinal))));
                            expanded = true;
                        }
                    }
                }
            }
            // The warning is compared by its exact text, so it appears at most once per result.
            if (!expanded && !result.Warnings.Contains("Some Publisher filter effects could not be reproduced. Compare this artwork with the original."))
                result.Warnings.Add("Some Publisher filter effects could not be reproduced. Compare this artwork with the original.");
        }
    }
    /// <summary>
    /// Used to compare the render root's clip bounds with the page box, allowing 0.01 units of
    /// difference.
    /// </summary>
    private static bool SameRect(Rect a, Rect b) => Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01 && Math.Abs(a.Width - b.Width) < 0.01 && Math.Abs(a.Height - b.Height) < 0.01;
    /// <summary>
    /// Yields page elements in document order. It descends into any non-text element that contains
    /// text or an image outside defs, so those become separate nodes, while all other subtrees are
    /// yielded whole. Elements named defs, title, desc, metadata or style are skipped at every
    /// level.
    /// </summary>
    private static IEnumerable<XElement> SemanticNodes(XElement parent)
    {
        foreach (var child in parent.Elements())
        {
            if (child.Name.LocalName is "defs" or "title" or "desc" or "metadata" or "style") continue;
            if (child.Name != Svg + "text" && (child.Descendants(Svg + "text").Any() || child.Descendants(Svg + "image").Any(image => !image.Ancestors(Svg + "defs").Any())))
            {
                foreach (var descendant in SemanticNodes(child)) yield return descendant;
            }
            else yield return child;
        }
    }

    /// <summary>
    /// Builds a standalone SVG with the root's attributes, copies of all the page's definitions
    /// merged into one defs, and a copy of the selected element. The copy is wrapped in
    /// attribute-only copies of its ancestors up to the root, so inherited transforms and styles
    /// still apply while sibling content is left out.
    /// </summary>
    private static XElement SliceSvg(XElement root, XElement selected)
    {
        var slice = new XElement(root.Name, root.Attributes().Select(a => new XAttribute(a)));
        var definitions = root.Descendants(Svg + "defs").SelectMany(d => d.Elements()).Select(d => new XElement(d)).ToList();
        if (definitions.Count > 0) slice.Add(new XElement(Svg + "defs", definitions));
        // Artwork coordinates rely on enclosing group transforms, so the copy is
        // wrapped in its ancestors while still rendering a single object.
        XElement item = new(selected);
        foreach (var ancestor in selected.Ancestors().TakeWhile(a => a != root))
            item = new XElement(ancestor.Name, ancestor.Attributes().Select(a => new XAttribute(a)), item);
        slice.Add(item);
        return slice;
    }

    /// <summary>
    /// Builds a text frame from one metadata entry: the frame and box settings come from its
    /// properties, and the text and styles from its paragraphs and spans. The plain text joins
    /// paragraphs with newlines. Rich formatting is rebuilt as a FlowDocument and saved as RTF; an
    /// InvalidDataException in that step drops only the rich formatting and adds a warning.
    /// </summary>
    private static DesignObjectModel BuildNativeText(JsonElement source, LegacyPubImportResult result)
    {
        // The native JSON object is the editable source of the text and its frame;
        // every value is validated before it enters the Studio document.
        var p = ReadProperties(source.GetProperty("properties"));
        var x = Length(p, "svg:x"); var y = Length(p, "svg:y"); var w = Length(p, "svg:width"); var h = Length(p, "svg:height");
        if (!new[] { x, y, w, h }.All(double.IsFinite) || w <= 0 || h <= 0) throw new InvalidDataException("The native Publisher text frame has invalid dimensions.");
        var paragraphs = new List<PublisherParagraphData>();
        // Letter spacing per run, in points, or null where the source has none.
        var letterSpacings = new List<List<double?>>();
        // Pair-kerning settings per run.
        var kerningRuns = new List<List<SourceKerningModel>>();
        var reconstructedText = new StringBuilder();
        PublisherRunStyle? first = null;
        bool substituted = false;
        // More than 2,000 paragraphs throws before any span is read.
        if (source.GetProperty("paragraphs").GetArrayLength() > 2000) throw new InvalidDataException("The native text frame contains too many paragraphs.");
        foreach (var paragraph in source.GetProperty("paragraphs").EnumerateArray())
        {
            var pp = ReadProperties(paragraph.GetProperty("properties"));
            // Paragraph margins in mm become points (5 mm is about 14.17 pt). Negative margins
            // clamp to 0, but a negative first-line indent is kept.
            var runSpacing = new List<double?>(); var runKerning = new List<SourceKerningModel>(); var data = new PublisherParagraphData
            {
                Alignment = Alignment(Get(pp, "fo:text-align")), SpaceBeforePt = Math.Max(0, Length(pp, "fo:margin-top") * 72 / 25.4),
                SpaceAfterPt = Math.Max(0, Length(pp, "fo:margin-bottom") * 72 / 25.4), LeftIndentPt = Math.Max(0, Length(pp, "fo:margin-left") * 72 / 25.4),
                RightIndentPt = Math.Max(0, Length(pp, "fo:margin-right") * 72 / 25.4), FirstLineIndentPt = Length(pp, "fo:text-indent") * 72 / 25.4,
                LineMultiple = Percentage(Get(pp, "fo:line-height"), 1)
            };
            var spans = paragraph.GetProperty("spans");
            // The spans are listed first so that the last span of the paragraph can be identified.
            var spanValues = spans.EnumerateArray().ToList();
            for (int spanIndex = 0; spanIndex < spanValues.Count; spanIndex++)
            {
                var span = spanValues[spanIndex];
                var sp = ReadProperties(span.GetProperty("properties")); var value = span.GetProperty("text").GetString() ?? "";
                // Only the paragraph's last span goes through RemoveStructuralTerminator, and this
                // happens before line breaks are normalized.
                if (spanIndex == spanValues.Count - 1) value = PublisherTextReconstruction.RemoveStructuralTerminator(value);
                // CRLF and lone CR become LF. Inside run text LF is stored as '\v' further down,
                // while the plain text keeps LF.
                value = value.Replace("\r\n", "\n").Replace('\r', '\n');
                var transform = Get(sp, "fo:text-transform");
                // Case transforms are applied to the characters themselves, so the text keeps its
                // transformed case.
                if (transform == "uppercase") value = value.ToUpperInvariant();
                else if (transform == "lowercase") value = value.ToLowerInvariant();
                // style:font-name wins over fo:font-family, which wins over Segoe UI; surrounding
                // quotes are removed.
                var family = Get(sp, "style:font-name", Get(sp, "fo:font-family", "Segoe UI")).Trim('\'', '"');
                if (!FontReferencePolicy.IsLocalFamilyList(family)) throw new InvalidDataException("The native text references an unsupported font source.");
                var resolvedFamily = LegacyPubImportService.ResolveNativeRunFont(result, family);
                // Flags the frame when the resolved family differs from the requested one,
                // ignoring case.
                substituted |= !resolvedFamily.Equals(family, StringComparison.OrdinalIgnoreCase);
                // Sizes in mm become points. A missing size falls back to about 4.2333 mm, which
                // is 12 pt. A weight of "bold", or a number of 600 or more, counts as bold.
                var size = Length(sp, "fo:font-size", 4.2333333333333325) * 72 / 25.4; var bold = Get(sp, "fo:font-weight") == "bold" || int.TryParse(Get(sp, "fo:font-weight"), out var weight) && weight >= 600;
                var italic = Get(sp, "fo:font-style") is "italic" or "oblique"; var underline = Get(sp, "style:text-underline-style") is not "" and not "none";
                var strike = Get(sp, "style:text-line-through-style") is not "" and not "none"; var position = Get(sp, "style:text-position");
                var superscript = position.StartsWith("super", StringComparison.OrdinalIgnoreCase); var subscript = position.StartsWith("sub", StringComparison.OrdinalIgnoreCase);
                // Only the first whitespace-separated token is the baseline; trailing text is informative.
                var shift = position.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                // When the first token of text-position is a percentage, it decides: "-33% 58%"
                // gives subscript, "33% 58%" gives superscript and "0% 100%" gives neither.
                if (shift.EndsWith('%') && double.TryParse(shift[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var shiftPercent) && double.IsFinite(shiftPercent)) { superscript = shiftPercent > 0; subscript = shiftPercent < 0; }
                var spacing = Get(sp, "fo:letter-spacing");
                // An absent or "normal" spacing gives null. Other values convert from mm to points
                // and are clamped to ±100 pt here; a narrower clamp is applied when the spacing
                // reaches the rich text.
                double? spPt = !string.IsNullOrEmpty(spacing) && spacing != "normal" ? Math.Clamp(Length(sp, "fo:letter-spacing") * 72 / 25.4, -100, 100) : null;
                // Font size is clamped to 3..400 pt; a missing colour falls back to the default
                // text colour.
                var style = new PublisherRunStyle(resolvedFamily, Math.Clamp(size, 3, 400), bold, italic, underline, strike, superscript, subscript, Get(sp, "fo:color", "#FF202124"));
                // The first run's style becomes the frame's default style.
                first ??= style;
                data.Runs.Add(new(value.Replace('\n', '\v'), style)); runSpacing.Add(spPt); runKerning.Add(ReadNativeKerning(sp)); reconstructedText.Append(value);
            }
            paragraphs.Add(data); letterSpacings.Add(runSpacing); kerningRuns.Add(runKerning);
            reconstructedText.Append('\n');
        }
        // Removes the separator added after the last paragraph: paragraphs "A" and "B" give
        // "A\nB".
        if (reconstructedText.Length > 0) reconstructedText.Length--;
        if (reconstructedText.Length > 5000000) throw new InvalidDataException("The native text frame exceeds the supported text limit.");
        var defaultStyle = first ?? new PublisherRunStyle("Segoe UI", 12, false, false, false, false, false, false, "#FF202124");
        // For the jalvelor:publisher-wordart-fallback flag, the text is measured in the default
        // style and shrunk, never enlarged, until it fits 95% of the frame both ways. A 50 mm
        // frame leaves about 179.5 units of width, so text measuring 359 units wide scales by
        // about 0.5 and 24 pt becomes 12 pt.
        if (Get(p, "jalvelor:publisher-wordart-fallback") is "true" && reconstructedText.Length > 0)
        {
            var measurement = new FormattedText(reconstructedText.ToString(), CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                new Typeface(new FontFamily(defaultStyle.Family), defaultStyle.Italic ? FontStyles.Italic : FontStyles.Normal,
                    defaultStyle.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), defaultStyle.SizePt * 96 / 72, Brushes.Black, 1);
            var scale = Math.Min(1, Math.Min(w * 96 / 25.4 * .95 / Math.Max(1, measurement.WidthIncludingTrailingWhitespace),
                h * 96 / 25.4 * .95 / Math.Max(1, measurement.Height)));
            var fittedSize = defaultStyle.SizePt * scale;
            // A fitted size below 3 pt throws instead of producing unreadable text.
            if (!double.IsFinite(fittedSize) || fittedSize < 3) throw new InvalidDataException("Publisher WordArt cannot be fitted safely to its source frame.");
            defaultStyle = defaultStyle with { SizePt = fittedSize };
            // Every run receives the one fitted size, whatever its own size was.
            foreach (var paragraph in paragraphs)
                for (var i = 0; i < paragraph.Runs.Count; i++)
                    paragraph.Runs[i] = paragraph.Runs[i] with { Style = paragraph.Runs[i].Style with { SizePt = fittedSize } };
        }
        // Alignment comes from the first paragraph only. A vertical alignment of middle maps to
        // Center, bottom to Bottom and anything else to Top; padding is already in mm and clamped
        // at 0.
        var model = new DesignObjectModel
        {
            Type = DesignObjectType.Text, Name = "Publisher text", Xmm = x, Ymm = y, WidthMm = w, HeightMm = h, Text = reconstructedText.ToString(),
            FontFamily = defaultStyle.Family, FontSizePt = defaultStyle.SizePt, Bold = defaultStyle.Bold, Italic = defaultStyle.Italic, Underline = defaultStyle.Underline, Strikethrough = defaultStyle.Strike,
            TextColor = defaultStyle.Colour, TextAlignment = paragraphs.FirstOrDefault()?.Alignment ?? "Left", TextVerticalAlignment = Get(p, "draw:textarea-vertical-align", "top") is "middle" ? "Center" : Get(p, "draw:textarea-vertical-align", "top") is "bottom" ? "Bottom" : "Top",
            TextMarginLeftMm = Math.Max(0, Length(p, "fo:padding-left")), TextMarginTopMm = Math.Max(0, Length(p, "fo:padding-top")), TextMarginRightMm = Math.Max(0, Length(p, "fo:padding-right")), TextMarginBottomMm = Math.Max(0, Length(p, "fo:padding-bottom")), FillColor = "#00FFFFFF", StrokeColor = "#00FFFFFF", StrokeWidthPt = 0,
            Rotation = NativeRotation(p), FlipHorizontal = Get(p, "draw:mirror-horizontal") == "true", FlipVertical = Get(p, "draw:mirror-vertical") == "true"
        };
        // Publisher text boxes are fixed, designer-authored regions, not
        // auto-growing Studio boxes. Preserve their measured height.
        model.TextFrameMode = TextFrameMode.FixedFrame;
        model.TextMinimumHeightMm = h;
        model.RichTextCompleteLineFit = true;
        try
        {
            // The reconstructed FlowDocument's paragraph blocks are matched to the source
            // paragraphs by position.
            var document = PublisherTextReconstruction.Build(paragraphs);
            var paragraphIndex = 0;
            foreach (var block in document.Blocks.OfType<Paragraph>().ToArray())
            {
                var runs = block.Inlines.OfType<Run>().ToArray(); var runIndex = 0;
                // A source run containing n '\v' characters accounts for n + 1 consecutive WPF
                // runs, and each of them receives that run's formatting; "a\vb" covers two runs.
                for (var row = 0; row < paragraphs[paragraphIndex].Runs.Count; row++)
                    for (var expanded = paragraphs[paragraphIndex].Runs[row].Text.Split('\v').Length; expanded-- > 0; runIndex++)
                    {
                        // A mismatch throws, and the catch below keeps the plain text while
                        // dropping the rich formatting.
                        if (runIndex >= runs.Length) throw new InvalidDataException("Source rich-text runs did not match their reconstructed structure.");
                        var style = paragraphs[paragraphIndex].Runs[row].Style;
                        if (style.Superscript || style.Subscript)
                        {
                            // The baseline is reset to normal, and the typographic variant alone
                            // raises or lowers the glyphs.
                            runs[runIndex].BaselineAlignment = BaselineAlignment.Baseline; Typography.SetVariants(runs[runIndex],
                                style.Superscript ? FontVariants.Superscript : FontVariants.Subscript);
                        }
                        // Letter spacing is clamped to -5..20 pt when it is applied to the run.
                        if (letterSpacings[paragraphIndex][row] is { } pt) RichTextTracking.SetPoints(runs[runIndex], Math.Clamp(pt, -5, 20));
                        // Kerning is applied over exactly this run's content range.
                        if (kerningRuns[paragraphIndex][row] is { } kerning) SourceKerningStorage.Apply(new(runs[runIndex].ContentStart, runs[runIndex].ContentEnd), kerning);
                    }
                // The raw line-height string is read again because LineMultiple no longer shows
                // whether the value was a percentage.
                var jsonParagraph = source.GetProperty("paragraphs")[paragraphIndex]; paragraphIndex++;
                var spacing = Get(ReadProperties(jsonParagraph.GetProperty("properties")), "fo:line-height");
                if (spacing.EndsWith('%')) // Single preserves the native font height. Other multiples grow from it.
                {
                    // largest uses each family's line spacing, and naturalLargest the height of
                    // the selected face. Below single spacing the line height is largest ×
                    // multiple; otherwise it is the natural height, and natural × multiple is
                    // stored as the source advance. A 12 pt run with a face height of 1.2 at 150%
                    // gives a 14.4 pt (19.2 unit) line height and a 21.6 pt advance.
                    var largest = paragraphs[paragraphIndex - 1].Runs.Select(run => run.Style.SizePt * new FontFamily(run.Style.Family).LineSpacing).DefaultIfEmpty(block.FontSize * 72.0 / 96.0 * block.FontFamily.LineSpacing).Max();
                    var naturalLargest = paragraphs[paragraphIndex - 1].Runs.Select(run => run.Style.SizePt * SelectedFaceHeight(run.Style)).DefaultIfEmpty(largest).Max();
                    var exactHeight = paragraphs[paragraphIndex - 1].LineMultiple < 1 ? largest * paragraphs[paragraphIndex - 1].LineMultiple : naturalLargest;
                    var sourceAdvance = naturalLargest * paragraphs[paragraphIndex - 1].LineMultiple;
                    block.LineHeight = exactHeight * 96.0 / 72.0;
                    block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                    RichTextParagraphMetricStorage.SetSourceLineAdvancePt(block, sourceAdvance,
                        paragraphs[paragraphIndex - 1].LineMultiple >= 1);
                }
                else if (!string.IsNullOrWhiteSpace(spacing) && spacing != "normal")
                {
                    // An absolute height such as "5mm" becomes about 18.9 units.
                    block.LineHeight = ReadLengthMm(spacing) * 96.0 / 25.4;
                    block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                }
            }
            // The document's left page padding is converted from 96-per-inch units to mm.
            model.RichTextPagePaddingMm = document.PagePadding.Left * 25.4 / 96;
            model.RichTextParagraphMetrics = RichTextParagraphMetricStorage.Capture(document);
            model.RichTextDecorations = RichTextDecorationStorage.Capture(document);
            // Bound the size of the serialized RTF.
            var rtf = new BoundedWriteStream(15000000); try { new TextRange(document.ContentStart, document.ContentEnd).Save(rtf, System.Windows.DataFormats.Rtf); model.RichTextRtfBase64 = Convert.ToBase64String(rtf.ToArray()); } finally { rtf.Dispose(); }
        }
        catch (InvalidDataException)
        {
            // A long text frame keeps its plain text and frame settings; only the
            // oversized rich formatting snapshot is omitted.
            model.RichTextParagraphMetrics = null;
            model.RichTextPagePaddingMm = null;
            model.RichTextCompleteLineFit = null;
            result.Warnings.Add("A long text frame exceeded the rich formatting limit. All its plain text and frame bounds were retained.");
        }
        // The counter increases once per frame that has any substituted run, not once per run.
        if (substituted) result.FontSubstitutionObjects++;
        // A column count above 1 keeps all the text in one frame and only adds a warning.
        if (Number(Get(p, "fo:column-count"), 1) > 1) result.Warnings.Add("An imported text frame uses columns; its text was retained in one editable frame.");
        // Each of these flag warnings is compared by its text, so it appears once per result
        // however many frames carry the flag.
        if (Get(p, "jalvelor:inherited-reflection-unverified") == "true" && !result.Warnings.Contains("This publication contains text in a flipped group. Check its position and orientation."))
            result.Warnings.Add("This publication contains text in a flipped group. Check its position and orientation.");
        if (Get(p, "jalvelor:publisher-wordart-fallback") is "true" && !result.Warnings.Contains("Publisher WordArt text was retained and fitted to its editable source frame. Its warp, outline and lettering effects are approximated; compare it with the original."))
            result.Warnings.Add("Publisher WordArt text was retained and fitted to its editable source frame. Its warp, outline and lettering effects are approximated; compare it with the original.");
        if (Get(p, "jalvelor:table-cell") is "true" && !result.Warnings.Contains("Publisher table cell text was retained in separate editable frames, including merged anchors. Review table borders and merged-cell appearance against the original."))
            result.Warnings.Add("Publisher table cell text was retained in separate editable frames, including merged anchors. Review table borders and merged-cell appearance against the original.");
        return model;
    }

    /// <summary>
    /// Threshold and font size are EMU integers written as digits only, since NumberStyles.None
    /// refuses signs and spaces. Dividing by 12,700 gives points, so a threshold of 127,000 becomes
    /// 10 pt. The origin must be one of three listed labels, otherwise the method throws.
    /// </summary>
    private static SourceKerningModel? ReadNativeKerning(Dictionary<string, string> properties)
    {
        // A missing threshold means no kerning information; a zero threshold maps to a disabled model.
        if (!properties.TryGetValue("jalvelor:auto-pair-kerning-threshold-emu", out var raw)) return null;
        if (!long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var threshold) ||
            threshold < 0 || threshold > 12693650) throw new InvalidDataException("The native source pair-kerning threshold is invalid.");
        long? fontSize = null;
        if (properties.TryGetValue("jalvelor:font-size-emu", out var rawFont))
        {
            if (!long.TryParse(rawFont, NumberStyles.None, CultureInfo.InvariantCulture, out var font) ||
                font <= 0 || font > 76200000) throw new InvalidDataException("The native source font-size metadata is invalid.");
            fontSize = font;
        }
        var origin = Get(properties, "jalvelor:auto-pair-kerning-origin");
        if (origin is not ("explicit" or "style" or "measured-quill-default"))
            throw new InvalidDataException("The native source pair-kerning provenance is invalid.");
        return new SourceKerningModel
        {
            Enabled = threshold > 0, MinimumFontSizePt = threshold / 12700.0,
            ThresholdEmu = threshold, SourceFontSizeEmu = fontSize,
            SourceFontSizePt = fontSize is { } value ? value / 12700.0 : null,
            PolicyOrigin = origin
        };
    }

    /// <summary>
    /// Returns the height of the face that matches the run's bold and italic settings, as a
    /// multiple of the em size, or the family's line spacing when no glyph typeface resolves.
    /// </summary>
    private static double SelectedFaceHeight(PublisherRunStyle style)
    {
        var family = new FontFamily(style.Family);
        if (new Typeface(family, style.Italic ? FontStyles.Italic : FontStyles.Normal,
            style.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out var glyphTypeface) &&
            glyphTypeface != null && double.IsFinite(glyphTypeface.Height) && glyphTypeface.Height > 0)
            return glyphTypeface.Height;
        return family.LineSpacing;
    }
    /// <summary>
    /// A null value becomes an empty string; a non-string value makes GetString throw, and a
    /// repeated name makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> ReadProperties(JsonElement value) => value.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "", StringComparer.Ordinal);
    private static string Get(Dictionary<string, string> values, string key, string fallback = "") => values.TryGetValue(key, out var value) ? value : fallback;
    /// <summary>
    /// A missing key returns the fallback, but a present value that ReadLengthMm cannot parse
    /// throws, and that includes an empty string.
    /// </summary>
    private static double Length(Dictionary<string, string> values, string key, double fallback = 0)
    { if (!values.TryGetValue(key, out var raw)) return fallback; var value = ReadLengthMm(raw); if (!double.IsFinite(value)) throw new InvalidDataException("The native Publisher metadata contains an invalid length."); return value; }
    /// <summary>
    /// librevenge:rotate wins over draw:rotate-angle. Trailing 'i', 'n', 'd', 'e' and 'g'
    /// characters are trimmed when the value ends in "in" or "deg", so "30deg" reads as 30. The
    /// result keeps its sign modulo 360.
    /// </summary>
    private static double NativeRotation(Dictionary<string, string> values)
    {
        var raw = Get(values, "librevenge:rotate", Get(values, "draw:rotate-angle"));
        if (string.IsNullOrWhiteSpace(raw)) return 0;
        if (raw.EndsWith("in", StringComparison.Ordinal) || raw.EndsWith("deg", StringComparison.Ordinal)) raw = raw.TrimEnd('i', 'n', 'd', 'e', 'g');
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var rotation) || !double.IsFinite(rotation))
            throw new InvalidDataException("The native text frame contains an unsupported rotation value.");
        return rotation % 360;
    }
    /// <summary>
    /// Text that does not parse, or parses to an infinite value, returns the fallback.
    /// </summary>
    private static double Number(string value, double fallback) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) && double.IsFinite(result) ? result : fallback;
    /// <summary>
    /// "150%" gives 1.5, clamped to 0.05..10. A percentage that does not parse uses the fallback,
    /// and a value without '%' returns the fallback unchanged.
    /// </summary>
    private static double Percentage(string value, double fallback) => value.EndsWith('%') ? Math.Clamp(Number(value[..^1], fallback * 100) / 100, .05, 10) : fallback;
    /// <summary>
    /// "end" and "right" both map to Right; any unrecognized value, including "start", maps to
    /// Left.
    /// </summary>
    private static string Alignment(string value) => value switch { "center" => "Center", "end" or "right" => "Right", "justify" => "Justify", _ => "Left" };
}
