/*
 * Keeps one process-wide editor flag and raises Changed only when the flag actually flips.
 * Activate shows the activation dialog and then reads the local licence result back into that
 * flag.
 */
using System.Windows;

namespace CaldeVio;

/// <summary>
/// Holds whether the editor tier is active and notifies listeners when it
/// changes.
/// </summary>
public static class StudioEntitlement
{
    public static bool IsEditor { get; private set; }
    public static event EventHandler? Changed;

    internal static void Initialize(bool isEditor) => SetEditorAllowed(isEditor);

    internal static void SetEditorAllowed(bool allowed)
    {
        if (IsEditor == allowed) return;
        IsEditor = allowed;
        // Each handler is called on its own, so one that throws is logged and the other handlers
        // still run. The sender is null because the class is static.
        foreach (EventHandler handler in Changed?.GetInvocationList().Cast<EventHandler>() ?? Enumerable.Empty<EventHandler>())
        {
            try { handler(null, EventArgs.Empty); }
            catch (Exception ex) { ErrorLogger.Log("Refresh window entitlement", ex); }
        }
    }

    /// <summary>
    /// Opens the activation prompt and, once it is confirmed, refreshes the
    /// editor state from the local licence check.
    /// </summary>
    internal static bool Activate(Window owner)
    {
        if (new ActivationWindow(null) { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false }.ShowDialog() != true)
            return false;
        // Confirming the dialog does not grant access by itself: the return value comes from the
        // local licence check, so it can still be false.
        SetEditorAllowed(LicenseService.CheckLocalStartup().Allowed);
        return IsEditor;
    }
}
