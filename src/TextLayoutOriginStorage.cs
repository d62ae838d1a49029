/*
 * Converts text-frame padding between millimetre model values and WPF page padding in DIPs,
 * clamping every side to 0 to 100 mm and reading non-finite values as 0. Apply and PagePadding use
 * an origin only when its mode is not Normal; otherwise Apply leaves the document alone and
 * PagePadding falls back to the single padding value. Normalize and NormalizeMasterOrigins clean
 * stored origins so later conversions see bounded values.
 */
using System.Windows;
using System.Windows.Documents;

namespace CaldeVio;

/// <summary>
/// Converts text-frame layout intent between its compact millimetre persistence form and the
/// existing WPF local-pixel properties.
/// </summary>
public static class TextLayoutOriginStorage
{
    /// <summary>
    /// Applies a normalized origin to the editable document. Normal deliberately leaves padding
    /// untouched so ordinary manually entered margins keep their established render semantics.
    /// </summary>
    public static void Apply(FlowDocument document, TextLayoutOriginModel? origin)
    {
        if (origin is null || origin.Mode == TextLayoutOriginMode.Normal) return;
        document.PagePadding = new Thickness(ToDip(origin.PageLeftMm), ToDip(origin.PageTopMm), ToDip(origin.PageRightMm), ToDip(origin.PageBottomMm));
    }

    /// <summary>
    /// A null origin also fails the pattern and takes the uniform fallback; with no stored padding
    /// either, every side is zero.
    /// </summary>
    public static Thickness PagePadding(DesignObjectModel model) =>
        model.TextLayoutOrigin is { Mode: not TextLayoutOriginMode.Normal } origin
            ? new Thickness(ToDip(origin.PageLeftMm), ToDip(origin.PageTopMm), ToDip(origin.PageRightMm), ToDip(origin.PageBottomMm))
            : new Thickness(model.RichTextPagePaddingMm is { } padding ? ToDip(padding) : 0);

    /// <summary>
    /// ToMm clamps after converting, so a negative or very large DIP padding becomes 0 or 100 mm.
    /// </summary>
    public static TextLayoutOriginModel FromPadding(Thickness padding, TextLayoutOriginMode mode) => new()
    {
        Mode = mode,
        PageLeftMm = ToMm(padding.Left),
        PageTopMm = ToMm(padding.Top),
        PageRightMm = ToMm(padding.Right),
        PageBottomMm = ToMm(padding.Bottom)
    };

    /// <summary>
    /// Removes malformed origins before save/render and bounds every value to the product-friendly
    /// 0 to 100 mm range.
    /// </summary>
    public static void Normalize(DesignObjectModel model)
    {
        var origin = model.TextLayoutOrigin;
        if (origin is null) return;
        if (!Enum.IsDefined(origin.Mode))
        {
            model.TextLayoutOrigin = null;
            return;
        }
        // Clamped in place: -5 becomes 0, 150 becomes 100 and NaN becomes 0.
        origin.PageLeftMm = Bound(origin.PageLeftMm);
        origin.PageTopMm = Bound(origin.PageTopMm);
        origin.PageRightMm = Bound(origin.PageRightMm);
        origin.PageBottomMm = Bound(origin.PageBottomMm);
    }

    /// <summary>
    /// Applies the same clamping to the page's master text origins, dropping entries that do not
    /// name a master text object or whose mode is undefined.
    /// </summary>
    public static void NormalizeMasterOrigins(PageModel page, IEnumerable<DesignObjectModel> sourceMasterItems)
    {
        var origins = page.MasterTextLayoutOrigins;
        if (origins is null) return;
        // The ordinal set means a key must match a master text id exactly, case included.
        var textIds = sourceMasterItems.Where(m => m.Type == DesignObjectType.Text).Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        var kept = new Dictionary<string, TextLayoutOriginModel>(StringComparer.Ordinal);
        foreach (var entry in origins)
        {
            // At most 100,000 entries are kept, and any beyond that are dropped.
            if (kept.Count >= 100000) break;
            if (!textIds.Contains(entry.Key) || entry.Value is not { } origin || !Enum.IsDefined(origin.Mode)) continue;
            // The bounds are written to the result of Clone rather than to the entry read from the
            // dictionary.
            var normalized = origin.Clone();
            normalized.PageLeftMm = Bound(normalized.PageLeftMm);
            normalized.PageTopMm = Bound(normalized.PageTopMm);
            normalized.PageRightMm = Bound(normalized.PageRightMm);
            normalized.PageBottomMm = Bound(normalized.PageBottomMm);
            kept[entry.Key] = normalized;
        }
        // An empty result is stored as null rather than as an empty dictionary.
        page.MasterTextLayoutOrigins = kept.Count == 0 ? null : kept;
    }

    private static double Bound(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 100) : 0;
    private static double ToDip(double value) => Units.MmToDip(Bound(value));
    private static double ToMm(double value) => double.IsFinite(value) ? Bound(Units.DipToMm(value)) : 0;
}
