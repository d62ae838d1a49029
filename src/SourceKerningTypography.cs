/*
 * Supplies the text formatter with typography properties in which kerning is fixed when the object
 * is built. Every other OpenType feature reports what the Typography attached properties give on a
 * bare Span. That Span is never placed in a tree or given local values, so those getters yield the
 * properties' default values. Nothing in an instance changes after construction.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.TextFormatting;

namespace CaldeVio;

internal sealed class SourceKerningTypography : TextRunTypographyProperties
{
    /// <summary>
    /// The fixed answer returned by Kerning; no other feature reads it.
    /// </summary>
    private readonly bool _enabled;
    /// <summary>
    /// Supplies default feature values. Span is a DependencyObject, so reading it ties these
    /// getters to the thread that created this instance.
    /// </summary>
    private readonly Span _defaults = new();

    /// <summary>
    /// The flag is the only input; changing kerning takes a new instance.
    /// </summary>
    internal SourceKerningTypography(bool enabled)
    {
        _enabled = enabled;
    }

    /// <summary>
    /// The only override not drawn from the defaults.
    /// </summary>
    public override bool Kerning => _enabled;
    /// <summary>
    /// Each remaining override reads its attached property from the bare Span. Runs using this
    /// object therefore get WPF's default for that feature, not any value set on the source text.
    /// </summary>
    public override bool StandardLigatures => Typography.GetStandardLigatures(_defaults);
    public override bool ContextualLigatures => Typography.GetContextualLigatures(_defaults);
    public override bool DiscretionaryLigatures => Typography.GetDiscretionaryLigatures(_defaults);
    public override bool HistoricalLigatures => Typography.GetHistoricalLigatures(_defaults);
    public override bool ContextualAlternates => Typography.GetContextualAlternates(_defaults);
    public override bool HistoricalForms => Typography.GetHistoricalForms(_defaults);
    public override FontVariants Variants => Typography.GetVariants(_defaults);
    public override FontCapitals Capitals => Typography.GetCapitals(_defaults);
    public override FontFraction Fraction => Typography.GetFraction(_defaults);
    public override FontNumeralStyle NumeralStyle => Typography.GetNumeralStyle(_defaults);
    public override FontNumeralAlignment NumeralAlignment => Typography.GetNumeralAlignment(_defaults);
    public override FontEastAsianWidths EastAsianWidths => Typography.GetEastAsianWidths(_defaults);
    public override FontEastAsianLanguage EastAsianLanguage => Typography.GetEastAsianLanguage(_defaults);
    public override bool CapitalSpacing => Typography.GetCapitalSpacing(_defaults);
    public override bool CaseSensitiveForms => Typography.GetCaseSensitiveForms(_defaults);
    public override bool StylisticSet1 => Typography.GetStylisticSet1(_defaults);
    public override bool StylisticSet2 => Typography.GetStylisticSet2(_defaults);
    public override bool StylisticSet3 => Typography.GetStylisticSet3(_defaults);
    public override bool StylisticSet4 => Typography.GetStylisticSet4(_defaults);
    public override bool StylisticSet5 => Typography.GetStylisticSet5(_defaults);
    public override bool StylisticSet6 => Typography.GetStylisticSet6(_defaults);
    public override bool StylisticSet7 => Typography.GetStylisticSet7(_defaults);
    public override bool StylisticSet8 => Typography.GetStylisticSet8(_defaults);
    public override bool StylisticSet9 => Typography.GetStylisticSet9(_defaults);
    public override bool StylisticSet10 => Typography.GetStylisticSet10(_defaults);
    public override bool StylisticSet11 => Typography.GetStylisticSet11(_defaults);
    public override bool StylisticSet12 => Typography.GetStylisticSet12(_defaults);
    public override bool StylisticSet13 => Typography.GetStylisticSet13(_defaults);
    public override bool StylisticSet14 => Typography.GetStylisticSet14(_defaults);
    public override bool StylisticSet15 => Typography.GetStylisticSet15(_defaults);
    public override bool StylisticSet16 => Typography.GetStylisticSet16(_defaults);
    public override bool StylisticSet17 => Typography.GetStylisticSet17(_defaults);
    public override bool StylisticSet18 => Typography.GetStylisticSet18(_defaults);
    public override bool StylisticSet19 => Typography.GetStylisticSet19(_defaults);
    public override bool StylisticSet20 => Typography.GetStylisticSet20(_defaults);
    public override bool SlashedZero => Typography.GetSlashedZero(_defaults);
    public override bool MathematicalGreek => Typography.GetMathematicalGreek(_defaults);
    public override bool EastAsianExpertForms => Typography.GetEastAsianExpertForms(_defaults);
    /// <summary>
    /// The swash and alternate values come from the same defaults but are integer indexes rather
    /// than flags.
    /// </summary>
    public override int StandardSwashes => Typography.GetStandardSwashes(_defaults);
    public override int ContextualSwashes => Typography.GetContextualSwashes(_defaults);
    public override int StylisticAlternates => Typography.GetStylisticAlternates(_defaults);
    public override int AnnotationAlternates => Typography.GetAnnotationAlternates(_defaults);
}
