/*
 * Lets a control be marked as editor-only. Setting RequiresEditor to true creates one gate per
 * element, which forces IsEnabled to false with SetCurrentValue while the editor flag is off and
 * clears that override when the flag turns on. The gate watches the element's IsEnabledChanged to
 * undo any outside re-enabling, and listens to StudioEntitlement.Changed between Loaded and
 * Unloaded. Setting the property back to false detaches the gate and restores the control's normal
 * enabled state.
 */
using System.Windows;
using System.Runtime.CompilerServices;

namespace CaldeVio;

/// <summary>
/// Attaches a small pessimistic editor gate to a control. IsEnabled is locked
/// to false while the editor tier is inactive and restored to its usual
/// source once the editor tier becomes active.
/// </summary>
public static class StudioAccess
{
    public static readonly DependencyProperty RequiresEditorProperty =
        DependencyProperty.RegisterAttached("RequiresEditor", typeof(bool), typeof(StudioAccess),
            new PropertyMetadata(false, OnChanged));

    /// <summary>
    /// Weak keys let a gate be collected together with its element, so this static table does not
    /// keep either of them alive.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, EditorControlGate> Gates = new();

    public static void SetRequiresEditor(DependencyObject element, bool value) => element.SetValue(RequiresEditorProperty, value);
    public static bool GetRequiresEditor(DependencyObject element) => (bool)element.GetValue(RequiresEditorProperty);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement control) return;
        // GetValue reuses an existing gate, so setting the property to true twice does not attach
        // a second set of handlers.
        if (e.NewValue is true)
            Gates.GetValue(control, c => new EditorControlGate(c)).Refresh();
        else if (Gates.TryGetValue(control, out var gate))
        {
            gate.Detach();
            Gates.Remove(control);
        }
    }

    private sealed class EditorControlGate
    {
        private readonly FrameworkElement _element;
        private bool _locked;
        /// <summary>
        /// True while the gate itself is changing IsEnabled, so EnabledChanged ignores those
        /// changes.
        /// </summary>
        private bool _changing;

        public EditorControlGate(FrameworkElement element)
        {
            _element = element;
            element.IsEnabledChanged += EnabledChanged;
            element.Loaded += Loaded;
            element.Unloaded += Unloaded;
        }

        public void Refresh()
        {
            if (StudioEntitlement.IsEditor)
            {
                if (_locked)
                {
                    _locked = false;
                    RestoreSourceCondition();
                }
            }
            else
            {
                _locked = true;
                Apply(false);
            }
        }

        private void RestoreSourceCondition()
        {
            // Clear only our temporary current value so the property falls
            // back to its usual source.
            _changing = true;
            try { _element.InvalidateProperty(UIElement.IsEnabledProperty); }
            finally { _changing = false; }
        }

        private void Apply(bool enabled)
        {
            // Skips the write when IsEnabled already matches, which also covers a control that is
            // already disabled by its parent or a binding.
            if (_element.IsEnabled == enabled) return;
            _changing = true;
            try { _element.SetCurrentValue(UIElement.IsEnabledProperty, enabled); }
            finally { _changing = false; }
        }

        private void EnabledChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (_changing || !_locked || StudioEntitlement.IsEditor) return;
            // Re-apply the lock when something else enables the control.
            Apply(false);
        }

        private void Loaded(object? sender, RoutedEventArgs e)
        {
            // Removing the handler before adding it keeps exactly one subscription when the
            // element is loaded more than once.
            StudioEntitlement.Changed -= EntitlementChanged;
            StudioEntitlement.Changed += EntitlementChanged;
            Refresh();
        }

        /// <summary>
        /// Unsubscribing from the static event stops it from keeping the gate and its element
        /// reachable while the element is unloaded.
        /// </summary>
        private void Unloaded(object? sender, RoutedEventArgs e)
            => StudioEntitlement.Changed -= EntitlementChanged;

        private void EntitlementChanged(object? sender, EventArgs e) => Refresh();

        public void Detach()
        {
            StudioEntitlement.Changed -= EntitlementChanged;
            _element.IsEnabledChanged -= EnabledChanged;
            _element.Loaded -= Loaded;
            _element.Unloaded -= Unloaded;
            if (_locked)
            {
                _locked = false;
                RestoreSourceCondition();
            }
        }
    }
}
