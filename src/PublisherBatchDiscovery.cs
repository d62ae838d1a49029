/*
 * What a batch conversion of Publisher files works on: the request chosen in the batch options,
 * the progress and result of each file, and the discovery of the .pub files among the chosen files
 * and folders. Anything that is not a readable .pub file is left out with a warning.
 */
using System.IO;

namespace CaldeVio;

/// <summary>What each converted file is written as.</summary>
public enum PublisherBatchOutput { Document, Pdf, DocumentAndPdf }

public enum PublisherBatchStatus { Completed, Failed, Cancelled }

public sealed record PublisherBatchRequest(
    IReadOnlyList<string> SourceFiles,
    PublisherBatchOutput Output,
    string OutputFolder,
    LegacyPubImportMode Mode);

public sealed record PublisherBatchProgress(int Completed, int Total, string CurrentFile);

public sealed record PublisherBatchResult(string SourcePath, PublisherBatchStatus Status, IReadOnlyList<string> Outputs, int WarningCount, string? Error);

public static class PublisherBatchDiscovery
{
    public const int MaxFiles = 100_000;

    public static PublisherBatchDiscoveryResult Discover(
        IReadOnlyList<string> files,
        IReadOnlyList<string> folders,
        bool includeSubfolders,
        CancellationToken cancellation)
    {
        var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        foreach (string file in files)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!IsPub(file)) warnings.Add($"{Path.GetFileName(file)} was skipped: it is not a Publisher (.pub) file.");
            else if (!File.Exists(file)) warnings.Add($"{Path.GetFileName(file)} was skipped: the file no longer exists.");
            else found.Add(Path.GetFullPath(file));
        }
        foreach (string folder in folders)
        {
            if (!Directory.Exists(folder))
            {
                warnings.Add($"The folder {folder} could not be found.");
                continue;
            }
            var options = new EnumerationOptions { RecurseSubdirectories = includeSubfolders, IgnoreInaccessible = true, ReturnSpecialDirectories = false };
            foreach (string file in Directory.EnumerateFiles(Path.GetFullPath(folder), "*", options))
            {
                cancellation.ThrowIfCancellationRequested();
                if (!IsPub(file)) continue;
                found.Add(file);
                if (found.Count > MaxFiles)
                    throw new InvalidDataException($"The selected folders contain more than {MaxFiles:N0} .pub files. Convert them in smaller batches.");
            }
        }
        return new PublisherBatchDiscoveryResult(found.ToList(), warnings);
    }

    private static bool IsPub(string path) => Path.GetExtension(path).Equals(".pub", StringComparison.OrdinalIgnoreCase);
}
