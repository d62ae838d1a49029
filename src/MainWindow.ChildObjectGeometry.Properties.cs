/*
 * Builds the colour menus for text and for shape fill and outline, and resolves typed opacity and
 * size values from the inspector. Each menu lists the same 24 named swatches plus a custom entry
 * that opens the colour picker dialog. Every choice ends in ApplySelectedColour with a text,
 * shape-fill or shape-stroke role. Before opening, the text menu captures the inline selection of
 * a text item being edited, and puts it back once the menu is open, because the menu takes focus.
 * The two resolve helpers keep the stored value when the box still shows that value as the
 * inspector formatted it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CaldeVio;

public partial class MainWindow
{
    /// <summary>
    /// Compares the box text with the current opacity formatted exactly as the inspector writes it.
    /// A match means the box was left alone, so the unrounded stored value is kept. Example: a
    /// stored 0.8765 shows as "87.7"; untouched text keeps 0.8765 instead of 0.877, while typing
    /// "50" gives 0.5.
    /// </summary>
    private static double ResolvePropertyOpacity(double currentValue, double requestedPercent, string displayedText) => string.Equals(displayedText, (currentValue * 100.0).ToString("0.#", CultureInfo.CurrentCulture), StringComparison.Ordinal) ? Units.NormalizeObjectOpacity(currentValue) : Units.NormalizeObjectOpacity(requestedPercent / 100.0);

    /// <summary>
    /// Uses the same round-trip check with the "0.##" format used for width and height. A matching
    /// text keeps the stored value, clamped to 0.001–5000, but only when validPhysicalVector is
    /// true. Otherwise the typed value is capped at 5000, with a floor of 0.001 when the flag is
    /// true and the value is positive, else 0.5. For example, 0 becomes 0.5, and 0.0004 with the
    /// flag set becomes 0.001.
    /// </summary>
    private static double ResolvePropertyDimension(double currentValue, double requestedValue, string displayedText, bool validPhysicalVector) => validPhysicalVector && string.Equals(displayedText, currentValue.ToString("0.##", CultureInfo.CurrentCulture), StringComparison.Ordinal) ? Math.Clamp(currentValue, 0.001, 5000) : Math.Clamp(requestedValue, validPhysicalVector && requestedValue > 0 ? 0.001 : 0.5, 5000);

    private void TextColorMenu_Click(object sender, RoutedEventArgs e)
    {
        // Set only when exactly one unlocked text item is in editing mode; otherwise no inline
        // selection is captured or restored.
        DesignerItem? activeText = null;
        if (_selected.Count == 1)
        {
            DesignerItem selected = _selected.First();
            if (selected.Model.Type == DesignObjectType.Text && !selected.Model.Locked && selected.IsTextEditing)
            {
                // Skipped when formatting is already prepared, so an earlier captured state is
                // kept.
                if (!selected.HasPreparedInlineTextFormatting) selected.PrepareInlineTextFormatting();
                activeText = selected;
            }
        }
        ContextMenu menu = new() { PlacementTarget = sender as System.Windows.Controls.Button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, MaxHeight = 620 };
        // Queued at Input priority so the restore runs after the menu has opened and taken focus.
        menu.Opened += (_, _) => { if (activeText is not null) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => activeText.RestorePreparedInlineTextSelection(false))); };
        foreach ((string Name, string Hex) color in new[]
        {
            ("Black", "#FF202124"), ("Charcoal", "#FF343A40"), ("Dark grey", "#FF5F6368"),
            ("Grey", "#FF80868B"), ("Light grey", "#FFDADCE0"), ("White", "#FFFFFFFF"),
            ("Burgundy", "#FF7A1F3D"), ("Red", "#FFD93025"), ("Coral", "#FFFF6B5F"),
            ("Orange", "#FFF29900"), ("Gold", "#FFD99A00"), ("Yellow", "#FFF9D65C"),
            ("Olive", "#FF667A2F"), ("Green", "#FF188038"), ("Teal", "#FF00897B"),
            ("Sky blue", "#FF4A90E2"), ("Blue", "#FF1967D2"), ("Navy", "#FF203864"),
            ("Purple", "#FF8430CE"), ("Lilac", "#FFAA84E8"), ("Pink", "#FFD01884"),
            ("Rose", "#FFE26D8D"), ("Brown", "#FF795548"), ("Cream", "#FFFFF3D6")
        })
        {
            System.Windows.Controls.Border swatch = new() { Width = 14, Height = 14, Background = Units.BrushFromHex(color.Hex, System.Windows.Media.Brushes.Black), CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 8, 0) };
            System.Windows.Controls.TextBlock label = new() { Text = color.Name, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            StackPanel header = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            header.Children.Add(swatch); header.Children.Add(label);
            // The hex string is kept in Tag so the shared TextColor_Click handler can read it
            // back.
            var item = new System.Windows.Controls.MenuItem { Header = header, Tag = color.Hex, Padding = new Thickness(10, 5, 20, 5) };
            item.Click += TextColor_Click;
            menu.Items.Add(item);
        }
        menu.Items.Add(new System.Windows.Controls.Separator());
        var custom = new System.Windows.Controls.MenuItem { Header = "Custom colour…", Padding = new Thickness(10, 6, 20, 6) };
        custom.Click += (_, _) =>
        {
            // The picker starts from SelectedColourInitial for the text role. Its fallback is the
            // first selected item's text colour, or the Black swatch value when nothing is
            // selected.
            string current = SelectedColourInitial(DocumentColourRole.Text, _selected.FirstOrDefault()?.Model.TextColor ?? "#FF202124");
            string? result = ShowHexColourDialog(current, "Custom text colour");
            // A cancelled dialog yields null and leaves colours unchanged.
            if (result is null) return;
            ApplySelectedColour(DocumentColourRole.Text, result);
        };
        menu.Items.Add(custom);
        menu.IsOpen = true;
    }


    private string? ShowHexColourDialog(string initial, string title)
    {
        var dialog = new ColourPickerDialog(this, initial, title, DocumentPaletteForPicker(), CaptureCanvasColours, null);
        bool ok = dialog.ShowDialog() == true;
        // Returns null whenever ShowDialog does not return true, which callers treat as cancel.
        return !ok ? null : dialog.SelectedColour;
    }

    private void TextColor_Click(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not menu items with a string Tag.
        if (sender is System.Windows.Controls.MenuItem { Tag: string colour }) ApplySelectedColour(DocumentColourRole.Text, colour);
    }

    private void ShapeFillColorMenu_Click(object sender, RoutedEventArgs e) => ShowShapeColourMenu(sender as System.Windows.Controls.Button, true);
    private void ShapeOutlineColorMenu_Click(object sender, RoutedEventArgs e) => ShowShapeColourMenu(sender as System.Windows.Controls.Button, false);

    private void ShowShapeColourMenu(System.Windows.Controls.Button? placementTarget, bool fill)
    {
        // No menu appears unless at least one selected object is an unlocked shape.
        if (!_selected.Any(v => !v.Model.Locked && IsShapeType(v.Model.Type))) return;
        ContextMenu menu = new() { PlacementTarget = placementTarget, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, MaxHeight = 650 };

        var none = new System.Windows.Controls.MenuItem { Header = fill ? "No fill" : "No outline", Padding = new Thickness(10, 6, 20, 6) };
        // Both "none" choices apply a colour with alpha 00, which is fully transparent.
        none.Click += (_, _) => ApplyShapeColour(fill, fill ? "#00FFFFFF" : "#00000000");
        menu.Items.Add(none);
        menu.Items.Add(new System.Windows.Controls.Separator());

        foreach ((string Name, string Hex) color in new[]
        {
            ("Black", "#FF202124"), ("Charcoal", "#FF343A40"), ("Dark grey", "#FF5F6368"),
            ("Grey", "#FF80868B"), ("Light grey", "#FFDADCE0"), ("White", "#FFFFFFFF"),
            ("Burgundy", "#FF7A1F3D"), ("Red", "#FFD93025"), ("Coral", "#FFFF6B5F"),
            ("Orange", "#FFF29900"), ("Gold", "#FFD99A00"), ("Yellow", "#FFF9D65C"),
            ("Olive", "#FF667A2F"), ("Green", "#FF188038"), ("Teal", "#FF00897B"),
            ("Sky blue", "#FF4A90E2"), ("Blue", "#FF1967D2"), ("Navy", "#FF203864"),
            ("Purple", "#FF8430CE"), ("Lilac", "#FFAA84E8"), ("Pink", "#FFD01884"),
            ("Rose", "#FFE26D8D"), ("Brown", "#FF795548"), ("Cream", "#FFFFF3D6")
        })
        {
            System.Windows.Controls.Border swatch = new() { Width = 14, Height = 14, Background = Units.BrushFromHex(color.Hex, System.Windows.Media.Brushes.Black), CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 8, 0) };
            System.Windows.Controls.TextBlock label = new() { Text = color.Name, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            StackPanel header = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            header.Children.Add(swatch); header.Children.Add(label);
            string selectedHex = color.Hex;
            var item = new System.Windows.Controls.MenuItem { Header = header, Padding = new Thickness(10, 5, 20, 5) };
            item.Click += (_, _) => ApplyShapeColour(fill, selectedHex);
            menu.Items.Add(item);
        }

        menu.Items.Add(new System.Windows.Controls.Separator());
        var custom = new System.Windows.Controls.MenuItem { Header = "Custom colour…", Padding = new Thickness(10, 6, 20, 6) };
        custom.Click += (_, _) =>
        {
            // Seeds the picker with the current fill or stroke of the first unlocked shape in the
            // selection at click time; if there is none, nothing happens.
            var model = _selected.FirstOrDefault(v => !v.Model.Locked && IsShapeType(v.Model.Type))?.Model;
            if (model is null || !IsShapeType(model.Type)) return;
            string current = fill ? model.FillColor : model.StrokeColor;
            string? result = ShowHexColourDialog(current, fill ? "Custom shape fill colour" : "Custom shape outline colour");
            if (result is null) return;
            ApplyShapeColour(fill, result);
        };
        menu.Items.Add(custom);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Maps the fill flag to a colour role, so both shape menus share the text menu's apply path.
    /// </summary>
    private void ApplyShapeColour(bool fill, string colour) => ApplySelectedColour(fill ? DocumentColourRole.Fill : DocumentColourRole.Outline, colour);

}
