/*
 * The template library behind the New page: bundled designs from the program's Templates folder
 * and the user's own templates, each a JSON file holding one JalveLorTemplate. Listing reads every
 * file, skips damaged ones with a warning and fingerprints the rest by their bytes. Saving,
 * renaming and deleting touch only user templates and ask the editing gate first; every document
 * handed out is an independent deep copy, never the template's own model.
 */
using System.IO;
using System.Text.Json;

namespace CaldeVio;

public sealed class JalveLorTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Category { get; set; } = "Other";
    public string Description { get; set; } = "";
    public string FoldStyle { get; set; } = "";
    public double FoldAllowanceMm { get; set; }
    public JalveLorDocument Document { get; set; } = new();
}

public sealed class TemplateEntry : System.ComponentModel.INotifyPropertyChanged
{
    public JalveLorTemplate Template { get; init; } = new();
    public string FilePath { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public bool IsUser { get; init; }
    public bool IsBlankDocument { get; init; }
    public string Name => Template.Name;
    public string Category => Template.Category;
    public string Description => Template.Description;
    /// <summary>Set by the gallery once rendered; an image source, kept as object so the library stays WPF-free.</summary>
    public object? Thumbnail { get => _thumbnail; set { _thumbnail = value; PropertyChanged?.Invoke(this, new(nameof(Thumbnail))); } }
    private object? _thumbnail;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

public sealed record TemplateListing(IReadOnlyList<TemplateEntry> Entries, IReadOnlyList<string> Warnings);

public sealed class TemplateLibraryService
{
    private const string Extension = ".jvtemplate";
    private readonly string _bundledFolder;
    private readonly string _userFolder;

    /// <summary>Null folders take the defaults: Templates beside the program, and the user's application data.</summary>
    public TemplateLibraryService(string? bundledFolder, string? userFolder)
    {
        _bundledFolder = bundledFolder ?? Path.Combine(AppContext.BaseDirectory, "Templates");
        _userFolder = userFolder ?? Path.Combine(SettingsStore.AppFolder, "Templates");
    }

    public static JalveLorDocument CreateIndependentDocument(JalveLorDocument source) => JsonOptions.Copy(source);

    public Task<TemplateListing> ListAsync(bool userOnly, CancellationToken token) => Task.Run(() =>
    {
        var entries = new List<TemplateEntry>();
        var warnings = new List<string>();
        foreach (var (folder, isUser) in userOnly ? new[] { (_userFolder, true) } : new[] { (_bundledFolder, false), (_userFolder, true) })
        {
            if (!Directory.Exists(folder)) continue;
            foreach (var path in Directory.EnumerateFiles(folder, "*" + Extension).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var bytes = File.ReadAllBytes(path);
                    var template = JsonSerializer.Deserialize<JalveLorTemplate>(bytes, JsonOptions.Default);
                    if (template?.Document == null || template.Document.Pages.Count == 0) throw new InvalidDataException("The template has no pages.");
                    entries.Add(new TemplateEntry { Template = template, FilePath = path, IsUser = isUser,
                        Fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
                {
                    warnings.Add($"Skipped {Path.GetFileName(path)}: {ex.Message}");
                }
            }
        }
        return new TemplateListing(entries, warnings);
    }, token);

    public TemplateEntry SaveNew(JalveLorDocument document, string name, string category, Func<bool> canEdit)
    {
        var template = new JalveLorTemplate { Name = CheckName(name), Category = CheckCategory(category), Document = CreateIndependentDocument(document) };
        RequireEditing(canEdit);
        Directory.CreateDirectory(_userFolder);
        var path = Path.Combine(_userFolder, template.Id + Extension);
        Write(path, template);
        return new TemplateEntry { Template = template, FilePath = path, IsUser = true };
    }

    public void Rename(TemplateEntry entry, string name, string category, Func<bool> canEdit)
    {
        var path = UserPath(entry);
        name = CheckName(name); category = CheckCategory(category);
        RequireEditing(canEdit);
        var template = JsonSerializer.Deserialize<JalveLorTemplate>(File.ReadAllBytes(path), JsonOptions.Default)
            ?? throw new InvalidDataException("The template file is damaged.");
        template.Name = name;
        template.Category = category;
        Write(path, template);
    }

    public void Delete(TemplateEntry entry, Func<bool> canEdit)
    {
        var path = UserPath(entry);
        RequireEditing(canEdit);
        File.Delete(path);
    }

    private static void Write(string path, JalveLorTemplate template) =>
        DocumentPersistence.AtomicWriteAllText(path, JsonSerializer.Serialize(template, JsonOptions.Default));

    /// <summary>Only files of the user folder can be changed, so a bundled design is never renamed or deleted.</summary>
    private string UserPath(TemplateEntry entry)
    {
        var path = Path.GetFullPath(entry.FilePath);
        if (!entry.IsUser || !string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(_userFolder), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only templates in My templates can be changed.");
        return path;
    }

    private static void RequireEditing(Func<bool> canEdit)
    {
        if (!canEdit()) throw new UnauthorizedAccessException("Activate a Studio licence to change templates.");
    }

    private static string CheckName(string name) =>
        string.IsNullOrWhiteSpace(name) ? throw new ArgumentException("Enter a template name.") : name.Trim();

    private static string CheckCategory(string category) => string.IsNullOrWhiteSpace(category) ? "Other" : category.Trim();
}
