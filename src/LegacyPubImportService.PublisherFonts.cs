/*
 * The rest of the Publisher-assisted path and of the font handling: whether Publisher can be used
 * at all, the isolated font scan (run like the import, in a child copy of the program on a staged
 * copy of the source), the column count of a text frame, and after an import the warnings for
 * rich-text run fonts that are not installed.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace CaldeVio;

public static partial class LegacyPubImportService
{
    private static partial class PublisherComImporter
    {
        /// <summary>Set when a Publisher worker had to be stopped; Publisher is then not used again this session.</summary>
        private static bool _disabledAfterTimeout;

        /// <summary>Publisher is a host program that is not part of JalveLor: it is used only when Windows has it registered.</summary>
        public static bool IsAvailable => !_disabledAfterTimeout && Type.GetTypeFromProgID("Publisher.Application", false) is not null;

        public static PublisherFontScanPayload ScanFontsInCurrentSta(string path) => ScanFontsSta(path);

        /// <summary>Runs the font scan in a bounded child process and reads back its fonts.json.</summary>
        public static PublisherFontScanPayload ScanFonts(string path)
        {
            string staging = Path.Combine(Path.GetTempPath(), "JalveLor-PUB-FontScan-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            string manifestPath = Path.Combine(staging, "fonts.json");
            try
            {
                string sourceCopy = StagePublisherSourceSnapshot(path, staging);
                string executable = Environment.ProcessPath is { } processPath && File.Exists(processPath)
                    ? processPath
                    : throw new InvalidOperationException("JalveLor could not locate its executable to start the isolated Publisher font scan.");
                ProcessStartInfo startInfo = new() { FileName = executable, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory };
                if (string.Equals(Path.GetFileNameWithoutExtension(executable), "dotnet", StringComparison.OrdinalIgnoreCase))
                    startInfo.ArgumentList.Add(Path.GetFullPath(Environment.GetCommandLineArgs().FirstOrDefault(arg => arg.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && File.Exists(arg))
                        ?? throw new InvalidOperationException("JalveLor could not locate its entry assembly for the Publisher font scan.")));
                startInfo.ArgumentList.Add("--jalvelor-pub-font-scan");
                startInfo.ArgumentList.Add(sourceCopy);
                startInfo.ArgumentList.Add(manifestPath);

                using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("JalveLor could not start the isolated Publisher font scan.");
                if (!process.WaitForExit((int)ImportTimeout.TotalMilliseconds))
                {
                    _disabledAfterTimeout = true;
                    try { process.Kill(entireProcessTree: true); } catch { }
                    throw new TimeoutException($"Publisher did not finish the font scan within {ImportTimeout.TotalMinutes:0} minutes; Publisher-assisted import has been disabled for this session.");
                }
                PublisherFontScanPayload? payload = File.Exists(manifestPath)
                    ? JsonSerializer.Deserialize<PublisherFontScanPayload>(File.ReadAllText(manifestPath), JsonOptions.Default)
                    : null;
                if (process.ExitCode != 0 || payload is null || !payload.Success)
                    throw new InvalidOperationException("Publisher font scan failed: " + (string.IsNullOrWhiteSpace(payload?.Error) ? $"the worker exited with code {process.ExitCode}." : payload.Error));
                payload.FontCharacterCounts = new(payload.FontCharacterCounts, StringComparer.OrdinalIgnoreCase);
                return payload;
            }
            finally
            {
                try { Directory.Delete(staging, recursive: true); } catch { }
            }
        }

        /// <summary>Copies the source into the staging folder, so the worker never opens the user's own file.</summary>
        private static string StagePublisherSourceSnapshot(string path, string staging)
        {
            var source = new FileInfo(Path.GetFullPath(path));
            if (!source.Exists || !IsPubPath(source.FullName)) throw new FileNotFoundException("The .pub file could not be found.", path);
            if (source.Length <= 0 || source.Length > MaxPubBytes) throw new InvalidDataException("The Publisher source file is empty or exceeds JalveLor's safe import limit.");
            string copy = Path.Combine(staging, "source.pub");
            File.Copy(source.FullName, copy, overwrite: false);
            return copy;
        }

        private static int ReadPublisherColumnCount(dynamic frame) => Math.Max(1, ReadInt(() => frame.Columns, 1));
    }

    /// <summary>The first of the names that is installed, in the installed spelling; null when none is.</summary>
    private static string? PickInstalledFont(Dictionary<string, string> installed, params string[] names)
    {
        foreach (string name in names)
            if (installed.TryGetValue(name, out string? found)) return found;
        return null;
    }

    /// <summary>Font pairs compare without regard to case.</summary>
    private sealed class FontPairComparer : IEqualityComparer<(string From, string To)>
    {
        public bool Equals((string From, string To) x, (string From, string To) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.From, y.From) && StringComparer.OrdinalIgnoreCase.Equals(x.To, y.To);

        public int GetHashCode((string From, string To) pair) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(pair.From), StringComparer.OrdinalIgnoreCase.GetHashCode(pair.To));
    }

    /// <summary>
    /// Warns once for each missing font that rich-text runs still name (no saved mapping replaced
    /// it), at most 100, and when the font inventory was cut short.
    /// </summary>
    private static void AppendNativeFontWarnings(LegacyPubImportResult result)
    {
        var unmapped = result.MissingFontNames
            .Where(name => !result.FontSubstitutions.ContainsKey(name))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (string name in unmapped.Take(100))
            result.Warnings.Add($"Font '{name}' used in rich text is not installed on this PC. Windows will draw it with a fallback font until it is installed or mapped to an installed font.");
        if (unmapped.Count > 100)
            result.Warnings.Add($"{unmapped.Count - 100:N0} further missing rich-text fonts were omitted from this import summary.");
        if (result.FontInventoryTruncated)
            result.Warnings.Add("This publication names more fonts than JalveLor lists; some font substitutions are not shown.");
    }
}
