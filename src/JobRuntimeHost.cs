/*
 * Immutable records carry printer work between callers: a media request with size, mode and
 * settings strings, its outcome, a printer list, and a status-and-queue snapshot that can also
 * hold media and list results.
 */
using System.Collections.Generic;

namespace CaldeVio
{
    internal sealed record PrinterMediaRequest(
        string PrinterName,
        string PrintTicketBase64,
        string RawDevModeBase64,
        double WidthMm,
        double HeightMm,
        PrintMediaMode Mode
    );

    internal sealed record PrinterMediaResult(
        bool Success,
        DirectPrintService.PrintPlan? Plan,
        DirectPrintService.MediaProbe? SelectedMedia,
        string Error
    );

    internal sealed record PrinterListResult(
        List<string> Names,
        string DefaultName,
        string Error
    );

    internal sealed record PrinterTelemetrySnapshot(
        LivePrinterStatus Status,
        PrinterQueueSnapshot Queue,
        PrinterMediaResult? Media = null,
        PrinterListResult? Printers = null
    );

    /// <summary>
    /// Omitting Kind gives the "status" value, and Media stays null unless a media request is
    /// passed.
    /// </summary>
    internal sealed record PrinterProbeRequest(
        string PrinterName,
        string Kind = "status",
        PrinterMediaRequest? Media = null
    );
}
