/*
 * The .jalvelor document model: a document holds pages, master pages and text styles; a page holds
 * guides and design objects. Every measure is in millimetres or points, every colour a hex string,
 * so the model stays free of WPF and is written as JSON with JsonOptions.Default.
 */
using System.Text.Json.Serialization;
#if WINDOWS
using System.Windows;
using System.Windows.Documents;
#endif

namespace CaldeVio;

public sealed class JalveLorDocument
{
    public int FileVersion { get; set; } = 9;
    public string Product { get; set; } = "JalveLor Studio";
    public string Title { get; set; } = "Untitled";
    public string Unit { get; set; } = "mm";
    public double MarginMm { get; set; } = 15;
    public double GridMm { get; set; } = 5;
    public bool ShowGrid { get; set; }
    public bool ShowMargins { get; set; } = true;
    public bool ShowRulers { get; set; } = true;
    public bool SnapToGrid { get; set; }
    public bool SnapToGuides { get; set; } = true;
    public List<PageModel> Pages { get; set; } = [];
    public List<MasterPageModel> MasterPages { get; set; } = [];
    public List<DocumentTextStyle> TextStyles { get; set; } = [];
    public DocumentImportMetadata? ImportMetadata { get; set; }
    public DocumentPrintSettings PrintSettings { get; set; } = new();

    /// <summary>A blank document of one page of the given size.</summary>
    public static JalveLorDocument Create(double widthMm, double heightMm) => new() { Pages = [new PageModel { Name = "Page 1", WidthMm = widthMm, HeightMm = heightMm }] };
}

public sealed class PageModel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Page";
    public double WidthMm { get; set; } = 210;
    public double HeightMm { get; set; } = 297;
    public string BackgroundColor { get; set; } = "#FFFFFFFF";
    public string? LayoutNotes { get; set; }
    public string? MasterPageId { get; set; }
    public Dictionary<string, TextLayoutOriginModel>? MasterTextLayoutOrigins { get; set; }
    public List<GuideModel> Guides { get; set; } = [];
    public List<DesignObjectModel> Items { get; set; } = [];
    /// <summary>The master applied to this page, read from MasterPageId; null when none is.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public MasterPageLink? MasterPage => string.IsNullOrWhiteSpace(MasterPageId) ? null : new MasterPageLink(MasterPageId);
}

public sealed record MasterPageLink(string MasterId);

public sealed class MasterPageModel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Master";
    public List<DesignObjectModel> Items { get; set; } = [];
}

public sealed class GuideModel
{
    public GuideOrientation Orientation { get; set; }
    public double PositionMm { get; set; }
    public bool IsFold { get; set; }
}

public sealed class DocumentTextStyle
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Style";
    public string FontFamily { get; set; } = "Arial";
    public double FontSizePt { get; set; } = 12;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public string TextColor { get; set; } = "#FF202124";
    public string TextAlignment { get; set; } = "Left";
    public double LetterSpacingPt { get; set; }
    public double? LineSpacingMultiple { get; set; }
    public double? ParagraphBeforePt { get; set; }
    public double? ParagraphAfterPt { get; set; }
}

public sealed class DesignObjectModel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DesignObjectType Type { get; set; }
    public string Name { get; set; } = "";
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Type.ToString() : Name;
    public string? GroupId { get; set; }
    public double Xmm { get; set; }
    public double Ymm { get; set; }
    public double WidthMm { get; set; } = 50;
    public double HeightMm { get; set; } = 30;
    public double Rotation { get; set; }
    public double Opacity { get; set; } = 1;
    public bool FlipHorizontal { get; set; }
    public bool FlipVertical { get; set; }
    public bool Locked { get; set; }
    public bool Visible { get; set; } = true;
    public string FillColor { get; set; } = "#00FFFFFF";
    public string StrokeColor { get; set; } = "#FF202124";
    public double StrokeWidthPt { get; set; }
    public double CornerRadiusMm { get; set; }
    public string? VectorPathData { get; set; }
    public VectorFrameMetadataModel? VectorFrameMetadata { get; set; }
    public string? ImagePngBase64 { get; set; }
    public bool IsImagePlaceholder { get; set; }
    public ImageFitMode ImageFit { get; set; } = ImageFitMode.Fit;
    public double CropLeft { get; set; }
    public double CropTop { get; set; }
    public double CropRight { get; set; }
    public double CropBottom { get; set; }
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Arial";
    public string? OriginalFontFamily { get; set; }
    public double FontSizePt { get; set; } = 12;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool Strikethrough { get; set; }
    public string TextColor { get; set; } = "#FF202124";
    public string TextAlignment { get; set; } = "Left";
    public string TextVerticalAlignment { get; set; } = "Top";
    public double LetterSpacingPt { get; set; }
    public double? TextLineSpacingMultiple { get; set; }
    public double? TextParagraphBeforePt { get; set; }
    public double? TextParagraphAfterPt { get; set; }
    public string? TextStyleId { get; set; }
    public TextFrameMode TextFrameMode { get; set; } = TextFrameMode.AutoGrow;
    public double TextMinimumHeightMm { get; set; }
    public double TextMarginLeftMm { get; set; } = 1;
    public double TextMarginTopMm { get; set; } = 1;
    public double TextMarginRightMm { get; set; } = 1;
    public double TextMarginBottomMm { get; set; } = 1;
    public TextWrapMode TextWrapMode { get; set; }
    public TextWrapSide TextWrapSide { get; set; }
    public double TextWrapGapLeftMm { get; set; } = 3;
    public double TextWrapGapTopMm { get; set; } = 3;
    public double TextWrapGapRightMm { get; set; } = 3;
    public double TextWrapGapBottomMm { get; set; } = 3;
    public string? RichTextRtfBase64 { get; set; }
    public double? RichTextPagePaddingMm { get; set; }
    public bool? RichTextCompleteLineFit { get; set; }
    public List<RichTextDecorationSpanModel>? RichTextDecorations { get; set; }
    public List<RichTextParagraphMetricModel>? RichTextParagraphMetrics { get; set; }
    public TextLayoutOriginModel? TextLayoutOrigin { get; set; }
    public WordArtEffects? WordArtEffects { get; set; }
    public TableModel? Table { get; set; }
    [JsonIgnore] public int TableRowCount => Table?.Rows ?? 0;
    [JsonIgnore] public int TableColumnCount => Table?.Columns ?? 0;
    /// <summary>Editor state only, never saved.</summary>
    [JsonIgnore] public bool IsSelected { get; set; }

    /// <summary>A deep copy with a new id, for duplicate and paste.</summary>
    public DesignObjectModel Clone() { var copy = CreateSnapshot(); copy.Id = Guid.NewGuid().ToString("N"); return copy; }

    /// <summary>A deep copy that keeps the id, for undo history and master pages.</summary>
    public DesignObjectModel CreateSnapshot() => JsonOptions.Copy(this);
}

public sealed class TextLayoutOriginModel
{
    public TextLayoutOriginMode Mode { get; set; }
    public double PageLeftMm { get; set; }
    public double PageTopMm { get; set; }
    public double PageRightMm { get; set; }
    public double PageBottomMm { get; set; }
    public TextLayoutOriginModel Clone() => (TextLayoutOriginModel)MemberwiseClone();
}

public sealed class SourceKerningModel
{
    public bool Enabled { get; set; }
    public double MinimumFontSizePt { get; set; }
    public string? PolicyOrigin { get; set; }
    public long? SourceFontSizeEmu { get; set; }
    public double? SourceFontSizePt { get; set; }
    public long? ThresholdEmu { get; set; }
    public SourceKerningModel Clone() => (SourceKerningModel)MemberwiseClone();
}

public sealed class RichTextParagraphMetricModel
{
    public int ParagraphIndex { get; set; }
    public double LineHeightPt { get; set; }
    public bool BlockLineHeight { get; set; }
    public double? LineAdvancePt { get; set; }
    public bool? SourceNaturalLineBox { get; set; }
    /// <summary>Imported line advances are placed by the custom layout in page coordinates.</summary>
    public static bool NeedsPageCoordinates(RichTextParagraphMetricModel metric) => metric.LineAdvancePt is not null || metric.SourceNaturalLineBox == true;
    public RichTextParagraphMetricModel Clone() => (RichTextParagraphMetricModel)MemberwiseClone();
}

/// <summary>A character range of rich text with the decorations and spacing that RTF cannot carry.</summary>
public sealed class RichTextDecorationSpanModel
{
    public int Start { get; set; }
    public int Length { get; set; }
    /// <summary>Tracking of the range in points; null follows the item's LetterSpacingPt.</summary>
    public double? LetterSpacingPt { get; set; }
    public SourceKerningModel? SourceKerning { get; set; }
    public bool HasStrikethrough { get; set; }
    public bool Superscript { get; set; }
    public bool Subscript { get; set; }
    /// <summary>Own tracking or source kerning is placed by the custom layout in page coordinates.</summary>
    public static bool NeedsPageCoordinates(RichTextDecorationSpanModel span) => span.LetterSpacingPt is { } points && Math.Abs(points) >= .0001 || span.SourceKerning is not null;
    public RichTextDecorationSpanModel Clone() { var copy = (RichTextDecorationSpanModel)MemberwiseClone(); copy.SourceKerning = SourceKerning?.Clone(); return copy; }
}

public sealed class WordArtEffects
{
    public string? OutlineColor { get; set; }
    public double OutlineWidthPt { get; set; }
    public string? ShadowColor { get; set; }
    public bool HasOutline => OutlineWidthPt > 0 && !string.IsNullOrWhiteSpace(OutlineColor);
    public bool HasShadow => !string.IsNullOrWhiteSpace(ShadowColor);
    public bool HasPaint => HasOutline || HasShadow;
    public WordArtEffects Clone() => (WordArtEffects)MemberwiseClone();
    /// <summary>Drops effects that paint nothing, so plain text stays plain.</summary>
    public static void Normalize(DesignObjectModel model) { if (model.WordArtEffects is { HasPaint: false }) model.WordArtEffects = null; }
}

public sealed class VectorFrameMetadataModel
{
    public VectorStrokeLineCap StrokeStartLineCap { get; set; }
    public VectorStrokeLineCap StrokeEndLineCap { get; set; }
    public VectorStrokeLineJoin StrokeLineJoin { get; set; }
    public double StrokeMiterLimit { get; set; } = 10;
}

public sealed class DocumentImportMetadata
{
    public string? SourceFormat { get; set; }
    public string? SourcePath { get; set; }
    public string? ImportEngine { get; set; }
    public DateTime ImportedAtUtc { get; set; }
    public List<string> ImportWarnings { get; set; } = [];
    public LegacyPrintIntent? PrintIntent { get; set; }
}

/// <summary>The source publication's print setup, kept as import metadata only.</summary>
public sealed class LegacyPrintIntent
{
    public bool? MultiplePagesPerSheet { get; set; }
    public double? LeftMarginMm { get; set; }
    public double? TopMarginMm { get; set; }
    public double? HorizontalGapMm { get; set; }
    public double? VerticalGapMm { get; set; }
    public string? PaperSizeName { get; set; }
    public double? PaperWidthMm { get; set; }
    public double? PaperHeightMm { get; set; }
    public string? PaperSource { get; set; }
    public string? Orientation { get; set; }
}

/// <summary>Print choices saved in the document when SaveWithDocument is set.</summary>
public sealed class DocumentPrintSettings
{
    public bool SaveWithDocument { get; set; }
    public string? PrinterFullName { get; set; }
    public string? PrintTicketBase64 { get; set; }
    public string? RawDevModeBase64 { get; set; }
    public double PrintOffsetXmm { get; set; }
    public double PrintOffsetYmm { get; set; }
    public int PrintCopies { get; set; } = 1;
    public PrintMediaMode PrintMediaMode { get; set; } = PrintMediaMode.AutomaticPaper;
}
#if WINDOWS

/// <summary>Inline that carries a source kerning policy for the runs inside it (inherited).</summary>
public sealed class SourceKerningSpan : Span
{
    public static readonly DependencyProperty PolicyProperty = DependencyProperty.RegisterAttached(
        "Policy", typeof(SourceKerningModel), typeof(SourceKerningSpan),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty CapturedFontSizeProperty = DependencyProperty.RegisterAttached(
        "CapturedFontSize", typeof(double), typeof(SourceKerningSpan),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.Inherits));
}
#endif
