/*
 * Builds an adjusted copy of a two-page roll-fold leaflet by scaling everything horizontally,
 * panel by panel, from the fold widths for the old tuck allowance to those for the new one. The
 * source is checked, then copied, and only the copy is changed, so an exception on a rotated
 * object leaves the source untouched. The second page uses the panel order reversed.
 */
using System.Linq;

namespace CaldeVio;

/// <summary>Adapts an existing legacy master to a new paper allowance.
/// Typography and graphics are not rescaled; the operator is told to proof.</summary>
public static class TemplateFoldAdjustment
{
    public static JalveLorDocument Create(JalveLorDocument source, double oldAllowance, double newAllowance)
    {
        if (!double.IsFinite(oldAllowance) || !double.IsFinite(newAllowance) || oldAllowance < 0 || oldAllowance > 12 || newAllowance < 0 || newAllowance > 12)
            throw new ArgumentException("Tuck allowance must be between 0 and 12 mm. Make a physical folded proof for your paper.");
        if (source.Pages.Count != 2 || source.Pages.Any(p => Math.Abs(p.WidthMm - 297) > .01 || Math.Abs(p.HeightMm - 210) > .01))
            throw new ArgumentException("This allowance adjustment requires the supplied two-sided A4 landscape roll-fold layout.");
        var document = TemplateLibraryService.CreateIndependentDocument(source);
        for (var index = 0; index < document.Pages.Count; index++)
        {
            // Both panel sets are rebuilt for each page because the second page reverses them in
            // place.
            var oldPanels = DocumentPresetFactory.Panels(DocumentPresetKind.RollFold, 297, oldAllowance);
            var newPanels = DocumentPresetFactory.Panels(DocumentPresetKind.RollFold, 297, newAllowance);
            double Map(double value)
            {
                double consumed = 0, output = 0;
                for (var i = 0; i < oldPanels.Length; i++)
                {
                    // Finds the old panel that holds the value and scales its offset into the
                    // matching new panel; with old widths 100, 100, 97 and new widths 98, 100, 99,
                    // x = 150 gives 98 + 50/100 × 100 = 148. A point on a fold stays in the
                    // earlier panel, and anything past the last fold, even beyond the page, is
                    // scaled by the last panel's ratio.
                    if (value <= consumed + oldPanels[i] + .000001 || i == oldPanels.Length - 1) return output + ((value - consumed) / oldPanels[i] * newPanels[i]);
                    consumed += oldPanels[i];
                    output += newPanels[i];
                }
                return value;
            }
            // Map is declared above but only called below, so it sees the reversed arrays.
            if (index == 1)
            {
                // Page 2 folds the opposite way; keep the flap at the page end.
                Array.Reverse(oldPanels);
                Array.Reverse(newPanels);
            }
            var page = document.Pages[index];
            foreach (var item in page.Items)
            {
                if (Math.Abs(item.Rotation) > .0001) throw new InvalidOperationException("Reset rotated objects before automatically adjusting fold panels.");
                var start = Map(item.Xmm);
                var end = Map(item.Xmm + item.WidthMm);
                // Both edges are mapped separately, so an object spanning a fold is stretched by
                // each panel's ratio; its vertical position is not changed.
                item.Xmm = start; item.WidthMm = end - start;
            }
            foreach (var guide in page.Guides.Where(g => g.Orientation == GuideOrientation.Vertical)) guide.PositionMm = Map(guide.PositionMm);
            var roles = index == 0
                ? new[] { "Tuck flap", "Back", "Front cover" }
                : new[] { "Inside left", "Inside centre", "Tuck reverse" };
            page.Name = index == 0 ? "Outside — tuck | back | front" : "Inside — left | centre | tuck reverse";
            // Zip pairs each role with the new width in page order, which is reversed on the
            // second page.
            page.LayoutNotes = "Left → right: " + string.Join(" | ", roles.Zip(newPanels, (role, width) => $"{role} {width:0.##} mm")) +
                $". {newAllowance:0.##} mm tuck allowance. Typography is not scaled; check overflow. Paper thickness varies: make a fold dummy.";
        }
        return document;
    }
}
