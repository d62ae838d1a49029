/*
 * Master pages and text styles as the Master Pages and Document Styles windows edit them. A master
 * holds copies of page objects and shows behind the content of every page it is applied to; a
 * style is a named set of text formatting that ApplyStyle copies onto a text box.
 */
namespace CaldeVio;

internal static partial class AdvancedDocumentService
{
    /// <summary>
    /// Seeds four built-in styles only when the document has none, so repeated calls never add
    /// duplicates, and an existing list with even one custom style is left as it is.
    /// </summary>
    public static void EnsureDefaultStyles(JalveLorDocument document)
    {
        // A null list is replaced with an empty one before the count check, so the defaults can
        // then be added to it.
        document.TextStyles ??= [];
        if (document.TextStyles.Count > 0) return;
        document.TextStyles.AddRange(
        [
            new DocumentTextStyle { Name = "Heading 1", FontSizePt = 24, Bold = true, ParagraphAfterPt = 8 },
            new DocumentTextStyle { Name = "Heading 2", FontSizePt = 16, Bold = true, ParagraphBeforePt = 6, ParagraphAfterPt = 4 },
            new DocumentTextStyle { Name = "Body", FontSizePt = 11, LineSpacingMultiple = 1.0 },
            new DocumentTextStyle { Name = "Caption", FontSizePt = 9, Italic = true, TextColor = "#FF60656D" }
        ]);
    }

    /// <summary>
    /// Copies every formatting field of the style onto a text item and records the style Id on it;
    /// any other item type throws before anything changes.
    /// </summary>
    public static void ApplyStyle(DesignObjectModel item, DocumentTextStyle style)
    {
        if (item.Type != DesignObjectType.Text) throw new InvalidOperationException("Text styles can only be applied to text boxes.");
        item.TextStyleId = style.Id;
        item.FontFamily = style.FontFamily; item.FontSizePt = style.FontSizePt; item.Bold = style.Bold;
        item.Italic = style.Italic; item.Underline = style.Underline; item.TextColor = style.TextColor;
        item.TextAlignment = style.TextAlignment; item.LetterSpacingPt = style.LetterSpacingPt;
        item.TextLineSpacingMultiple = style.LineSpacingMultiple; item.TextParagraphBeforePt = style.ParagraphBeforePt; item.TextParagraphAfterPt = style.ParagraphAfterPt;
        // Rich-text data is cleared so the item is left with only its plain Text. ReplaceInItem
        // and ResolvePublishingFields treat any item that still has RTF as rich text, so keeping
        // it would leave the old run formatting in use.
        item.RichTextRtfBase64 = null;
        item.RichTextDecorations = null;
        item.RichTextParagraphMetrics = null;
        item.RichTextPagePaddingMm = null;
        item.RichTextCompleteLineFit = null;
        item.TextLayoutOrigin = null;
    }

    /// <summary>
    /// Builds a master from selected items. Tables are skipped, and each copy gets a new Id, no
    /// group and no lock. A blank name becomes "Master", and "  Ads " becomes "Ads".
    /// </summary>
    public static MasterPageModel CreateMaster(string name, IEnumerable<DesignObjectModel> items)
    {
        var master = new MasterPageModel { Name = string.IsNullOrWhiteSpace(name) ? "Master" : name.Trim() };
        foreach (var source in items)
        {
            if (source.Type == DesignObjectType.Table) continue;
            var clone = source.Clone();
            clone.Id = Guid.NewGuid().ToString("N");
            clone.GroupId = null;
            clone.Locked = false;
            master.Items.Add(clone);
        }
        return master;
    }

    public static IReadOnlyList<MasterPageModel> MasterPages(JalveLorDocument document) => document.MasterPages.ToList();

    public static IReadOnlyList<DocumentTextStyle> TextStyles(JalveLorDocument document) => document.TextStyles.ToList();

    /// <summary>
    /// Makes a master named "Master A", "Master B", … from copies of the items (tables stay on the
    /// page). With moveItems the copied items are taken off their pages.
    /// </summary>
    public static MasterPageModel CreateMasterFromItems(JalveLorDocument document, IEnumerable<DesignObjectModel> items, bool moveItems)
    {
        var sources = items.ToList();
        if (sources.Count == 0) throw new InvalidOperationException("Select objects on a page first.");
        string name = Enumerable.Range(0, 26 * 27).Select(MasterName)
            .First(candidate => !document.MasterPages.Any(m => string.Equals(m.Name, candidate, StringComparison.OrdinalIgnoreCase)));
        var master = CreateMaster(name, sources);
        if (master.Items.Count == 0) throw new InvalidOperationException("Tables can't be placed on a master page.");
        document.MasterPages.Add(master);
        if (moveItems)
            foreach (var page in document.Pages)
                page.Items.RemoveAll(item => item.Type != DesignObjectType.Table && sources.Contains(item));
        return master;

        static string MasterName(int n) => "Master " + (n < 26 ? $"{(char)('A' + n)}" : $"{(char)('A' + n / 26 - 1)}{(char)('A' + n % 26)}");
    }

    public static void ApplyMasterToPages(JalveLorDocument document, string masterId, IEnumerable<int> pageIndexes)
    {
        var master = FindMaster(document, masterId);
        foreach (int index in pageIndexes)
        {
            if (index < 0 || index >= document.Pages.Count) throw new ArgumentOutOfRangeException(nameof(pageIndexes), "That page does not exist.");
            document.Pages[index].MasterPageId = master.Id;
        }
    }

    /// <summary>Takes the master off those of the pages that show it.</summary>
    public static void ClearMasterFromPages(JalveLorDocument document, string masterId, IEnumerable<int> pageIndexes)
    {
        foreach (int index in pageIndexes.Where(i => i >= 0 && i < document.Pages.Count))
            if (string.Equals(document.Pages[index].MasterPageId, masterId, StringComparison.OrdinalIgnoreCase))
            {
                document.Pages[index].MasterPageId = null;
                document.Pages[index].MasterTextLayoutOrigins = null;
            }
    }

    /// <summary>Replaces the master's objects with copies of the items; every page that shows it follows.</summary>
    public static void UpdateMaster(JalveLorDocument document, string masterId, IEnumerable<DesignObjectModel> items)
    {
        var master = FindMaster(document, masterId);
        var updated = CreateMaster(master.Name, items);
        if (updated.Items.Count == 0) throw new InvalidOperationException("Tables can't be placed on a master page.");
        master.Items = updated.Items;
    }

    public static void RenameMaster(JalveLorDocument document, string masterId, string name)
    {
        var master = FindMaster(document, masterId);
        string trimmed = name.Trim();
        if (trimmed.Length == 0) throw new InvalidOperationException("Type a name for the master page.");
        if (document.MasterPages.Any(m => m != master && string.Equals(m.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"A master page named '{trimmed}' already exists.");
        master.Name = trimmed;
    }

    /// <summary>Removes the master; the pages that showed it keep only their own content.</summary>
    public static void DeleteMaster(JalveLorDocument document, string masterId)
    {
        var master = FindMaster(document, masterId);
        ClearMasterFromPages(document, master.Id, Enumerable.Range(0, document.Pages.Count));
        document.MasterPages.Remove(master);
    }

    private static MasterPageModel FindMaster(JalveLorDocument document, string masterId) =>
        document.MasterPages.FirstOrDefault(m => string.Equals(m.Id, masterId, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("That master page no longer exists.");

    /// <summary>A new style with the text formatting of the item; a blank name becomes "Style {number}".</summary>
    public static DocumentTextStyle CreateStyleFromItem(JalveLorDocument document, DesignObjectModel item, string name, int number)
    {
        string trimmed = string.IsNullOrWhiteSpace(name) ? $"Style {number}" : name.Trim();
        if (document.TextStyles.Any(s => string.Equals(s.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"A style named '{trimmed}' already exists.");
        var style = new DocumentTextStyle { Name = trimmed };
        CopyFormatting(item, style);
        document.TextStyles.Add(style);
        item.TextStyleId = style.Id;
        return style;
    }

    public static void UpdateStyle(JalveLorDocument document, DocumentTextStyle style, DesignObjectModel item)
    {
        if (!document.TextStyles.Contains(style)) throw new InvalidOperationException("That style no longer exists.");
        CopyFormatting(item, style);
    }

    /// <summary>Removes the style; text that used it keeps its formatting and loses the link.</summary>
    public static void DeleteStyle(JalveLorDocument document, DocumentTextStyle style)
    {
        if (!document.TextStyles.Remove(style)) throw new InvalidOperationException("That style no longer exists.");
        foreach (var item in document.Pages.SelectMany(p => p.Items).Concat(document.MasterPages.SelectMany(m => m.Items)))
            if (item.TextStyleId == style.Id) item.TextStyleId = null;
    }

    private static void CopyFormatting(DesignObjectModel item, DocumentTextStyle style)
    {
        if (item.Type != DesignObjectType.Text) throw new InvalidOperationException("Styles are made from text boxes.");
        style.FontFamily = item.FontFamily; style.FontSizePt = item.FontSizePt; style.Bold = item.Bold;
        style.Italic = item.Italic; style.Underline = item.Underline; style.TextColor = item.TextColor;
        style.TextAlignment = item.TextAlignment; style.LetterSpacingPt = item.LetterSpacingPt;
        style.LineSpacingMultiple = item.TextLineSpacingMultiple; style.ParagraphBeforePt = item.TextParagraphBeforePt; style.ParagraphAfterPt = item.TextParagraphAfterPt;
    }
}
