/*
 * Starts the editor process and keeps its set of document windows. Worker command lines exit
 * before any window exists. Otherwise a single-instance coordinator either makes this process the
 * owner of all document windows or forwards the requested files (or a new-window request) to the
 * running owner and exits. The owner checks the licence locally, starts the handoff server, opens
 * its first windows, then may start a delayed background licence refresh. OpenDocumentWindow is
 * the only place windows are created and tracked, and its list, set and last-active field are
 * shared with the Closed handlers and forwarded requests on the dispatcher thread.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CaldeVio;

/// <summary>
/// Record equality compares all four values, so two entries for the same path differ when their
/// time or size differs.
/// </summary>
public sealed record VersionHistoryEntry(string Path, DateTime SavedUtc, long SizeBytes, string DisplayName);

/// <summary>Small, explicit WPF start section with the runtime's built-in launch span.</summary>
public partial class App
{
    /// <summary>
    /// Shared by the delay, the network refresh and the final dispatcher call of the background
    /// refresh; cancelled and disposed in OnExit.
    /// </summary>
    private readonly CancellationTokenSource _licenseRefreshCancellation = new();
    /// <summary>
    /// Windows in opening order; each is removed by its own Closed handler, and an empty list
    /// decides whether startup failures end the process.
    /// </summary>
    private readonly List<MainWindow> _documentWindows = new();
    /// <summary>
    /// Full paths whose window is being built; case-insensitive, so "C:\A.jalvelor" and
    /// "c:\a.JALVELOR" count as one request.
    /// </summary>
    private readonly HashSet<string> _openingPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MessageBox pumps messages while open, so a second commit fault can arrive during the first
    /// box; this flag suppresses the second box.
    /// </summary>
    private bool _showingTextCommitError;
    private SingleInstanceCoordinator? _singleInstance;
    /// <summary>
    /// Updated on Activated; target for forwarded activation requests and owner of later message
    /// boxes.
    /// </summary>
    private MainWindow? _lastActiveWindow;

    public App()
    {
        // Hooked in the constructor so faults raised during OnStartup are logged too.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) ErrorLogger.Log("AppDomain", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            ErrorLogger.Log("Unobserved task", e.Exception);
            e.SetObserved();
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Worker modes are checked before the single-instance step, so worker children never claim
        // primary ownership or forward paths.
        if (PrinterStatusWorker.TryRunWorker(e.Args, out int workerExitCode))
        {
            // Worker child processes must not become WPF apps.
            Shutdown(workerExitCode);
            return;
        }
        if (LegacyPubImportService.TryRunPublisherWorker(e.Args, out int publisherExitCode))
        {
            Shutdown(publisherExitCode);
            return;
        }
        // Take(32) runs before GetFullPath and Distinct, so duplicate spellings count toward the
        // 32 and are then collapsed to one full path.
        string[] requestedPaths = e.Args
            .Where(arg => !string.IsNullOrWhiteSpace(arg) && File.Exists(arg) && IsStartupDocument(arg))
            .Take(32)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        _singleInstance = new SingleInstanceCoordinator();
        if (!_singleInstance.IsPrimaryInstance)
        {
            // No files means a plain new-window request; All stops at the first failed forward,
            // leaving later paths unsent, and this process exits with 0 either way.
            bool forwarded = requestedPaths.Length == 0
                ? SingleInstanceCoordinator.TryForwardNewWindow()
                : requestedPaths.All(SingleInstanceCoordinator.TryForwardDocument);
            if (!forwarded)
                ErrorLogger.Log(
                    "Document-window handoff",
                    new InvalidOperationException("The existing JalveLor process could not receive the window request."));
            Shutdown(0);
            return;
        }

        base.OnStartup(e);
        // Explicit shutdown until the first windows exist, so the window count cannot drop to zero
        // mid-startup and end the process; switched to OnLastWindowClose once windows are open.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        bool refreshLicenceAfterPaint = false;
        try
        {
            // Local check only; RefreshDue decides whether the network refresh runs later, and any
            // failure leaves editing disabled while startup continues.
            LicenseLocalStartupResult licenceStartup = LicenseService.CheckLocalStartup();
            StudioEntitlement.Initialize(licenceStartup.Allowed);
            refreshLicenceAfterPaint = licenceStartup.Allowed && licenceStartup.RefreshDue;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Local licence startup", ex);
            StudioEntitlement.Initialize(false);
        }

        // Start before document materialisation so blocked first-run network
        // discovery/download never prevents this process from becoming reachable.
        _singleInstance.StartServer(
            path => Dispatcher.BeginInvoke(
                new Action(() => OpenDocumentWindow(path)),
                DispatcherPriority.Normal),
            () => Dispatcher.BeginInvoke(
                new Action(ActivateLastDocumentWindow),
                DispatcherPriority.Normal),
            () => Dispatcher.BeginInvoke(
                new Action(() => OpenDocumentWindow(null)),
                DispatcherPriority.Normal));

        // Requests queued by the server callbacks run only when the dispatcher pumps, after this
        // block; OpenDocumentWindow's VerifyAccess depends on that marshalling.
        try
        {
            if (requestedPaths.Length == 0)
            {
                // Empty and recovery windows materialise synchronously so a
                // subsequent document-open request sees the final window set.
                OpenDocumentWindow(null, allowRecovery: true);
            }
            else
            {
                // A path that fails is reported and skipped by OpenDocumentWindow once another
                // window exists; a failure with no windows rethrows into the catch below.
                foreach (string path in requestedPaths)
                    OpenDocumentWindow(path);
            }

            ShutdownMode = ShutdownMode.OnLastWindowClose;
            // The call returns at its first await; the method catches its own exceptions.
            if (refreshLicenceAfterPaint)
                RefreshLicenceAfterStartupAsync();
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Document-window startup", ex);
            MessageBox.Show(
                "JalveLor could not open its document window. Your source files were not changed.\n\n" + ex.Message,
                "JalveLor Studio",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Exit code 2 only when no window opened; otherwise the windows that did open stay.
            if (_documentWindows.Count == 0) Shutdown(2);
        }
    }

    /// <summary>
    /// Returns the existing or new window, or null for a missing or unsupported file, a request for
    /// a path already being built, or a failure while other windows exist; throws when the very
    /// first window fails.
    /// </summary>
    internal MainWindow? OpenDocumentWindow(
        string? path = null,
        bool allowRecovery = false)
    {
        // Throws off the UI thread, which keeps the unsynchronised list and set on one thread.
        Dispatcher.VerifyAccess();
        string? openingPath = null;
        if (!string.IsNullOrWhiteSpace(path))
        {
            if (!File.Exists(path) || !IsStartupDocument(path))
                return null;
            openingPath = Path.GetFullPath(path);
            // Already open: that window is brought forward instead of opening a second copy.
            if (FindDocumentWindow(openingPath) is { } existing)
            {
                ActivateDocumentWindow(existing);
                return existing;
            }
            // Duplicate queued requests are ignored until the first document
            // window for this path has been created and added.
            if (!_openingPaths.Add(openingPath))
                return null;
        }

        MainWindow? addedWindow = null;
        try
        {
            var window = new MainWindow(openingPath, allowRecovery)
            {
                ShowInTaskbar = true,
            };
            _documentWindows.Add(window);
            addedWindow = window;
            // Each lambda captures its own window, so close and activation update exactly that
            // entry.
            window.Activated += (_, _) => _lastActiveWindow = window;
            window.Closed += (_, _) =>
            {
                _documentWindows.Remove(window);
                // Falls back to the most recently opened remaining window, not the most recently
                // active one.
                if (ReferenceEquals(_lastActiveWindow, window))
                    _lastActiveWindow = _documentWindows.LastOrDefault();
                // Keeps Application.MainWindow pointing at an open window while any remain.
                if (ReferenceEquals(MainWindow, window) && _documentWindows.Count > 0)
                    MainWindow = _documentWindows[0];
            };
            if (_documentWindows.Count == 1)
                MainWindow = window;
            if (_documentWindows.Count > 1)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                Rect work = SystemParameters.WorkArea;
                // Cascade offset: the 2nd window shifts 24, the 8th 168, and the 9th wraps back to
                // 0, so the 9th lands where the 2nd window would land without its shift.
                double shift = 24 * ((_documentWindows.Count - 1) % 8);
                // Math.Max keeps the edge inside the work area when the window is larger than it;
                // Math.Min keeps the cascaded window from running past the right or bottom edge.
                window.Left = Math.Min(
                    work.Left + 48 + shift,
                    Math.Max(work.Left, work.Right - window.Width));
                window.Top = Math.Min(
                    work.Top + 48 + shift,
                    Math.Max(work.Top, work.Bottom - window.Height));
            }
            window.Show();
            ActivateDocumentWindow(window);
            return window;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Open document window", ex);
            if (addedWindow != null)
            {
                _documentWindows.Remove(addedWindow);
                if (ReferenceEquals(_lastActiveWindow, addedWindow))
                    _lastActiveWindow = _documentWindows.LastOrDefault();
            }
            // Rethrown so the startup catch can report it and exit with code 2.
            if (_documentWindows.Count == 0) throw;
            MessageBox.Show(
                _lastActiveWindow ?? _documentWindows[0],
                ex.Message,
                "Document not opened",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return null;
        }
        finally
        {
            // Cleared on success and failure alike; afterwards FindDocumentWindow finds a created
            // window by its document path.
            if (openingPath != null) _openingPaths.Remove(openingPath);
        }
    }

    internal bool ActivateDocumentIfOpen(string path)
    {
        if (FindDocumentWindow(path) is not { } existing)
            return false;
        ActivateDocumentWindow(existing);
        return true;
    }

    /// <summary>
    /// Ignores the asking window and windows already closing.
    /// </summary>
    internal bool IsDocumentOpenElsewhere(string path, MainWindow except)
        => _documentWindows.Any(window =>
            !ReferenceEquals(window, except)
            && !window.IsClosing
            && DocumentWindowPaths.AreSame(window.CurrentDocumentPath, path));

    private MainWindow? FindDocumentWindow(string path)
        => _documentWindows.FirstOrDefault(window =>
            !window.IsClosing && DocumentWindowPaths.AreSame(window.CurrentDocumentPath, path));

    private void ActivateLastDocumentWindow()
    {
        // Prefer the last active window unless it is closing, then the last opened live one; with
        // none, a new empty window is opened.
        MainWindow? target = _lastActiveWindow is { IsClosing: false }
            ? _lastActiveWindow
            : _documentWindows.LastOrDefault(window => !window.IsClosing);
        if (target is null)
        {
            OpenDocumentWindow();
            return;
        }
        ActivateDocumentWindow(target);
    }

    private static void ActivateDocumentWindow(MainWindow window)
    {
        // Restored first so Activate brings a visible window forward; Show covers a hidden window.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
        window.Focus();
    }

    private async Task RefreshLicenceAfterStartupAsync()
    {
        try
        {
            // Let the first document compose and paint before the optional
            // licence refresh can even attempt its bounded network query.
            await Task.Delay(750, _licenseRefreshCancellation.Token);
            // Waits until the dispatcher is idle, after the first window's pending layout and
            // render work.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            // Re-checked after the waits, since the app may have started exiting or closed every
            // window meanwhile.
            if (_licenseRefreshCancellation.IsCancellationRequested || _documentWindows.Count == 0)
                return;

            LicenseStartupResult refreshed = await LicenseService.RefreshExistingActivationAsync(
                _licenseRefreshCancellation.Token);
            // Only a completed refresh reporting not allowed disables editing; exceptions fall to
            // the catch below and change nothing.
            if (refreshed.Allowed || _licenseRefreshCancellation.IsCancellationRequested)
                return;

            // Marshalled to the dispatcher because the entitlement change and message box act on
            // UI state.
            await Dispatcher.InvokeAsync(() =>
            {
                // Only an explicit definitive expiry/revocation revokes permissions.
                StudioEntitlement.SetEditorAllowed(false);
                MainWindow? owner = _lastActiveWindow is { IsClosing: false } target
                    ? target
                    : _documentWindows.FirstOrDefault(window => !window.IsClosing);
                if (owner is not null)
                {
                    MessageBox.Show(
                        owner,
                        refreshed.Message
                            + "\n\nYour documents remain open in Free Viewer. Activate a valid licence to resume editing, or print/export PDF.",
                        "JalveLor Studio licence",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }, DispatcherPriority.Normal, _licenseRefreshCancellation.Token);
        }
        catch (OperationCanceledException) when (_licenseRefreshCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A transient outage cannot restrict an already opened document.
            ErrorLogger.Log("Background licence refresh", ex);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancel stops any pending delay or refresh before the token source is disposed.
        _licenseRefreshCancellation.Cancel();
        _licenseRefreshCancellation.Dispose();
        _singleInstance?.Dispose();
        _singleInstance = null;
        base.OnExit(e);
    }

    /// <summary>
    /// Case-insensitive extension test used for both command-line filtering and forwarded paths.
    /// </summary>
    private static bool IsStartupDocument(string path)
    {
        string extension = Path.GetExtension(path);
        return extension.Equals(".jalvelor", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".remprint", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".pub", StringComparison.OrdinalIgnoreCase);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ErrorLogger.Log("WPF dispatcher", e.Exception);
        // Text-commit faults are handled and the process keeps running; every other exception
        // shows the generic message below.
        if (e.Exception is InlineTextCommitException)
        {
            // The editor already left its live state intact and shows a retryable
            // inline warning. Contain the rare coercion/materialisation fault here
            // rather than letting the editor's own visual-tree stack mask it.
            e.Handled = true;
            // A nested fault during an open box is logged but not shown again.
            if (_showingTextCommitError) return;
            _showingTextCommitError = true;
            try
            {
                MessageBox.Show(
                    e.Exception.Message,
                    "Text edit needs attention",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch { }
            finally
            {
                _showingTextCommitError = false;
            }
            return;
        }
        try
        {
            MessageBox.Show(
                "JalveLor hit an unexpected error and recorded a diagnostic log. Your autosave recovery is kept so the document can be recovered on the next launch.\n\n"
                + e.Exception.Message,
                "JalveLor Studio",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch { }
        // Marked not-handled so the failure still terminates the process.
        e.Handled = false;
    }
}
