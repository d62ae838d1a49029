/*
 * DocumentPresetDefinition pairs a preset's identity and kind with its size in millimetres, and
 * reports whether that kind folds. DocumentPresetOptions holds editable defaults: a 210 × 297 mm,
 * two-page, two-sided layout, plus a label grid.
 */
namespace CaldeVio;

/// <summary>
/// Columns defaults to 0 when a preset does not set it.
/// </summary>
public sealed record DocumentPresetDefinition(
    string Id,
    string Name,
    string Category,
    DocumentPresetKind Kind,
    double WidthMm,
    double HeightMm,
    int Columns = 0)
{
    /// <summary>
    /// Only the HalfFold, ZFold and RollFold kinds count as folds.
    /// </summary>
    public bool IsFold => Kind is DocumentPresetKind.HalfFold or DocumentPresetKind.ZFold or DocumentPresetKind.RollFold;
    /// <summary>
    /// Example: 210 × 297 mm, or 99.5 × 210 mm, since trailing zeros are dropped.
    /// </summary>
    public string Dimensions => $"{WidthMm:0.##} × {HeightMm:0.##} mm";

    /// <summary>A preset with its own page margin, such as the blank document's zero.</summary>
    public DocumentPresetDefinition(string id, string name, string category, DocumentPresetKind kind, double widthMm, double heightMm, double marginMm)
        : this(id, name, category, kind, widthMm, heightMm) => MarginMm = marginMm;

    public double? MarginMm { get; init; }
}

/// <summary>
/// Options collected by the New Document dialog. Measurements are entered in millimetres.
/// </summary>
public sealed class DocumentPresetOptions
{
    public double WidthMm { get; set; } = 210;
    public double HeightMm { get; set; } = 297;
    public bool Landscape { get; set; }
    public int PageCount { get; set; } = 2;
    public bool TwoSided { get; set; } = true;

    public double MarginMm { get; set; } = 15;
    public double GutterMm { get; set; } = 6;

    /// <summary>
    /// Reserved fold/binding area.
    /// </summary>
    public double FoldAllowanceMm { get; set; } = 3;

    public double LabelWidthMm { get; set; } = 90;
    public double LabelHeightMm { get; set; } = 36;
    /// <summary>
    /// With the default sizes, gaps and edges, the 7 × 2 grid fits a 210 × 297 mm sheet:
    /// 12+90+6+90+12 = 210 wide and 15+7×36+6×2+15 = 294 tall.
    /// </summary>
    public int LabelRows { get; set; } = 7;
    public int LabelColumns { get; set; } = 2;
    public double LeftMm { get; set; } = 12;
    public double RightMm { get; set; } = 12;
    public double TopMm { get; set; } = 15;
    public double BottomMm { get; set; } = 15;
    public double HorizontalGapMm { get; set; } = 6;
    public double VerticalGapMm { get; set; } = 2;
}
