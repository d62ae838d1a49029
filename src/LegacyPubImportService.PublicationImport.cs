/*
 * Opens a Publisher publication through COM automation and rebuilds it as a JalveLor document, one
 * output page per source page. In exact-visual mode each page goes to the render helper. Otherwise
 * the page's background, applied master shapes and own shapes are imported in that order, sharing
 * one z counter so page shapes stack above master artwork. Recoverable problems become warnings,
 * while InvalidDataException aborts the import. A per-import temporary export folder is handed to
 * every helper and removed in the finally block after Publisher is closed, quit and released.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        private static LegacyPubImportResult ImportSta(string path, LegacyPubImportMode mode)
        {
            // Passing true makes the ProgID lookup throw when Publisher is not registered, which
            // happens before any temporary folder exists.
            Type app = Type.GetTypeFromProgID("Publisher.Application", true)!;
            object? application = null;
            object? pubDocument = null;
            // The "N" GUID format gives 32 hex digits with no dashes, so concurrent imports get
            // separate folders.
            string exportFolder = Path.Combine(Path.GetTempPath(), "JalveLor-PUB-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(exportFolder);
            try
            {
                application = Activator.CreateInstance(app)
                    ?? throw new InvalidOperationException("Could not start Microsoft Publisher.");
                dynamic pub = application;
                // Called before Open, so the setting is in place before the publication loads.
                PublisherAutomationSafety.DisableMacros(application);
                pubDocument = pub.Open(path, true, false)
                    ?? throw new InvalidOperationException("Microsoft Publisher opened the file but did not return a document object.");
                dynamic pubDoc = pubDocument;

                // Publisher reports page size in points (72 points per inch).
                double width = PtToMm(ReadDouble(() => pubDoc.PageSetup.PageWidth, 595.2756));
                // The fallbacks 595.2756 × 841.8898 pt convert to 210 × 297 mm at 25.4/72 mm per
                // point, matching the SafeDimension fallbacks below.
                double height = PtToMm(ReadDouble(() => pubDoc.PageSetup.PageHeight, 841.8898));
                width = SafeDimension(width, 210.0);
                height = SafeDimension(height, 297.0);

                // ImportEngine here and Engine on the result carry the same mode-dependent text.
                var metadata = new DocumentImportMetadata
                {
                    SourceFormat = "Microsoft Publisher (.pub)",
                    SourcePath = Path.GetFileName(path),
                    ImportEngine = mode == LegacyPubImportMode.ExactVisual
                        ? "Microsoft Publisher exact visual (page render)"
                        : "Microsoft Publisher automation",
                    ImportedAtUtc = DateTime.UtcNow
                };
                var document = new JalveLorDocument
                {
                    Title = Path.GetFileNameWithoutExtension(path),
                    Product = "JalveLor Studio",
                    FileVersion = 9,
                    Pages = [],
                    ImportMetadata = metadata
                };
                var result = new LegacyPubImportResult
                {
                    Document = document,
                    Engine = mode == LegacyPubImportMode.ExactVisual
                        ? "Microsoft Publisher exact visual (page render)"
                        : "Microsoft Publisher automation"
                };

                // Print intent is read from the application and document before any page is
                // visited.
                CapturePortablePrintIntent(pub, pubDoc, document, result);

                int pageCount = ReadInt(() => pubDoc.Pages.Count, 1);
                // A failed or zero count still attempts page 1; a missing page is then skipped
                // with a warning.
                if (pageCount < 1) pageCount = 1;
                // The throw leaves through the outer finally, so Publisher is still closed and the
                // folder deleted.
                if (pageCount > 2000)
                    throw new InvalidDataException("This publication contains more than 2,000 pages and exceeds JalveLor's safe import limit.");

                // Publisher's page collection is indexed from 1, so the loop runs 1..pageCount
                // inclusive.
                for (int p = 1; p <= pageCount; p++)
                {
                    object? pageObj = pubDoc.Pages.Item(p);
                    if (pageObj == null)
                    {
                        result.Warnings.Add($"Page {p}: Publisher returned no page object; the page was skipped.");
                        continue;
                    }
                    dynamic page = pageObj;
                    try
                    {
                        // The fallback turns the document size back into points, e.g. 210 mm × 72
                        // / 25.4 ≈ 595.28 pt, so an unreadable page size yields the document size.
                        double pw = SafeDimension(PtToMm(ReadDouble(() => page.Width, width * 72.0 / 25.4)), width);
                        double ph = SafeDimension(PtToMm(ReadDouble(() => page.Height, height * 72.0 / 25.4)), height);
                        var outPage = new PageModel
                        {
                            Name = $"Page {p}",
                            WidthMm = pw,
                            HeightMm = ph,
                            BackgroundColor = "#FFFFFFFF"
                        };

                        // Exact-visual pages skip background and shape import entirely; the
                        // finally still releases the page.
                        if (mode == LegacyPubImportMode.ExactVisual)
                        {
                            ImportPublisherPageExactVisual(page, outPage, result, exportFolder, p);
                            document.Pages.Add(outPage);
                            continue;
                        }

                        // The background is applied before any shape is added.
                        ApplyPublisherPageBackground(page, outPage, result, p);

                        // Master-page artwork is paged content on individual Publisher
                        // pages. JalveLor is editable/printable, but having parity with
                        // Publisher means applied master shapes cannot silently disappear
                        // merely because the user did not select them. Page shapes may
                        // overlay/override masters; they are imported afterwards. Use the
                        // Publisher page's IgnoreMaster flag only for pages that truly do
                        // not wish to display their background page.
                        int pubZCounter = 0;
                        // The same counter is passed by ref to both shape imports, so page shapes
                        // continue numbering after the master shapes.
                        if (!ReadBool(() => page.IgnoreMaster, false))
                        {
                            object? masterPageObj = null;
                            object? masterShapesObj = null;
                            try
                            {
                                masterPageObj = page.Master;
                                if (masterPageObj != null)
                                {
                                    dynamic masterPage = masterPageObj;
                                    masterShapesObj = masterPage.Shapes;
                                    if (masterShapesObj != null)
                                    {
                                        // Master artwork is already in Publisher's page
                                        // coordinate system and remains below the page's own
                                        // shapes. Do not offset it as if it were content on
                                        // this page.
                                        ImportPublisherShapeCollection(
                                            masterShapesObj, outPage, result, exportFolder,
                                            pageNumber: p, sourceKind: "master", ref pubZCounter);
                                    }
                                }
                            }
                            catch (InvalidDataException)
                            {
                                // Rethrown so the import aborts instead of the error being
                                // downgraded to a warning like other master failures.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // The page is still added, keeping whatever master shapes were
                                // imported before the failure.
                                result.Warnings.Add($"Page {p}: applied master-page artwork could not be fully imported ({ex.Message}).");
                            }
                            finally
                            {
                                // Released in reverse order of acquisition, shapes before their
                                // master page.
                                ReleaseCom(masterShapesObj);
                                ReleaseCom(masterPageObj);
                            }
                        }

                        object? pageShapesObj = null;
                        try
                        {
                            // Unlike the master block there is no catch here, so a failure on page
                            // shapes ends the whole import after the page is released.
                            pageShapesObj = page.Shapes;
                            if (pageShapesObj != null)
                            {
                                ImportPublisherShapeCollection(
                                    pageShapesObj, outPage, result, exportFolder,
                                    pageNumber: p, sourceKind: "page", ref pubZCounter);
                            }
                        }
                        finally
                        {
                            ReleaseCom(pageShapesObj);
                        }
                        document.Pages.Add(outPage);
                    }
                    finally
                    {
                        // Runs on both the normal path and the exact-visual continue.
                        ReleaseCom(pageObj);
                    }
                }

                // Ensures the document is never empty when every page was skipped, using the
                // document-level size.
                if (document.Pages.Count == 0)
                    document.Pages.Add(new PageModel { Name = "Page 1", WidthMm = width, HeightMm = height });

                // ToList copies the warnings, so anything added to result.Warnings after this
                // point is absent from the metadata.
                metadata.ImportWarnings = result.Warnings.ToList();
                // Normalization runs on the finished document before it is returned.
                DocumentPersistence.Normalize(document);
                return result;
            }
            finally
            {
                // Each cleanup call swallows its own exception so a failed Close cannot prevent
                // Quit or the releases that follow.
                try { if (pubDocument != null) ((dynamic)pubDocument).Close(); } catch { }
                try { if (application != null) ((dynamic)application).Quit(); } catch { }
                ReleaseCom(pubDocument);
                ReleaseCom(application);
                try
                {
                    // Two collect-and-wait rounds let wrappers left by the dynamic calls be
                    // finalized, so their COM references are dropped before the folder is deleted.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch { }
                // Deletion runs last and ignores errors, so a locked leftover file cannot replace
                // the import result or exception.
                try { Directory.Delete(exportFolder, true); } catch { }
            }
        }
    }
}
