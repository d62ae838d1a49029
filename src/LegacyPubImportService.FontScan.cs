/*
 * Launches the publishing program through COM automation, turns off its macros, opens the given
 * document and walks pages 1 to at most 2000. For each page it scans the master page's shapes
 * (unless the page ignores its master) and then the page's own shapes into one shared font
 * payload. A running character count and a flag for the one-time character-fallback warning are
 * passed by reference to every shape scan, so the limit covers the whole document and the warning
 * is given only once. The page loop stops once the payload is marked
 * incomplete, and a summary warning is then added. In every case the document is closed, the
 * program quits and each COM reference is released.
 */
using System;
using System.Text.Json;
using Microsoft.Win32;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static PublisherFontScanPayload ScanFontsSta(string path)
        {
            // Passing true makes GetTypeFromProgID throw when the ProgID is not registered, so
            // publisherType is not null after this line.
            Type? publisherType = Type.GetTypeFromProgID("Publisher.Application", true);
            object? app = null;
            object? doc = null;
            var payload = new PublisherFontScanPayload();
            int scanned = 0;
            bool warnedCharacterFallback = false;
            try
            {
                app = Activator.CreateInstance(publisherType!);
                if (app is null) throw new InvalidOperationException("Could not start Microsoft Publisher.");
                dynamic application = app;
                // Macros are turned off before Open so the document is never loaded while they are
                // enabled.
                PublisherAutomationSafety.DisableMacros(app);
                object? opened = application.Open(path, true, false);
                if (opened is null) throw new InvalidOperationException("Microsoft Publisher opened the file but did not return a document object.");
                doc = opened;
                dynamic document = opened;

                // An unreadable count falls back to 1, and the clamp keeps the loop in 1..2000, so
                // a reported 0 still requests page 1 and a reported 5000 stops at page 2000.
                int pageCount = Math.Clamp(ReadInt(() => document.Pages.Count, 1), 1, 2000);
                for (int p = 1; p <= pageCount && payload.Complete; p++)
                {
                    object? pageObject = document.Pages.Item(p);
                    if (pageObject is null) continue;
                    dynamic page = pageObject;
                    try
                    {
                        // If IgnoreMaster cannot be read, false is assumed and the master is
                        // scanned.
                        if (!ReadBool(() => page.IgnoreMaster, false))
                        {
                            object? master = null;
                            object? shapes = null;
                            try
                            {
                                master = page.Master;
                                if (master is not null)
                                {
                                    shapes = ((dynamic)master).Shapes;
                                    if (shapes is not null)
                                        ScanPublisherShapeFonts(shapes, payload, ref scanned, ref warnedCharacterFallback);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The page's own shapes are still scanned after a master failure,
                                // but the loop ends after this page because Complete is now false.
                                payload.Complete = false;
                                payload.Warnings.Add($"Page {p}: master-page font scan was incomplete ({ex.Message}).");
                            }
                            finally
                            {
                                ReleaseCom(shapes);
                                ReleaseCom(master);
                            }
                        }
                        // Exceptions from the page-shape scan are not caught here; they leave the
                        // method once the finally blocks have released the page and shut the
                        // program down.
                        object? pageShapes = null;
                        try
                        {
                            pageShapes = page.Shapes;
                            if (pageShapes is not null)
                                ScanPublisherShapeFonts(pageShapes, payload, ref scanned, ref warnedCharacterFallback);
                        }
                        finally { ReleaseCom(pageShapes); }
                    }
                    finally { ReleaseCom(pageObject); }
                }
                if (!payload.Complete)
                {
                    payload.Warnings.Add(
                        $"Font preflight is incomplete ({scanned:N0} characters examined; limit {MaxPublisherFontScanCharacters:N0}). " +
                        "Some source font information was unavailable or the safety limit was reached. The import can continue, but the missing-font list may be incomplete.");
                }
                return payload;
            }
            finally
            {
                // Close and Quit errors are swallowed so that both ReleaseCom calls still run even
                // if the program has already exited.
                try { if (doc is not null) ((dynamic)doc).Close(); } catch { }
                try { if (app is not null) ((dynamic)app).Quit(); } catch { }
                ReleaseCom(doc);
                ReleaseCom(app);
            }
        }
    }
}
