/*
 * Walks every page of a document and each visible object on it, adding warnings and errors to one
 * PreflightReport. CheckAsync yields to the current dispatcher at Background priority after every
 * 12th object, every 16th table cell and each page, and checks cancellation at the same points.
 * Cancellation surfaces as OperationCanceledException. One running character total, shared across
 * all pages, limits how much table and text content gets a real layout measurement; anything over
 * the limit is reported for manual review. HasFiniteGeometry and RotatedBoundsMm drive the
 * per-object geometry checks.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace CaldeVio;

/// <summary>
/// PageNumber is 1-based. ObjectId is null for page-level issues, and ObjectName then falls back to
/// the page name.
/// </summary>
public sealed record PreflightIssue(
    PreflightSeverity Severity,
    string PageId,
    int PageNumber,
    string? ObjectId,
    string ObjectName,
    string Message)
{
    /// <summary>
    /// Renders two lines, e.g. "WARNING · Page 2 · Logo" followed by the message.
    /// </summary>
    public string Display => $"{Severity.ToString().ToUpperInvariant()} · Page {PageNumber} · {ObjectName}\n{Message}";
}

public sealed class PreflightReport
{
    public List<PreflightIssue> Issues { get; } = [];
    /// <summary>
    /// Incremented before the geometry check, so it includes objects later rejected as invalid.
    /// </summary>
    public int CheckedObjects { get; internal set; }
    /// <summary>
    /// Counts only text frames skipped for size; oversized tables are reported but not counted
    /// here.
    /// </summary>
    public int UnmeasuredTextFrames { get; internal set; }
    public bool HasErrors => Issues.Any(i => i.Severity == PreflightSeverity.Error);
    /// <summary>
    /// Counts only Error and Warning issues, grouped with N0 thousands separators.
    /// </summary>
    public string Summary => $"{CheckedObjects:N0} visible objects checked · {Issues.Count(i=>i.Severity==PreflightSeverity.Error)} error(s) · {Issues.Count(i=>i.Severity==PreflightSeverity.Warning)} warning(s)";
}

public static class DocumentPreflight
{
    /// <summary>
    /// IssueLimit is tested before each object, so one object can add several issues past 1000
    /// before the limit message ends the run.
    /// </summary>
    private const int IssueLimit = 1000, ObjectsPerYield = 12, CellsPerYield = 16, TextCharacterLimit = 250000, DocumentTextCharacterLimit = 4000000;
    public static async Task<PreflightReport> CheckAsync(IReadOnlyList<PageModel> pages, CancellationToken cancellation = default, IProgress<string>? progress=null, IReadOnlyList<PageModel>? documentPages=null)
    {
        var report = new PreflightReport();
        HashSet<string>? installed = null;
        // If enumeration throws, installed stays null; table font checks are then skipped and text
        // frames get an availability warning instead.
        try { installed = new HashSet<string>(Fonts.SystemFontFamilies.Select(f=>f.Source), StringComparer.OrdinalIgnoreCase); }
        catch(Exception ex){ ErrorLogger.Log("Preflight fonts", ex); }
        // Shared across pages and across tables and text frames; only content that is actually
        // measured adds to it.
        long measuredCharacters = 0;
        for (int pi=0; pi<pages.Count; pi++)
        {
            var page = pages[pi];
            cancellation.ThrowIfCancellationRequested();
            progress?.Report($"Checking page {pi+1} of {pages.Count}: {page.Name}…");
            // Every issue is tagged with the page currently being checked, numbered by its place
            // in documentPages when only some of the document's pages are checked.
            int pageNumber = documentPages is null ? pi + 1 : documentPages.TakeWhile(p => p.Id != page.Id).Count() + 1;
            void Issue(DesignObjectModel? m, string message, PreflightSeverity severity=PreflightSeverity.Warning) => report.Issues.Add(new PreflightIssue(severity, page.Id, pageNumber, m?.Id, m?.DisplayName ?? page.Name, message));
            // A page with unusable dimensions gets one error, and none of its objects are
            // examined; the continue also skips that page's trailing yield.
            if (!double.IsFinite(page.WidthMm) || !double.IsFinite(page.HeightMm) || page.WidthMm <= 0 || page.HeightMm <= 0)
            { Issue(null, "Invalid page dimensions. Correct the document size before output.", PreflightSeverity.Error); continue; }
            foreach(var m in page.Items.Where(i=>i.Visible))
            {
                cancellation.ThrowIfCancellationRequested();
                report.CheckedObjects++;
                // The modulo runs on the document-wide object count, not per page.
                if (report.CheckedObjects % ObjectsPerYield == 0) { await Dispatcher.Yield(DispatcherPriority.Background); }
                if (report.Issues.Count >= IssueLimit) { Issue(null, "More than 1,000 issues. Resolve the reported issues and check again; this check is incomplete.", PreflightSeverity.Error); return report; }
                if (!HasFiniteGeometry(m)) { Issue(m, "Invalid object dimensions or coordinates.", PreflightSeverity.Error); continue; }
                var bounds = RotatedBoundsMm(m);
                // Uses a 0.1 mm tolerance on the axis-aligned box of the rotated frame, so
                // rounding at the page edge does not warn.
                if (bounds.Left < -.1 || bounds.Top < -.1 || bounds.Right > page.WidthMm + .1 || bounds.Bottom > page.HeightMm + .1)
                    Issue(m, "Some of this object lies outside the page and will be clipped. This may be intentional for edge artwork.");
                if (m.Type==DesignObjectType.Image)
                {
                    try
                    {
                        // Thrown deliberately so missing data is reported through the same
                        // decode-error path below.
                        if (string.IsNullOrWhiteSpace(m.ImagePngBase64)) throw new InvalidOperationException("No embedded image data.");
                        var img = ImageHelpers.FromPngBase64(m.ImagePngBase64);
                        // Decoding happens first, so an undecodable placeholder is reported as an
                        // error rather than as a placeholder.
                        if (m.IsImagePlaceholder) { Issue(m, "This is still a placeholder. Its colour swatch, not a photograph, will print."); continue; }
                        // Source pixels of the visible crop fraction divided by frame size in
                        // inches. Example: 1200 px, crops 0.25 each side, 100 mm frame gives 600 /
                        // 3.937 ≈ 152. The .02 floor keeps the fraction positive when crops sum to
                        // 1 or more.
                        double sx = img.PixelWidth * Math.Max(.02,1-m.CropLeft-m.CropRight)/(m.WidthMm/25.4);
                        double sy = img.PixelHeight * Math.Max(.02,1-m.CropTop-m.CropBottom)/(m.HeightMm/25.4);
                        // The weaker axis decides, so the lower of the two densities is compared
                        // with 150.
                        double dpi = Math.Min(sx, sy);
                        if (dpi < 150) Issue(m, $"Approximately {dpi:0} source pixels per inch at this frame size; edges or text in the picture may look soft. Higher print DPI cannot restore missing image detail.");
                    }
                    catch(Exception ex){ Issue(m, "The embedded picture cannot be decoded: "+ex.Message, PreflightSeverity.Error); }
                }
                if (m.Type==DesignObjectType.Table)
                {
                    try
                    {
                        // Any exception from validation or measurement is caught below and
                        // reported as an error.
                        TableValidation.Validate(m.Table);
                        var table = m.Table;
                        long characters = TableValidation.CharacterCount(table);
                        // Tables over either limit are skipped without adding to
                        // measuredCharacters, leaving budget for later frames.
                        if(measuredCharacters + characters > DocumentTextCharacterLimit || characters > TextCharacterLimit)
                        {
                            Issue(m, "Table text retained; this large table was not measured by bounded preflight. Review it manually.");
                            continue;
                        }
                        measuredCharacters += characters;
                        // Indexed as cumulative boundaries, so a cell's extent is the difference
                        // between the edges at its end and its start.
                        double[] xs = TableOperations.Edges(table.ColumnWidths, Units.MmToDip(m.WidthMm)), ys = TableOperations.Edges(table.RowHeights, Units.MmToDip(m.HeightMm));
                        var overflowing = new List<string>(); var unavailable = new HashSet<string>();
                        int tested = 0;
                        foreach(var cell in table.Cells)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            if (++tested % CellsPerYield == 0) { await Dispatcher.Yield(DispatcherPriority.Background); }
                            // A 0.5 DIP tolerance keeps rounding from flagging cells that just
                            // fit; spans widen both the available width and height.
                            if (TableEditorView.RequiredHeight(cell, xs[cell.Column+cell.ColumnSpan]-xs[cell.Column]) > ys[cell.Row+cell.RowSpan]-ys[cell.Row]+.5)
                                overflowing.Add($"R{cell.Row+1}C{cell.Column+1}");
                            // A cell is flagged only when none of the names in its family list is
                            // installed; duplicate families collapse in the set.
                            if(installed != null && !FontReferencePolicy.Tokens(cell.FontFamily).Any(installed.Contains))
                                unavailable.Add(cell.FontFamily);
                        }
                        // Cell references are 1-based, and only the first 12 are listed.
                        if (overflowing.Count>0) Issue(m, $"{overflowing.Count} table cell(s) overflow: {string.Join(", ", overflowing.Take(12))}. Increase row height/column width or edit the text. All text is stored.");
                        if (unavailable.Count>0) Issue(m, "Unavailable table fonts: "+string.Join(", ", unavailable.Take(8))+". Windows may substitute fonts.");
                    }
                    catch(OperationCanceledException) { throw; }
                    catch(Exception ex) { Issue(m, "Table could not be checked: "+ex.Message, PreflightSeverity.Error); }
                    // Tables never fall through to the text checks.
                    continue;
                }
                if (m.Type==DesignObjectType.Text)
                {
                    // A rejected family list skips measurement entirely for this frame.
                    if (!FontReferencePolicy.IsLocalFamilyList(m.FontFamily)) Issue(m, "The font reference is not an installed font-family name.", PreflightSeverity.Error);
                    else
                    {
                        if (installed == null) Issue(m, "Windows font availability could not be checked.");
                        else if (!FontReferencePolicy.Tokens(m.FontFamily).Any(installed.Contains)) Issue(m, $"Font ‘{m.FontFamily}’ is unavailable. Windows may substitute another font and change wrapping.");
                        // Plain text and base64 RTF lengths are summed as longs, so a frame
                        // holding both is charged for both.
                        long characters = (long)(m.Text?.Length ?? 0) + (long)(m.RichTextRtfBase64?.Length ?? 0);
                        if(characters > TextCharacterLimit || measuredCharacters + characters > DocumentTextCharacterLimit)
                        {
                            report.UnmeasuredTextFrames++;
                            Issue(m, "Text retained but this unusually large frame was not measured by the bounded preflight. Check its layout manually before output.");
                            continue;
                        }
                        measuredCharacters += characters;
                        try
                        {
                            // A throwaway item built from a snapshot on a page-sized surface, with
                            // the live page items supplied to its layout.
                            var item=new DesignerItem(m.CreateSnapshot(), new Size(Units.MmToDip(page.WidthMm), Units.MmToDip(page.HeightMm))){PageItemsProvider=()=>page.Items};
                            item.RefreshTextWrapLayout(false,false); item.SetSuppressHandles(true);
                            if(item.ContentLoadError!=null) { Issue(m,item.ContentLoadError,PreflightSeverity.Error); continue; }
                            if (item.TextLayoutCompatibilityWarning is {} layoutWarning) Issue(m,layoutWarning);
                            double measured=item.MeasureRequiredTextHeight();
                            // Allows 0.8 DIP of slack; a non-finite measurement is treated as
                            // overflow.
                            if(!double.IsFinite(measured) || measured>Units.MmToDip(m.HeightMm)+.8) Issue(m,"Text exceeds this saved frame. Enlarge it, shorten the copy or explicitly choose Auto-grow; all text remains stored.");
                            // Example: 10 mm left plus 10 mm right margins on a 20 mm wide frame
                            // triggers this error.
                            if(m.TextMarginLeftMm+m.TextMarginRightMm>=m.WidthMm || m.TextMarginTopMm+m.TextMarginBottomMm>=m.HeightMm) Issue(m,"Text margins leave no usable content area.",PreflightSeverity.Error);
                        }
                        catch(Exception ex){ Issue(m,"Text layout could not be checked: "+ex.Message,PreflightSeverity.Error); }
                    }
                }
            }
            await Dispatcher.Yield(DispatcherPriority.Background);
        }
        return report;
    }
    /// <summary>
    /// Rotation must also be finite; zero or negative width or height fails.
    /// </summary>
    public static bool HasFiniteGeometry(DesignObjectModel item) =>
        new[]{item.Xmm,item.Ymm,item.WidthMm,item.HeightMm,item.Rotation}.All(double.IsFinite) && item.WidthMm>0 && item.HeightMm>0;
    public static Rect RotatedBoundsMm(DesignObjectModel item)
    {
        // Absolute cosine and sine let every rotation angle use the same bounding-box formulas.
        double r=item.Rotation*Math.PI/180, c=Math.Abs(Math.Cos(r)), s=Math.Abs(Math.Sin(r));
        double bw=item.WidthMm*c+item.HeightMm*s, bh=item.WidthMm*s+item.HeightMm*c;
        // The box stays centred on the frame. Example: 100×50 at 90° gives 50×100, offset by +25
        // in x and −25 in y.
        return new Rect(item.Xmm+(item.WidthMm-bw)/2,item.Ymm+(item.HeightMm-bh)/2,bw,bh);
    }
}
