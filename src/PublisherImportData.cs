/*
 * Data that the Publisher import passes around: the text of a frame as paragraphs of styled runs
 * (read from Publisher over COM or from the standalone reader), the rich text made from it, and
 * the JSON payloads that the isolated Publisher worker writes for its parent (font scan and
 * import results).
 */
using System.Windows;

namespace CaldeVio;

/// <summary>Character formatting of one run; record equality decides whether two characters share a run.</summary>
public sealed record PublisherRunStyle(string Family, double SizePt, bool Bold, bool Italic, bool Underline, bool Strike, bool Superscript, bool Subscript, string Colour);

public sealed record PublisherRun(string Text, PublisherRunStyle Style);

public sealed class PublisherParagraphData
{
    public string Alignment { get; set; } = "Left";
    public double SpaceBeforePt { get; set; }
    public double SpaceAfterPt { get; set; }
    public double LeftIndentPt { get; set; }
    public double RightIndentPt { get; set; }
    public double FirstLineIndentPt { get; set; }
    public double LineMultiple { get; set; } = 1;
    public int ListStart { get; set; } = 1;
    public TextMarkerStyle Marker { get; set; } = TextMarkerStyle.None;
    public List<PublisherRun> Runs { get; } = [];
}

/// <summary>RtfBase64 is null when the text needs no rich text (RequiresRichText false).</summary>
public sealed record PublisherTextImport(string? RtfBase64, bool RequiresRichText, string[] Warnings);

/// <summary>fonts.json of the font-scan worker: characters per font and whether every shape could be read.</summary>
public sealed class PublisherFontScanPayload
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool Complete { get; set; } = true;
    public Dictionary<string, int> FontCharacterCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Warnings { get; set; } = [];
}

/// <summary>result.json of the import worker, written after the converted document.</summary>
public sealed class PublisherWorkerPayload
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string Engine { get; set; } = "";
    public List<string>? Warnings { get; set; }
    public int TextObjects { get; set; }
    public int ImageObjects { get; set; }
    public int ShapeObjects { get; set; }
    public int TableCells { get; set; }
    public int FlattenedObjects { get; set; }
}
