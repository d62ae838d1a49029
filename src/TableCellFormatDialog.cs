/*
 * Shows a dialog built in code, filled from one cell's formatting. When Apply is pressed with
 * valid values, it stores a new TableCellModel in Format and closes with DialogResult true. Font,
 * size, padding, the style flags and both alignments are edited here. Invalid input leaves the
 * dialog open with a message.
 */
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace CaldeVio;

public sealed class TableCellFormatDialog : Window
{
    private readonly ComboBox _font = new() { IsEditable = true, MaxDropDownHeight = 220 };
    private readonly TextBox _size = new();
    private readonly TextBox _padding = new();
    private readonly CheckBox _strike = new() { Content = "Strike" };
    private readonly CheckBox _bold = new() { Content = "Bold" };
    private readonly CheckBox _italic = new() { Content = "Italic" };
    private readonly CheckBox _underline = new() { Content = "Underline" };
    private readonly ComboBox _align = new() { ItemsSource = new[] { "Left", "Center", "Right", "Justify" } };
    private readonly ComboBox _vertical = new() { ItemsSource = new[] { "Top", "Center", "Bottom" } };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
    public TableCellModel? Format { get; private set; }

    public TableCellFormatDialog(Window owner, TableCellModel initial)
    {
        Owner = owner;
        Title = "Format selected table cells";
        Width = 450; Height = 450; MinWidth = 360; MinHeight = 350; MaxHeight = Math.Max(350, SystemParameters.WorkArea.Height - 30);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        try
        {
            // If listing the system fonts throws, the combo box is left without items, but its
            // editable text still accepts a family name.
            _font.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(s => s).ToList();
        }
        catch { }
        _font.Text = initial.FontFamily; _size.Text = initial.FontSizePt.ToString("0.##"); _padding.Text = initial.PaddingMm.ToString("0.##");
        _bold.IsChecked = initial.Bold; _italic.IsChecked = initial.Italic; _underline.IsChecked = initial.Underline; _strike.IsChecked = initial.Strikethrough;
        // An alignment value that is not one of the listed strings leaves the combo box
        // unselected, and Apply then falls back to Left or Top.
        _align.SelectedItem = initial.Alignment; _vertical.SelectedItem = initial.VerticalAlignment;
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 85 };
        var ok = new Button { Content = "Apply to cells", IsDefault = true, MinWidth = 115, Margin = new Thickness(10, 0, 0, 0) };
        ok.Click += (_, _) =>
        {
            // Both bounds are inclusive, so 3 and 400 pt, or 0 and 20 mm, pass. The font text must
            // also pass FontReferencePolicy.IsLocalFamilyList.
            if (!Units.TryNumber(_size.Text, out double pt) || pt < 3 || pt > 400 ||
                !Units.TryNumber(_padding.Text, out double pad) || pad < 0 || pad > 20 ||
                !FontReferencePolicy.IsLocalFamilyList(_font.Text)) { _error.Text = "Use a local font, size 3–400 pt and padding 0–20 mm."; return; }
            // Properties this form does not edit are carried over from initial as Clone returns
            // them, not reset.
            Format = initial.Clone();
            // The font name is trimmed only when it is stored, after validation has run on the
            // untrimmed text.
            Format.FontFamily = _font.Text.Trim(); Format.FontSizePt = pt; Format.PaddingMm = pad;
            Format.Bold = _bold.IsChecked == true; Format.Italic = _italic.IsChecked == true;
            Format.Underline = _underline.IsChecked == true; Format.Strikethrough = _strike.IsChecked == true;
            Format.Alignment = _align.SelectedItem as string ?? "Left"; Format.VerticalAlignment = _vertical.SelectedItem as string ?? "Top";
            DialogResult = true;
        };
        footer.Children.Add(cancel); footer.Children.Add(ok);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var form = new StackPanel();
        root.Children.Add(scroll);
        scroll.Content = form;
        form.Children.Add(new TextBlock { Text = "Applies to every selected cell. Text and colours stay unchanged. Cells keep fixed dimensions; overflow is marked, not deleted.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        InsertTableDialog.Add(form, "Font", _font);
        InsertTableDialog.Add(form, "Size (pt)", _size);
        var style = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        // The four style check boxes share one horizontal row, each with a right gap of 15.
        foreach (var cb in new[] { _bold, _italic, _underline, _strike })
        {
            cb.Margin = new Thickness(0, 0, 15, 0); style.Children.Add(cb);
        }
        form.Children.Add(style);
        InsertTableDialog.Add(form, "Horizontal", _align);
        InsertTableDialog.Add(form, "Vertical", _vertical);
        InsertTableDialog.Add(form, "Cell padding (mm)", _padding);
        form.Children.Add(_error);
    }
}
