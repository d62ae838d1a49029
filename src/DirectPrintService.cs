/*
 * The rules of a direct print job that need no printer: the physical sheet a driver reports
 * (MediaProbe), the plan chosen for a document on it (PrintPlan), paper names and matching, and
 * the limits of a job. The document is always printed at 100%: Automatic keeps the printer's
 * current paper when the document fits it and otherwise asks for paper of the document's size;
 * a sheet that is too small, or a substituted size, blocks the job instead of resizing it.
 */
namespace CaldeVio;

internal static partial class DirectPrintService
{
    /// <summary>Matching tolerance for paper sizes, in millimetres.</summary>
    public const double MediaToleranceMm = 1.0;

    /// <summary>A sheet as the driver reports it: its physical size and the printable area inside the hard margins.</summary>
    public sealed record MediaProbe(
        double PhysicalWidthMm,
        double PhysicalHeightMm,
        double PrintableWidthMm,
        double PrintableHeightMm,
        double HardMarginXmm,
        double HardMarginYmm)
    {
        public bool HasHardMargins =>
            HardMarginXmm > 0.05 || HardMarginYmm > 0.05 ||
            PrintableWidthMm < PhysicalWidthMm - 0.1 || PrintableHeightMm < PhysicalHeightMm - 0.1;
    }

    /// <summary>The paper placement a job will use (SelectedPrinterPaper or MatchDocumentSize) and why.</summary>
    public sealed record PrintPlan(PrintMediaMode EffectiveMode, MediaProbe Probe, string Reason);

    public sealed record JobProgress(int CompletedPages, int TotalPages, string Message);

    public sealed record JobResult(int SubmittedPages, int JobId, double MinimumDpi, int BlankDuplexPages);

    private static readonly (string Name, double Width, double Height)[] NamedSizes =
    [
        ("A3", 297, 420), ("A4", 210, 297), ("A5", 148, 210), ("A6", 105, 148), ("B5", 176, 250),
        ("DL", 99, 210), ("DL envelope", 110, 220), ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6),
        ("Tabloid", 279.4, 431.8), ("business card", 85, 55), ("US business card", 88.9, 50.8),
    ];

    /// <summary>"A4 portrait", "Letter landscape", or "custom size" for any other size.</summary>
    public static string DescribeMediaSize(double widthMm, double heightMm)
    {
        foreach (var (name, w, h) in NamedSizes)
        {
            if (MediaMatches(widthMm, heightMm, w, h)) return w > h ? name + " landscape" : name + (w < h ? " portrait" : "");
            if (MediaMatches(widthMm, heightMm, h, w)) return name + (h > w ? " landscape" : " portrait");
        }
        return "custom size";
    }

    /// <summary>Same width and height within the tolerance; a turned sheet does not match, as nothing is rotated.</summary>
    public static bool MediaMatches(double mediaWidthMm, double mediaHeightMm, double documentWidthMm, double documentHeightMm) =>
        Math.Abs(mediaWidthMm - documentWidthMm) <= MediaToleranceMm && Math.Abs(mediaHeightMm - documentHeightMm) <= MediaToleranceMm;

    private static bool Holds(MediaProbe sheet, double documentWidthMm, double documentHeightMm) =>
        sheet.PhysicalWidthMm + MediaToleranceMm >= documentWidthMm && sheet.PhysicalHeightMm + MediaToleranceMm >= documentHeightMm;

    /// <summary>
    /// Chooses the plan for a document from the printer's current paper and the paper the driver
    /// accepted when asked for the document's size (null when it could not be asked). Throws
    /// InvalidOperationException with the reason when the job must be blocked.
    /// </summary>
    public static PrintPlan ChoosePlan(PrintMediaMode mode, double documentWidthMm, double documentHeightMm, MediaProbe selectedPaper, MediaProbe? documentPaper)
    {
        string document = $"{documentWidthMm:0.#} × {documentHeightMm:0.#} mm";
        PrintPlan MatchDocument(string reason) =>
            documentPaper is not null && MediaMatches(documentPaper.PhysicalWidthMm, documentPaper.PhysicalHeightMm, documentWidthMm, documentHeightMm)
                ? new PrintPlan(PrintMediaMode.MatchDocumentSize, documentPaper, reason)
                : throw new InvalidOperationException(documentPaper is null
                    ? $"The printer did not accept a {document} paper request."
                    : $"The driver substituted {documentPaper.PhysicalWidthMm:0.#} × {documentPaper.PhysicalHeightMm:0.#} mm paper for the {document} document; the job is blocked instead of resized.");

        switch (mode)
        {
            case PrintMediaMode.SelectedPrinterPaper:
                return Holds(selectedPaper, documentWidthMm, documentHeightMm)
                    ? new PrintPlan(PrintMediaMode.SelectedPrinterPaper, selectedPaper, "The selected printer paper is kept.")
                    : throw new InvalidOperationException($"The selected {selectedPaper.PhysicalWidthMm:0.#} × {selectedPaper.PhysicalHeightMm:0.#} mm paper is smaller than the {document} document.");
            case PrintMediaMode.MatchDocumentSize:
                return MatchDocument("Paper of the document's size was requested and verified.");
            default:
                return Holds(selectedPaper, documentWidthMm, documentHeightMm)
                    ? new PrintPlan(PrintMediaMode.SelectedPrinterPaper, selectedPaper, "Automatic kept the printer's current paper because the document fits on it.")
                    : MatchDocument("Automatic asked for document-size paper because the current paper is too small.");
        }
    }
}

/// <summary>The limits of one print job.</summary>
internal static class PrintJobSequence
{
    public const int MaxCopies = 999, MaxSheets = 10_000;

    public static void Validate(int pageCount, int copies)
    {
        if (pageCount < 1) throw new ArgumentException("There are no pages to print.");
        if (copies < 1 || copies > MaxCopies) throw new ArgumentException($"Copies must be 1–{MaxCopies}.");
        if ((long)pageCount * copies > MaxSheets) throw new ArgumentException($"One print job holds at most {MaxSheets:N0} pages; print fewer copies at a time.");
    }
}
