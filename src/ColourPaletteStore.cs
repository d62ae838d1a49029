/*
 * Keeps a list of recently used colours and up to sixteen named palettes in one JSON file, and
 * exposes them to callers as snapshot copies. Every public read or change runs under a named mutex
 * derived from the file path, so all windows using the same file take turns. Each change reads the
 * file fresh, validates it, applies the change in memory, writes it back through a temporary file
 * and returns a snapshot. A file that fails validation raises an error and is never rewritten.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CaldeVio;

/// <summary>Stores cross-document recent colours and explicitly saved named palettes.</summary>
public sealed class ColourPaletteStore
{
    public const int MaxRecentColours = 24;
    public const int MaxNamedPalettes = 16;
    public const int MaxPaletteColours = 96;
    public const int MaxNameLength = 48;
    public const int MaxFileBytes = 256 * 1024;
    private readonly string _path;
    private readonly string _mutexName;

    /// <summary>
    /// The mutex name comes from a hash of the upper-cased full path, so paths that differ only in
    /// letter case share one lock.
    /// </summary>
    public ColourPaletteStore(string? path = null)
    {
        _path = Path.GetFullPath(path ?? Path.Combine(SettingsStore.AppFolder, "colour-palettes.json"));
        // The hash is shortened to its first MaxRecentColours hex characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_path.ToUpperInvariant()))).Substring(0, MaxRecentColours);
        // "Local\" places the mutex in the current session's namespace.
        _mutexName = "Local\\CaldeVio.ColourPalettes." + hash;
    }

    public ColourPaletteSnapshot Load() => UnderLock(Read);

    /// <summary>
    /// Moves the colour to the front of the recent list, so the list stays most-recent-first with
    /// no duplicates. For example, with 24 entries and a new colour, the list briefly holds 25 and
    /// entry 24 is dropped.
    /// </summary>
    public ColourPaletteSnapshot Remember(string colour)
        => Update(data =>
        {
            colour = DocumentColourService.Normalize(colour);
            data.RecentColours.RemoveAll(c => c == colour);
            data.RecentColours.Insert(0, colour);
            if (data.RecentColours.Count > MaxRecentColours) data.RecentColours.RemoveRange(MaxRecentColours, data.RecentColours.Count - MaxRecentColours);
        });

    public ColourPaletteSnapshot SavePalette(string name, IEnumerable<string> colours)
    {
        name = ValidateName(name);
        // Taking at most 97 distinct colours is enough to detect an oversized palette without
        // enumerating the rest. Names and colours are validated before the lock is taken.
        var values = colours.Select(DocumentColourService.Normalize).Distinct().Take(MaxPaletteColours + 1).ToList();
        if (values.Count == 0) throw new ArgumentException("Choose at least one colour for the palette.");
        if (values.Count > MaxPaletteColours) throw new ArgumentException($"A palette can contain up to {MaxPaletteColours} colours.");
        // An existing palette's colours are replaced entirely.
        return Update(data => GetOrCreate(data, name).Colours = values);
    }

    public ColourPaletteSnapshot AddColour(string name, string colour)
    {
        name = ValidateName(name);
        colour = DocumentColourService.Normalize(colour);
        return Update(data =>
        {
            var palette = GetOrCreate(data, name);
            if (palette.Colours.Contains(colour)) return;
            // Throwing inside the update stops it before Write, so the file stays unchanged and
            // the mutex is still released.
            if (palette.Colours.Count >= MaxPaletteColours) throw new InvalidOperationException("This palette is full. Remove a colour first.");
            palette.Colours.Add(colour);
        });
    }

    public ColourPaletteSnapshot RemoveColour(string name, string colour)
    {
        name = ValidateName(name);
        colour = DocumentColourService.Normalize(colour);
        return Update(data =>
        {
            var palette = data.Palettes.FirstOrDefault(p => StringComparer.OrdinalIgnoreCase.Equals(p.Name, name));
            if (palette is null) return;
            palette.Colours.RemoveAll(c => c == colour);
            // An emptied palette is removed because ReadData rejects palettes with no colours.
            if (palette.Colours.Count == 0) data.Palettes.Remove(palette);
        });
    }

    public ColourPaletteSnapshot DeletePalette(string name)
    {
        name = ValidateName(name);
        // A missing name is a no-op, but the file is still rewritten.
        return Update(data => data.Palettes.RemoveAll(p => StringComparer.OrdinalIgnoreCase.Equals(p.Name, name)));
    }

    /// <summary>
    /// Returns the trimmed name. For example, "  Brand  " becomes "Brand", and a name of 49
    /// characters or one containing a control character throws.
    /// </summary>
    public static string ValidateName(string? name)
    {
        name = name?.Trim() ?? "";
        if (name.Length is < 1 or > MaxNameLength || name.Any(char.IsControl))
            throw new ArgumentException($"Use a palette name of 1–{MaxNameLength} characters.");
        return name;
    }

    /// <summary>
    /// Lookup ignores case, so an existing palette keeps its stored casing. A new palette counts
    /// against the limit of 16.
    /// </summary>
    private static PaletteData GetOrCreate(FileData data, string name)
    {
        var palette = data.Palettes.FirstOrDefault(p => StringComparer.OrdinalIgnoreCase.Equals(p.Name, name));
        if (palette is not null) return palette;
        if (data.Palettes.Count >= MaxNamedPalettes)
            throw new InvalidOperationException($"You can save up to {MaxNamedPalettes} named palettes. Delete one to make room.");
        palette = new PaletteData { Name = name };
        data.Palettes.Add(palette);
        return palette;
    }

    /// <summary>
    /// Reading and writing inside one lock prevents another window's change from being lost between
    /// the read and the write.
    /// </summary>
    private ColourPaletteSnapshot Update(Action<FileData> mutate)
        => UnderLock(() =>
        {
            var data = ReadData();
            mutate(data);
            Write(data);
            return Snapshot(data);
        });

    private ColourPaletteSnapshot Read() => Snapshot(ReadData());

    private FileData ReadData()
    {
        // A missing file behaves as an empty store with default values.
        if (!File.Exists(_path)) return new FileData();
        // The size is checked before the text is loaded into memory.
        if (new FileInfo(_path).Length > MaxFileBytes) throw new InvalidDataException("The saved colour palette file exceeds its size limit.");
        FileData? data;
        try { data = JsonSerializer.Deserialize<FileData>(File.ReadAllText(_path), Json) ?? throw new InvalidDataException("The saved colour palette file is empty."); }
        catch (JsonException ex) { throw new InvalidDataException("The saved colour palette file could not be read. It has been preserved.", ex); }
        // Counts are checked before deduplication, so a recent list over 24 is rejected even if
        // duplicates would shrink it.
        if (data.Version != 1 || data.RecentColours is null || data.Palettes is null || data.RecentColours.Count > MaxRecentColours || data.Palettes.Count > MaxNamedPalettes)
            throw new InvalidDataException("The saved colour palette file has an unsupported format. It has been preserved.");
        // Palette names are compared case-insensitively, so "Brand" and "brand" in one file make
        // it invalid.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            data.RecentColours = data.RecentColours.Select(DocumentColourService.Normalize).Distinct().ToList();
            foreach (var palette in data.Palettes)
            {
                if (palette is null || !names.Add(ValidateName(palette.Name)) || palette.Colours is null || palette.Colours.Count is < 1 or > MaxPaletteColours)
                    throw new InvalidDataException("The saved colour palette file contains an invalid palette.");
                palette.Name = palette.Name.Trim();
                palette.Colours = palette.Colours.Select(DocumentColourService.Normalize).Distinct().ToList();
            }
        }
        catch (ArgumentException ex) { throw new InvalidDataException("The saved colour palette file contains invalid values. It has been preserved.", ex); }
        return data;
    }

    private void Write(FileData data)
    {
        // The data is serialized and size-checked before anything touches the disk.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(data, Json);
        if (bytes.Length > MaxFileBytes) throw new InvalidDataException("The saved colour palette file exceeds its size limit.");
        var dir = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(dir);
        // The temporary file sits in the same folder as the target, and its random name together
        // with CreateNew avoids clashing with another writer.
        var temp = Path.Combine(dir, ".colour-palettes-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                // Flush(true) pushes the bytes to disk before the move replaces the real file.
                output.Flush(true);
            }
            File.Move(temp, _path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private T UnderLock<T>(Func<T> action)
    {
        using var mutex = new Mutex(false, _mutexName);
        var locked = false;
        try
        {
            // An abandoned mutex still grants ownership, so it is treated as acquired. A wait of
            // more than 3 seconds fails.
            try { locked = mutex.WaitOne(TimeSpan.FromSeconds(3)); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("Another window is saving colour palettes. Try again.");
            return action();
        }
        finally { if (locked) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Lists are copied into arrays, so callers never hold the stored lists.
    /// </summary>
    private static ColourPaletteSnapshot Snapshot(FileData data)
        => new(data.RecentColours.ToArray(), data.Palettes.Select(p => new NamedColourPalette(p.Name, p.Colours.ToArray())).ToArray());

    private static readonly JsonSerializerOptions Json = new() { MaxDepth = 8, WriteIndented = true };
    /// <summary>
    /// Version defaults to 1, which is the only version ReadData accepts.
    /// </summary>
    private sealed class FileData { public int Version { get; set; } = 1; public List<string> RecentColours { get; set; } = []; public List<PaletteData?> Palettes { get; set; } = []; }
    private sealed class PaletteData { public string Name { get; set; } = ""; public List<string> Colours { get; set; } = []; }
}
