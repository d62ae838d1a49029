/*
 * Builds a modal colour chooser in code: a Current/New preview, a hex box, four channel boxes,
 * swatch rows, a saved-palette library and Apply/Cancel buttons. Hex typing, swatch clicks, the
 * transparent button and canvas sampling all end in UpdatePreview. It validates the value, stores
 * the normalized form in chosen, rewrites the other inputs and enables Apply. The synchronising
 * flag stops those rewrites from firing the text handlers again. Palette buttons reach the store
 * through SendPaletteAction and replace the saved snapshot with its result. Apply records the
 * colour as recent, exposes it in SelectedColour and closes with a true result.
 */
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CaldeVio;

public sealed class ColourPickerDialog : Window
{
    /// <summary>
    /// Stays null until Apply succeeds; it then holds the normalized colour string.
    /// </summary>
    public string? SelectedColour { get; private set; }

    private StackPanel body;
    private Grid preview;
    private Border newPreview;
    private TextBox hex;
    private Grid values;
    private TextBox[] channels;
    private TextBlock colourError;
    private Button apply;
    /// <summary>
    /// The last valid colour. It is left unchanged while the inputs hold invalid text.
    /// </summary>
    private string chosen;
    /// <summary>
    /// True while UpdatePreview writes the hex and channel boxes, so their TextChanged handlers
    /// ignore those edits made by code.
    /// </summary>
    private bool synchronising;
    private StackPanel recentSection;
    /// <summary>
    /// The latest snapshot from the store. It is replaced after each palette action and read by the
    /// palette list and the recent swatches.
    /// </summary>
    private ColourPaletteSnapshot saved;
    private ComboBox paletteList;
    private ContentControl namedSwatches;
    private TextBox name;
    private WrapPanel tools;

    public ColourPickerDialog(
        Window? owner,
        string? initial,
        string title,
        IEnumerable<string>? documentColours = null,
        Func<System.Windows.Media.Imaging.BitmapSource?>? canvasSnapshot = null,
        ColourPaletteStore? paletteStore = null)
    {
        Title = "Colour Studio — " + title;
        Owner = owner;
        Width = 570; Height = 770; MinWidth = 440;
        MinHeight = 430;
        var workArea = SystemParameters.WorkArea;
        // MaxHeight is the work area less 40 pixels, but never below 430; a 1040-pixel work area
        // gives 1000.
        MaxHeight = Math.Max(MinHeight, workArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        Foreground = new SolidColorBrush(Color.FromRgb(35, 39, 47));
        var root = new Grid { Margin = new Thickness(20) };
        // Row 0 holds the scrolling body and takes the remaining height. Row 1 holds the buttons
        // at their natural size, so Apply and Cancel stay visible while the body scrolls.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body = new StackPanel();
        root.Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        body.Children.Add(new TextBlock { Text = "Colour Studio", FontSize = 24, FontWeight = FontWeights.SemiBold });
        body.Children.Add(new TextBlock
        {
            Text = title + " · Choose a colour, then Apply.",
            Margin = new Thickness(0, 5, 0, 12), TextWrapping = TextWrapping.Wrap
        });
        // An unusable initial value falls back to an opaque charcoal, so the dialog opens with a
        // valid colour.
        var currentText = DocumentColourService.TryNormalize(initial, out var current) ? current : "#FF202124";
        // Document colours that fail to normalize are skipped, duplicates are removed and at most
        // 96 are kept.
        var document = (documentColours ?? [])
            .Where(c => DocumentColourService.TryNormalize(c, out _))
            .Select(DocumentColourService.Normalize).Distinct()
            .Take(ColourPaletteStore.MaxPaletteColours).ToArray();
        var palettes = paletteStore ?? new ColourPaletteStore();
        saved = new ColourPaletteSnapshot([], []);
        var paletteMessage = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Firebrick, Margin = new Thickness(0, 7, 0, 0)
        };
        // If one of the listed exceptions leaves Load, the empty snapshot stays in place and the
        // reason shows in the message line.
        try { saved = palettes.Load(); }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            paletteMessage.Text = "Saved palettes could not be loaded. Your saved file has been preserved. " + error.Message;
        }

        preview = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        preview.ColumnDefinitions.Add(new ColumnDefinition());
        preview.ColumnDefinitions.Add(new ColumnDefinition());
        var currentPreview = Preview("Current", 0);
        // Current is painted once from the initial colour; only New is repainted later.
        currentPreview.Background = new SolidColorBrush(DocumentColourService.Parse(currentText));
        newPreview = Preview("New", 1);
        body.Children.Add(preview);

        hex = new TextBox { Text = currentText, MinWidth = 128, Margin = new Thickness(0, 3, 12, 0),
            VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(hex, "Hex colour code");
        values = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        // Five columns: the hex box gets 1.9 shares of the width, and each channel box gets one.
        for (var i = 0; i < 5; i++)
            values.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i == 0 ? new GridLength(1.9, GridUnitType.Star) : new GridLength(1, GridUnitType.Star)
            });
        Field("HEX (alpha first)", hex, 0);
        channels = new TextBox[4];
        foreach (var (label, index) in new[] { ("R", 0), ("G", 1), ("B", 2), ("Alpha", 3) })
        {
            var box = new TextBox
            {
                Margin = new Thickness(0, 3, index < 3 ? 8 : 0, 0),
                MinWidth = 42, VerticalContentAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(box, label + " colour value 0 to 255");
            channels[index] = box;
            Field(label, box, index + 1);
        }
        body.Children.Add(values);
        colourError = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
        body.Children.Add(colourError);
        body.Children.Add(new TextBlock
        {
            Text = "#RRGGBB or #AARRGGBB · RGB and alpha use 0–255. Alpha 0 is transparent.",
            FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 4)
        });
        body.Children.Add(new TextBlock
        {
            Text = "Rich text uses opaque text colour. Use the object’s Opacity for transparent text.",
            FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        });

        apply = new Button
        {
            Content = "Apply colour", IsDefault = true, MinWidth = 115,
            Padding = new Thickness(12, 8, 12, 8)
        };
        chosen = currentText;
        synchronising = false;
        // Hex edits pass updateHex false, so the text being typed is not replaced by its
        // normalized form.
        hex.TextChanged += (_, _) => { if (!synchronising) UpdatePreview(hex.Text, false); };
        foreach (var box in channels)
            box.TextChanged += (_, _) =>
            {
                if (synchronising) return;
                // All four boxes must parse. One empty or out-of-range box disables Apply and
                // leaves the other boxes as they are.
                var bytes = new byte[4];
                for (var i = 0; i < 4; i++)
                {
                    // NumberStyles.None rejects signs, spaces and separators, and byte parsing
                    // rejects anything above 255.
                    if (!byte.TryParse(channels[i].Text, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out bytes[i]))
                    { ShowInvalid("R, G, B and alpha must each be a whole number from 0 to 255."); return; }
                }
                // The string is built alpha first, matching the hex format: R 255, G 0, B 0 and
                // Alpha 128 give #80FF0000.
                UpdatePreview($"#{bytes[3]:X2}{bytes[0]:X2}{bytes[1]:X2}{bytes[2]:X2}", true);
            };
        AddSwatches("Palette", SpectrumColours());
        // Twelve evenly spaced greys from black to white: n = 1 gives round(23.18) = 23 (hex 17),
        // and n = 11 gives 255.
        AddSwatches("Greyscale", Enumerable.Range(0, 12)
            .Select(n => { var v = (int)Math.Round(n * 255.0 / 11); return $"#FF{v:X2}{v:X2}{v:X2}"; }));
        AddSwatches("Colours in this document", document);
        // This placeholder holds the recent row's position in the body, so RefreshRecentSwatches
        // can rebuild it later without reordering the body.
        recentSection = new StackPanel();
        body.Children.Add(recentSection);
        RefreshRecentSwatches();
        var libraryExpander = new Expander
        {
            Header = "My saved palettes", IsExpanded = true,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var library = new StackPanel();
        libraryExpander.Content = library;
        paletteList = new ComboBox
        {
            Margin = new Thickness(0, 8, 0, 5), MinHeight = 26
        };
        AutomationProperties.SetName(paletteList, "Saved palette");
        library.Children.Add(paletteList);
        namedSwatches = new ContentControl();
        library.Children.Add(namedSwatches);
        name = new TextBox { MaxLength = ColourPaletteStore.MaxNameLength, Margin = new Thickness(0, 5, 0, 5) };
        AutomationProperties.SetName(name, "Palette name");
        library.Children.Add(new TextBlock { Text = "Palette name (new or existing)", FontSize = 12 });
        library.Children.Add(name);
        paletteList.SelectionChanged += (_, _) =>
        {
            // A null selection clears the swatches shown.
            if (paletteList.SelectedItem is not string selected)
            {
                namedSwatches.Content = null;
                return;
            }
            // Picking a palette fills the name box, and the tool buttons act on the name in that
            // box.
            name.Text = selected;
            namedSwatches.Content = SwatchMarkup(saved.Palettes
                .First(p => p.Name == selected).Colours);
        };
        tools = new WrapPanel();
        Tool("Add new colour", "Add the New colour to the named palette.", () =>
        {
            // Invalid input leaves chosen at the last valid colour, so Apply's enabled state shows
            // whether New is current.
            if (!apply.IsEnabled)
            {
                paletteMessage.Foreground = Brushes.Firebrick;
                paletteMessage.Text = "Choose a valid colour first.";
                return;
            }
            SendPaletteAction(() => palettes.AddColour(name.Text, chosen),
                "Colour saved in your palette.", paletteMessage);
        });
        Tool("Save document colours", "Replace the named palette with colours in this document.",
            () => SendPaletteAction(() => palettes.SavePalette(name.Text, document),
                "Document colours saved in your palette.", paletteMessage)).IsEnabled = document.Length > 0;
        Tool("Remove new colour", "Remove the New colour from this saved palette.",
            () => SendPaletteAction(() => palettes.RemoveColour(name.Text, chosen),
                "Colour removed from the saved palette.", paletteMessage));
        Tool("Delete palette", "Delete the palette named above.", () =>
            SendPaletteAction(() => palettes.DeletePalette(name.Text),
                "Saved palette deleted.", paletteMessage));
        library.Children.Add(tools);
        body.Children.Add(libraryExpander);
        // With no argument, the first saved palette is selected, which fills the name box through
        // SelectionChanged.
        ReloadPaletteList();
        var shortcutTools = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var transparent = new Button
        {
            Content = "Transparent / no fill",
            Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 8, 0)
        };
        // Fully transparent black, which FriendlyName reports as Transparent / no fill.
        transparent.Click += (_, _) => UpdatePreview("#00000000");
        shortcutTools.Children.Add(transparent);
        if (canvasSnapshot is not null)
        {
            var sampler = new Button
            {
                Content = "Pick from canvas…", Padding = new Thickness(8, 6, 8, 6)
            };
            sampler.Click += (_, _) =>
            {
                try
                {
                    // The callback runs only when the button is clicked, so the image reflects the
                    // canvas at that moment.
                    var snapshot = canvasSnapshot();
                    if (snapshot is null)
                    {
                        paletteMessage.Foreground = Brushes.Firebrick;
                        paletteMessage.Text = "There is no canvas image available to sample.";
                        return;
                    }
                    var dialog = new CanvasColourSamplerDialog(this, snapshot);
                    // A cancelled sampler, or one that returns no colour, leaves the preview
                    // unchanged.
                    if (dialog.ShowDialog() == true && dialog.SelectedColour is { } picked)
                        UpdatePreview(picked);
                }
                catch (Exception error)
                {
                    // The colour is reset because an earlier palette success may have turned the
                    // message green.
                    paletteMessage.Foreground = Brushes.Firebrick;
                    paletteMessage.Text = "Canvas colour could not be sampled. " + error.Message;
                }
            };
            shortcutTools.Children.Add(sampler);
        }
        body.Children.Add(shortcutTools);
        body.Children.Add(paletteMessage);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0) };
        buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true,
            MinWidth = 85, Margin = new Thickness(0, 0, 8, 0) });
        apply.Click += (_, _) =>
        {
            // Apply does nothing unless the last input was valid and chosen still normalizes.
            if (!apply.IsEnabled || !DocumentColourService.TryNormalize(chosen, out var normalized)) return;
            // A failure to record the recent colour is only logged and does not stop the colour
            // being applied.
            try { palettes.Remember(normalized); }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException or ArgumentException)
            { ErrorLogger.Log("Remember Colour Studio colour", error); }
            SelectedColour = normalized;
            // Setting DialogResult closes the modal window, and ShowDialog returns true. Cancel
            // uses IsCancel instead and leaves SelectedColour null.
            DialogResult = true;
        };
        buttons.Children.Add(apply);
        Grid.SetRow(buttons, 1);
        root.Children.Add(buttons);
        Content = root;
        // This runs last, after apply and every handler exist. It fills the channel boxes, the New
        // preview and its tooltip from the initial colour, and enables Apply; synchronising keeps
        // the handlers quiet meanwhile.
        UpdatePreview(currentText, true);
    }

    private Border Preview(string label, int column)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(column == 0 ? 0 : 8, 0, column == 0 ? 8 : 0, 0)
        };
        panel.Children.Add(new TextBlock
        {
            Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 5)
        });
        var frame = new Border
        {
            Height = 60, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
            Background = Checkerboard()
        };
        // The returned inner border paints over the checkerboard frame, so colours that are partly
        // transparent let the pattern show through.
        var fill = new Border();
        frame.Child = fill;
        panel.Children.Add(frame);
        Grid.SetColumn(panel, column);
        preview.Children.Add(panel);
        return fill;
    }

    private void Field(string label, Control control, int column)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12 });
        panel.Children.Add(control);
        Grid.SetColumn(panel, column);
        values.Children.Add(panel);
    }

    /// <summary>
    /// Only disables Apply and shows the message; chosen and the New preview keep the last valid
    /// colour.
    /// </summary>
    private void ShowInvalid(string text)
    {
        apply.IsEnabled = false;
        colourError.Text = text;
    }

    private void UpdatePreview(string value, bool updateHex = true)
    {
        if (!DocumentColourService.TryNormalize(value, out var normalized))
        {
            ShowInvalid("Enter six colour digits, or eight digits including alpha.");
            return;
        }
        chosen = normalized;
        var colour = DocumentColourService.Parse(normalized);
        // The flag is raised before any box is written and cleared in finally, so an exception
        // during the writes cannot leave the handlers muted.
        synchronising = true;
        try
        {
            if (updateHex) hex.Text = normalized;
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // The invariant culture matches the invariant parse in the channel handler.
            channels[0].Text = colour.R.ToString(culture);
            channels[1].Text = colour.G.ToString(culture);
            channels[2].Text = colour.B.ToString(culture);
            channels[3].Text = colour.A.ToString(culture);
        }
        finally
        {
            synchronising = false;
        }
        newPreview.Background = new SolidColorBrush(colour);
        newPreview.ToolTip = FriendlyName(normalized) + " " + normalized;
        apply.IsEnabled = true;
        colourError.Text = "";
    }

    private WrapPanel SwatchMarkup(IEnumerable<string> colours)
    {
        var panel = new WrapPanel();
        foreach (var value in colours)
        {
            var fill = new Border
            {
                Width = 25, Height = 25,
                Background = new SolidColorBrush(DocumentColourService.Parse(value))
            };
            var frame = new Border
            {
                Child = fill, Background = Checkerboard(), BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2)
            };
            var swatch = new Button
            {
                Content = frame, ToolTip = FriendlyName(value) + " (" + value + ")",
                Padding = new Thickness(2), Margin = new Thickness(0, 0, 5, 5)
            };
            AutomationProperties.SetName(swatch, FriendlyName(value) + " " + value);
            // Each foreach iteration has its own value variable, so each swatch captures its own
            // colour.
            swatch.Click += (_, _) => UpdatePreview(value, true);
            panel.Children.Add(swatch);
        }
        return panel;
    }

    private void AddSwatches(string caption, IEnumerable<string> colours)
    {
        var list = colours.ToArray();
        // An empty list adds nothing, not even the caption.
        if (list.Length == 0) return;
        body.Children.Add(new TextBlock
        {
            Text = caption, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 9, 0, 6)
        });
        body.Children.Add(SwatchMarkup(list));
    }

    private void RefreshRecentSwatches()
    {
        // Rebuilt from saved each time; with no recent colours the section stays empty.
        recentSection.Children.Clear();
        if (saved.RecentColours.Count == 0) return;
        recentSection.Children.Add(new TextBlock
        {
            Text = "Recent colours", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 9, 0, 6)
        });
        recentSection.Children.Add(SwatchMarkup(saved.RecentColours));
    }

    private void ReloadPaletteList(string? select = null)
    {
        // Replacing ItemsSource lists the current snapshot's names in their sorted order.
        paletteList.ItemsSource = saved.Palettes.Select(p => p.Name).ToArray();
        // A requested name is matched ignoring case; when nothing matches, the selection is null.
        paletteList.SelectedItem = select is not null
            ? saved.Palettes.FirstOrDefault(p => StringComparer.OrdinalIgnoreCase.Equals(p.Name, select))?.Name
            : saved.Palettes.FirstOrDefault()?.Name;
        // Cleared explicitly so that a deleted or unknown palette does not leave old swatches
        // showing.
        if (paletteList.SelectedItem is null) namedSwatches.Content = null;
    }

    private void SendPaletteAction(Func<ColourPaletteSnapshot> action, string success, TextBlock message)
    {
        try
        {
            // The store returns the snapshot it wrote, so the dialog stays in step with the file
            // without another load.
            saved = action();
            // The typed name is selected again, so the palette just changed stays shown. After a
            // delete that name no longer exists, and nothing is selected.
            ReloadPaletteList(name.Text);
            RefreshRecentSwatches();
            message.Foreground = Brushes.DarkGreen;
            message.Text = success;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException or
            InvalidOperationException)
        {
            message.Foreground = Brushes.Firebrick;
            message.Text = error.Message;
        }
    }

    private Button Tool(string text, string hint, Action action)
    {
        var button = new Button
        {
            Content = text, Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 0, 6, 5), ToolTip = hint
        };
        button.Click += (_, _) => action();
        tools.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Builds a 12-pixel tile of white with grey 6-pixel squares in two opposite corners, repeated
    /// in absolute units. It is drawn behind colours so that transparency is visible.
    /// </summary>
    private static Brush Checkerboard()
    {
        var tile = new DrawingGroup();
        tile.Children.Add(new GeometryDrawing(Brushes.White, null,
            new RectangleGeometry(new Rect(0, 0, 12, 12))));
        tile.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(219, 223, 228)), null,
            new RectangleGeometry(new Rect(0, 0, 6, 6))));
        tile.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(219, 223, 228)), null,
            new RectangleGeometry(new Rect(6, 6, 6, 6))));
        var brush = new DrawingBrush(tile)
        {
            TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 12, 12),
            ViewportUnits = BrushMappingMode.Absolute
        };
        brush.Freeze();
        return brush;
    }
    /// <summary>
    /// Five lightness rows of twelve hues spaced 30 degrees apart give 60 opaque swatches. Each
    /// comes from an HSL conversion with saturation 0.9.
    /// </summary>
    public static IReadOnlyList<string> SpectrumColours()
    {
        var list = new List<string>();
        foreach (var lightness in new[] { .85, .7, .55, .4, .25 })
            for (var h = 0; h < 360; h += 30)
            {
                // Chroma at lightness 0.55: c = (1 − |1.1 − 1|) × 0.9 = 0.81.
                var c = (1 - Math.Abs(2 * lightness - 1)) * .9;
                // The second-largest component: 0 at h = 0, and c × 0.5 at h = 30.
                var x = c * (1 - Math.Abs((h / 60.0 % 2) - 1));
                // m raises all three components to the target lightness: 0.55 − 0.405 = 0.145.
                var m = lightness - c / 2;
                var (r, g, b) = h < 60 ? (c, x, 0.0) : h < 120 ? (x, c, 0.0) :
                    h < 180 ? (0.0, c, x) : h < 240 ? (0.0, x, c) :
                    h < 300 ? (x, 0.0, c) : (c, 0.0, x);
                // Continuing h = 0 at lightness 0.55, red is (0.81 + 0.145) × 255 ≈ 243.5, which
                // rounds to 244 (F4). Green and blue are 0.145 × 255 ≈ 37 (25), giving #FFF42525.
                list.Add($"#FF{(int)Math.Round((r + m) * 255):X2}" +
                    $"{(int)Math.Round((g + m) * 255):X2}{(int)Math.Round((b + m) * 255):X2}");
            }
        return list;
    }
    /// <summary>
    /// Names a colour by its RGB digits only, then adds a qualifier for alpha: #80D93025 gives Red
    /// — partly transparent, and any colour with alpha 0 gives Transparent / no fill.
    /// </summary>
    public static string FriendlyName(string colour)
    {
        if (!DocumentColourService.TryNormalize(colour, out var value))
            return "Custom colour";
        var c = DocumentColourService.Parse(value);
        if (c.A == 0) return "Transparent / no fill";
        // Alpha is left out, so the table matches at any opacity.
        var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        var name = hex switch
        {
            "#FFFFFF" => "White", "#000000" => "Black", "#202124" => "Charcoal",
            "#535D68" => "Slate", "#AEB7C0" => "Silver grey", "#E8E5DE" => "Warm grey",
            "#F8F2E8" => "Cream", "#7A1F3D" => "Burgundy", "#D93025" => "Red",
            "#FF6B5F" => "Coral", "#ED763C" => "Orange", "#F0C75E" => "Gold",
            "#BD9860" => "Sand", "#273F36" => "Forest", "#188038" => "Green",
            "#268A89" => "Teal", "#246B75" => "Deep teal", "#244568" => "Navy",
            "#1967D2" => "Blue", "#7B66CC" => "Purple", "#AA84E8" => "Lavender",
            "#513D50" => "Plum", "#EBD9D1" => "Blush", "#B26B50" => "Terracotta",
            "#4A3027" => "Espresso", _ => "Custom colour"
        };
        return c.A == 255 ? name : name + " — partly transparent";
    }
}
