/*
 * Builds a help window entirely in code: a scrolling column of wrapped paragraphs and full-width
 * buttons, with a Close button pinned to the bottom. Every entry goes through the local Add
 * function. Add makes a paragraph when no action is given. Otherwise it makes a button whose click
 * runs the action and turns any exception into a log entry and a warning box. Buttons open web
 * pages, the Windows default-apps page, an optional settings window, per-user file-icon
 * registration after a confirmation, and local backup or log folders through OpenFolder.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CaldeVio;

/// <summary>An offline Help Centre for features that are easy to miss in a dense interface.</summary>
public sealed class HelpAndFileIconsDialog : Window
{
    /// <summary>
    /// The owner is used for centring. currentProjectPath and openSettings are optional, and each
    /// adds its button only when supplied; a null, empty or whitespace-only path counts as absent.
    /// </summary>
    public HelpAndFileIconsDialog(Window owner, string? currentProjectPath = null, Action<Window>? openSettings = null)
    {
        Owner = owner;
        Title = "JalveLor — help & file icons";
        Width = 650;
        Height = 570;
        MinWidth = 450;
        MinHeight = 330;
        // Keeps the maximum height at least MinHeight while leaving 40 DIPs of the work area free:
        // a 1040-DIP work area gives 1000, and a 300-DIP one gives 330.
        MaxHeight = Math.Max(330, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(22) };
        // The button has no Click handler of its own; it relies on WPF's IsCancel handling to
        // dismiss the window, and IsDefault also binds Enter to it.
        var close = new Button { Content = "Close", IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 90, Padding = new Thickness(10), Margin = new Thickness(0, 12, 0, 0) };
        // The Close button is added before the ScrollViewer because a DockPanel stretches its last
        // child over the remaining space. In the reverse order the button would fill the window.
        DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
        var body = new StackPanel(); root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        body.Children.Add(new TextBlock { Text = "JalveLor Studio", FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        Add("Version 1.7.0");
        // UseShellExecute lets the shell open the URL in the default browser; with it off,
        // Process.Start would treat the string as an executable to run.
        Add("Help Centre", () => Process.Start(new ProcessStartInfo("https://www.vendor-site.example/help") { UseShellExecute = true }));
        Add("Report an Issue", () => Process.Start(new ProcessStartInfo("https://www.vendor-site.example/contact") { UseShellExecute = true }));
        // The settings callback receives this dialog as its window argument rather than the main
        // window.
        if (openSettings is not null) Add("Printing & export settings…", () => openSettings(this));
        Add("Saved projects use .jalvelor. The installer registers the JalveLor logo. A portable build can register its current executable below. This is optional and is never done silently at startup.");
        Add("Register JalveLor project icons for this user…", () =>
        {
            // The default result is Cancel, so only an explicit OK registers the icons. The
            // registrar's returned string becomes the confirmation text, and any exception it
            // throws is caught by Add's click handler.
            if (MessageBox.Show(this, "Register .jalvelor and .remprint with this copy of JalveLor?\n\nKeep the programme in its current folder. Existing Windows default choices are respected; .pub files are not changed.", "Register file icons", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) == MessageBoxResult.OK)
                MessageBox.Show(this, FileAssociationRegistrar.RegisterCurrentUser(null), "File icons registered", MessageBoxButton.OK, MessageBoxImage.Information);
        });
        Add("Open Windows Default apps…", () => Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }));
        Add("Continue Free opens publications and designed-template previews without an activation key. You can inspect, navigate/zoom, print and export PDF. Activate a Studio licence to edit or save editable projects. New saves use native format v9, including optional Text Effects outline/shadow data; supported older projects still open. Keep independent backups because older Studio versions may not open v9 files.");
        Add("File → Open opens another publication in its own taskbar window. Each window keeps separate selection, undo and recovery; closing one leaves the others open. To create an activated design: File → New / Templates → choose a design → Create document.");
        Add("Home → Advanced text provides letter spacing and paragraph spacing. Drag from empty workspace to select enclosed objects; Shift/Ctrl adds or toggles selections and Escape cancels. Select a picture, shape or group, then Publish → Text wrap for Square or Top and bottom, allowed sides and gaps.");
        Add("With activated editing, choose Home → Text Effects or Insert → Text Effects to create straight editable decorative text, or select one unlocked text frame first to restyle it. Seven presets and controls cover installed font/size, bold/italic, solid fill, outline, hard shadow, letter spacing and rotation. Remove outline and shadow keeps the text. Curved text, warping, blurred shadows, 3D and gradients are unavailable. Check spacing, wrapping and overflow on the page. Ordinary text without Text Effects retains its normal behaviour.");
        Add("Letter spacing and wrap support ordinary paragraphs, plain Sections and ordinary left-to-right lists, including generated list markers. Mixed Arabic/Hebrew/Latin paragraphs retain native shaping and language. Native layout is retained for tables or embedded objects, superscript/subscript or other inline baseline or direction overrides, right-to-left lists, Sections with block geometry, rich background/highlight or paragraph border/padding, actual source tabs, Unicode line separators (U+2028/U+2029/U+0085, vertical tabs or form feeds), and source hard lines longer than 9,600 UTF-16 code units. New tracking, artwork wrap and Text Effects outline/shadow effects are unavailable for these frames; existing custom metadata stays saved, is ignored for rendering and is reported by Check document. Square is conservative rectangular wrapping; Tight contours and linked text frames are unavailable.");
        Add("Use Properties → Colours for artwork and Choose background colour for the page. The picker includes values, palettes/recents and sampling from the canvas. Fixed text frames keep their size; a red ! flags overflow. File → Check document reviews the layout before output.");
        Add("Publish and File home link to Templates and Create with AI in your browser. Internet and a website account may be required; desktop activation does not itself grant website/AI access.");
        // This button is offered only for a named project. The per-project backup folder is
        // derived from the project path under the same PreviousVersions root that the next button
        // opens.
        if (!string.IsNullOrWhiteSpace(currentProjectPath))
            Add("Open previous versions of this project", () => OpenFolder(NativeDocumentFile.BackupFolderFor(currentProjectPath, Path.Combine(SettingsStore.AppFolder, "PreviousVersions"))));
        Add("Open all previous saved versions", () => OpenFolder(Path.Combine(SettingsStore.AppFolder, "PreviousVersions")));
        Add("Successful overwrites keep up to three previous versions per project path in the folder above. These are local convenience backups, not a substitute for independent backups. Folders are grouped by a path fingerprint; backups are timestamped in UTC.");
        Add("Open local diagnostic logs", () => OpenFolder(ErrorLogger.LogFolder));
        Add("Logs are local and are not uploaded. Review them for names or local paths before sharing. For support, include the version, first build error or reproduction steps, and a non-sensitive sample document.\n\nThe bundled offline Publisher importer needs no installed Publisher or LibreOffice. It reconstructs supported text, pictures and shapes; some effects or raster lettering remain images and typography can differ. Keep original .pub files and review converted pages. Bulk import offers Preview, PDF or activated editable output, file review and per-file results/retry. Drop .pub files/folders into the workspace to prepare the batch queue. Selected and dropped folders share the same options before scanning; Include files in subfolders starts off and must be selected to include nested folders. Pixel-identical Publisher rendering, CMYK/PDF-X, general booklet/multi-up imposition and independent front/back registration are not claimed.");
        Content = root;

        // This local function captures body and this, so the order of calls is the display order:
        // each call appends to the stack panel.
        void Add(string text, Action? action = null)
        {
            if (action is null) body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            else
            {
                // A wrapping TextBlock as content, plus stretched content alignment, lets long
                // labels wrap to the button width instead of widening the panel.
                var button = new Button { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10), Margin = new Thickness(0, 3, 0, 7) };
                // The content is a TextBlock rather than a string, so the accessible name is set
                // explicitly to the label text.
                AutomationProperties.SetName(button, text);
                button.Click += (_, _) =>
                {
                    // A failing action is logged under the label text and reported in a warning
                    // box titled with the same text, and the dialog stays open.
                    try
{
                        action();
                }
                    catch (Exception ex)
{ ErrorLogger.Log(text, ex); MessageBox.Show(this, ex.Message, text, MessageBoxButton.OK, MessageBoxImage.Warning); }
                };
                body.Children.Add(button);
            }
        }
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder exists and otherwise creates it, so the shell
    /// has a folder to open even before any backup or log has been written.
    /// </summary>
    private static void OpenFolder(string path) { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
}
