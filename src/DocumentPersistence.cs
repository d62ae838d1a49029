/*
 * Files on disk: the .jalvelor document as JSON (DocumentPersistence, NativeDocumentFile), output
 * written through a temporary file that never replaces the open project (SafeFileOutput), the
 * per-user settings in the app folder (SettingsStore, AppSettings) and the crash-recovery autosave
 * of one editor window (DocumentRecoverySession).
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CaldeVio;

public static class DocumentPersistence
{
    /// <summary>Reads a document and normalises it; a file that is not a document throws InvalidDataException.</summary>
    public static JalveLorDocument Load(string path)
    {
        using var stream = File.OpenRead(path);
        return Read(stream, path);
    }

    internal static JalveLorDocument Read(Stream stream, string path)
    {
        JalveLorDocument? document;
        try { document = JsonSerializer.Deserialize<JalveLorDocument>(stream, JsonOptions.Default); }
        catch (JsonException ex) { throw new InvalidDataException($"{Path.GetFileName(path)} is not a readable JalveLor project.", ex); }
        if (document is null) throw new InvalidDataException($"{Path.GetFileName(path)} is not a readable JalveLor project.");
        Normalize(document);
        return document;
    }

    public static void SaveAtomic(string path, JalveLorDocument document) =>
        AtomicWriteAllText(path, JsonSerializer.Serialize(document, JsonOptions.Default));

    /// <summary>Writes beside the target and then moves over it, so a failed write leaves the old file whole.</summary>
    public static void AtomicWriteAllText(string path, string text)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            File.Move(temporary, full, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Fills what an older or hand-edited file leaves out: missing lists and ids, print settings,
    /// and at least one page, since the editor always shows a current page.
    /// </summary>
    public static void Normalize(JalveLorDocument document)
    {
        document.Pages ??= [];
        document.MasterPages ??= [];
        document.TextStyles ??= [];
        document.PrintSettings ??= new();
        if (string.IsNullOrWhiteSpace(document.Title)) document.Title = "Untitled";
        if (document.Pages.Count == 0) document.Pages.Add(new PageModel { Name = "Page 1" });
        foreach (var page in document.Pages)
        {
            if (string.IsNullOrWhiteSpace(page.Id)) page.Id = Guid.NewGuid().ToString("N");
            page.Guides ??= [];
            page.Items ??= [];
            NormalizeItems(page.Items);
        }
        foreach (var master in document.MasterPages)
        {
            if (string.IsNullOrWhiteSpace(master.Id)) master.Id = Guid.NewGuid().ToString("N");
            master.Items ??= [];
            NormalizeItems(master.Items);
        }
    }

    private static void NormalizeItems(List<DesignObjectModel> items)
    {
        items.RemoveAll(item => item is null);
        foreach (var item in items)
            if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
    }
}

public static class NativeDocumentFile
{
    /// <summary>Reads the document and fingerprints the same bytes, so a later save can tell an outside change.</summary>
    public static JalveLorDocument Open(string path, out DocumentFileFingerprint fingerprint)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        fingerprint = DocumentFileFingerprint.Read(stream);
        return DocumentPersistence.Read(stream, path);
    }

    /// <summary>
    /// Saves over the project only when it is still the file that was opened (or absent when it
    /// was never saved); the version on disk is copied into the backup folder first.
    /// </summary>
    public static NativeDocumentSaveResult Save(string path, JalveLorDocument document, DocumentFileFingerprint? expected, string? backupRoot)
    {
        var onDisk = DocumentFileFingerprint.Capture(path);
        if (onDisk != expected) throw new DocumentChangedOnDiskException();
        string? backup = null;
        if (onDisk is not null)
        {
            var folder = BackupFolderFor(path, backupRoot);
            Directory.CreateDirectory(folder);
            backup = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(path)}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jalvelor");
            File.Copy(path, backup, false);
        }
        DocumentPersistence.SaveAtomic(path, document);
        return new NativeDocumentSaveResult(DocumentFileFingerprint.Capture(path)!, backup);
    }

    /// <summary>One folder per project path: its name plus a short hash of the full path, so equal names stay apart.</summary>
    public static string BackupFolderFor(string projectPath, string? backupRoot)
    {
        var full = Path.GetFullPath(projectPath);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full.ToUpperInvariant())))[..12].ToLowerInvariant();
        return Path.Combine(backupRoot ?? Path.Combine(SettingsStore.AppFolder, "PreviousVersions"), $"{Path.GetFileNameWithoutExtension(full)}-{hash}");
    }
}

public static class SafeFileOutput
{
    /// <summary>A file name made from a title: characters a file name can't hold become '-'.</summary>
    public static string SuggestedName(string? title)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var name = new string((title ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim().Trim('.');
        return name.Length == 0 ? "Untitled" : name;
    }

    /// <summary>
    /// Lets <paramref name="write"/> produce the file at a temporary path beside the target, then
    /// moves it into place. The extension must be one of <paramref name="extensions"/>, and the
    /// open project is never replaced by an output.
    /// </summary>
    public static void Write(string path, string[] extensions, string? openProjectPath, Action<string> write)
    {
        var full = Path.GetFullPath(path);
        var extension = Path.GetExtension(full);
        if (!extensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Choose a file ending in {string.Join(" or ", extensions)}.");
        if (!string.IsNullOrWhiteSpace(openProjectPath) && string.Equals(full, Path.GetFullPath(openProjectPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Output can't replace the open project. Choose another file name.");
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temporary = Path.Combine(Path.GetDirectoryName(full)!, $".{Guid.NewGuid():N}{extension}");
        try
        {
            write(temporary);
            File.Move(temporary, full, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

public sealed class AppSettings
{
    public string? LastFolder { get; set; }
    public double ZoomPercent { get; set; } = 100;
    public string? LanguageCode { get; set; }
    public bool PreviousSessionClosedCleanly { get; set; } = true;
    public bool ClipboardRescueEnabled { get; set; }
    public bool AutomaticDocumentChecks { get; set; } = true;
    public Dictionary<string, string> FontSubstitutions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? PrinterFullName { get; set; }
    public string? PrintTicketBase64 { get; set; }
    public string? RawDevModeBase64 { get; set; }
    public double PrintOffsetXmm { get; set; }
    public double PrintOffsetYmm { get; set; }
    public int PrintCopies { get; set; } = 1;
    public int PrintRenderDpi { get; set; } = 600;
    public PrintMediaMode PrintMediaMode { get; set; } = PrintMediaMode.AutomaticPaper;
    public Dictionary<string, SavedPrinterProfileSettings>? PrinterProfiles { get; set; }
    /// <summary>Licence service address; empty uses LicenseConfiguration.Endpoint.</summary>
    public string? LicenseEndpoint { get; set; }
}

/// <summary>One printer's remembered choices in the computer settings.</summary>
public sealed class SavedPrinterProfileSettings
{
    public string? PrintTicketBase64 { get; set; }
    public string? RawDevModeBase64 { get; set; }
    public double PrintOffsetXmm { get; set; }
    public double PrintOffsetYmm { get; set; }
    public int PrintCopies { get; set; } = 1;
    public PrintMediaMode PrintMediaMode { get; set; } = PrintMediaMode.AutomaticPaper;
}

public static class SettingsStore
{
    /// <summary>The per-user folder of settings, logs, palettes, templates and recovery files.</summary>
    public static string AppFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalveLor");

    private static string SettingsPath => Path.Combine(AppFolder, "settings.json");

    /// <summary>Missing or unreadable settings give the defaults, so a damaged file never stops the program.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions.Default);
                if (settings is not null)
                {
                    settings.FontSubstitutions = new(settings.FontSubstitutions ?? [], StringComparer.OrdinalIgnoreCase);
                    if (settings.PrinterProfiles is not null) settings.PrinterProfiles = new(settings.PrinterProfiles, StringComparer.OrdinalIgnoreCase);
                    return settings;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorLogger.Log("Load settings", ex);
        }
        return new AppSettings();
    }

    public static void Save(AppSettings settings) =>
        DocumentPersistence.AtomicWriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions.Default));

    public static bool TrySave(AppSettings settings, out string? error)
    {
        try { Save(settings); error = null; return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLogger.Log("Save settings", ex);
            error = ex.Message;
            return false;
        }
    }

    public static DocumentRecoverySession CreateRecoverySession() => new(Path.Combine(AppFolder, "Recovery"));
}

/// <summary>
/// The autosave of one editor window: its snapshots go to a file of its own in the recovery
/// folder; a file left there by an earlier session is what can be recovered at start.
/// </summary>
public sealed class DocumentRecoverySession(string folder) : IDisposable
{
    private readonly string _ownPath = Path.Combine(folder, $"autosave-{Guid.NewGuid():N}.jalvelor");
    private string? _recoveredPath;
    private bool _disposed;

    public void Begin() => Directory.CreateDirectory(folder);

    public bool HasCurrentRecovery => Leftovers().Any();

    /// <summary>The newest autosave of an earlier session, or null when there is none or it can't be read.</summary>
    public JalveLorDocument? LoadRecovery()
    {
        foreach (var path in Leftovers().OrderByDescending(File.GetLastWriteTimeUtc))
        {
            try
            {
                var document = DocumentPersistence.Load(path);
                _recoveredPath = path;
                return document;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLogger.Log("Load autosave recovery", ex);
            }
        }
        return null;
    }

    public async Task WriteAsync(byte[] snapshot)
    {
        if (_disposed) return;
        Directory.CreateDirectory(folder);
        var temporary = _ownPath + ".tmp";
        await File.WriteAllBytesAsync(temporary, snapshot).ConfigureAwait(false);
        File.Move(temporary, _ownPath, true);
    }

    /// <summary>Removes this session's autosave and the one it recovered, once the work is saved or declined.</summary>
    public void Delete()
    {
        foreach (var path in new[] { _ownPath, _recoveredPath })
            if (path is not null && File.Exists(path)) File.Delete(path);
        _recoveredPath = null;
    }

    public void Dispose() => _disposed = true;

    private IEnumerable<string> Leftovers() => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder, "autosave-*.jalvelor").Where(p => !string.Equals(p, _ownPath, StringComparison.OrdinalIgnoreCase))
        : [];
}

public static class OutputCheckPreferences
{
    /// <summary>Sets the automatic check and saves; a failed save puts the old value back and gives the reason.</summary>
    public static bool TryUpdate(AppSettings settings, bool enabled, TrySaveSettings trySave, out string message)
    {
        bool previous = settings.AutomaticDocumentChecks;
        settings.AutomaticDocumentChecks = enabled;
        if (trySave(settings, out var error)) { message = ""; return true; }
        settings.AutomaticDocumentChecks = previous;
        message = error ?? "The settings could not be saved.";
        return false;
    }

    public delegate bool TrySaveSettings(AppSettings settings, out string? error);
}
