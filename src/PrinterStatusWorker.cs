/*
 * Printer status, paper and printer-list reads run in a child process of the program itself, so a
 * driver or spooler that hangs can never freeze the editor. The parent starts this executable with
 * "--printer-status-worker" and the request as Base64 JSON, waits a bounded time and reads the
 * answer as JSON from the child's output; App.OnStartup hands such a start to TryRunWorker before
 * any window exists.
 */
using System.Diagnostics;
using System.IO;
using System.Printing;
using System.Text;
using System.Text.Json;

namespace CaldeVio;

internal static class PrinterStatusWorker
{
    private const string WorkerSwitch = "--printer-status-worker";
    private static readonly TimeSpan WorkerTimeout = TimeSpan.FromSeconds(20);

    /// <summary>True when this process was started as a worker; it has then answered its request.</summary>
    public static bool TryRunWorker(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length != 2 || args[0] != WorkerSwitch) return false;
        try
        {
            var request = JsonSerializer.Deserialize<PrinterProbeRequest>(Convert.FromBase64String(args[1]), JsonOptions.Default)
                ?? throw new InvalidDataException("Empty printer request.");
            object answer = request.Kind switch
            {
                "media" => ProbeMedia(request.Media ?? throw new InvalidDataException("Missing paper request.")),
                "printers" => ListPrinters(),
                _ => new PrinterTelemetrySnapshot(ReadStatus(request.PrinterName), PrinterQueueMonitor.Read(request.PrinterName)),
            };
            using var output = Console.OpenStandardOutput();
            JsonSerializer.Serialize(output, answer, answer.GetType(), JsonOptions.Default);
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Printer status worker", ex);
            exitCode = 1;
        }
        return true;
    }

    public static async Task<PrinterTelemetrySnapshot> ReadAsync(string printerName, CancellationToken cancellation) =>
        await RunAsync<PrinterTelemetrySnapshot>(new PrinterProbeRequest(printerName), cancellation)
        ?? new PrinterTelemetrySnapshot(
            new LivePrinterStatus(LivePrinterState.StatusUnavailable, "Status unavailable", "#5F6368", "#9AA0A6", "The printer status check did not answer."),
            PrinterQueueSnapshot.Unavailable(printerName, "The printer status check did not answer."));

    public static async Task<PrinterMediaResult> ReadMediaAsync(PrinterMediaRequest request, CancellationToken cancellation) =>
        await RunAsync<PrinterMediaResult>(new PrinterProbeRequest(request.PrinterName, "media", request), cancellation)
        ?? new PrinterMediaResult(false, null, null, "The printer paper check did not answer.");

    public static async Task<PrinterListResult> ReadPrintersAsync(CancellationToken cancellation) =>
        await RunAsync<PrinterListResult>(new PrinterProbeRequest("", "printers"), cancellation)
        ?? new PrinterListResult([], "", "The printer list check did not answer.");

    /// <summary>Null when the child fails, times out or answers nothing readable.</summary>
    private static async Task<T?> RunAsync<T>(PrinterProbeRequest request, CancellationToken cancellation) where T : class
    {
        string payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions.Default));
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The program path is unknown."))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add(WorkerSwitch);
        start.ArgumentList.Add(payload);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The printer check could not start.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(WorkerTimeout);
        try
        {
            string output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            return process.ExitCode == 0 && output.Length > 0 ? JsonSerializer.Deserialize<T>(output, JsonOptions.Default) : null;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            ErrorLogger.LogMessage("Printer status worker", $"No answer within {WorkerTimeout.TotalSeconds:0} s for a {request.Kind} request.");
            return null;
        }
        catch (JsonException ex)
        {
            ErrorLogger.Log("Printer status worker answer", ex);
            return null;
        }
        finally
        {
            if (!process.HasExited) process.Kill(true);
        }
    }

    private static LivePrinterStatus ReadStatus(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return new(LivePrinterState.NoPrinter, "No printer selected", "#B3261E", "#D93025", "Choose a printer.");
        try
        {
            using var server = new LocalPrintServer();
            using PrintQueue? queue = FindQueue(server, printerName);
            if (queue is null)
                return new(LivePrinterState.NoPrinter, "Printer not found", "#B3261E", "#D93025", $"Windows has no printer named {printerName}.");
            queue.Refresh();
            if (MainWindow.IsVirtualPrinterIdentity(queue.Name) ||
                MainWindow.IsVirtualPrinterIdentity(queue.QueuePort?.Name))
                return new(LivePrinterState.FileOutput, "Saves to a file", "#5F6368", "#9AA0A6", "This printer writes a file instead of paper.");
            if (queue.IsOffline || queue.IsNotAvailable || queue.IsInError || queue.IsPaperJammed || queue.IsOutOfPaper || queue.IsDoorOpened || queue.NeedUserIntervention)
                return new(LivePrinterState.Error, "Printer needs attention", "#B3261E", "#D93025", $"Windows reports: {queue.QueueStatus}.");
            if (queue.IsPrinting || queue.IsProcessing || queue.IsBusy)
                return new(LivePrinterState.Printing, "Printing", "#174EA6", "#1A73E8", $"{queue.NumberOfJobs} job(s) in the queue.");
            if (queue.NumberOfJobs > 0)
                return new(LivePrinterState.Spooling, "Jobs waiting", "#8A5300", "#F29900", $"{queue.NumberOfJobs} job(s) in the queue.");
            return new(LivePrinterState.Ready, "Ready", "#137333", "#1E8E3E", "Windows reports the printer ready.");
        }
        catch (Exception ex) when (ex is PrintQueueException or PrintSystemException or InvalidOperationException)
        {
            return new(LivePrinterState.StatusUnavailable, "Status unavailable", "#5F6368", "#9AA0A6", ex.Message);
        }
    }

    private static PrinterMediaResult ProbeMedia(PrinterMediaRequest request)
    {
        try
        {
            using var server = new LocalPrintServer();
            using PrintQueue queue = FindQueue(server, request.PrinterName) ?? throw new InvalidOperationException("Windows could not find the selected printer queue.");
            PrintTicket ticket = (string.IsNullOrWhiteSpace(request.PrintTicketBase64) ? null : new PrintTicket(new MemoryStream(Convert.FromBase64String(request.PrintTicketBase64))))
                ?? queue.UserPrintTicket ?? queue.DefaultPrintTicket
                ?? throw new InvalidOperationException("The printer did not provide a usable settings ticket.");
            DirectPrintService.MediaProbe selected = DirectPrintService.ProbeMedia(queue, ticket);
            DirectPrintService.PrintPlan plan = DirectPrintService.PlanFor(queue, ticket, request.WidthMm, request.HeightMm, request.Mode);
            return new PrinterMediaResult(true, plan, selected, "");
        }
        catch (Exception ex) when (ex is InvalidOperationException or PrintQueueException or PrintSystemException or FormatException)
        {
            return new PrinterMediaResult(false, null, null, ex.Message);
        }
    }

    private static PrinterListResult ListPrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            var names = new List<string>();
            foreach (PrintQueue queue in server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]))
                using (queue) names.Add(queue.FullName);
            string defaultName = "";
            try { using PrintQueue standard = LocalPrintServer.GetDefaultPrintQueue(); defaultName = standard.FullName; }
            catch (PrintQueueException) { }
            return new PrinterListResult(names, defaultName, null!);
        }
        catch (Exception ex) when (ex is PrintQueueException or PrintSystemException)
        {
            return new PrinterListResult([], "", ex.Message);
        }
    }

    private static PrintQueue? FindQueue(LocalPrintServer server, string printerName)
    {
        PrintQueue? found = null;
        foreach (PrintQueue candidate in server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]))
        {
            if (found is null && (string.Equals(candidate.FullName, printerName, StringComparison.OrdinalIgnoreCase) || string.Equals(candidate.Name, printerName, StringComparison.OrdinalIgnoreCase)))
                found = candidate;
            else candidate.Dispose();
        }
        return found;
    }
}
