/*
 * Shows a WPF window, built entirely in code, that reports this computer's licence state and lets
 * the user deactivate it. The constructor lays out four status lines, a guidance paragraph and two
 * buttons, then hooks Loaded so that RefreshState fills the lines from
 * LicenseService.GetLocalStatus. Deactivation asks for confirmation and awaits
 * LicenseService.DeactivateAsync. On failure it restores the displayed state, and on success it
 * withdraws editor permission through StudioEntitlement. The enabled state of the deactivate
 * button also serves as the guard against starting a second deactivation.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CaldeVio;

internal sealed class LicenseManagerWindow : Window
{
    /// <summary>
    /// Kept as fields so RefreshState and DeactivateAsync can later overwrite each line's whole
    /// Text, label included.
    /// </summary>
    private readonly TextBlock _status;
    private readonly TextBlock _key;
    private readonly TextBlock _device;
    private readonly TextBlock _dates;
    private readonly Button _deactivate;

    public LicenseManagerWindow()
    {
        Title = "JalveLor Studio Licence";
        Width = 520;
        Height = 390;
        MinWidth = 500;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var panel = new StackPanel { Margin = new Thickness(30) };
        panel.Children.Add(new TextBlock
        {
            Text = "JalveLor Studio Licence",
            FontSize = 25,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(32, 33, 36))
        });

        // These values are placeholders until Loaded runs RefreshState, so the labels written
        // there must match the ones used here.
        _status = Line("Status", "Checking…");
        _key = Line("Licence", "");
        _device = Line("Computer code", "");
        _dates = Line("Last checked", "");

        panel.Children.Add(_status);
        panel.Children.Add(_key);
        panel.Children.Add(_device);
        panel.Children.Add(_dates);
        panel.Children.Add(new TextBlock
        {
            Text = "To move a one-computer licence, deactivate this PC while it is online, then activate the key on the replacement computer. If this PC has failed and cannot be deactivated, contact support.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(91, 97, 106)),
            Margin = new Thickness(0, 18, 0, 16)
        });

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var support = new Button { Content = "Support", MinWidth = 90 };
        support.Click += (_, _) => OpenSupport();
        actions.Children.Add(support);

        _deactivate = new Button { Content = "Deactivate this computer", MinWidth = 170, Margin = new Thickness(8, 2, 2, 2) };
        _deactivate.Click += async (_, _) => await DeactivateAsync();
        actions.Children.Add(_deactivate);
        panel.Children.Add(actions);
        Content = panel;
        // State is read once the window has loaded rather than while it is being constructed.
        Loaded += (_, _) => RefreshState();
    }

    /// <summary>
    /// Builds one wrapped 13.5-point line whose text is "label: value"; the 12-unit top margin
    /// spaces the lines apart.
    /// </summary>
    private static TextBlock Line(string label, string value)
    {
        return new TextBlock
        {
            Text = $"{label}: {value}",
            FontSize = 13.5,
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Reads only the stored licence state, with no network call, and sets the text, the colour and
    /// the button's enabled state from it. A default LastValidatedUtc means the licence was never
    /// checked; any other value is shown in local time. The button is enabled only when the licence
    /// is activated, which DeactivateAsync relies on.
    /// </summary>
    private void RefreshState()
    {
        var state = LicenseService.GetLocalStatus();
        _status.Text = state.Activated ? "Status: Activated on this computer" : "Status: Not activated";
        _status.Foreground = new SolidColorBrush(state.Activated
            ? Color.FromRgb(30, 112, 65)
            : Color.FromRgb(170, 55, 45));
        _key.Text = $"Licence: {state.KeyDisplay}";
        _device.Text = $"Computer code: {state.DeviceCode}";
        _dates.Text = state.LastValidatedUtc == default
            ? "Last checked: Not available"
            : $"Last checked: {state.LastValidatedUtc.ToLocalTime():dd MMM yyyy HH:mm}";
        _deactivate.IsEnabled = state.Activated;
    }

    private async System.Threading.Tasks.Task DeactivateAsync()
    {
        // Ignores clicks that arrive while the button is disabled, for example while a
        // deactivation is already pending.
        if (!_deactivate.IsEnabled)
            return;

        var confirm = MessageBox.Show(
            "Deactivate JalveLor on this computer?\n\nThe app will close after deactivation and this licence can then be activated on another computer.",
            "Deactivate JalveLor Studio",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        // Disabled before the await so that a second click cannot start another deactivation while
        // the first one is in flight.
        _deactivate.IsEnabled = false;
        _status.Text = "Status: Deactivating…";
        var result = await LicenseService.DeactivateAsync();
        if (!result.Success)
        {
            // This red status shows while the warning is open; RefreshState then overwrites it and
            // re-enables the button if the computer is still activated.
            _status.Text = "Status: Activation retained";
            _status.Foreground = new SolidColorBrush(Color.FromRgb(170, 55, 45));
            MessageBox.Show(result.Message, "JalveLor Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshState();
            return;
        }

        _status.Text = "Status: Not activated";
        _status.Foreground = new SolidColorBrush(Color.FromRgb(170, 55, 45));
        MessageBox.Show(result.Message, "JalveLor Studio", MessageBoxButton.OK, MessageBoxImage.Information);
        // On success the button stays disabled and the editor is marked as not allowed;
        // the status line shows the computer as not activated.
        StudioEntitlement.SetEditorAllowed(false);
    }

    private static void OpenSupport()
    {
        try
        {
            // On .NET, UseShellExecute must be set for a URL to open in the default browser. Any
            // failure is swallowed so the window stays open.
            Process.Start(new ProcessStartInfo("https://www.licensing-vendor.example/contact") { UseShellExecute = true });
        }
        catch
        {
            // A browser may be unavailable.
        }
    }
}
