/*
 * Builds main-window menu and context-menu entries, applies a shared padding style and click
 * handler to each, and marks some entries as editor-only through StudioAccess. Also holds the data
 * types for saved print settings, page thumbnails that notify bindings when their preview image
 * changes, and per-object sizes captured for a group resize. A name check decides whether a
 * printer or port string points to a virtual PDF, XPS, OneNote or fax target rather than a
 * physical printer.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Printing;
using System.Security;
using System.Security.Principal;
using System.Text.Json;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using Label = System.Windows.Controls.Label;
using Match = System.Text.RegularExpressions.Match;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Regex = System.Text.RegularExpressions.Regex;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using Image = System.Windows.Controls.Image;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursor = System.Windows.Input.Cursor;
using Path = System.IO.Path;
using RectangleGeometry = System.Windows.Media.RectangleGeometry;
using Rectangle = System.Windows.Shapes.Rectangle;
using Drawing = System.Drawing;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
namespace CaldeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copies every setting from JsonOptions.Default and only switches off indentation, so
    /// serialized snapshots come out on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions CompactSnapshotJsonOptions = new(JsonOptions.Default) { WriteIndented = false };

    
    private static MenuItem Menu(string header, RoutedEventHandler handler, string? gesture = null, bool enabled = true, Menu menu = null!)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled, Padding = new Thickness(11, 7, 20, 7) };
        if (!string.IsNullOrWhiteSpace(gesture)) item.InputGestureText = gesture;
        item.Click += handler;
        // Only these three exact, case-sensitive headers become editor-only; every other top-level
        // item stays usable by everyone.
        if (header is "Undo" or "Redo" or "Paste")
            StudioAccess.SetRequiresEditor(item, true);
        menu.Items.Add(item);
        return item;
    }
    /// <summary>
    /// Creates a checkable item whose starting state comes from isChecked; no editor restriction is
    /// ever applied here.
    /// </summary>
    private static MenuItem CheckMenu(string header, bool isChecked, RoutedEventHandler handler, Menu view = null!)
    {
        var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked, Padding = new Thickness(11, 7, 20, 7) };
        item.Click += handler;
        view.Items.Add(item);
        return item;
    }
    /// <summary>
    /// Accepts any ItemsControl, so it can fill submenus as well as menus; it sets no gesture,
    /// enabled state or editor flag, and returns nothing.
    /// </summary>
    private static void AddMenuItem(string header, RoutedEventHandler handler, ItemsControl menu)
    {
        var item = new MenuItem { Header = header, Padding = new Thickness(12, 7, 24, 7) };
        item.Click += handler;
        menu.Items.Add(item);
    }
    private static MenuItem ContextMenuItem(ContextMenu menu, string header, RoutedEventHandler handler, string? gesture = null, bool enabled = true)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled, Padding = new Thickness(10, 6, 18, 6) };
        if (!string.IsNullOrWhiteSpace(gesture)) item.InputGestureText = gesture;
        item.Click += handler;
        // This is the reverse of the top-level rule: every context entry except these four headers
        // is editor-only. Matching is exact, including the ellipsis character, so renaming one of
        // these headers makes it editor-only.
        if (header is not ("Copy" or "Save selection as PNG…" or "Object properties" or "Table tools"))
            StudioAccess.SetRequiresEditor(item, true);
        menu.Items.Add(item);
        return item;
    }

    /// <summary>
    /// A saved print setup: the printer name, the print ticket and raw device mode stored as Base64
    /// text, a sheet offset in millimetres, the copy count and the media mode.
    /// </summary>
    private record struct PrintProfile(string PrinterFullName, string PrintTicketBase64, string RawDevModeBase64, double OffsetXmm, double OffsetYmm, int Copies, PrintMediaMode MediaMode)
    {
        public string PrinterFullName { get; init; } = PrinterFullName;
        public string PrintTicketBase64 { get; init; } = PrintTicketBase64;
        public string RawDevModeBase64 { get; init; } = RawDevModeBase64;
        public double OffsetXmm { get; init; } = OffsetXmm;
        public double OffsetYmm { get; init; } = OffsetYmm;
        public int Copies { get; set; } = Copies;
        public PrintMediaMode MediaMode { get; set; } = MediaMode;
    }

    /// <summary>
    /// Preview is the only property that raises PropertyChanged, so a bound view picks up changes
    /// to PageId, Label or the preview size only if they are set before binding.
    /// </summary>
    private sealed class PageThumb : System.ComponentModel.INotifyPropertyChanged
    {
        private BitmapSource? _preview;
        public BitmapSource? Preview
        {
            get => _preview;
            set
            {
                // Skips the event when the same bitmap instance is assigned again, which avoids a
                // needless re-render.
                if (ReferenceEquals(_preview, value))
                    return;
                _preview = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Preview)));
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public string PageId { get; set; } = "";
        public string Label { get; set; } = "";
        public double PreviewWidth { get; set; } = 110;
        public double PreviewHeight { get; set; } = 92;
    }
    /// <summary>
    /// Holds an object's position, size, font size, rotation and minimum text height at the start
    /// of a group resize, so each member can be scaled from its starting values.
    /// </summary>
    private readonly record struct GroupResizeSnapshot(double X, double Y, double Width, double Height, double FontSizePt, double Rotation, double TextMinimumHeightMm)
    {
        public double X { get; init; } = X; public double Y { get; init; } = Y; public double Width { get; init; } = Width; public double Height { get; init; } = Height;
        public double FontSizePt { get; init; } = FontSizePt; public double Rotation { get; init; } = Rotation; public double TextMinimumHeightMm { get; init; } = TextMinimumHeightMm;
    }

    internal static bool IsVirtualPrinterIdentity(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Lowercasing makes every marker and word test case-insensitive.
        var normalized = value.ToLowerInvariant();
        // Port prefixes such as "file:" are included, so a port string can match as well as a
        // printer name.
        string[] markers = ["microsoft xps", "xps document", "microsoft print to pdf", "print to pdf",
            "onenote", "fax", "pdfcreator", "cutepdf", "bullzip", "dopdf", "foxit pdf", "nitro pdf",
            "portprompt:", "file:", "xpsport:"];
        if (markers.Any(normalized.Contains))
            return true;

        // Turning underscores and hyphens into spaces and padding both ends lets "pdf" match only
        // as a whole word. For example, "office_pdf-writer" becomes " office pdf writer " and
        // returns true. A name such as "mypdf" still matches through the ending check, while
        // "label printer" returns false.
        var words = " " + normalized.Replace('_', ' ').Replace('-', ' ') + " ";
        return words.Contains(" pdf ") || normalized.EndsWith("pdf", StringComparison.Ordinal);
    }
}
