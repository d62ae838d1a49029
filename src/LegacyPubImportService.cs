/*
 * Validates legacy .pub publications, imports them, and then matches their text fonts to the fonts
 * installed for the current Windows user. The public Import calls go through the standalone
 * importer and then FinalizeImport. Unless the engine name mentions exact visual, FinalizeImport
 * rewrites each text object's font to an installed family and turns the substitutions it made into
 * warnings. The worker entry points check that their output files sit in a fixed temp-folder
 * location before running Publisher automation, and they write a JSON result atomically.
 * ResolveNativeRunFont keeps the installed fonts, the saved mappings and its per-name answers on
 * the result object, so repeated rich-text runs are resolved once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Drawing.BarCodes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using WpfColor = System.Windows.Media.Color;
using WpfMatrix = System.Windows.Media.Matrix;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    /// <summary>
    /// Pre-validation upper bound for one source publication.
    /// </summary>
    private const long MaxPubBytes = 2L * 1024L * 1024L * 1024L;

    /// <summary>
    /// Pre-validation upper bound for LibreOffice's intermediate flat .ODG
    /// output.
    /// </summary>
    private const long MaxOdgBytes = 2L * 1024L * 1024L * 1024L;
    private const long MaxOdgXmlBytes = 128L * 1024L * 1024L;
    private const long MaxOdgImageBytes = 300L * 1024L * 1024L;
    private const long MaxPublisherRenderedPageBytes = 300L * 1024L * 1024L;
    /// <summary>
    /// Caps the number of files in one folder batch. FindPubFiles reads one extra entry so it can
    /// tell a folder at exactly the cap from one over it.
    /// </summary>
    private const int MaxBatchPubFiles = 100_000;
    private const int MaxPublisherFontScanCharacters = 250_000;
    private const int MaxRichTextImportCharactersPerFrame = 50_000;
    private const int MaxPublisherObjectsPerPage = 50_000;
    /// <summary>
    /// Also caps how many comma-separated names ParseFontFamilyList keeps from one font-family
    /// string.
    /// </summary>
    private const int MaxPublisherGroupDepth = 32;

    // Publisher object-type constants used by the native Publisher automation model.
    private const int PbAutoShape = 1;
    private const int PbCallout = 2;
    private const int PbGroup = 6;
    private const int PbLine = 9;
    private const int PbLinkedPicture = 11;
    private const int PbPicture = 13;
    private const int PbTextEffect = 15;
    private const int PbTextFrame = 17;
    private const int PbTable = 18;
    private const int PbGroupWizard = 108;

    /// <summary>
    /// The match ignores case, so "Report.PUB" qualifies, while a path with no extension or one
    /// ending ".pubx" does not.
    /// </summary>
    public static bool IsPubPath(string path) => Path.GetExtension(path).Equals(".pub", StringComparison.OrdinalIgnoreCase);

    public static bool IsExactVisualImportAvailable => StandalonePublisherImporter.IsAvailable;
    /// <summary>
    /// Recursively lists .pub files under the full path of folder, skipping directories it cannot
    /// read, and returns them sorted case-insensitively.
    /// </summary>
    public static string[] FindPubFiles(string folder)
    {
        string root = Path.GetFullPath(folder);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, ReturnSpecialDirectories = false };
        // Take(MaxBatchPubFiles + 1) stops enumeration after 100,001 matches, so a huge tree is
        // not walked in full and the sort only ever runs on that bounded set.
        string[] files = Directory.EnumerateFiles(root, "*.pub", options).Take(MaxBatchPubFiles + 1).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length > MaxBatchPubFiles) throw new InvalidDataException($"This folder contains more than {MaxBatchPubFiles:N0} .pub files. Split the archive into smaller batches before importing.");
        return files;
    }

    /// <summary>
    /// Returns false for ordinary launches so normal startup continues. Any argument list whose
    /// first entry is one of the two worker switches is claimed, but no work is done and the exit
    /// code is set to 2.
    /// </summary>
    public static bool TryRunPublisherWorker(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || args[0] != "--jalvelor-pub-worker" && args[0] != "--jalvelor-pub-font-scan") return false;

        // Untrusted native import/layout work must not run in the primary GUI process.
        exitCode = 2;
        return true;
    }

    /// <summary>
    /// Three arguments led by the font-scan switch run the font scanner. Four or five arguments led
    /// by the import switch run an import, and an optional fifth argument names the import mode,
    /// parsed case-insensitively. Returns false when the arguments fit neither shape and true
    /// otherwise, with exit code 0 on success and 2 on any failure.
    /// </summary>
    private static bool TryRunExternalPublisherWorkerForReference(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 3 && string.Equals(args[0], "--jalvelor-pub-font-scan", StringComparison.Ordinal)) return RunPublisherFontScanWorker(args[1], args[2], out exitCode);
        if (args.Length is not (4 or 5) || !string.Equals(args[0], "--jalvelor-pub-worker", StringComparison.Ordinal)) return false;
        string source = args[1], outputPath = args[2], resultPath = args[3];
        LegacyPubImportMode mode = LegacyPubImportMode.Editable;
        // An unparseable mode fails with exit code 2 before any path checks, and no result file is
        // written.
        if (args.Length == 5 && !Enum.TryParse(args[4], true, out mode)) { exitCode = 2; return true; }
        bool outputLocationValidated = false;
        try
        {
            source = Path.GetFullPath(source); resultPath = Path.GetFullPath(resultPath); outputPath = Path.GetFullPath(outputPath);
            if (!File.Exists(source) || !IsPubPath(source)) throw new InvalidDataException("The Publisher worker requires an existing .pub source file.");
            var sourceInfo = new FileInfo(source);
            if (sourceInfo.Length <= 0 || sourceInfo.Length > MaxPubBytes) throw new InvalidDataException("The Publisher source file is empty or exceeds JalveLor's safe import limit.");
            string resultDir = Path.GetDirectoryName(resultPath) ?? string.Empty;
            string outputDir = Path.GetDirectoryName(outputPath) ?? string.Empty;
            // Outputs must sit in a directory whose full path starts with the temp folder followed
            // by "JalveLor-PUB-Worker-".
            string expectedRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar + "JalveLor-PUB-Worker-";
            // Both files must share that one directory and carry the fixed names
            // converted.jalvelor and result.json. Any mismatch throws before Publisher is used.
            if (!string.Equals(resultDir, outputDir, StringComparison.OrdinalIgnoreCase) || !resultDir.StartsWith(expectedRoot, StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(outputPath).Equals("converted.jalvelor", StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(resultPath).Equals("result.json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid isolated Publisher worker output location.");

            // Set only after every check passes, so a validation failure never writes result.json
            // to a location that was just rejected.
            outputLocationValidated = true;
            LegacyPubImportResult result = PublisherComImporter.ImportInCurrentSta(source, mode);
            // The project is saved before the result JSON, so a successful result.json means the
            // converted document was already written.
            DocumentPersistence.SaveAtomic(outputPath, result.Document);
            var payload = new PublisherWorkerPayload
            {
                Success = true,
                Engine = result.Engine,
                Warnings = result.Warnings.ToList(),
                TextObjects = result.TextObjects,
                ImageObjects = result.ImageObjects,
                ShapeObjects = result.ShapeObjects,
                TableCells = result.TableCells,
                FlattenedObjects = result.FlattenedObjects
            };
            DocumentPersistence.AtomicWriteAllText(resultPath, JsonSerializer.Serialize(payload, JsonOptions.Default));
            exitCode = 0;
            return true;
        }
        catch (Exception ex)
        {
            // A failure payload is written only when the output location was validated. Errors
            // while writing it are swallowed, so exit code 2 is still returned.
            if (outputLocationValidated)
            {
                try
                {
                    string message = ex.Message ?? "Publisher-assisted import failed.";
                    // Messages are cut to 4,000 characters to bound the size of the JSON.
                    if (message.Length > 4000) message = message[..4000];
                    var payload = new PublisherWorkerPayload { Success = false, Error = message };
                    DocumentPersistence.AtomicWriteAllText(resultPath, JsonSerializer.Serialize(payload, JsonOptions.Default));
                }
                catch { }
            }
            exitCode = 2;
            return true;
        }
    }

    /// <summary>
    /// Follows the same validation pattern as the import worker: the manifest must be named
    /// fonts.json and sit inside a directory whose path starts with the temp folder followed by
    /// "JalveLor-PUB-FontScan-".
    /// </summary>
    private static bool RunPublisherFontScanWorker(string source, string manifestPath, out int exitCode)
    {
        exitCode = 0;
        bool outputLocationValidated = false;
        try
        {
            source = Path.GetFullPath(source);
            manifestPath = Path.GetFullPath(manifestPath);
            if (!File.Exists(source) || !IsPubPath(source)) throw new InvalidDataException("The Publisher font scanner requires an existing .pub source file.");
            var sourceInfo = new FileInfo(source);
            if (sourceInfo.Length <= 0 || sourceInfo.Length > MaxPubBytes) throw new InvalidDataException("The Publisher source file is empty or exceeds JalveLor's safe import limit.");
            string manifestDir = Path.GetDirectoryName(manifestPath) ?? string.Empty;
            string expectedRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar + "JalveLor-PUB-FontScan-";
            if (!manifestDir.StartsWith(expectedRoot, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(manifestPath).Equals("fonts.json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid isolated Publisher font-scan output location.");

            outputLocationValidated = true;
            var payload = PublisherComImporter.ScanFontsInCurrentSta(source);
            // Success is set to true here, once the scan has returned without throwing.
            payload.Success = true;
            DocumentPersistence.AtomicWriteAllText(manifestPath, JsonSerializer.Serialize(payload, JsonOptions.Default));
            exitCode = 0;
            return true;
        }
        catch (Exception ex)
        {
            if (outputLocationValidated)
            {
                try
                {
                    string message = ex.Message ?? "Publisher font scan failed."; if (message.Length > 4000) message = message[..4000];
                    DocumentPersistence.AtomicWriteAllText(manifestPath, JsonSerializer.Serialize(new PublisherFontScanPayload { Success = false, Error = message }, JsonOptions.Default));
                }
                catch { }
            }
            exitCode = 2;
            return true;
        }
    }

    public static string AvailabilityText() => StandalonePublisherImporter.AvailabilityText;

    /// <summary>
    /// Chooses one of four messages depending on whether Publisher automation and a LibreOffice
    /// soffice executable are found. Only Publisher enables exact appearance.
    /// </summary>
    private static string ExternalApplicationAvailabilityText()
    {
        bool hasPublisher = PublisherComImporter.IsAvailable;
        bool hasLibreOffice = LibreOfficeOdgImporter.FindSoffice() is not null;
        if (hasPublisher && hasLibreOffice) return "Exact appearance and editable .PUB import ready: Microsoft Publisher is available; LibreOffice is also available as an editable fallback.";
        if (hasPublisher) return "Exact appearance and editable .PUB import ready through installed Microsoft Publisher.";
        if (hasLibreOffice) return "Editable .PUB import ready through installed LibreOffice/libmspub. Exact appearance requires Microsoft Publisher.";
        return ".PUB import needs either Microsoft Publisher or LibreOffice installed on this PC.";
    }

    /// <summary>
    /// Only checks that the file exists and has a .pub extension. It always returns Complete =
    /// false with no font lists; FinalizeImport handles fonts during the import itself.
    /// </summary>
    public static LegacyPubFontPreflightResult PreflightFonts(string path)
    {
        if (!File.Exists(path) || !IsPubPath(path)) throw new InvalidDataException("Choose an existing Publisher .pub file.");
        // The built-in compatibility path intentionally resolves every real
        // text font during import and records exact per-object substitutions.
        // Do not require Microsoft Publisher merely to obtain a font list.
        return new LegacyPubFontPreflightResult
        {
            Complete = false,
            Warnings = { "Source font availability is checked during the built-in import." }
        };
    }

    /// <summary>
    /// Asks Publisher for per-font character counts, then marks each non-blank name as missing when
    /// TryResolveInstalledFont cannot map it to an installed family. Fonts are listed in
    /// case-insensitive name order, and Complete copies the scan's own flag.
    /// </summary>
    private static LegacyPubFontPreflightResult ExternalApplicationPreflightFonts(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The .pub file could not be found.", path);
        if (!IsPubPath(path)) throw new InvalidDataException("Publisher font preflight accepts Microsoft Publisher .pub files.");
        if (!PublisherComImporter.IsAvailable) throw new InvalidOperationException("Font preflight requires Microsoft Publisher to be installed and available on this Windows PC.");

        PublisherFontScanPayload scan = PublisherComImporter.ScanFonts(path);
        Dictionary<string, string> installed = GetInstalledFontMap();
        var result = new LegacyPubFontPreflightResult { Complete = scan.Complete };
        foreach (KeyValuePair<string, int> font in scan.FontCharacterCounts.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            string name = font.Key.Trim();
            if (name.Length == 0) continue;
            result.Fonts.Add(new LegacyPubFontUsage(name, font.Value));
            if (!TryResolveInstalledFont(installed, name, out _)) result.MissingFonts.Add(name);
        }
        result.Warnings.AddRange(scan.Warnings);
        // Pluralizes by count: 1 gives "1 publication font family is" and 3 gives "3 publication
        // font families are".
        if (result.MissingFonts.Count > 0) result.Warnings.Add($"{result.MissingFonts.Count:N0} publication font famil{(result.MissingFonts.Count == 1 ? "y is" : "ies are")} not installed for this Windows user. Install the original fonts before Exact appearance import if you need Publisher to render the source exactly.");
        return result;
    }

    /// <summary>
    /// Both overloads route through the standalone importer and FinalizeImport; this first one
    /// passes no cancellation token.
    /// </summary>
    public static LegacyPubImportResult Import(string path, LegacyPubImportMode mode = LegacyPubImportMode.Editable) => FinalizeImport(StandalonePublisherImporter.Import(path, mode, CancellationToken.None));
    public static LegacyPubImportResult Import(string path, LegacyPubImportMode mode, CancellationToken cancellationToken) => FinalizeImport(StandalonePublisherImporter.Import(path, mode, cancellationToken));

    /// <summary>
    /// Exact-visual mode uses Publisher only and wraps its failure instead of falling back.
    /// Editable mode tries Publisher first, then LibreOffice, and otherwise throws, carrying
    /// whichever failure explains why no engine worked.
    /// </summary>
    private static LegacyPubImportResult ImportWithExternalApplicationsForReference(string path, LegacyPubImportMode mode)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The .pub file could not be found.", path);
        if (!IsPubPath(path)) throw new InvalidDataException("Legacy PUB Import accepts Microsoft Publisher .pub files.");

        var inputInfo = new FileInfo(path);
        // Empty files and files over 2 GiB are rejected before any engine starts.
        if (inputInfo.Length <= 0) throw new InvalidDataException("The .pub file is empty.");
        if (inputInfo.Length > MaxPubBytes) throw new InvalidDataException("This .pub file is too large to import safely in this version of JalveLor.");

        if (mode == LegacyPubImportMode.ExactVisual)
        {
            if (!PublisherComImporter.IsAvailable) throw new InvalidOperationException("Exact appearance import requires Microsoft Publisher to be installed and available on this Windows PC. Choose Editable conversion to use the LibreOffice/libmspub fallback instead.");
            try { return FinalizeImport(PublisherComImporter.Import(path, mode)); }
            catch (Exception ex) { throw new InvalidOperationException("Publisher could not complete the exact appearance import. JalveLor did not silently fall back to another renderer because that could change the publication's appearance. Try Editable conversion if you prefer recoverable/editable content over exact visual fidelity.\n\n" + ex.Message, ex); }
        }

        // Keeps Publisher's editable-mode error so it can lead the LibreOffice result's warnings,
        // or become the inner exception of the final throw.
        Exception? publisherFailure = null;
        if (PublisherComImporter.IsAvailable)
        {
            try { return FinalizeImport(PublisherComImporter.Import(path, mode)); }
            catch (Exception ex) { publisherFailure = ex; }
        }

        string? soffice = LibreOfficeOdgImporter.FindSoffice();
        if (soffice is not null)
        {
            // LibreOffice errors are not caught here and propagate to the caller.
            LegacyPubImportResult result = LibreOfficeOdgImporter.Import(path, soffice);
            if (publisherFailure is not null)
                result.Warnings.Insert(0, "The installed Microsoft Publisher import engine could not open this file, so JalveLor used the LibreOffice/libmspub fallback. " + publisherFailure.Message);
            return FinalizeImport(result);
        }

        if (publisherFailure is not null) throw new InvalidOperationException("Microsoft Publisher is installed but could not import this file, and LibreOffice was not found as a fallback.\n\n" + publisherFailure.Message, publisherFailure);
        throw new InvalidOperationException("JalveLor cannot decode .pub files on this PC yet because no compatible import engine is installed.\n\nInstall LibreOffice for the standalone libmspub route, or use a working Microsoft Publisher installation for enhanced import. After import, the result is a normal editable .jalvelor project and no longer needs Publisher.");
    }

    /// <summary>
    /// Engines whose name contains "exact visual" (ignoring case) keep their fonts untouched. Other
    /// engines get font substitution first and then native font warnings. The warning list is
    /// copied, so warnings added to result.Warnings afterwards do not reach the metadata.
    /// </summary>
    private static LegacyPubImportResult FinalizeImport(LegacyPubImportResult result)
    {
        if (!result.Engine.Contains("exact visual", StringComparison.OrdinalIgnoreCase))
        {
            ApplyMissingFontSubstitutions(result);
            AppendNativeFontWarnings(result);
        }
        DocumentImportMetadata? metadata = result.Document.ImportMetadata;
        if (metadata is not null) metadata.ImportWarnings = result.Warnings.ToList();
        return result;
    }

    /// <summary>
    /// Maps each trimmed, non-blank installed family name to itself, keyed case-insensitively. When
    /// two names differ only by case, the one enumerated first becomes the stored value.
    /// </summary>
    private static Dictionary<string, string> GetInstalledFontMap() =>
        Fonts.SystemFontFamilies
            .Select(f => f.Source?.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Cast<string>()
            .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces the font family of every text object on every page with an installed one and counts
    /// each (missing, replacement) pair. The order of choices is: blank or all-generic lists get a
    /// default chosen by generic kind; a missing first concrete font with a saved mapping to an
    /// installed font uses that mapping; otherwise the first installed name in the list wins;
    /// otherwise the generic-kind default is used. Only the first concrete name decides whether a
    /// substitution is recorded.
    /// </summary>
    private static void ApplyMissingFontSubstitutions(LegacyPubImportResult result)
    {
        Dictionary<string, string> installed;
        try
        {
            installed = GetInstalledFontMap();
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Enumerate installed fonts for legacy import", ex);
            result.Warnings.Add("JalveLor could not verify the fonts installed for this Windows user, so explicit font substitution could not be performed. Windows may use its own fallback fonts for unavailable publication fonts.");
            return;
        }

        // With no installed fonts every lookup would fail, so font names are left as they are
        // instead of being replaced.
        if (installed.Count == 0)
        {
            result.Warnings.Add("Windows returned an empty installed-font list. JalveLor left the publication font names unchanged and Windows may use fallback fonts when rendering them.");
            return;
        }

        // The default is the first installed font from the sans list, or else the alphabetically
        // first installed family. Serif and mono fall back to that default. The installed list is
        // non-empty here, so First() always has an element.
        string defaultFont = PickInstalledFont(installed, "Segoe UI", "Arial", "Calibri", "Tahoma", "Verdana")
                              ?? installed.Values.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).First();
        string serifFont = PickInstalledFont(installed, "Times New Roman", "Georgia", "Cambria") ?? defaultFont;
        string monoFont = PickInstalledFont(installed, "Consolas", "Courier New", "Lucida Console") ?? defaultFont;
        // Keys are compared through FontPairComparer, and each value counts the text objects that
        // used that pair.
        var substitutions = new Dictionary<(string From, string To), int>(new FontPairComparer());
        Dictionary<string, string> knownSubstitutions;
        // If the settings cannot be loaded, the import continues with no saved mappings instead of
        // failing.
        try { knownSubstitutions = SettingsStore.Load().FontSubstitutions; }
        catch { knownSubstitutions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }

        foreach (DesignObjectModel item in result.Document.Pages.SelectMany(p => p.Items).Where(i => i.Type == DesignObjectType.Text))
        {
            string original = (item.FontFamily ?? string.Empty).Trim();

            if (original.Length == 0)
            {
                item.FontFamily = defaultFont;
                continue;
            }

            // Limits parsing to the first 512 characters of the stored name.
            if (original.Length > 512) original = original[..512];
            string[] families = ParseFontFamilyList(original);
            if (families.Length == 0) { item.FontFamily = defaultFont; continue; }
            string? firstConcrete = FirstConcreteFont(families);
            if (firstConcrete is null)
            {
                // Handles lists of generic names only, such as "serif, sans-serif". Monospace is
                // checked before serif, so "monospace, serif" gets monoFont. No substitution is
                // recorded because no concrete font was requested.
                item.FontFamily = families.Any(IsMonospaceGeneric) ? monoFont : families.Any(IsSerifGeneric) ? serifFont : defaultFont;
                continue;
            }
            string requested = firstConcrete;
            string? selectedFamily = null;
            // The saved mapping is used only when the first concrete font is missing and the
            // mapping's target itself resolves. For example, a missing "Old Face" mapped to
            // "Georgia" becomes Georgia if Georgia is installed.
            if (!TryResolveInstalledFont(installed, requested, out _) && knownSubstitutions.TryGetValue(requested, out string? explicitTarget)
                && TryResolveInstalledFont(installed, explicitTarget, out string? explicitResolved))
            {
                item.FontFamily = explicitResolved;
                RecordFontSubstitution(item, requested, explicitResolved, substitutions, result);
                continue;
            }
            // Walks the whole list, including generic names, which TryResolveInstalledFont
            // rejects, so the first installed concrete name is taken. For example, "Missing One,
            // Arial" resolves to Arial.
            foreach (string candidate in families)
                if (TryResolveInstalledFont(installed, candidate, out string? resolved)) { selectedFamily = resolved; break; }

            if (selectedFamily is not null)
            {
                item.FontFamily = selectedFamily;
                // A substitution is recorded only when the requested first font was absent; if it
                // was installed, selectedFamily is that same font.
                if (!TryResolveInstalledFont(installed, requested, out _))
                    RecordFontSubstitution(item, requested, selectedFamily, substitutions, result);
                continue;
            }
            string replacement = families.Any(IsMonospaceGeneric) ? monoFont : families.Any(IsSerifGeneric) ? serifFont : defaultFont;
            item.FontFamily = replacement;
            RecordFontSubstitution(item, requested, replacement, substitutions, result);
        }
        // When one missing font maps to different targets across objects, the pair enumerated last
        // sets the FontSubstitutions entry.
        foreach (var substitution in substitutions) result.FontSubstitutions[substitution.Key.From] = substitution.Key.To;
        // At most 100 pairs produce warnings, sorted by source name and then target name; any
        // further pairs are summarized in a single warning below.
        foreach (var substitution in substitutions.OrderBy(x => x.Key.From, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Key.To, StringComparer.OrdinalIgnoreCase).Take(100))
        {
            var (from, to) = substitution.Key;
            int count = substitution.Value;
            result.Warnings.Add($"Font '{from}' is not installed on this PC. JalveLor uses installed font '{to}' as the default for {count:N0} editable text object{(count == 1 ? "" : "s")}. " +
                                 "Original rich run names may use Windows fallback unless you configured a mapping. The original default name is retained; no font file is copied or embedded.");
        }
        if (substitutions.Count > 100) { int additional = substitutions.Count - 100; result.Warnings.Add($"{additional:N0} additional font substitution{(additional == 1 ? " was" : "s were")} omitted from this import summary."); }
    }
    /// <summary>
    /// Skips pairs whose source already equals the target, ignoring case. Otherwise it stores the
    /// source on the item, adds it to the missing-font list, and increases both the pair count and
    /// the total object count. A blank source is recorded as "Unknown publication font".
    /// </summary>
    private static void RecordFontSubstitution(DesignObjectModel item, string sourceFamily, string targetFamily, Dictionary<(string From, string To), int> counts, LegacyPubImportResult result)
    {
        string source = string.IsNullOrWhiteSpace(sourceFamily) ? "Unknown publication font" : sourceFamily.Trim();
        if (source.Length > 512) source = source[..512];
        if (source.Equals(targetFamily, StringComparison.OrdinalIgnoreCase)) return;
        item.OriginalFontFamily = source; RecordMissingFont(result, source);
        var key = (source, targetFamily);
        counts[key] = counts.TryGetValue(key, out int current) ? current + 1 : 1;
        result.FontSubstitutionObjects++;
    }

    /// <summary>
    /// Splits a CSS-style list on commas, trims spaces and quotes, drops empty entries and keeps at
    /// most 32 names. For example, "'Old Face', serif" gives "Old Face" and "serif".
    /// </summary>
    private static string[] ParseFontFamilyList(string rawFamily) =>
        rawFamily.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Trim().Trim('\'', '"'))
            .Where(x => x.Length > 0)
            .Take(MaxPublisherGroupDepth)
            .ToArray();

    /// <summary>
    /// Returns null when every name is generic or the list is empty.
    /// </summary>
    private static string? FirstConcreteFont(IEnumerable<string> tokens) => tokens.FirstOrDefault(x => !IsGenericFontFamily(x));

    private static bool IsGenericFontFamily(string value) => IsSerifGeneric(value) || IsSansGeneric(value) || IsMonospaceGeneric(value);
    private static bool IsSerifGeneric(string value) => value.Equals("serif", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// system-ui counts as a sans generic, so on its own it selects defaultFont.
    /// </summary>
    private static bool IsSansGeneric(string value) => value.Equals("sans-serif", StringComparison.OrdinalIgnoreCase) || value.Equals("system-ui", StringComparison.OrdinalIgnoreCase);
    private static bool IsMonospaceGeneric(string value) => value.Equals("monospace", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries four lookups in order: the exact name ignoring case; the name without a leading '@'; a
    /// WPF glyph lookup that accepts the name when the loaded face reports it as a family name; and
    /// the base family left after stripping one script suffix. Blank and generic names never
    /// resolve, and any exception during the WPF steps counts as not found.
    /// </summary>
    private static bool TryResolveInstalledFont(Dictionary<string, string> installed, string requested, out string? resolved)
    {
        resolved = null;
        string name = requested.Trim().Trim('\'', '"');
        if (name.Length == 0 || IsGenericFontFamily(name)) return false;
        if (installed.TryGetValue(name, out string? exact)) { resolved = exact; return true; }
        if (name.StartsWith('@') && name.Length > 1 && installed.TryGetValue(name[1..], out string? vertical)) { resolved = vertical; return true; }
        // WPF accepts Windows script subfamilies for some families, e.g.
        // "Calibri Greek", without enumerating them as SystemFontFamilies.
        // Let WPF confirm that such a publication-local family is genuinely
        // installed before accepting it as an exact resolution.
        try
        {
            // Names rejected by FontReferencePolicy.IsLocalFamilyList never reach the WPF lookup.
            if (!FontReferencePolicy.IsLocalFamilyList(name)) return false;
            string faceName = name.StartsWith('@') ? name[1..] : name;
            var candidate = new Typeface(new FontFamily(faceName), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            // The name is accepted only if the glyph typeface lists it among its Win32 or regular
            // family names.
            if (candidate.TryGetGlyphTypeface(out var glyph) && glyph is not null && glyph.Win32FamilyNames.Values.Concat(glyph.FamilyNames.Values).Any(value => value.Equals(faceName, StringComparison.OrdinalIgnoreCase)))
            {
                resolved = faceName;
                return true;
            }
            // For example, "Arial Cyr" resolves to "Arial" when Arial is installed. Only one
            // suffix is stripped.
            foreach (string suffix in new[] { " Cyr", " CE", " Greek", " Tur", " Baltic" })
                if (faceName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && installed.TryGetValue(faceName[..^suffix.Length], out string? alternateBase)) { resolved = alternateBase; return true; }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Resolves the font name of a rich text run and caches the answer on the result, keyed by the
    /// exact trimmed name. Installed fonts and saved mappings are loaded on first use. A missing
    /// first concrete font is recorded but replaced only through a saved mapping to an installed
    /// font; in every other case the original name is returned. The cache, mapping and substitution
    /// tables each stop growing at 1,000 entries, and FontInventoryTruncated is set when the cache
    /// or the substitution table is full.
    /// </summary>
    internal static string ResolveNativeRunFont(LegacyPubImportResult result, string requested)
    {
        // Unlike the object-level path, an overlong name throws instead of being cut to 512
        // characters.
        requested = requested.Trim(); if (requested.Length > 512) throw new InvalidDataException("A native font name exceeds its safe limit.");
        if (result.RunFontResolutions.TryGetValue(requested, out string? cached)) return cached;
        if (result.RunFontInstalled is null)
        {
            try { result.RunFontInstalled = GetInstalledFontMap(); }
            catch { result.RunFontInstalled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); result.Warnings.Add("Windows font availability could not be verified; original rich run names are retained."); }
        }
        // An empty installed list, including one left by a failed enumeration, returns the name
        // unchanged without caching it.
        if (result.RunFontInstalled.Count == 0) return requested;
        if (result.RunFontMappings is null) { try { result.RunFontMappings = SettingsStore.Load().FontSubstitutions; } catch { result.RunFontMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); } }
        string? first = FirstConcreteFont(ParseFontFamilyList(requested));
        string output = requested;
        if (first is not null && !TryResolveInstalledFont(result.RunFontInstalled, first, out _))
        {
            RecordMissingFont(result, first);
            if (result.RunFontMappings.TryGetValue(first, out string? explicitTarget) && TryResolveInstalledFont(result.RunFontInstalled, explicitTarget, out string? resolved))
            {
                output = resolved;
                if (result.ExplicitRunFontMappings.Count < 1000) result.ExplicitRunFontMappings[first] = output;
                if (result.FontSubstitutions.Count < 1000) result.FontSubstitutions[first] = output; else result.FontInventoryTruncated = true;
            }
        }
        // Once the cache holds 1,000 entries, new names are still resolved on every call, just not
        // cached.
        if (result.RunFontResolutions.Count < 1000) result.RunFontResolutions[requested] = output; else result.FontInventoryTruncated = true;
        return output;
    }
    /// <summary>
    /// Ignores names already recorded, comparing case-insensitively. Stores at most 1,000 names,
    /// each cut to 512 characters, and sets the truncation flag for any beyond that.
    /// </summary>
    private static void RecordMissingFont(LegacyPubImportResult result, string source)
    {
        if (result.MissingFontNames.Contains(source, StringComparer.OrdinalIgnoreCase)) return;
        if (result.MissingFontNames.Count < 1000) result.MissingFontNames.Add(source[..Math.Min(source.Length, 512)]); else result.FontInventoryTruncated = true;
    }

}
