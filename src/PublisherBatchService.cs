/*
 * Converts a batch of Publisher files one after another: each is imported with the chosen mode,
 * then written as a JalveLor document, a PDF or both into the output folder, never over an
 * existing file. Writing documents needs the editor licence; without it only PDFs are written.
 * A failing file is reported and the batch goes on; cancelling stops before the next file.
 */
using System.IO;

namespace CaldeVio;

public static class PublisherBatchService
{
    public static async Task<IReadOnlyList<PublisherBatchResult>> RunAsync(
        PublisherBatchRequest request,
        Func<bool> isEditor,
        Func<string, JalveLorDocument, Task> exportPdf,
        IProgress<PublisherBatchProgress> progress,
        CancellationToken cancellation)
    {
        Directory.CreateDirectory(request.OutputFolder);
        var results = new List<PublisherBatchResult>();
        for (int i = 0; i < request.SourceFiles.Count; i++)
        {
            string source = request.SourceFiles[i];
            if (cancellation.IsCancellationRequested)
            {
                results.Add(new(source, PublisherBatchStatus.Cancelled, [], 0, null));
                continue;
            }
            progress.Report(new PublisherBatchProgress(i, request.SourceFiles.Count, Path.GetFileName(source)));
            try
            {
                bool document = request.Output != PublisherBatchOutput.Pdf, pdf = request.Output != PublisherBatchOutput.Document;
                if (document && !isEditor())
                {
                    if (!pdf) throw new InvalidOperationException("Saving converted JalveLor documents needs an active licence; choose PDF output in Free viewer.");
                    document = false;
                }
                LegacyPubImportResult imported = await Task.Run(() => LegacyPubImportService.Import(source, request.Mode));
                var outputs = new List<string>();
                if (document)
                {
                    string path = FreePath(request.OutputFolder, source, ".jalvelor");
                    DocumentPersistence.SaveAtomic(path, imported.Document);
                    outputs.Add(path);
                }
                if (pdf)
                {
                    string path = FreePath(request.OutputFolder, source, ".pdf");
                    await exportPdf(path, imported.Document);
                    outputs.Add(path);
                }
                results.Add(new(source, PublisherBatchStatus.Completed, outputs, imported.Warnings.Count, null));
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                results.Add(new(source, PublisherBatchStatus.Cancelled, [], 0, null));
            }
            catch (Exception ex)
            {
                ErrorLogger.Log("Publisher batch file " + Path.GetFileName(source), ex);
                results.Add(new(source, PublisherBatchStatus.Failed, [], 0, ex.Message));
            }
        }
        progress.Report(new PublisherBatchProgress(request.SourceFiles.Count, request.SourceFiles.Count, ""));
        return results;
    }

    /// <summary>"Name.ext" in the folder, or "Name (2).ext" and so on when that file exists.</summary>
    private static string FreePath(string folder, string source, string extension)
    {
        string name = Path.GetFileNameWithoutExtension(source);
        string path = Path.Combine(folder, name + extension);
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} ({n}){extension}");
        return path;
    }
}
