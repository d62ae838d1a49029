/*
 * Takes a one-off snapshot of a Windows print queue. Read finds the named queue among the local
 * and connected queues on the local print server, refreshes it, and copies each job's facts into
 * immutable records sorted by queue position. A blank name, an unknown printer or an exception
 * thrown during the read becomes a snapshot with Success false and an error message, so callers do
 * not get an exception. Each job property is read through a helper that turns a failure into zero,
 * empty text or a fallback name.
 */
using System;
using System.Collections.Generic;
using System.Printing;

namespace CaldeVio;

/// <summary>Immutable facts for one queued job reported by Windows.</summary>
public sealed record PrinterQueueJobSnapshot(
    int JobId,
    string JobName,
    string StatusText,
    int Position,
    int NumberOfPages,
    int NumberOfPagesPrinted,
    string Submitter)
{
    /// <summary>
    /// Builds a line such as "Position 3 · 5/5 pages · Job #12". A zero position or page count
    /// leaves that part out, and a blank submitter is skipped. Pages printed is clamped to the page
    /// count, so 7 printed of 5 shows 5/5.
    /// </summary>
    public string DetailText
    {
        get
        {
            var parts = new List<string>();
            if (Position > 0) parts.Add($"Position {Position}");
            if (NumberOfPages > 0)
            {
                int done = Math.Clamp(NumberOfPagesPrinted, 0, NumberOfPages);
                parts.Add($"{done}/{NumberOfPages} page{(NumberOfPages == 1 ? "" : "s")}");
            }
            if (!string.IsNullOrWhiteSpace(Submitter)) parts.Add(Submitter);
            parts.Add($"Job #{JobId}");
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>Immutable snapshot of one Windows print queue. No UI lives in this layer.</summary>
public sealed record PrinterQueueSnapshot(
    bool Success,
    string PrinterFullName,
    int TotalJobs,
    IReadOnlyList<PrinterQueueJobSnapshot> Jobs,
    string? Error)
{
    /// <summary>
    /// Holds no jobs and a TotalJobs of 0, so callers can read the list without a null check.
    /// </summary>
    public static PrinterQueueSnapshot Unavailable(string printerFullName, string error) =>
        new(false, printerFullName, 0, Array.Empty<PrinterQueueJobSnapshot>(), error);
}

/// <summary>
/// Reads Windows' queue through PrintSystemJobInfo. Any access failure is reported
/// as an unavailable snapshot.
/// </summary>
public static class PrinterQueueMonitor
{
    public static PrinterQueueSnapshot Read(string printerFullName)
    {
        if (string.IsNullOrWhiteSpace(printerFullName))
            return PrinterQueueSnapshot.Unavailable("", "No printer is selected.");

        try
        {
            using var server = new LocalPrintServer();
            PrintQueue? found = null;
            foreach (PrintQueue candidate in server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections,
            }))
            {
                // Keeps the first queue that matches by full or short name, ignoring case, and
                // disposes every other queue as it is enumerated.
                if (found is null &&
                    (string.Equals(candidate.FullName, printerFullName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(candidate.Name, printerFullName, StringComparison.OrdinalIgnoreCase)))
                {
                    found = candidate;
                }
                else
                {
                    candidate.Dispose();
                }
            }

            if (found is null)
            {
                return PrinterQueueSnapshot.Unavailable(
                    printerFullName,
                    "Windows could not find the selected printer queue.");
            }

            // Disposes the matched queue when Read returns, because the loop above only disposed
            // the queues it did not keep.
            using var queue = found;
            queue.Refresh();

            int totalJobs;
            // If the job count cannot be read, it counts as 0, and the number of jobs read is used
            // instead.
            try { totalJobs = Math.Max(0, queue.NumberOfJobs); }
            catch { totalJobs = 0; }

            var jobs = new List<PrinterQueueJobSnapshot>();
            foreach (PrintSystemJobInfo job in queue.GetPrintJobInfoCollection())
            {
                try
                {
                    // Uses continue rather than break, so jobs past the 1000 cap are still visited
                    // and disposed in the finally block.
                    if (jobs.Count >= 1000) continue;
                    job.Refresh();
                    PrintJobStatus status = job.JobStatus;
                    jobs.Add(new PrinterQueueJobSnapshot(
                        job.JobIdentifier,
                        SafeJobName(job),
                        DescribeStatus(status),
                        SafeInt(() => job.PositionInPrintQueue),
                        SafeInt(() => job.NumberOfPages),
                        SafeInt(() => job.NumberOfPagesPrinted),
                        SafeString(() => job.Submitter)));
                }
                catch { /* one job can disappear while the list is being read */ }
                finally
                {
                    try { job.Dispose(); } catch { }
                }
            }

            // Jobs with an unknown position (0) go last. Ties are ordered by job id, so positions
            // 2, 0, 1 sort to 1, 2, 0.
            jobs.Sort((a, b) =>
            {
                int left = a.Position <= 0 ? int.MaxValue : a.Position;
                int right = b.Position <= 0 ? int.MaxValue : b.Position;
                int compare = left.CompareTo(right);
                return compare != 0 ? compare : a.JobId.CompareTo(b.JobId);
            });

            // TotalJobs can be larger than Jobs.Count when the queue reports more jobs than were
            // read, for example past the cap.
            return new PrinterQueueSnapshot(true, queue.FullName, Math.Max(totalJobs, jobs.Count), jobs, null);
        }
        catch (Exception ex)
        {
            return PrinterQueueSnapshot.Unavailable(printerFullName, ex.Message);
        }
    }

    /// <summary>
    /// Tries JobName first, then Name, trimming each. It uses "Untitled print job" when both are
    /// blank or cannot be read.
    /// </summary>
    private static string SafeJobName(PrintSystemJobInfo job)
    {
        try
        {
            string name = job.JobName;
            if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
        }
        catch { }

        try
        {
            string name = job.Name;
            if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
        }
        catch { }

        return "Untitled print job";
    }

    /// <summary>
    /// Negative values and failed reads both become 0, which DetailText and the sort treat as
    /// unknown.
    /// </summary>
    private static int SafeInt(Func<int> getter)
    {
        try { return Math.Max(0, getter()); }
        catch { return 0; }
    }

    private static string SafeString(Func<string?> getter)
    {
        try { return getter()?.Trim() ?? ""; }
        catch { return ""; }
    }

    private static bool Has(PrintJobStatus value, PrintJobStatus flag) => (value & flag) == flag;

    /// <summary>
    /// Checks run in priority order and the first match wins. A status carrying both Printing and
    /// Error reads "Error", and a status with none of the listed flags reads "Waiting".
    /// </summary>
    private static string DescribeStatus(PrintJobStatus status)
    {
        if (Has(status, PrintJobStatus.UserIntervention)) return "Needs attention";
        if (Has(status, PrintJobStatus.Error)) return "Error";
        if (Has(status, PrintJobStatus.Offline)) return "Printer offline";
        if (Has(status, PrintJobStatus.PaperOut)) return "Out of paper";
        if (Has(status, PrintJobStatus.Blocked)) return "Blocked";
        if (Has(status, PrintJobStatus.Paused)) return "Paused";
        if (Has(status, PrintJobStatus.Deleting)) return "Deleting";
        if (Has(status, PrintJobStatus.Printing)) return "Printing";
        if (Has(status, PrintJobStatus.Spooling)) return "Spooling";
        if (Has(status, PrintJobStatus.Restarted)) return "Restarted";
        if (Has(status, PrintJobStatus.Retained)) return "Retained";
        if (Has(status, PrintJobStatus.Completed) || Has(status, PrintJobStatus.Printed)) return "Completed";
        return "Waiting";
    }
}
