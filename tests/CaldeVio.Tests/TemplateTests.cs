/*
 * Checks DocumentPresetFactory and TemplateLibraryService. Each preset must give pages of its own
 * size, blank presets default to no margin, and the roll fold gets panel guides on both pages. The
 * library must save, list, rename, open and delete user templates, and refuse changes for blank
 * names, bundled designs and a permission callback that returns false. Damaged template files are
 * skipped with a warning. Each test works in its own temporary root with "bundled" and "user"
 * subfolders.
 */
using Xunit;

namespace CaldeVio.Tests;

public class TemplateTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh root, and Dispose
    /// removes it afterwards.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("caldevio-templates-").FullName;
    private string UserFolder => Path.Combine(_root, "user");
    private string BundledFolder => Path.Combine(_root, "bundled");
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void EveryPresetGivesPagesOfItsSize()
    {
        foreach (var preset in DocumentPresetFactory.Definitions)
        {
            var document = DocumentPresetFactory.Create(preset, DocumentPresetFactory.Defaults(preset));
            Assert.NotEmpty(document.Pages);
            Assert.All(document.Pages, page => Assert.Equal((preset.WidthMm, preset.HeightMm), (page.WidthMm, page.HeightMm)));
        }
    }

    [Fact]
    public void BlankPresetDefaultsHaveNoMargin()
    {
        // A blank preset declared here with marginMm 0 must keep that zero in its defaults.
        var blank = new DocumentPresetDefinition("blank-custom", "Blank document", "Blank documents", DocumentPresetKind.Blank, 210, 297, marginMm: 0);
        Assert.Equal(0, DocumentPresetFactory.Defaults(blank).MarginMm);
    }

    [Fact]
    public void RollFoldGetsPanelGuidesOnBothSides()
    {
        var preset = DocumentPresetFactory.Definitions.Single(p => p.Kind == DocumentPresetKind.RollFold);
        var document = DocumentPresetFactory.Create(preset, DocumentPresetFactory.Defaults(preset));
        // Positions are rounded to three decimals and sorted, so the arrays compare without
        // floating-point noise or dependence on guide order.
        double[] Vertical(PageModel page) => page.Guides.Where(g => g.Orientation == GuideOrientation.Vertical).Select(g => Math.Round(g.PositionMm, 3)).Order().ToArray();
        Assert.Equal(2, document.Pages.Count);
        // The two pages share the outer guides at 8 and 289 but place their inner guides
        // differently (97 and 197 against 100 and 200).
        Assert.Equal(new[] { 8, 97, 197, 289.0 }, Vertical(document.Pages[0]));
        Assert.Equal(new[] { 8, 100, 200, 289.0 }, Vertical(document.Pages[1]));
        Assert.Equal(3, document.Pages[0].Items.Count);
    }

    [Fact]
    public async Task UserTemplateIsSavedListedRenamedOpenedAndDeleted()
    {
        var library = new TemplateLibraryService(BundledFolder, UserFolder);
        var source = DocumentPresetFactory.Create(DocumentPresetFactory.Definitions[0], DocumentPresetFactory.Defaults(DocumentPresetFactory.Definitions[0]));
        // The surrounding spaces in the name are trimmed to "Flyer" and the empty category becomes
        // "Other"; the final callback returning true permits the change.
        library.SaveNew(source, " Flyer ", "", () => true);

        var entry = Assert.Single((await library.ListAsync(true, default)).Entries);
        Assert.Equal(("Flyer", "Other", true), (entry.Name, entry.Category, entry.IsUser));

        library.Rename(entry, "Spring flyer", "Events", () => true);
        entry = Assert.Single((await library.ListAsync(false, default)).Entries);
        Assert.Equal(("Spring flyer", "Events"), (entry.Name, entry.Category));

        // The opened document is independent: clearing its pages leaves the stored template's page
        // count unchanged when the library is listed again.
        var opened = TemplateLibraryService.CreateIndependentDocument(entry.Template.Document);
        opened.Pages.Clear();
        Assert.Equal(source.Pages.Count, Assert.Single((await library.ListAsync(true, default)).Entries).Template.Document.Pages.Count);

        library.Delete(entry, () => true);
        Assert.Empty((await library.ListAsync(true, default)).Entries);
    }

    [Fact]
    public async Task ChangesAreRefusedForEmptyNamesBundledDesignsAndLockedEditing()
    {
        var library = new TemplateLibraryService(BundledFolder, UserFolder);
        var document = DocumentPresetFactory.Create(DocumentPresetFactory.Definitions[0], DocumentPresetFactory.Defaults(DocumentPresetFactory.Definitions[0]));
        var entry = library.SaveNew(document, "Card", "Cards", () => true);

        Assert.Throws<ArgumentException>(() => library.Rename(entry, "  ", "Cards", () => true));
        // When the callback returns false, Delete and SaveNew both throw
        // UnauthorizedAccessException before changing anything.
        Assert.Throws<UnauthorizedAccessException>(() => library.Delete(entry, () => false));
        Assert.Throws<UnauthorizedAccessException>(() => library.SaveNew(document, "Other card", "Cards", () => false));

        Directory.CreateDirectory(BundledFolder);
        // A copy of the user file in the bundled folder lists as a bundled entry, which cannot be
        // deleted.
        File.Copy(entry.FilePath, Path.Combine(BundledFolder, "bundled.jvtemplate"));
        var bundled = (await library.ListAsync(false, default)).Entries.Single(e => !e.IsUser);
        Assert.Throws<InvalidOperationException>(() => library.Delete(bundled, () => true));
        // With true, the listing holds only the user "Card" even though a bundled copy exists, so
        // that flag leaves bundled templates out.
        Assert.Equal("Card", Assert.Single((await library.ListAsync(true, default)).Entries).Name);
    }

    [Fact]
    public async Task DamagedTemplateIsSkippedWithAWarning()
    {
        Directory.CreateDirectory(UserFolder);
        // Text that is not valid JSON yields no entry and exactly one warning naming the file, not
        // an exception.
        File.WriteAllText(Path.Combine(UserFolder, "broken.jvtemplate"), "{ not json");
        var listing = await new TemplateLibraryService(BundledFolder, UserFolder).ListAsync(false, default);
        Assert.Empty(listing.Entries);
        Assert.Contains("broken.jvtemplate", Assert.Single(listing.Warnings));
    }
}
