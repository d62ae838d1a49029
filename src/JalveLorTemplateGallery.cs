/*
 * Replaces font families that are not installed on this computer, in text objects and table cells,
 * and returns a short report of the changes for the operator. Installed families are compared
 * without regard to case. The second class supplies the built-in blank template entry and keeps it
 * at the head of any filtered gallery list.
 */
using System.IO;
using System.Linq;

namespace CaldeVio;

public static class TemplateFontPolicy
{
    public static string Apply(JalveLorDocument document)
    {
        var installed = new HashSet<string>(System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source), StringComparer.OrdinalIgnoreCase);
        // A set, so many objects with the same missing font give a single report line.
        var substitutions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in document.Pages.SelectMany(p => p.Items).Where(i => i.Type == DesignObjectType.Text))
        {
            if (installed.Contains(item.FontFamily)) continue;
            var original = item.FontFamily;
            // Names that mention Times or Serif get serif candidates first; all other names get
            // sans-serif ones.
            var preferred = original.Contains("Times", StringComparison.OrdinalIgnoreCase) ||
                            original.Contains("Serif", StringComparison.OrdinalIgnoreCase)
                ? new[] { "Times New Roman", "Georgia", "Cambria", "Segoe UI", "Arial" }
                : new[] { "Arial", "Segoe UI", "Calibri", "Tahoma" };
            // If no candidate is installed, the alphabetically first installed family is used;
            // with no installed fonts at all, the object keeps its font.
            var replacement = preferred.FirstOrDefault(installed.Contains) ??
                installed.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (replacement is null) continue;
            // Keeps the missing name so the substitution can be traced.
            item.OriginalFontFamily = original;
            item.FontFamily = replacement;
            substitutions.Add($"{original} → {replacement}");
        }
        // Tables contain their own font families and are therefore just as likely
        // to refer to a foundry family that is absent on the operator's computer.
        // Replace only clearly unavailable tokens; valid Office-table fonts remain editable.
        foreach (var cell in document.Pages.SelectMany(p => p.Items).Where(i => i.Table is not null).SelectMany(i => i.Table!.Cells))
        {
            var tokens = FontReferencePolicy.Tokens(cell.FontFamily);
            // A cell is left alone when any token of its font reference is installed; unlike text
            // objects, cells have no alphabetical fallback.
            if (tokens.Any(installed.Contains)) continue;
            var replacement = new[] { "Segoe UI", "Arial", "Tahoma" }.FirstOrDefault(installed.Contains);
            if (replacement is null) continue;
            // The report entry is built before the assignment so it names the old family.
            substitutions.Add($"{cell.FontFamily} → {replacement} (table)"); cell.FontFamily = replacement;
        }
        // Empty when nothing changed; otherwise at most eight pairs are listed, though all of them
        // were applied.
        return substitutions.Count == 0 ? "" :
            "Installed font substitutions: " + string.Join("; ", substitutions.Take(8)) +
            ". Review text fit before printing. Rich-text runs use Windows font fallback.";
    }
}

public static class TemplateGalleryOrdering
{
    /// <summary>Blank Page remains independent of any selected document size. It
    /// has no margin so the New Document form always emits a genuinely blank
    /// document, regardless of prior margin guides.</summary>
    public static DocumentPresetDefinition BlankPreset { get; } = new("blank-custom", "Blank document", "Blank documents", DocumentPresetKind.Blank, 210, 297, marginMm: 0);
    /// <summary>
    /// Margin is forced to zero on the options as well as in the preset, then margins are hidden
    /// and guides cleared on each page, so the document starts with no layout aids.
    /// </summary>
    public static TemplateEntry CreateBlankEntry()
    {
        var preset = BlankPreset;
        var options = DocumentPresetFactory.Defaults(preset);
        options.MarginMm = 0;
        var document = DocumentPresetFactory.Create(preset, options);
        document.ShowMargins = false;
        document.Title = "Blank document";
        foreach (var page in document.Pages)
        {
            page.Guides.Clear();
            page.LayoutNotes = "Start with a blank page. Size and orientation can be changed in Layout settings.";
        }
        // The path, fingerprint and Id are constants, so each call gives an entry with the same
        // identity around a fresh document.
        return new TemplateEntry
        {
            IsBlankDocument = true, IsUser = false, FilePath = "builtin:blank-document",
            Fingerprint = "builtin-blank-document-v1",
            Template = new JalveLorTemplate
            {
                Id = "64bc04bdd58c48e4ad535a7ae62c1129c",
                Name = "Blank document", Category = "Blank documents",
                Description = "Start from scratch. A4 by default; choose width, height and orientation in Layout settings.",
                Document = document
            }
        };
    }
    /// <summary>
    /// The blank entry is always first and is kept even when matches rejects it; any design flagged
    /// as blank is dropped so it cannot appear twice.
    /// </summary>
    public static IReadOnlyList<TemplateEntry> FilterDesigned(IReadOnlyList<TemplateEntry> designs, TemplateEntry blank, Func<TemplateEntry, bool> matches) =>
        [blank, .. designs.Where(e => !e.IsBlankDocument && matches(e))];
}
