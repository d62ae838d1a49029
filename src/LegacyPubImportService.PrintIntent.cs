/*
 * Reads layout settings from the source publication's page setup and paper settings from the
 * installed printer that reports itself active, and gathers them into one print intent. Each COM
 * object it obtains is released in a finally block. A failure in either phase is swallowed, so the
 * other phase can still contribute. The intent is stored as import metadata only if at least one
 * phase succeeded.
 */
using System;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static void CapturePortablePrintIntent(dynamic app, dynamic doc, JalveLorDocument document, LegacyPubImportResult result)
        {
            var intent = new LegacyPrintIntent();
            // Either phase sets this flag; if both fail it stays false and the document's metadata
            // is left unchanged.
            bool read = false;
            try
            {
                var pageSetup = doc.PageSetup ?? throw new InvalidOperationException("Publisher did not expose PageSetup.");
                try
                {
                    // Any nonzero value counts as enabled; the fallback of 0 maps to false.
                    intent.MultiplePagesPerSheet = ReadInt(() => pageSetup.MultiplePagesPerSheet, 0) != 0;
                    intent.LeftMarginMm = PtToMm(ReadDouble(() => pageSetup.LeftMargin, 0));
                    intent.TopMarginMm = PtToMm(ReadDouble(() => pageSetup.TopMargin, 0));
                    intent.HorizontalGapMm = PtToMm(ReadDouble(() => pageSetup.HorizontalGap, 0));
                    intent.VerticalGapMm = PtToMm(ReadDouble(() => pageSetup.VerticalGap, 0));
                    read = true;
                }
                finally
                {
                    ReleaseCom(pageSetup);
                }
            }
            catch { }
            dynamic printers = null;
            try
            {
                printers = app.InstalledPrinters ?? throw new InvalidOperationException("Publisher did not expose its installed-printer collection.");
                // The count is clamped to 0–256 so that a negative or huge value cannot drive the
                // loop. The collection is indexed from 1.
                int count = Math.Clamp(ReadInt(() => printers.Count, 0), 0, 256);
                for (int index = 1; index <= count; index++)
                {
                    dynamic printer = null;
                    try
                    {
                        printer = printers.Item(index);
                        // The continue still runs the finally block, so printers that are skipped
                        // are released too.
                        if (printer == null || ReadInt(() => printer.IsActivePrinter, 0) == 0) continue;
                        intent.PaperSizeName = ReadString(() => printer.PaperSize, "").Trim();
                        double width = PtToMm(ReadDouble(() => printer.PaperWidth, 0));
                        double height = PtToMm(ReadDouble(() => printer.PaperHeight, 0));
                        // Implausible paper dimensions reported by the printer are ignored
                        // so they cannot produce an unusable page size.
                        if (width > 1 && width <= 5000) intent.PaperWidthMm = width;
                        if (height > 1 && height <= 5000) intent.PaperHeightMm = height;
                        intent.PaperSource = ReadString(() => printer.PaperSource, "").Trim();
                        int orientation = ReadInt(() => printer.PaperOrientation, 0);
                        // 1 maps to "Portrait", 2 to "Landscape" and 0 to null; any other code is
                        // kept as its number text, so 3 becomes "3".
                        intent.Orientation = orientation == 1 ? "Portrait" : orientation == 2 ? "Landscape" : orientation == 0 ? null : orientation.ToString();
                        read = true;
                        // Only the first active printer is used.
                        break;
                    }
                    finally { ReleaseCom(printer); }
                }
            }
            catch { }
            finally { ReleaseCom(printers); }

            if (!read) return;
            // Existing metadata is reused, so only PrintIntent is replaced and its other fields
            // are kept.
            var metadata = document.ImportMetadata ?? new DocumentImportMetadata();
            document.ImportMetadata = metadata;
            metadata.PrintIntent = intent;
            if (intent.MultiplePagesPerSheet.GetValueOrDefault())
                result.Warnings.Add("The source publication used multiple pages per printer sheet. JalveLor preserved that setting as import metadata, but it will not silently recreate the old printer-specific imposition; review Print Preview before printing.");
        }
    }
}
