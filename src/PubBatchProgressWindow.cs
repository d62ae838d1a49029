/*
 * A progress dialog for a batch conversion. The caller creates it with the file count and output
 * folder, calls Report as files finish, and then calls ShowCompleted, ShowCancelled or ShowError
 * to switch it to its finished state. The Stop button and any attempt to close the window both go
 * through RequestCancel. RequestCancel only cancels the public Cancellation token, so the
 * conversion loop itself must check that token to stop. The _finished flag, set by each Show
 * method, blocks later progress reports, further cancel requests and the close veto.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CaldeVio;

public sealed partial class PublisherBatchWindow : Window
{
    private readonly TextBlock _heading;
    private readonly TextBlock _status;
    private readonly TextBlock _destination;
    private readonly ProgressBar _progress;
    private readonly Button _cancel;
    private readonly Button _openFile;
    private readonly Button _openFolder;
    private readonly Button _close;
    private bool _finished;
    private bool _allowClose;
    private string? _firstOutputPath;
    private string? _outputFolder;

    /// <summary>
    /// Cancelled only through RequestCancel. The window never stops any work itself; it only
    /// signals through this token.
    /// </summary>
    public CancellationTokenSource Cancellation { get; } = new CancellationTokenSource();
    /// <summary>
    /// The window opens nothing itself. These handlers receive the stored output path or folder,
    /// and only when that value is not blank.
    /// </summary>
    public event Action<string>? OpenFileRequested;
    public event Action<string>? OpenFolderRequested;

    public PublisherBatchWindow(int total, string outputFolder)
    {
        Title = "Convert Publisher Files";
        Width = 620;
        MinWidth = 540;
        MinHeight = 285;
        SizeToContent = SizeToContent.Height;
        // MaxHeight is at least 360, or 80% of the work area when that is larger. A 1040-high work
        // area gives 832; a 400-high one still gives 360.
        double preferredMaximumHeight = 360;
        Rect workArea = SystemParameters.WorkArea;
        MaxHeight = Math.Max(preferredMaximumHeight, workArea.Height * 0.8);
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brushes.White;

        _heading = new TextBlock
        {
            Text = "Converting Publisher files",
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x23, 0x27, 0x2F))
        };
        // For example, a total of 1 reads "Preparing 1 file…", and 1200 reads "Preparing 1,200
        // files…" in an English culture.
        _status = new TextBlock
        {
            Text = $"Preparing {total:N0} file{(total == 1 ? "" : "s")}…",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 13
        };
        _destination = new TextBlock
        {
            Text = "Saving to: " + outputFolder,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Floored at 1 so that a zero-file batch still has a non-empty range.
        _progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = Math.Max(1, total),
            Height = 20,
            Margin = new Thickness(0, 16, 0, 12)
        };

        _cancel = new Button { Content = "Stop after this file", MinWidth = 145, Height = 34 };
        // Clicking Stop takes the same path as closing the window: the current file is allowed to
        // finish.
        _cancel.Click += (_, _) => RequestCancel();
        // The open buttons and the Close button start collapsed; ShowFinishedButtons decides which
        // of them to reveal.
        _openFile = new Button { Content = "Open converted file", MinWidth = 150, Height = 34, Visibility = Visibility.Collapsed };
        _openFile.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_firstOutputPath))
                OpenFileRequested?.Invoke(_firstOutputPath);
        };
        _openFolder = new Button { Content = "Open folder", MinWidth = 105, Height = 34, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        _openFolder.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_outputFolder))
                OpenFolderRequested?.Invoke(_outputFolder);
        };
        _close = new Button { Content = "Close", MinWidth = 90, Height = 34, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        _close.Click += (_, _) =>
        {
            // Set before Close so that OnClosing lets this close go through instead of vetoing it.
            _allowClose = true;
            Close();
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        buttonRow.Children.Add(_cancel);
        buttonRow.Children.Add(_openFile);
        buttonRow.Children.Add(_openFolder);
        buttonRow.Children.Add(_close);

        var root = new StackPanel();
        root.Children.Add(_heading);
        root.Children.Add(_status);
        root.Children.Add(_destination);
        root.Children.Add(_progress);
        root.Children.Add(buttonRow);
        Content = new Border { Padding = new Thickness(24, 22, 24, 22), Child = root };
        // Hooked so that closing the window during a run becomes a stop request rather than a
        // close.
        Closing += OnClosing;
    }

    /// <summary>
    /// Ignored once finished, so a late report cannot overwrite the final summary. The maximum is
    /// refreshed from each report and the value is clamped to it. With 3 of 10 done, the status
    /// shows "3 of 10 complete" and the current file; at 10 of 10 it shows "Finishing 10 files…".
    /// </summary>
    public void Report(LegacyPubBatchProgress progress)
    {
        if (_finished)
            return;
        _progress.Maximum = Math.Max(1, progress.Total);
        _progress.Value = Math.Clamp(progress.Completed, 0, Math.Max(1, progress.Total));
        _status.Text = progress.Completed < progress.Total
            ? $"{progress.Completed:N0} of {progress.Total:N0} complete\n{progress.CurrentFile}"
            : $"Finishing {progress.Total:N0} file{(progress.Total == 1 ? "" : "s")}…";
    }

    public void ShowCompleted(int converted, int failed, int warnings, string outputFolder, string firstOutputPath, string? firstProblem = null)
    {
        _finished = true;
        _outputFolder = outputFolder;
        _firstOutputPath = firstOutputPath;
        // Forced to full even if the last report fell short.
        _progress.Value = _progress.Maximum;
        _heading.Text = failed == 0 ? "Conversion complete" : "Conversion finished with some problems";
        // With 5 converted, no failures and 2 warnings: "5 Publisher files converted successfully.
        // 2 conversion warnings recorded." With failures: "5 converted · 1 failed · 0 warnings."
        // followed by a blank line and the simplified first problem.
        _status.Text = failed == 0
            ? $"{converted:N0} Publisher file{(converted == 1 ? "" : "s")} converted successfully." + (warnings <= 0 ? "" : $"  {warnings:N0} conversion warning{(warnings == 1 ? "" : "s")} recorded.")
            : $"{converted:N0} converted · {failed:N0} failed · {warnings:N0} warning{(warnings == 1 ? "" : "s")}." + (string.IsNullOrWhiteSpace(firstProblem) ? "" : "\n\n" + SimplifyProblem(firstProblem));
        _destination.Text = "Saved to: " + outputFolder;
        ShowFinishedButtons(firstOutputPath);
    }

    /// <summary>
    /// The progress bar keeps its last reported value here.
    /// </summary>
    public void ShowCancelled(string outputFolder, string firstOutputPath)
    {
        _finished = true;
        _outputFolder = outputFolder;
        _firstOutputPath = firstOutputPath;
        _heading.Text = "Conversion stopped";
        _status.Text = "Files that finished before you stopped the conversion were kept.";
        _destination.Text = "Saved to: " + outputFolder;
        ShowFinishedButtons(firstOutputPath);
    }

    public void ShowError(string message, string outputFolder, string firstOutputPath)
    {
        _finished = true;
        _outputFolder = outputFolder;
        _firstOutputPath = firstOutputPath;
        _heading.Text = "Conversion could not finish";
        // Shown verbatim; unlike firstProblem, this message does not pass through SimplifyProblem.
        _status.Text = message;
        _destination.Text = "Any completed files were kept in: " + outputFolder;
        ShowFinishedButtons(firstOutputPath);
    }

    /// <summary>
    /// Text that mentions a locked or in-use file is replaced by fixed advice. Any other text is
    /// cut to 320 characters plus an ellipsis, so a 500-character message becomes 321 characters.
    /// </summary>
    private static string SimplifyProblem(string problem)
    {
        if (problem.Contains("locked", StringComparison.OrdinalIgnoreCase) ||
            problem.Contains("being used by another program", StringComparison.OrdinalIgnoreCase))
            return "One of the Publisher files is open in another program. Close that file in Microsoft Publisher, then try again.";
        return problem.Length <= 320 ? problem : problem.Substring(0, 320) + "…";
    }

    private void ShowFinishedButtons(string? firstOutputPath)
    {
        _cancel.Visibility = Visibility.Collapsed;
        // Each button appears only if its path exists on disk at this moment. The file check uses
        // the parameter, while the folder check uses the stored field.
        _openFile.Visibility = !string.IsNullOrWhiteSpace(firstOutputPath) && System.IO.File.Exists(firstOutputPath)
            ? Visibility.Visible
            : Visibility.Collapsed;
        _openFolder.Visibility = !string.IsNullOrWhiteSpace(_outputFolder) && System.IO.Directory.Exists(_outputFolder)
            ? Visibility.Visible
            : Visibility.Collapsed;
        _close.Visibility = Visibility.Visible;
        // Re-applied so the height fits the changed text and buttons. Activate and Focus then
        // bring the dialog forward with Close ready.
        SizeToContent = SizeToContent.Height;
        Activate();
        _close.Focus();
    }

    private void RequestCancel()
    {
        // Does nothing after finishing or on a repeat request, so extra clicks or close attempts
        // change nothing.
        if (_finished || Cancellation.IsCancellationRequested)
            return;
        Cancellation.Cancel();
        _cancel.IsEnabled = false;
        _cancel.Content = "Stopping…";
        _status.Text = "Stopping after the current Publisher file finishes…";
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Before a run finishes, a close attempt requests the stop and is vetoed. The window
        // closes only through the Close button or once a Show method has marked it finished.
        if (_allowClose || _finished)
            return;
        RequestCancel();
        e.Cancel = true;
    }
}
