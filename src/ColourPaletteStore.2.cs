/*
 * Keeps recent colours and named palettes in one JSON file, either at a given path or under local
 * application data. Each change method reloads the file, builds a new snapshot, writes it back and
 * returns it, so callers replace their whole copy with the result. Loading normalizes and
 * deduplicates colours and caps them at 24 recent and 96 per palette. A read or parse failure is
 * logged and raised as InvalidOperationException, and the file is not touched.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaldeVio;

public sealed class ColourPaletteStore
{
    public const string FileName = "jalvelor_studio_colour_palettes.json";
    public const int MaxRecentColours = 24;
    public const int MaxNamedColours = 96;

    private readonly string _path;

    /// <summary>
    /// With no path given, the file goes in a JalveLor Studio folder under local application data,
    /// and Save creates that folder when needed.
    /// </summary>
    public ColourPaletteStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create),
            "JalveLor Studio", FileName);
    }

    public ColourPaletteSnapshot Load()
    {
        try
        {
            // A missing file is not an error; it yields an empty snapshot.
            if (!File.Exists(_path)) return new([], []);
            var info = new FileInfo(_path);
            // Files of zero bytes or over 512 KiB (524,288 bytes) are rejected before they are
            // read, and the throw is handled below like any parse failure.
            if (info.Length is <= 0 or > 512 * 1024)
                throw new InvalidDataException("Palette file is empty or unusually large.");
            // If the JSON document is null, an empty file object is used, and its null lists are
            // handled by the fallbacks.
            var raw = JsonSerializer.Deserialize<ColourPaletteFile>(
                File.ReadAllText(_path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            // Normalize runs CleanName on every stored name, so one bad name raises
            // ArgumentException and fails the whole load.
            return Normalize(raw.RecentColours ?? [], raw.Palettes);
        }
        catch (Exception error) when (
            error is IOException or JsonException or InvalidDataException or
            UnauthorizedAccessException or FormatException or ArgumentException)
        {
            ErrorLogger.Log("Load colour palettes", error);
            // Load only reads, so the file stays as it was, and callers see one exception type.
            throw new InvalidOperationException(
                "Saved colour palettes could not be loaded. The current file was left unchanged.", error);
        }
    }

    public ColourPaletteSnapshot Remember(string colour)
    {
        var current = Load();
        // Entries with the same parsed value are dropped first, so remembering an existing colour
        // moves it to the front: [A, B, C] plus B gives [B, A, C].
        var recent = current.RecentColours.Where(c => !Same(c, colour)).ToList();
        recent.Insert(0, DocumentColourService.Normalize(colour));
        var next = new ColourPaletteSnapshot(recent.Take(MaxRecentColours).ToArray(), current.Palettes);
        Save(next);
        return next;
    }

    public ColourPaletteSnapshot SavePalette(string name, IEnumerable<string> colours)
    {
        var current = Load();
        var list = current.Palettes.ToList();
        var title = CleanName(name);
        // A name that matches ignoring case replaces that palette and takes the new spelling.
        list.RemoveAll(p => SameName(p.Name, title));
        list.Add(new NamedColourPalette(
            title,
            colours.Select(DocumentColourService.Normalize).Distinct().Take(MaxNamedColours).ToArray()));
        // This is the same ordering Normalize applies on load.
        list = list.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var next = new ColourPaletteSnapshot(current.RecentColours, list);
        Save(next);
        return next;
    }

    public ColourPaletteSnapshot AddColour(string name, string colour)
    {
        var current = Load();
        var title = CleanName(name);
        var palette = current.Palettes.FirstOrDefault(p => SameName(p.Name, title))
            ?? new NamedColourPalette(title, []);
        // SavePalette reloads and replaces the palette. A palette already holding 96 colours keeps
        // its first 96, so the appended colour is cut off.
        return SavePalette(
            title,
            palette.Colours.Concat([DocumentColourService.Normalize(colour)]));
    }

    public ColourPaletteSnapshot RemoveColour(string name, string colour)
    {
        var current = Load();
        var title = CleanName(name);
        var normalized = DocumentColourService.Normalize(colour);
        var palette = current.Palettes.FirstOrDefault(p => SameName(p.Name, title));
        if (palette is null) throw new InvalidOperationException("Choose a saved palette first.");
        // Removing the last colour keeps the palette with an empty list.
        return SavePalette(title, palette.Colours.Where(c => !Same(c, normalized)));
    }

    public ColourPaletteSnapshot DeletePalette(string name)
    {
        var current = Load();
        var title = CleanName(name);
        // An unknown name matches nothing, and the file is rewritten unchanged.
        var next = new ColourPaletteSnapshot(
            current.RecentColours,
            current.Palettes.Where(p => !SameName(p.Name, title)).ToArray());
        Save(next);
        return next;
    }

    public static string CleanName(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0) throw new ArgumentException("Enter a palette name.");
        // The length cut comes before the symbol check: a 60-character name keeps its first 48
        // characters, and any trailing spaces are then removed.
        if (text.Length > 48) text = text[..48].TrimEnd();
        if (text.Any(c => char.IsControl(c) || "\\/:*?\"<>|".Contains(c)))
            throw new ArgumentException("Palette names cannot contain control characters or file-name symbols.");
        return text;
    }

    private static ColourPaletteSnapshot Normalize(
        IEnumerable<string> recent,
        IEnumerable<NamedColourPalette>? palettes)
    {
        var normalizedRecent = recent.Select(DocumentColourService.Normalize).Distinct()
            .Take(MaxRecentColours).ToArray();
        var normalizedPalettes = (palettes ?? [])
            .Select(p => new NamedColourPalette(
                CleanName(p.Name),
                p.Colours.Select(DocumentColourService.Normalize).Distinct()
                    .Take(MaxNamedColours).ToArray()))
            .DistinctBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        return new(normalizedRecent, normalizedPalettes);
    }

    private void Save(ColourPaletteSnapshot value)
    {
        var directory = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(directory);
        // The data is written to a sibling temp file and then moved over the target, so a failed
        // write leaves the previous file in place.
        var temp = _path + ".tmp";
        var file = new ColourPaletteFile
        {
            Version = 1,
            RecentColours = value.RecentColours.ToList(),
            Palettes = value.Palettes.ToList()
        };
        File.WriteAllText(temp, JsonSerializer.Serialize(file,
            new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, _path, true);
    }

    /// <summary>
    /// Compares parsed colour values rather than text.
    /// </summary>
    private static bool Same(string left, string right) =>
        DocumentColourService.Parse(left) == DocumentColourService.Parse(right);

    private static bool SameName(string left, string right) =>
        string.Equals(left, right, StringComparison.CurrentCultureIgnoreCase);

    private sealed class ColourPaletteFile
    {
        /// <summary>
        /// Version is written as 1, but Load never reads it.
        /// </summary>
        [JsonPropertyName("version")] public int? Version { get; init; }
        [JsonPropertyName("recentColours")] public List<string>? RecentColours { get; init; }
        [JsonPropertyName("palettes")] public List<NamedColourPalette>? Palettes { get; init; }
    }
}
