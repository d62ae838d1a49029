/*
 * The printer side of a direct print job: reads the sheet a print ticket gives from the driver,
 * asks the driver for document-size paper, and sends the pages as one XPS job. Each page is a
 * bitmap placed at true 100% on its sheet: at the sheet corner plus the offset for document-size
 * paper, centred plus the offset otherwise.
 */
using System.IO;
using System.Printing;
using System.Printing.Interop;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace CaldeVio;

internal static partial class DirectPrintService
{
    /// <summary>Largest bitmap of one page, in pixels; bigger pages are rendered at a lower DPI.</summary>
    private const double MaxPagePixels = 160_000_000;

    public sealed record JobPage(double WidthMm, double HeightMm, string Name, Func<double, BitmapSource> Render, PrintPlan? Plan);

    /// <summary>The sheet and printable area that the driver gives for this ticket, in its orientation.</summary>
    public static MediaProbe ProbeMedia(PrintQueue queue, PrintTicket ticket)
    {
        PrintCapabilities capabilities = queue.GetPrintCapabilities(ticket);
        double width = capabilities.OrientedPageMediaWidth ?? ticket.PageMediaSize?.Width
            ?? throw new InvalidOperationException("The driver reported no paper size.");
        double height = capabilities.OrientedPageMediaHeight ?? ticket.PageMediaSize?.Height
            ?? throw new InvalidOperationException("The driver reported no paper size.");
        PageImageableArea? area = capabilities.PageImageableArea;
        return new MediaProbe(
            Units.DipToMm(width), Units.DipToMm(height),
            Units.DipToMm(area?.ExtentWidth ?? width), Units.DipToMm(area?.ExtentHeight ?? height),
            Units.DipToMm(area?.OriginWidth ?? 0), Units.DipToMm(area?.OriginHeight ?? 0));
    }

    /// <summary>The ticket that the driver accepts when asked for paper of the document's size.</summary>
    public static PrintTicket DocumentSizeTicket(PrintQueue queue, PrintTicket ticket, double widthMm, double heightMm)
    {
        PrintTicket request = ticket.Clone();
        request.PageMediaSize = new PageMediaSize(Units.MmToDip(Math.Min(widthMm, heightMm)), Units.MmToDip(Math.Max(widthMm, heightMm)));
        request.PageOrientation = widthMm > heightMm ? PageOrientation.Landscape : PageOrientation.Portrait;
        return queue.MergeAndValidatePrintTicket(ticket, request).ValidatedPrintTicket;
    }

    public static PrintPlan PlanFor(PrintQueue queue, PrintTicket ticket, double widthMm, double heightMm, PrintMediaMode mode)
    {
        MediaProbe selected = ProbeMedia(queue, ticket);
        MediaProbe? documentPaper = null;
        if (mode != PrintMediaMode.SelectedPrinterPaper && (mode == PrintMediaMode.MatchDocumentSize || !Holds(selected, widthMm, heightMm)))
        {
            try { documentPaper = ProbeMedia(queue, DocumentSizeTicket(queue, ticket, widthMm, heightMm)); }
            catch (PrintQueueException ex) { ErrorLogger.Log("Document-size paper request", ex); }
        }
        return ChoosePlan(mode, widthMm, heightMm, selected, documentPaper);
    }

    public static JobResult PrintDocument(
        PrintQueue queue, PrintTicket ticket, string? rawDevModeBase64, IReadOnlyList<JobPage> pages,
        double offsetXmm, double offsetYmm, PrintMediaMode mode, int copies, int renderDpi,
        string jobName, CancellationToken cancellation, IProgress<JobProgress> progress)
    {
        PrintJobSequence.Validate(pages.Count, copies);
        if (!string.IsNullOrWhiteSpace(rawDevModeBase64))
        {
            // The driver's own saved settings (DEVMODE) take part in the ticket the job is sent with.
            using var converter = new PrintTicketConverter(queue.FullName, queue.ClientPrintSchemaVersion);
            PrintTicket driverTicket = converter.ConvertDevModeToPrintTicket(Convert.FromBase64String(rawDevModeBase64));
            ticket = queue.MergeAndValidatePrintTicket(driverTicket, ticket).ValidatedPrintTicket;
        }

        var sheets = new List<(FixedPage Page, PrintPlan Plan)>();
        double minimumDpi = renderDpi;
        for (int i = 0; i < pages.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            JobPage page = pages[i];
            PrintPlan plan = page.Plan ?? PlanFor(queue, ticket, page.WidthMm, page.HeightMm, mode);
            double areaSquareInches = page.WidthMm / 25.4 * (page.HeightMm / 25.4);
            double dpi = Math.Min(renderDpi, Math.Sqrt(MaxPagePixels / Math.Max(areaSquareInches, 0.01)));
            minimumDpi = Math.Min(minimumDpi, dpi);
            BitmapSource bitmap = page.Render(dpi);
            bool corner = plan.EffectiveMode == PrintMediaMode.MatchDocumentSize;
            var image = new Image { Source = bitmap, Width = Units.MmToDip(page.WidthMm), Height = Units.MmToDip(page.HeightMm), Stretch = System.Windows.Media.Stretch.Fill };
            FixedPage.SetLeft(image, Units.MmToDip((corner ? 0 : (plan.Probe.PhysicalWidthMm - page.WidthMm) / 2) + offsetXmm));
            FixedPage.SetTop(image, Units.MmToDip((corner ? 0 : (plan.Probe.PhysicalHeightMm - page.HeightMm) / 2) + offsetYmm));
            var fixedPage = new FixedPage { Width = Units.MmToDip(plan.Probe.PhysicalWidthMm), Height = Units.MmToDip(plan.Probe.PhysicalHeightMm) };
            if (corner) fixedPage.PrintTicket = DocumentSizeTicket(queue, ticket, page.WidthMm, page.HeightMm);
            fixedPage.Children.Add(image);
            sheets.Add((fixedPage, plan));
            progress.Report(new JobProgress(i + 1, pages.Count, $"Prepared page {i + 1} of {pages.Count}: {page.Name}"));
        }

        // Copies are sent as repeated pages; on a two-sided printer an odd page count gets a blank
        // back side so the next copy starts on a new sheet.
        bool duplex = ticket.Duplexing is Duplexing.TwoSidedLongEdge or Duplexing.TwoSidedShortEdge;
        int blankBacks = 0;
        var document = new FixedDocument();
        for (int copy = 0; copy < copies; copy++)
        {
            foreach (var (sheet, _) in sheets)
                document.Pages.Add(Content(copy == 0 ? sheet : Copy(sheet)));
            if (duplex && sheets.Count % 2 == 1 && copy < copies - 1)
            {
                var last = sheets[^1].Page;
                document.Pages.Add(Content(new FixedPage { Width = last.Width, Height = last.Height }));
                blankBacks++;
            }
        }
        cancellation.ThrowIfCancellationRequested();
        queue.CurrentJobSettings.Description = jobName;
        PrintQueue.CreateXpsDocumentWriter(queue).Write(document, ticket);

        queue.Refresh();
        int jobId = queue.GetPrintJobInfoCollection()
            .Where(job => job.Name == jobName)
            .Select(job => job.JobIdentifier)
            .DefaultIfEmpty(0).Max();
        return new JobResult(document.Pages.Count, jobId, minimumDpi, blankBacks);

        static PageContent Content(FixedPage page)
        {
            var content = new PageContent();
            ((IAddChild)content).AddChild(page);
            return content;
        }

        static FixedPage Copy(FixedPage sheet)
        {
            var source = (Image)sheet.Children[0];
            var image = new Image { Source = source.Source, Width = source.Width, Height = source.Height, Stretch = source.Stretch };
            FixedPage.SetLeft(image, FixedPage.GetLeft(source));
            FixedPage.SetTop(image, FixedPage.GetTop(source));
            var page = new FixedPage { Width = sheet.Width, Height = sheet.Height, PrintTicket = sheet.PrintTicket };
            page.Children.Add(image);
            return page;
        }
    }
}
