/*
 * Builds a two-page document whose first page holds a bold 18 pt Georgia text item and a 1×1
 * table, then drives AdvancedDocumentService through both features. Masters are made from a
 * selection, applied, cleared, named and deleted. Text styles are seeded, made from a text item,
 * applied and deleted.
 */
using Xunit;

namespace CaldeVio.Tests;

public class MasterAndStyleTests
{
    private static JalveLorDocument TwoPages(out DesignObjectModel logo, out DesignObjectModel table)
    {
        logo = new DesignObjectModel { Type = DesignObjectType.Text, Text = "Acme", FontFamily = "Georgia", FontSizePt = 18, Bold = true };
        table = new DesignObjectModel { Type = DesignObjectType.Table, Table = TableOperations.Create(1, 1, 20, 10, false) };
        var document = new JalveLorDocument();
        document.Pages.Add(new PageModel { Name = "Page 1", Items = [logo, table] });
        document.Pages.Add(new PageModel { Name = "Page 2" });
        return document;
    }

    [Fact]
    public void SelectionMovesToANewMasterAppliedToEveryPageAndDeletingItClearsThePages()
    {
        var document = TwoPages(out var logo, out var table);
        // With moveItems true, the test expects only the text item to end up on the master, while
        // the table stays on page 1.
        var master = AdvancedDocumentService.CreateMasterFromItems(document, [logo, table], moveItems: true);
        Assert.Equal("Master A", master.Name);
        Assert.Equal("Acme", Assert.Single(master.Items).Text);
        Assert.Equal([table], document.Pages[0].Items);

        AdvancedDocumentService.ApplyMasterToPages(document, master.Id, [0, 1]);
        Assert.All(document.Pages, page => Assert.Equal(master.Id, page.MasterPage?.MasterId));
        // A second master takes the next letter. Renaming the first to a name that matches "Master
        // B" except for case is expected to throw.
        Assert.Equal("Master B", AdvancedDocumentService.CreateMasterFromItems(document, [table, logo], false).Name);
        Assert.Throws<InvalidOperationException>(() => AdvancedDocumentService.RenameMaster(document, master.Id, "master b"));

        AdvancedDocumentService.ClearMasterFromPages(document, master.Id, [1]);
        Assert.Null(document.Pages[1].MasterPage);
        // Page 1 was cleared above, so only page 0 still refers to the master. Deleting it should
        // clear that reference, and applying it afterwards should throw.
        AdvancedDocumentService.DeleteMaster(document, master.Id);
        Assert.Null(document.Pages[0].MasterPageId);
        Assert.Throws<InvalidOperationException>(() => AdvancedDocumentService.ApplyMasterToPages(document, master.Id, [0]));
    }

    [Fact]
    public void StylesAreSeededMadeFromTextAppliedAndDeleted()
    {
        var document = TwoPages(out var logo, out var table);
        AdvancedDocumentService.EnsureDefaultStyles(document);
        Assert.Equal(4, AdvancedDocumentService.TextStyles(document).Count);

        // The style copies font, size and bold from the text item. A name equal to "Brand" except
        // for case is refused, and so is a table as the source.
        var brand = AdvancedDocumentService.CreateStyleFromItem(document, logo, "Brand", 5);
        Assert.Equal(("Georgia", 18.0, true), (brand.FontFamily, brand.FontSizePt, brand.Bold));
        Assert.Throws<InvalidOperationException>(() => AdvancedDocumentService.CreateStyleFromItem(document, logo, "brand", 6));
        Assert.Throws<InvalidOperationException>(() => AdvancedDocumentService.CreateStyleFromItem(document, table, "Grid", 6));

        var body = new DesignObjectModel { Type = DesignObjectType.Text, Text = "Welcome", RichTextRtfBase64 = "e1xydGYxfQ==" };
        document.Pages[1].Items.Add(body);
        // Applying the style is expected to drop the item's rich-text RTF, so that the style's
        // font is what shows. Deleting the style later unlinks the item but keeps the font it
        // gave.
        AdvancedDocumentService.ApplyStyle(body, brand);
        Assert.Equal(("Georgia", brand.Id), (body.FontFamily, body.TextStyleId));
        Assert.Null(body.RichTextRtfBase64);

        AdvancedDocumentService.DeleteStyle(document, brand);
        Assert.Null(body.TextStyleId);
        Assert.Equal("Georgia", body.FontFamily);
        Assert.DoesNotContain(brand, document.TextStyles);
    }
}
