/*
 * Provides editing services over a JalveLorDocument: seeding and applying text styles, building
 * display pages from master pages, placing automatic page-number boxes, find and replace, CSV
 * merging, zip packaging and backup listing. ComposePage and MergeCsv both layer master items
 * ahead of page items through CloneForComposite and then resolve page-number tokens with
 * ResolvePublishingFields. ReplaceAll, MergeCsv and ResolvePublishingFields all edit text through
 * the same path, which uses the RTF run rewriter when an item carries rich text and a plain string
 * replace otherwise. The class holds no state of its own, and every method works only on the
 * document, items or paths passed to it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace CaldeVio;

internal static partial class AdvancedDocumentService
{
    /// <summary>
    /// Builds a display copy of one page with the master's items placed ahead of the page's own
    /// items in the list, then fills page-number tokens in. pageIndex is zero-based: index 0 in a
    /// five-page document gives "1" and "5". The source page is copied through ClonePage and not
    /// edited.
    /// </summary>
    public static PageModel ComposePage(JalveLorDocument document, PageModel source, int pageIndex)
    {
        var result = ClonePage(source);
        var items = new List<DesignObjectModel>();
        if (!string.IsNullOrWhiteSpace(source.MasterPageId))
        {
            // Master Ids are matched without regard to case. An Id with no matching master adds no
            // master items and raises no error.
            var master = document.MasterPages.FirstOrDefault(m => string.Equals(m.Id, source.MasterPageId, StringComparison.OrdinalIgnoreCase));
            if (master is not null) items.AddRange(master.Items.Select(item => CloneForComposite(item, source)));
        }
        // The page's own items are cloned again without an owner page, so they get fresh Ids and
        // are unlocked, but their layout origins are not overridden.
        items.AddRange(result.Items.Select(item => CloneForComposite(item)));
        result.Items = items;
        foreach (var item in result.Items.Where(i => i.Type == DesignObjectType.Text)) ResolvePublishingFields(item, pageIndex, document.Pages.Count);
        return result;
    }

    /// <summary>
    /// Snapshots one item for a composed page. When the owner page stores a per-page layout origin
    /// for this master item, that origin replaces the snapshot's. The lookup uses the master item's
    /// Id, so it has to happen before the clone receives its new Id. Each call creates a new Id, so
    /// composing the same page twice gives different item Ids.
    /// </summary>
    private static DesignObjectModel CloneForComposite(DesignObjectModel source, PageModel? masterOwner = null)
    {
        var clone = source.CreateSnapshot();
        if (masterOwner?.MasterTextLayoutOrigins is { } origins && origins.TryGetValue(source.Id, out var origin) && origin is not null)
            clone.TextLayoutOrigin = origin.Clone();
        clone.Id = Guid.NewGuid().ToString("N");
        clone.Locked = false;
        return clone;
    }

    /// <summary>
    /// Copies a page while keeping its Id. Guides are rebuilt field by field, items are cloned, and
    /// the origin map is copied with an ordinal comparer; a null map stays null.
    /// </summary>
    public static PageModel ClonePage(PageModel source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        WidthMm = source.WidthMm,
        HeightMm = source.HeightMm,
        BackgroundColor = source.BackgroundColor,
        MasterPageId = source.MasterPageId,
        MasterTextLayoutOrigins = source.MasterTextLayoutOrigins?.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Clone(),
            StringComparer.Ordinal),
        LayoutNotes = source.LayoutNotes,
        Guides = source.Guides.Select(g => new GuideModel { Orientation = g.Orientation, PositionMm = g.PositionMm, IsFold = g.IsFold }).ToList(),
        Items = source.Items.Select(i => i.Clone()).ToList()
    };

    /// <summary>
    /// Places one centred page-number box on each master that is used by at least one page, and
    /// returns how many masters received a box. Format 1 gives "Page {{PAGE}}", format 2 gives
    /// "Page {{PAGE}} of {{PAGES}}", and any other value gives the bare token.
    /// </summary>
    public static int ApplyAutomaticPageNumbers(JalveLorDocument document, int format, bool topPlacement)
    {
        var text = format switch { 1 => "Page {{PAGE}}", 2 => "Page {{PAGE}} of {{PAGES}}", _ => "{{PAGE}}" };
        // Earlier boxes are removed by their exact name first, so running this again replaces the
        // boxes instead of stacking new ones on top.
        foreach (var master in document.MasterPages)
            master.Items.RemoveAll(i => string.Equals(i.Name, "Automatic Page Number", StringComparison.Ordinal));

        var defaultMaster = document.MasterPages.FirstOrDefault(m => string.Equals(m.Name, "Default Master", StringComparison.Ordinal));
        // Uses the same case-insensitive Id comparison as the master lookup, so Ids that differ
        // only in case count as one master.
        var updatedMasters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var page in document.Pages)
        {
            // A page with no master, or with an Id that matches no master, is switched to "Default
            // Master". That master is reused if one with that exact name exists and is created
            // otherwise.
            var master = !string.IsNullOrWhiteSpace(page.MasterPageId)
                ? document.MasterPages.FirstOrDefault(m => string.Equals(m.Id, page.MasterPageId, StringComparison.OrdinalIgnoreCase))
                    ?? GetOrCreateDefaultMaster(document, ref defaultMaster)
                : GetOrCreateDefaultMaster(document, ref defaultMaster);
            page.MasterPageId = master.Id;

            // Only the first page that uses a master decides where its box goes; later pages that
            // share the master are skipped, even if their size differs.
            if (!updatedMasters.Add(master.Id)) continue;

            // The 42 mm box is centred horizontally, with at least 5 mm from each edge. A 210 ×
            // 297 page gives x = 84, and y = 281 at the bottom or 7 at the top. A 50 mm wide page
            // would give x = 4, which is raised to 5.
            var x = Math.Max(5, (page.WidthMm - 42) / 2);
            var y = topPlacement ? 7 : Math.Max(5, page.HeightMm - 16);
            master.Items.Add(new DesignObjectModel
            {
                Name = "Automatic Page Number",
                Type = DesignObjectType.Text,
                Xmm = x,
                Ymm = y,
                WidthMm = 42,
                HeightMm = 9,
                Text = text,
                FontFamily = "Segoe UI",
                FontSizePt = 10,
                TextAlignment = "Center",
                TextVerticalAlignment = "Center",
                TextFrameMode = TextFrameMode.FixedFrame,
                Locked = true,
                FillColor = "#00FFFFFF",
                StrokeColor = "#00FFFFFF",
                StrokeWidthPt = 0
            });
        }
        return updatedMasters.Count;
    }

    /// <summary>
    /// The ref parameter lets the caller keep the master this creates, so at most one default
    /// master is added during a single numbering pass.
    /// </summary>
    private static MasterPageModel GetOrCreateDefaultMaster(JalveLorDocument document, ref MasterPageModel? defaultMaster)
    {
        if (defaultMaster is not null) return defaultMaster;
        defaultMaster = new MasterPageModel { Name = "Default Master" };
        document.MasterPages.Add(defaultMaster);
        return defaultMaster;
    }

    /// <summary>
    /// The plain Text goes through PublishingFields.Resolve. An item with RTF then has its tokens
    /// replaced case-sensitively in its runs, and when a token is found, Text is rewritten from the
    /// updated rich text. A page count of zero or less is shown as 1.
    /// </summary>
    public static void ResolvePublishingFields(DesignObjectModel item, int pageIndex, int pageCount)
    {
        item.Text = PublishingFields.Resolve(item.Text, pageIndex, pageCount);
        if (string.IsNullOrWhiteSpace(item.RichTextRtfBase64)) return;
        ReplaceRtfRuns(item, "{{PAGE}}", (pageIndex + 1).ToString(), true);
        ReplaceRtfRuns(item, "{{PAGES}}", Math.Max(1, pageCount).ToString(), true);
    }

    /// <summary>
    /// Replaces text in unlocked text items on document pages only; master-page items are not
    /// searched. It counts pages with at least one match, items changed and total matches. An empty
    /// search string throws, and a null replacement is treated as empty.
    /// </summary>
    public static FindReplaceResult ReplaceAll(JalveLorDocument document, string find, string replacement, bool matchCase)
    {
        if (string.IsNullOrEmpty(find)) throw new ArgumentException("Enter text to find.", nameof(find));
        int pages = 0, items = 0, matches = 0;
        foreach (var page in document.Pages)
        {
            var pageMatches = 0;
            foreach (var item in page.Items.Where(i => i.Type == DesignObjectType.Text && !i.Locked))
            {
                var count = ReplaceInItem(item, find, replacement ?? string.Empty, matchCase);
                if (count <= 0) continue;
                items++;
                pageMatches += count;
            }
            if (pageMatches <= 0) continue;
            pages++;
            matches += pageMatches;
        }
        return new FindReplaceResult(pages, items, matches);
    }

    /// <summary>
    /// Items with RTF go through the run-level replace, which also regenerates Text. For plain
    /// items, Text is only assigned when at least one match was found.
    /// </summary>
    public static int ReplaceInItem(DesignObjectModel item, string find, string replacement, bool matchCase)
    {
        if (!string.IsNullOrWhiteSpace(item.RichTextRtfBase64))
            return ReplaceRtfRuns(item, find, replacement, matchCase);
        var text = item.Text ?? string.Empty;
        var count = ReplacePlain(ref text, find, replacement, matchCase);
        if (count > 0) item.Text = text;
        return count;
    }

    /// <summary>
    /// Loads the item's RTF into a FlowDocument, replaces matches paragraph by paragraph and saves
    /// it back. The stored paragraph metrics, padding, layout origin and decorations are applied
    /// first so the edited document keeps them. Any failure, including bad Base64, is logged and
    /// returns 0. Because the item fields are only written at the end, a failure leaves the item
    /// unchanged.
    /// </summary>
    private static int ReplaceRtfRuns(DesignObjectModel item, string find, string replacement, bool matchCase)
    {
        try
        {
            var document = new FlowDocument();
            using (var input = new MemoryStream(Convert.FromBase64String(item.RichTextRtfBase64!)))
                new TextRange(document.ContentStart, document.ContentEnd).Load(input, DataFormats.Rtf);
            RichTextParagraphMetricStorage.Apply(document, item.RichTextParagraphMetrics);
            RichTextParagraphMetricStorage.ApplyPagePadding(document, item.RichTextPagePaddingMm);
            TextLayoutOriginStorage.Apply(document, item.TextLayoutOrigin);
            RichTextDecorationStorage.Apply(document, item.RichTextDecorations);
            var total = 0;
            foreach (var paragraph in EnumerateParagraphs(document.Blocks).ToList())
                total += ReplaceAcrossRuns(paragraph, find, replacement, matchCase);
            // With no matches, the item is left exactly as it was and nothing is serialized again.
            if (total == 0) return 0;
            using var output = new MemoryStream();
            var range = new TextRange(document.ContentStart, document.ContentEnd);
            // Metrics and decorations are captured again after the edit and stored. Page padding
            // and layout origin are only applied, so the item keeps its existing values for those.
            var paragraphMetrics = RichTextParagraphMetricStorage.Capture(document);
            var decorations = RichTextDecorationStorage.Capture(document);
            range.Save(output, DataFormats.Rtf);
            var rtf = Convert.ToBase64String(output.ToArray());
            // The trailing paragraph break from the range text is trimmed, so Text does not end in
            // a newline.
            var plain = range.Text.TrimEnd('\r', '\n');
            item.RichTextRtfBase64 = rtf;
            item.RichTextParagraphMetrics = paragraphMetrics;
            item.RichTextDecorations = decorations;
            item.Text = plain;
            return total;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Replace rich text", ex);
            return 0;
        }
    }

    /// <summary>
    /// Searches the joined text of a paragraph's runs, so a match can span formatting changes. For
    /// runs "Hel", "lo W", "orld" and find "lo Wo", the match covers offsets 3..8. It starts in run
    /// 1 at local offset 0 and ends in run 2 at local offset 1, so run 1 becomes the replacement
    /// and run 2 becomes "rld".
    /// </summary>
    private static int ReplaceAcrossRuns(Paragraph paragraph, string find, string replacement, bool matchCase)
    {
        var runs = EnumerateRuns(paragraph.Inlines).Where(r => !string.IsNullOrEmpty(r.Text)).ToList();
        if (runs.Count == 0) return 0;

        // Runs with no text were left out above, so every entry here covers at least one character
        // of the joined string.
        var values = runs.Select(r => r.Text ?? string.Empty).ToArray();
        var starts = new int[values.Length];
        var cursor = 0;
        for (var i = 0; i < values.Length; i++) { starts[i] = cursor; cursor += values[i].Length; }
        var joined = string.Concat(values);
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var indexes = new List<int>();
        // Matching is non-overlapping and moves left to right: "aaa" searched for "aa" gives one
        // match, at 0.
        for (var i = 0; i <= joined.Length - find.Length;)
        {
            var found = joined.IndexOf(find, i, comparison);
            if (found < 0) break;
            indexes.Add(found);
            i = found + find.Length;
        }

        // Matches are applied from last to first. Each edit only changes text at or after its own
        // match, so the offsets in starts, which are never updated, stay valid for the earlier
        // matches.
        for (var n = indexes.Count - 1; n >= 0; n--)
        {
            var matchStart = indexes[n];
            var matchEnd = matchStart + find.Length;
            var startRun = -1;
            var endRun = -1;
            for (var r = 0; r < values.Length; r++)
            {
                var runStart = starts[r];
                var runEnd = runStart + values[r].Length;
                if (startRun < 0 && matchStart >= runStart && matchStart < runEnd) startRun = r;
                if (matchEnd > runStart && matchEnd <= runEnd) { endRun = r; break; }
            }
            if (startRun < 0 || endRun < 0) continue;

            var localStart = matchStart - starts[startRun];
            var localEnd = matchEnd - starts[endRun];
            var firstText = runs[startRun].Text ?? string.Empty;
            // When a match spans several runs, the replacement takes the first run's formatting,
            // the runs in between are emptied, and the last run keeps only the text after the
            // match.
            if (startRun == endRun)
            {
                runs[startRun].Text = firstText[..localStart] + replacement + firstText[localEnd..];
            }
            else
            {
                var lastText = runs[endRun].Text ?? string.Empty;
                runs[startRun].Text = firstText[..localStart] + replacement;
                for (var middle = startRun + 1; middle < endRun; middle++) runs[middle].Text = string.Empty;
                runs[endRun].Text = lastText[localEnd..];
            }
        }
        return indexes.Count;
    }

    /// <summary>
    /// Finds paragraphs at any depth inside sections and list items. Other block types, such as
    /// tables, are not visited, so text inside them is not searched.
    /// </summary>
    private static IEnumerable<Paragraph> EnumerateParagraphs(BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph paragraph:
                    yield return paragraph;
                    break;
                case Section section:
                    foreach (var paragraph in EnumerateParagraphs(section.Blocks)) yield return paragraph;
                    break;
                case List list:
                    foreach (ListItem item in list.ListItems)
                    foreach (var paragraph in EnumerateParagraphs(item.Blocks)) yield return paragraph;
                    break;
            }
        }
    }

    private static IEnumerable<Run> EnumerateRuns(BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph paragraph:
                    foreach (var run in EnumerateRuns(paragraph.Inlines)) yield return run;
                    break;
                case Section section:
                    foreach (var run in EnumerateRuns(section.Blocks)) yield return run;
                    break;
                case List list:
                    foreach (ListItem item in list.ListItems)
                    foreach (var run in EnumerateRuns(item.Blocks)) yield return run;
                    break;
            }
        }
    }

    /// <summary>
    /// Yields runs directly or from inside spans; Bold, Italic, Underline and Hyperlink are spans,
    /// so their text is included. Other inline types, such as line breaks, are skipped.
    /// </summary>
    private static IEnumerable<Run> EnumerateRuns(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run) yield return run;
            else if (inline is Span span)
                foreach (var nested in EnumerateRuns(span.Inlines)) yield return nested;
        }
    }

    /// <summary>
    /// Rebuilds the string from the text between matches plus the replacement, scanning
    /// non-overlapping matches left to right. "a-b-c" with "-" replaced by "+" becomes "a+b+c" and
    /// returns 2. When nothing is found, the ref string is not reassigned.
    /// </summary>
    private static int ReplacePlain(ref string text, string find, string replacement, bool matchCase)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(find)) return 0;
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var count = 0;
        var index = 0;
        var output = new StringBuilder(text.Length);
        while (true)
        {
            var found = text.IndexOf(find, index, comparison);
            if (found < 0) break;
            output.Append(text, index, found - index).Append(replacement);
            index = found + find.Length;
            count++;
        }
        if (count == 0) return 0;
        output.Append(text, index, text.Length - index);
        text = output.ToString();
        return count;
    }

    /// <summary>
    /// Builds a new document that holds a copy of every source page for each CSV row, replacing
    /// {{Column}} tokens with that row's values without regard to case. With 3 rows and 2 template
    /// pages, the pages are ordered row 1's two pages, then row 2's, then row 3's.
    /// </summary>
    public static MailMergeResult MergeCsv(JalveLorDocument source, string csvPath)
    {
        var rows = CsvData.Read(csvPath);
        if (rows.Count == 0) throw new InvalidDataException("The CSV file contains no data rows.");
        // The row count is multiplied as a long so that a very large CSV cannot overflow before
        // the check. 500 rows × 4 pages = 2000 is allowed, while 501 rows gives 2004 and is
        // rejected.
        if ((long)rows.Count * source.Pages.Count > 2000) throw new InvalidDataException("This merge would create more than 2,000 pages. Split the data into smaller batches.");
        // The print settings are copied through a JSON round trip, so the merged document does not
        // share that object with the source; a null result falls back to new settings. Style Ids
        // are kept so that cloned items' style references still resolve.
        var merged = new JalveLorDocument
        {
            FileVersion = 9,
            Product = source.Product,
            Title = source.Title + " - Merged",
            Unit = source.Unit,
            MarginMm = source.MarginMm,
            GridMm = source.GridMm,
            ShowRulers = source.ShowRulers,
            ShowMargins = source.ShowMargins,
            ShowGrid = source.ShowGrid,
            SnapToGrid = source.SnapToGrid,
            SnapToGuides = source.SnapToGuides,
            PrintSettings = JsonSerializer.Deserialize<DocumentPrintSettings>(JsonSerializer.Serialize(source.PrintSettings, JsonOptions.Default), JsonOptions.Default) ?? new DocumentPrintSettings(),
            MasterPages = source.MasterPages.Select(CloneMaster).ToList(),
            TextStyles = source.TextStyles.Select(CloneStyleKeepingId).ToList()
        };
        // The master list is emptied because every merged page receives its master's items
        // directly, and its MasterPageId is cleared below.
        merged.MasterPages.Clear();

        var recordIndex = 0;
        foreach (var row in rows)
        {
            recordIndex++;
            foreach (var template in source.Pages)
            {
                var clone = ClonePage(template);
                if (!string.IsNullOrWhiteSpace(template.MasterPageId))
                {
                    var master = source.MasterPages.FirstOrDefault(m => string.Equals(m.Id, template.MasterPageId, StringComparison.OrdinalIgnoreCase));
                    // Master items are inserted at the front, the same order ComposePage uses.
                    // Their layout origins are read from the template, so clearing the clone's
                    // origin map afterwards does not lose them.
                    if (master is not null) clone.Items.InsertRange(0, master.Items.Select(item => CloneForComposite(item, template)));
                }
                clone.MasterPageId = null;
                clone.MasterTextLayoutOrigins = null;
                clone.Id = Guid.NewGuid().ToString("N");
                // Each copy is named after its template and its row number, counting from 1, for
                // example "Cover - 3".
                clone.Name = $"{template.Name} - {recordIndex}";
                foreach (var item in clone.Items.Where(i => i.Type == DesignObjectType.Text))
                    foreach (var pair in row)
                        ReplaceInItem(item, "{{" + pair.Key + "}}", pair.Value, false);
                merged.Pages.Add(clone);
            }
        }
        // Page numbers are filled in only after all pages exist, so every page sees the final
        // total: pages 1 to 6 of 6 in the 3 × 2 example.
        for (var i = 0; i < merged.Pages.Count; i++)
            foreach (var item in merged.Pages[i].Items.Where(candidate => candidate.Type == DesignObjectType.Text))
                ResolvePublishingFields(item, i, merged.Pages.Count);
        DocumentPersistence.Normalize(merged);
        return new MailMergeResult(merged, rows.Count, merged.Pages.Count);
    }

    /// <summary>
    /// Copies a master while keeping its Id and cloning its items.
    /// </summary>
    private static MasterPageModel CloneMaster(MasterPageModel source) => new()
    {
        Id = source.Id, Name = source.Name, Items = source.Items.Select(i => i.Clone()).ToList()
    };

    /// <summary>
    /// Keeps the style Id so that TextStyleId values on cloned items still point at a style.
    /// </summary>
    private static DocumentTextStyle CloneStyleKeepingId(DocumentTextStyle s) => new()
    {
        Id = s.Id, Name = s.Name,
        FontFamily = s.FontFamily,
        FontSizePt = s.FontSizePt,
        Bold = s.Bold,
        Italic = s.Italic,
        Underline = s.Underline,
        TextColor = s.TextColor,
        TextAlignment = s.TextAlignment,
        LetterSpacingPt = s.LetterSpacingPt,
        LineSpacingMultiple = s.LineSpacingMultiple,
        ParagraphBeforePt = s.ParagraphBeforePt,
        ParagraphAfterPt = s.ParagraphAfterPt,
    };

    /// <summary>
    /// Writes a zip containing the project JSON and three text files. Images are counted as page
    /// and master items that carry PNG data, of any item type. Fonts are the distinct text-item
    /// families, compared without regard to case and sorted. Both counts are worked out before
    /// writing and returned with the path.
    /// </summary>
    public static PackageDocumentResult Package(JalveLorDocument document, string path, string? openProjectPath)
    {
        var images = document.Pages.SelectMany(p => p.Items).Count(i => !string.IsNullOrWhiteSpace(i.ImagePngBase64))
            + document.MasterPages.SelectMany(m => m.Items).Count(i => !string.IsNullOrWhiteSpace(i.ImagePngBase64));
        var fonts = document.Pages.SelectMany(p => p.Items).Concat(document.MasterPages.SelectMany(m => m.Items))
            .Where(i => i.Type == DesignObjectType.Text).Select(i => i.FontFamily).Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();

        SafeFileOutput.Write(path, [".zip"], openProjectPath, stage =>
        {
            // The archive is created at the path that SafeFileOutput passes to the callback.
            using var archive = ZipFile.Open(stage, ZipArchiveMode.Create);
            var documentEntry = archive.CreateEntry(SafeFileOutput.SuggestedName(document.Title) + ".jalvelor", CompressionLevel.Optimal);
            // The packaged document shares the original's page, master and style collections
            // instead of copying them; it is only serialized here.
            var packageDocument = new JalveLorDocument
            {
                FileVersion = 9, Product = document.Product, Title = document.Title,
                Unit = document.Unit, MarginMm = document.MarginMm, GridMm = document.GridMm,
                ShowRulers = document.ShowRulers, ShowMargins = document.ShowMargins, ShowGrid = document.ShowGrid,
                SnapToGrid = document.SnapToGrid, SnapToGuides = document.SnapToGuides,
                PrintSettings = document.PrintSettings, ImportMetadata = document.ImportMetadata, MasterPages = document.MasterPages, TextStyles = document.TextStyles, Pages = document.Pages
            };
            using (var stream = documentEntry.Open()) JsonSerializer.Serialize(stream, packageDocument, JsonOptions.Default);
            WriteEntry(archive, "PACKAGE-README.txt", "JalveLor Studio packaged document\r\n\r\nThe .jalvelor project contains its images and rich text. Font files are deliberately not redistributed. Install required licensed fonts separately.\r\n");
            WriteEntry(archive, "fonts-used.txt", string.Join(Environment.NewLine, fonts));
            // The creation time is written in UTC using the round-trip "O" format.
            WriteEntry(archive, "package-manifest.txt", $"Title: {document.Title}\r\nPages: {document.Pages.Count}\r\nEmbedded images: {images}\r\nFont families: {fonts.Length}\r\nCreated UTC: {DateTime.UtcNow:O}\r\n");
        });
        return new PackageDocumentResult(path, document.Pages.Count, images, fonts.Length);
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark. Disposing the writer flushes the text and closes the
    /// entry stream.
    /// </summary>
    private static void WriteEntry(ZipArchive archive, string name, string text)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>
    /// Lists the *.jalvelor files at the top level of the project's backup folder, newest first. An
    /// empty list is returned when there is no project path or the folder does not exist. The label
    /// shows local time and size in KB to one decimal place: 1536 bytes shows as "1.5 KB" and 2048
    /// bytes as "2 KB".
    /// </summary>
    public static IReadOnlyList<VersionHistoryEntry> VersionHistory(string? projectPath, string? backupRoot)
    {
        if (string.IsNullOrWhiteSpace(projectPath)) return Array.Empty<VersionHistoryEntry>();
        var folder = NativeDocumentFile.BackupFolderFor(projectPath, backupRoot);
        if (!Directory.Exists(folder)) return Array.Empty<VersionHistoryEntry>();
        return Directory.EnumerateFiles(folder, "*.jalvelor").Select(path => new FileInfo(path))
            .OrderByDescending(info => info.LastWriteTimeUtc)
            .Select(info => new VersionHistoryEntry(info.FullName, info.LastWriteTimeUtc, info.Length, $"{info.LastWriteTime:g}  ·  {info.Length / 1024d:0.#} KB"))
            .ToArray();
    }
}
