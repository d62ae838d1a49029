/*
 * Defines the outcome types of a legacy publication import: a single-import result with the
 * document, engine, warnings, font substitutions and object counts, a per-file batch record,
 * progress reports, and a font preflight scan that lists detected families with character counts
 * and missing fonts. Each Summary property builds one display line from these values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PdfSharp.Fonts;

namespace CaldeVio;

public sealed class LegacyPubImportResult
{
    public required JalveLorDocument Document { get; init; }
    public required string Engine { get; init; }
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Keys compare without regard to case, so font names differing only in case share one entry.
    /// </summary>
    public Dictionary<string, string> FontSubstitutions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> MissingFontNames { get; } = new();
    internal Dictionary<string, string> RunFontResolutions { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<string, string> RunFontInstalled { get; set; }
    internal Dictionary<string, string> RunFontMappings { get; set; }
    internal Dictionary<string, string> ExplicitRunFontMappings { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal bool FontInventoryTruncated { get; set; }

    public int TextObjects { get; set; }
    public int ImageObjects { get; set; }
    public int ShapeObjects { get; set; }
    public int TableCells { get; set; }
    public int FlattenedObjects { get; set; }
    public int FontSubstitutionObjects { get; set; }
    /// <summary>
    /// Only pages, table cells, font-substituted objects and warnings get a plural ending, so one
    /// page reads "1 page" and two read "2 pages"; the other counts keep the singular.
    /// </summary>
    public string Summary =>
        $"{Document.Pages.Count} page{(Document.Pages.Count == 1 ? "" : "s")} · {TextObjects} text · {ImageObjects} image · {ShapeObjects} shape · {TableCells} table cell{(TableCells == 1 ? "" : "s")} · {FlattenedObjects} flattened · {FontSubstitutionObjects} font-substituted text object{(FontSubstitutionObjects == 1 ? "" : "s")} · {Warnings.Count} warning{(Warnings.Count == 1 ? "" : "s")}";
}

public sealed record LegacyPubBatchItem(
    string SourcePath,
    string OutputPath,
    bool Success,
    string Engine,
    int WarningCount,
    string Error);

public sealed record LegacyPubBatchProgress(int Completed, int Total, string CurrentFile);

public sealed record LegacyPubFontUsage(string Family, int CharacterCount);

public sealed class LegacyPubFontPreflightResult
{
    public List<LegacyPubFontUsage> Fonts { get; } = new();
    public List<string> MissingFonts { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Starts true; once it is set false, Summary shows "partial scan".
    /// </summary>
    public bool Complete { get; set; } = true;

    /// <summary>
    /// The N0 format adds culture-specific group separators to the counts, and one family reads
    /// "family" while any other count reads "families".
    /// </summary>
    public string Summary =>
        $"{Fonts.Count:N0} font famil{(Fonts.Count == 1 ? "y" : "ies")} detected · {MissingFonts.Count:N0} missing · {(Complete ? "complete scan" : "partial scan")}";
}
