/*
 * Builds a dialog in code that collects row and column counts, width and height in millimetres and
 * a header option, then asks TableOperations.Create for the table when Insert is pressed. On
 * success it stores the table and the entered size in public properties and closes with
 * DialogResult true. Any parse or creation error is shown in the red text under the form, and the
 * dialog stays open.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CaldeVio;

/// <summary>
/// Dialog used to create a text-only table. The user enters the row and
/// column counts and the table dimensions in millimetres.
/// </summary>
public sealed class InsertTableDialog : Window
{
    private readonly TextBox _rows = new() { Text = "4" };
    private readonly TextBox _columns = new() { Text = "3" };
    private readonly TextBox _width = new();
    private readonly TextBox _height = new();
    private readonly CheckBox _header = new() { Content = "Use a shaded header row", Margin = new Thickness(0, 8, 0, 8) };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };

    public TableModel? Table { get; private set; }
    public double TableWidthMm { get; private set; }
    public double TableHeightMm { get; private set; }

    public InsertTableDialog(Window owner, double pageWidth, double pageHeight)
    {
        Owner = owner;
        Title = "Insert table";
        Width = 440;
        Height = 445;
        MinWidth = 355;
        MinHeight = 350;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The height cap follows the screen's work area but never drops below MinHeight.
        MaxHeight = Math.Max(350, SystemParameters.WorkArea.Height - 30);
        // The default size is the page size less 20, clamped to 10–140 for width and 10–44 for
        // height. A page 210 wide gives 140, and a page 25 wide gives 10.
        _width.Text = Math.Min(140, Math.Max(10, pageWidth - 20)).ToString("0.##");
        _height.Text = Math.Min(44, Math.Max(10, pageHeight - 20)).ToString("0.##");

        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90 };
        var ok = new Button { Content = "Insert table", IsDefault = true, MinWidth = 110, Margin = new Thickness(10, 0, 0, 0) };
        ok.Click += (_, _) => Create();
        footer.Children.Add(cancel);
        footer.Children.Add(ok);
        // The footer is docked and added before the scroll viewer, so the viewer, as the last
        // child, fills the remaining space and only the form scrolls.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var form = new StackPanel();
        scroll.Content = form;
        root.Children.Add(scroll);
        form.Children.Add(new TextBlock { Text = "Editable table", FontSize = 21, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        Add(form, "Rows", _rows);
        Add(form, "Columns", _columns);
        Add(form, "Width (mm)", _width);
        Add(form, "Height (mm)", _height);
        form.Children.Add(_header);
        form.Children.Add(new TextBlock
        {
            Text = "Click in cells to type. Use Table tools for rows, columns, merging and formatting. Drag the outer border to move the table.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 8)
        });
        form.Children.Add(_error);
    }

    /// <summary>
    /// Lays out one labelled row with a fixed label column 125 wide and gives the field the label
    /// as its automation name. The cell format dialog reuses this method.
    /// </summary>
    internal static void Add(Panel parent, string label, FrameworkElement field)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(125) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        AutomationProperties.SetName(field, label);
        Grid.SetColumn(field, 1);
        field.MinHeight = 29;
        grid.Children.Add(field);
        parent.Children.Add(grid);
    }

    private void Create()
    {
        try
        {
            // int.TryParse rejects decimals such as 2.5, so rows and columns must be whole
            // numbers.
            if (!int.TryParse(_rows.Text, out int rows) ||
                !int.TryParse(_columns.Text, out int columns) ||
                !Units.TryNumber(_width.Text, out double width) ||
                !Units.TryNumber(_height.Text, out double height))
                throw new ArgumentException("Enter whole-number rows/columns and numeric millimetre dimensions.");
            Table = TableOperations.Create(rows, columns, width, height, _header.IsChecked == true);
            TableWidthMm = width; TableHeightMm = height;
            // Setting DialogResult closes the dialog. This line is reached only when Create
            // returned, so callers can read Table and the sizes afterwards.
            DialogResult = true;
        }
        catch (Exception ex) { _error.Text = ex.Message; }
    }
}
