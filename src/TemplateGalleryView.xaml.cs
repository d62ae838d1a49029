/*
 * Drives a gallery with three sections, chosen by the radio buttons' Tag values "blank",
 * "designed" and "user". LoadSectionAsync resets the panel and fetches a listing, or reads the
 * preset definitions for the blank section, and FilterEntries binds the filtered list and restores
 * the selection. A selection or option change builds `_previewDocument` and a cache key, which
 * RefreshPreviewAsync renders one page at a time through TemplatePreviewCache. Edited options set
 * `_presetDirty`, which blocks Create until Update preview rebuilds the document. Cancellation
 * tokens and generation counters discard stale async results, and `_updating` silences event
 * handlers while code changes controls. Initialize must run before Activate loads anything.
 */
namespace CaldeVio;

using System.Windows;
using System.Windows.Controls;

public partial class TemplateGalleryView : UserControl
{
    /// <summary>
    /// Both stay null until Initialize runs; most entry points return early while `_library` is
    /// null.
    /// </summary>
    private TemplateLibraryService? _library;
    private TemplatePreviewCache? _cache;
    /// <summary>
    /// Full listing for the current section before search and category filtering; FilterEntries
    /// derives the bound list from it.
    /// </summary>
    private IReadOnlyList<TemplateEntry> _entries = Array.Empty<TemplateEntry>();
    /// <summary>
    /// Option text boxes keyed by field name, rebuilt for each preset or roll-fold design. Number
    /// and Integer read them, and fall back to preset defaults when a key is absent.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = [];
    /// <summary>
    /// Null when the current preset shows no orientation picker; PreparePreset then treats the page
    /// as portrait unless the preset is a fold.
    /// </summary>
    private ComboBox? _orientation;
    /// <summary>
    /// Null unless a business-card preset is showing; PreparePreset then reads it as not two-sided.
    /// </summary>
    private CheckBox? _twoSided;
    private string _section = "designed";
    /// <summary>
    /// Calls the host delegate on every read, so a licence change takes effect without calling
    /// Initialize again.
    /// </summary>
    private bool CanEdit => _canEdit();
    /// <summary>
    /// True for the blank-presets section and also for the Blank document entry at the head of the
    /// designed list.
    /// </summary>
    private bool IsBlankSelection => _section == "blank" || (DesignList.SelectedItem is TemplateEntry entry && entry.IsBlankDocument);
    /// <summary>
    /// Cached designed listing that section switches reuse; Refresh clears it so the next load asks
    /// the library again.
    /// </summary>
    private IReadOnlyList<TemplateEntry>? _bundled;
    /// <summary>
    /// Passed to FilterDesigned on every filter; FilterEntries reads a list count of one as only
    /// this entry remaining.
    /// </summary>
    private readonly TemplateEntry _blankEntry = TemplateGalleryOrdering.CreateBlankEntry();
    /// <summary>
    /// The document being previewed and later copied by Create; while it is null, Create stays
    /// disabled.
    /// </summary>
    private JalveLorDocument? _previewDocument;
    /// <summary>
    /// Cache-key prefix for preview renders; RefreshPreviewAsync appends ":" and the page index.
    /// Designs use their fingerprint, roll-fold adjustments add the allowance, and presets get a
    /// fresh GUID on every build.
    /// </summary>
    private string _previewKey = "";
    private string _fontWarning = "";
    /// <summary>
    /// `_loadGeneration` rises with each load so a late listing is dropped. `_previewGeneration`
    /// rises with each render and in CancelPreviews so a late bitmap is dropped.
    /// </summary>
    private int _page, _loadGeneration, _previewGeneration;
    private Func<bool> _canEdit = () => true;
    /// <summary>
    /// `_updating` makes handlers ignore control changes made by code. `_presetDirty` marks option
    /// edits not yet applied, and keeps Create disabled until they are.
    /// </summary>
    private bool _updating, _presetDirty;
    /// <summary>
    /// Holds up to five listing warnings, newline-prefixed, which FilterEntries appends to the
    /// designed status text.
    /// </summary>
    private string _listingWarnings = "";
    /// <summary>
    /// Each source is cancelled and replaced when new work of its kind starts. The thumbnail source
    /// is linked to the load token, so cancelling a load also stops thumbnail rendering.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _thumbnailCancellation;
    private CancellationTokenSource? _previewCancellation;
    /// <summary>
    /// Host callback that receives an independent copy of the preview and the selected name; its
    /// return value is not read here.
    /// </summary>
    public Func<JalveLorDocument, string, bool>? CreateDocument { get; set; }

    public TemplateGalleryView()
    {
        // Only builds the XAML controls; nothing loads until Initialize and Activate are called.
        InitializeComponent();
    }

    public void Initialize(
        TemplateLibraryService library,
        Func<PageModel, double, System.Windows.Media.Imaging.BitmapSource?> renderer,
        Func<JalveLorDocument, string, bool> createDocument,
        Func<bool>? canEdit = null)
    {
        _library = library;
        // Thumbnails and page previews both go through this cache, which receives this control's
        // Dispatcher and the host's renderer.
        _cache = new TemplatePreviewCache(Dispatcher, renderer);
        CreateDocument = createDocument;
        // With no delegate supplied, the gallery stays fully editable.
        _canEdit = canEdit ?? (() => true);
        RefreshAccess();
    }

    /// <summary>Updates browse-only UI when licence state changes.</summary>
    public void RefreshAccess()
    {
        // Guards calls made before InitializeComponent has assigned the named controls.
        if (CreateButton == null) return;
        bool editable = CanEdit;
        UserActions.IsEnabled = editable;
        OptionsCard.IsEnabled = editable;
        CreateButton.Content = editable ? "Create document" : "Open preview";
        CreateHint.Text = editable
            ? "Creates a new editable document. No print job is sent."
            : "Opens this layout in Free Viewer. Activate a licence to create or edit documents.";
        // Create needs a built preview and applied options. In viewer mode a blank selection stays
        // disabled, while a design can still be opened read-only. Example: viewer mode with a
        // designed template previewed and no pending edits enables "Open preview"; the same state
        // with a blank preset does not.
        CreateButton.IsEnabled = _previewDocument != null && !_presetDirty && (editable || !IsBlankSelection);
    }

    /// <summary>
    /// Gate run before every library-changing action, and run again after each dialog closes,
    /// because the licence state can change while a dialog is open.
    /// </summary>
    private bool RequireLibraryEditing()
    {
        if (CanEdit) return true;
        RefreshAccess();
        PreviewStatus.Text = "Free Viewer keeps your template library unchanged. Activate a licence to create, rename or delete templates.";
        return false;
    }

    public void Activate(string? section = null)
    {
        if (_library == null) return;
        RefreshAccess();
        // A null section means a fresh visit: it opens Designed templates and clears the search
        // and category. A named section keeps both filters.
        _section = section ?? "designed";
        // Setting IsChecked fires Section_Checked; `_updating` stops those handlers, so only the
        // single load at the end runs.
        _updating = true;
        if (section == null) { SearchBox.Text = ""; CategoryBox.SelectedIndex = 0; }
        BlankSection.IsChecked = _section == "blank";
        DesignedSection.IsChecked = _section == "designed";
        MySection.IsChecked = _section == "user";
        _updating = false;
        _ = LoadSectionAsync(false);
    }

    private void Section_Checked(object sender, RoutedEventArgs e)
    {
        // Section_Checked fires only for the newly checked button. Its Tag string becomes the
        // section name.
        if (_updating || _library == null || sender is not RadioButton { Tag: string tag }) return;
        _section = tag;
        _ = LoadSectionAsync(false);
    }

    private async Task LoadSectionAsync(bool force)
    {
        if (_library == null) return;
        // Cancels and disposes any previous load before starting this one; the generation check
        // further down drops a listing that still arrives late.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        int generation = ++_loadGeneration;
        CancelPreviews();
        // Clears ItemsSource under `_updating` so the selection handlers do not build previews for
        // items that are about to disappear.
        _updating = true;
        DesignList.ItemsSource = null;
        PresetList.ItemsSource = null;
        _entries = Array.Empty<TemplateEntry>();
        _updating = false;
        _previewDocument = null;
        PreviewImage.Source = null;
        CreateButton.IsEnabled = false;
        SelectedName.Text = "Select a layout";
        SelectedDetails.Text = ""; PageNumber.Text = ""; LayoutNotes.Text = "";
        DescriptionText.Text = ""; PreviewStatus.Text = "";
        PreviousPage.IsEnabled = NextPage.IsEnabled = false;
        bool blank = _section == "blank";
        DesignList.Visibility = blank ? Visibility.Collapsed : Visibility.Visible;
        PresetList.Visibility = blank ? Visibility.Visible : Visibility.Collapsed;
        OptionsCard.Visibility = Visibility.Collapsed;
        UserActions.Visibility = Visibility.Collapsed;
        _updating = true;
        // Guides default to on for blank presets and off for designs; `_updating` keeps
        // Guides_Click from starting a render here.
        ShowGuides.IsChecked = blank;
        _updating = false;
        try
        {
            GalleryStatus.Text = "Loading layouts…";
            // Blank presets come from DocumentPresetFactory.Definitions and need no library call,
            // so this path finishes synchronously.
            if (blank)
            {
                SetCategories(DocumentPresetFactory.Definitions.Select(p => p.Category));
                FilterEntries();
                GalleryStatus.Text = "Choose a preset. Structural guides and empty article frames are editable; no printing is automatic.";
                return;
            }
            // The designed section reuses `_bundled` unless `force` is set. The user section
            // always asks the library, fetching user templates only.
            var listing = _section == "designed" && _bundled != null && !force
                ? new TemplateListing(_bundled, Array.Empty<string>())
                : await _library.ListAsync(_section == "user", token);
            // A newer load or a cancellation has taken over, so this result must not overwrite the
            // panel.
            if (token.IsCancellationRequested || generation != _loadGeneration) return;
            _entries = listing.Entries;
            _listingWarnings = listing.Warnings.Count == 0
                ? "" : "\n" + string.Join("\n", listing.Warnings.Take(5));
            // Caches the designed listing so later switches back to this section skip the library
            // call.
            if (_section == "designed") _bundled = _entries;
            SetCategories(_entries.Select(e => e.Category));
            FilterEntries();
            string empty = _section == "user"
                ? "No saved templates yet. Use File → Save as template on a document."
                : "No designs are available.";
            // For the designed section this replaces the status that FilterEntries has just set.
            // Later search or category changes show FilterEntries' wording again.
            GalleryStatus.Text = (_entries.Count == 0 ? empty
                : $"{_entries.Count} editable template{(_entries.Count == 1 ? "" : "s")}. Choose a design to preview every page.") +
                (listing.Warnings.Count == 0 ? "" : "\n" + string.Join("\n", listing.Warnings.Take(5)));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { GalleryStatus.Text = "Could not load the gallery: " + ex.Message; ErrorLogger.Log("Template gallery", ex); }
    }

    /// <summary>
    /// Rebuilds the category list as "All categories" plus sorted names, with duplicates removed
    /// case-insensitively. It keeps the prior choice when it is still present, otherwise it falls
    /// back to "All categories". Example: Flyers, flyers, Cards gives All categories, Cards,
    /// Flyers.
    /// </summary>
    private void SetCategories(IEnumerable<string> categories)
    {
        // Setting ItemsSource and SelectedItem fires Category_Changed; `_updating` keeps that from
        // filtering in mid-update.
        _updating = true;
        string prior = CategoryBox.SelectedItem as string ?? "All categories";
        var values = new[] { "All categories" }.Concat(categories.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x)).ToArray();
        CategoryBox.ItemsSource = values;
        CategoryBox.SelectedItem = values.Contains(prior) ? prior : values[0];
        _updating = false;
    }

    /// <summary>
    /// The category must equal the selected one, ignoring case, unless "All categories" is chosen.
    /// The trimmed query must appear anywhere in "name category description" under current-culture,
    /// case-insensitive comparison. Example: "fold" matches a design whose category is "Z-Fold".
    /// </summary>
    private bool Matches(string name, string category, string description)
    {
        string query = SearchBox.Text.Trim();
        string selectedCategory = CategoryBox.SelectedItem as string ?? "All categories";
        return (selectedCategory == "All categories" || selectedCategory.Equals(category, StringComparison.OrdinalIgnoreCase)) &&
               (query.Length == 0 || (name + " " + category + " " + description).Contains(query, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Rebinds the visible list and reselects the previous item by Id or FilePath, else the first
    /// match. That selection fires the matching SelectionChanged handler, which rebuilds the
    /// preview. Returns while `_updating` so programmatic category or list changes do not filter
    /// twice.
    /// </summary>
    private void FilterEntries()
    {
        if (_updating || _library == null) return;
        if (_section == "blank")
        {
            var previous = (PresetList.SelectedItem as DocumentPresetDefinition)?.Id;
            var filtered = DocumentPresetFactory.Definitions
                .Where(p => Matches(p.Name, p.Category, p.Dimensions))
                .ToList();
            PresetList.ItemsSource = filtered;
            PresetList.SelectedItem = filtered.FirstOrDefault(p => p.Id == previous) ?? filtered.FirstOrDefault();
            // An empty result leaves nothing to select, so the old preview would otherwise stay on
            // screen.
            if (filtered.Count == 0)
            {
                ClearSelectionPreview();
                return;
            }
        }
        else
        {
            var previous = (DesignList.SelectedItem as TemplateEntry)?.FilePath;
            var filtered = _section == "designed"
                ? TemplateGalleryOrdering.FilterDesigned(_entries, _blankEntry, e => Matches(e.Name, e.Category, e.Description))
                : _entries.Where(e => Matches(e.Name, e.Category, e.Description)).ToArray();
            var list = filtered.ToList();
            DesignList.ItemsSource = list;
            DesignList.SelectedItem = list.FirstOrDefault(e => e.FilePath == previous) ?? list.FirstOrDefault();
            if (list.Count == 0)
            {
                ClearSelectionPreview();
                PreviewStatus.Text = "No matching templates. Try another search or category.";
            }
            if (_section == "designed")
            {
                GalleryStatus.Text = (list.Count == 1
                    ? "No matching designed templates. Blank document is always available first."
                    : $"Blank document + {list.Count - 1} matching design(s). Preview every page, then Create document.") + _listingWarnings;
            }
            // Replaces the thumbnail job for the new list, linked to the current load so a section
            // change stops it too.
            _thumbnailCancellation?.Cancel();
            _thumbnailCancellation?.Dispose();
            _thumbnailCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _loadCancellation?.Token ?? CancellationToken.None);
            _ = FillThumbnailsAsync(list, _thumbnailCancellation.Token);
        }
    }

    /// <summary>
    /// Renders missing thumbnails one entry at a time, in list order, stopping at cancellation.
    /// Each entry renders from an independent copy with the font policy applied, so the template's
    /// own document is left untouched. Page 0 is rendered at size 230, matching the item width,
    /// without guides, under the key fingerprint + ":0". A failing entry is logged and the loop
    /// moves on.
    /// </summary>
    private async Task FillThumbnailsAsync(IReadOnlyList<TemplateEntry> entries, CancellationToken token)
    {
        if (_cache == null) return;
        foreach (var entry in entries)
        {
            if (token.IsCancellationRequested) return;
            if (entry.Thumbnail != null) continue;
            try
            {
                var doc = TemplateLibraryService.CreateIndependentDocument(entry.Template.Document);
                TemplateFontPolicy.Apply(doc);
                entry.Thumbnail = await _cache.GetAsync(entry.Fingerprint + ":0", doc.Pages[0], 230,
                    false, token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { ErrorLogger.Log("Template thumbnail", ex); }
        }
    }

    /// <summary>
    /// Resets the preview panel and cancels renders. PreviewStatus is left alone so callers can put
    /// their own message there.
    /// </summary>
    private void ClearSelectionPreview()
    {
        CancelPreviews();
        _previewDocument = null;
        PreviewImage.Source = null;
        SelectedName.Text = "Select a layout";
        SelectedDetails.Text = LayoutNotes.Text = DescriptionText.Text = "";
        CreateButton.IsEnabled = false;
        UserActions.Visibility = Visibility.Collapsed;
        OptionsCard.Visibility = Visibility.Collapsed;
        PreviousPage.IsEnabled = NextPage.IsEnabled = false;
        PageNumber.Text = "";
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e) { FilterEntries(); }
    private void Category_Changed(object sender, SelectionChangedEventArgs e) { FilterEntries(); }
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Drops cached bitmaps and the designed listing so the forced reload reads everything
        // afresh.
        _cache?.Clear();
        _bundled = null;
        _ = LoadSectionAsync(true);
    }

    private void Design_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic rebinding, the blank section and cleared selections.
        if (_updating || _section == "blank" || DesignList.SelectedItem is not TemplateEntry entry) return;
        try
        {
            // The Blank document entry reuses the preset path, with margin forced to 0 so
            // PreparePreset hides margins and clears guides. Setting the text fires
            // MarkOptionsDirty, and PreparePreset then clears the flag.
            if (entry.IsBlankDocument)
            {
                BuildOptions(TemplateGalleryOrdering.BlankPreset);
                if (_fields.TryGetValue("margin", out var margin)) margin.Text = "0";
                UserActions.Visibility = Visibility.Collapsed;
                PreparePreset();
                return;
            }
            // Roll-fold designs get one tuck-allowance field under the key "designAllowance",
            // which ApplyOptions_Click reads. It is built under `_updating` so filling the text
            // does not mark the options dirty.
            if (entry.Template.FoldStyle == "RollFold")
            {
                _updating = true;
                _fields.Clear();
                OptionsFields.Children.Clear();
                var allowance = new TextBox
                {
                    Text = entry.Template.FoldAllowanceMm.ToString("0.##",
                        System.Globalization.CultureInfo.CurrentCulture),
                    Width = 120,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                allowance.TextChanged += Option_Changed;
                _fields["designAllowance"] = allowance;
                OptionsFields.Children.Add(new TextBlock
                {
                    Text = "Tuck allowance (mm)",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                });
                OptionsFields.Children.Add(allowance);
                OptionsCard.Visibility = Visibility.Visible;
                PresetHelp.Text = "0–12 mm, applied to both sides. Font sizes stay unchanged; review text fit and make a folded proof for your paper.";
                _updating = false;
            }
            else OptionsCard.Visibility = Visibility.Collapsed;
            // Previews an independent copy, so font substitution and later preview work never
            // change the listed template.
            _previewDocument = TemplateLibraryService.CreateIndependentDocument(entry.Template.Document);
            _fontWarning = TemplateFontPolicy.Apply(_previewDocument);
            _previewKey = entry.Fingerprint;
            _page = 0;
            _presetDirty = false;
            SelectedName.Text = entry.Name;
            DescriptionText.Text = entry.Description;
            UserActions.Visibility = entry.IsUser ? Visibility.Visible : Visibility.Collapsed;
            // Recomputes Create and edit permissions now that a preview document exists and the
            // options are clean.
            RefreshAccess();
            _ = RefreshPreviewAsync();
        }
        catch (Exception ex)
        {
            ClearSelectionPreview();
            PreviewStatus.Text = ex.Message;
        }
    }

    private void Preset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || _section != "blank" || PresetList.SelectedItem is not DocumentPresetDefinition preset) return;
        BuildOptions(preset);
        PreparePreset();
    }

    /// <summary>
    /// Builds option fields for the preset kind; fields that are not built keep their defaults in
    /// PreparePreset. Example: a Newsletter shows margin, Starting pages (2) and Column gutter (6
    /// mm) with no orientation picker. Labels skip margin and show width, height and ten label-grid
    /// fields.
    /// </summary>
    private void BuildOptions(DocumentPresetDefinition preset)
    {
        // Everything is created under `_updating`, so the initial values do not mark the options
        // dirty.
        _updating = true;
        _fields.Clear();
        OptionsFields.Children.Clear();
        _orientation = null;
        _twoSided = null;
        OptionsCard.Visibility = Visibility.Visible;
        var defaults = DocumentPresetFactory.Defaults(preset);
        // An ordinal, case-sensitive match on "custom" in the preset Id decides whether page width
        // and height can be edited.
        if (preset.Id.Contains("custom", StringComparison.Ordinal) || preset.Kind == DocumentPresetKind.Labels)
        {
            AddNumber("width", "Width (mm)", defaults.WidthMm);
            AddNumber("height", "Height (mm)", defaults.HeightMm);
        }
        if (!preset.IsFold && preset.Kind != DocumentPresetKind.Newsletter)
        {
            _orientation = new ComboBox
            {
                ItemsSource = new[] { "Portrait", "Landscape" },
                SelectedIndex = defaults.Landscape ? 1 : 0,
                MinHeight = 30
            };
            _orientation.SelectionChanged += (_, _) => MarkOptionsDirty();
            var host = new StackPanel { Width = 143, Margin = new Thickness(0, 0, 12, 10) };
            host.Children.Add(new TextBlock { Text = "Orientation", Margin = new Thickness(0, 0, 0, 4) });
            host.Children.Add(_orientation);
            OptionsFields.Children.Add(host);
        }
        if (preset.Kind != DocumentPresetKind.Labels)
            AddNumber("margin", "Margin / panel inset", defaults.MarginMm);
        if (preset.Kind == DocumentPresetKind.Newsletter)
        {
            AddNumber("pages", "Starting pages", 2);
            AddNumber("gutter", "Column gutter (mm)", 6);
        }
        if (preset.Kind == DocumentPresetKind.RollFold)
            AddNumber("allowance", "Tuck allowance (mm)", 3);
        if (preset.Kind == DocumentPresetKind.BusinessCard)
        {
            _twoSided = new CheckBox { Content = "Front and back pages", IsChecked = true, Margin = new Thickness(0, 22, 10, 10) };
            _twoSided.Click += (_, _) => MarkOptionsDirty();
            OptionsFields.Children.Add(_twoSided);
        }
        if (preset.Kind == DocumentPresetKind.Labels)
        {
            AddNumber("labelW", "Label width (mm)", defaults.LabelWidthMm);
            AddNumber("labelH", "Label height (mm)", defaults.LabelHeightMm);
            AddNumber("rows", "Rows", defaults.LabelRows);
            AddNumber("columns", "Columns", defaults.LabelColumns);
            AddNumber("left", "Left margin (mm)", defaults.LeftMm);
            AddNumber("right", "Right margin, min (mm)", defaults.RightMm);
            AddNumber("top", "Top margin (mm)", defaults.TopMm);
            AddNumber("bottom", "Bottom margin, min (mm)", defaults.BottomMm);
            AddNumber("gapX", "Horizontal gap (mm)", defaults.HorizontalGapMm);
            AddNumber("gapY", "Vertical gap (mm)", defaults.VerticalGapMm);
        }
        PresetHelp.Text = preset.Kind switch
        {
            DocumentPresetKind.RollFold => "A4 landscape. Tuck allowance depends on paper thickness and folding direction. Make a physical fold dummy; this is not guaranteed for every stock.",
            DocumentPresetKind.ZFold => "A4 landscape. Equal 99 mm panels, alternating folds. Preview both sheet sides for their reading order.",
            DocumentPresetKind.HalfFold => "A4 landscape. Two 148.5 mm panels; outside back/front and inside left/right. No automatic booklet imposition.",
            DocumentPresetKind.Newsletter => "A4 portrait. Each column is an independent fixed text frame. Additional pages can be added later. No linked-column flow.",
            DocumentPresetKind.Labels => "Generic label stock only. Sheet, margins and gaps must fit. Right/bottom margins are minimum clearances; unused space remains there. Not branded stock: proof on plain paper first.",
            DocumentPresetKind.BusinessCard => "Individual card-sized document pages; no automatic multi-up or assumed duplex setting.",
            _ => "Portrait/landscape chooses the physical page axes. The printer settings are not changed."
        };
        _updating = false;
    }

    private void Option_Changed(object sender, TextChangedEventArgs e) { MarkOptionsDirty(); }

    private void MarkOptionsDirty()
    {
        // Values set by code while a form is being built do not count as user edits.
        if (_updating) return;
        _presetDirty = true;
        CreateButton.IsEnabled = false;
        PreviewStatus.Text = "Settings changed. Press Update preview before creating.";
    }

    /// <summary>
    /// Rebuilds the preview from the current fields. Blank presets and the Blank document entry go
    /// through PreparePreset; roll-fold designs get a new allowance. Other selections have no
    /// options to apply.
    /// </summary>
    private void ApplyOptions_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireLibraryEditing()) return;
        if (_section == "blank" || DesignList.SelectedItem is TemplateEntry { IsBlankDocument: true })
            PreparePreset();
        else if (DesignList.SelectedItem is TemplateEntry entry
            && entry.Template.FoldStyle == "RollFold")
        {
            try
            {
                // Missing or unparsable input throws into the catch below, which keeps Create
                // disabled.
                if (!_fields.TryGetValue("designAllowance", out var field)
                    || !Units.TryNumber(field.Text, out double newAllowance))
                    throw new ArgumentException("Enter a valid tuck allowance in millimetres.");
                // Builds a new document from the template's original document, its recorded
                // allowance and the new value.
                _previewDocument = TemplateFoldAdjustment.Create(
                    entry.Template.Document, entry.Template.FoldAllowanceMm, newAllowance);
                _fontWarning = TemplateFontPolicy.Apply(_previewDocument);
                // Adds the allowance in round-trip invariant form, so each distinct value caches
                // separately. Example: allowance 4.5 gives fingerprint + ":allowance:4.5", and
                // page 0 renders under that plus ":0".
                _previewKey = entry.Fingerprint + ":allowance:" + newAllowance.ToString(
                    "R", System.Globalization.CultureInfo.InvariantCulture);
                _presetDirty = false;
                RefreshAccess();
                _page = 0;
                _ = RefreshPreviewAsync();
            }
            catch (Exception ex)
            {
                _presetDirty = true;
                CreateButton.IsEnabled = false;
                PreviewStatus.Text = ex.Message;
            }
        }
    }

    /// <summary>
    /// Builds a fresh preset document from defaults overridden by the visible fields. A bad field
    /// makes Number or Integer throw, which leaves the options dirty and Create disabled.
    /// </summary>
    private void PreparePreset()
    {
        var preset = _section == "blank"
            ? PresetList.SelectedItem as DocumentPresetDefinition
            : DesignList.SelectedItem is TemplateEntry { IsBlankDocument: true } ? TemplateGalleryOrdering.BlankPreset : null;
        if (preset == null) return;
        try
        {
            var options = DocumentPresetFactory.Defaults(preset);
            options.WidthMm = Number("width", options.WidthMm);
            options.HeightMm = Number("height", options.HeightMm);
            // Fold presets are always landscape; otherwise only a picker set to Landscape turns
            // the page sideways.
            options.Landscape = _orientation?.SelectedIndex == 1 || preset.IsFold;
            options.MarginMm = Number("margin", options.MarginMm);
            options.GutterMm = Number("gutter", options.GutterMm);
            options.PageCount = Integer("pages", options.PageCount);
            options.FoldAllowanceMm = Number("allowance", options.FoldAllowanceMm);
            options.TwoSided = _twoSided?.IsChecked == true;
            options.LabelWidthMm = Number("labelW", options.LabelWidthMm);
            options.LabelHeightMm = Number("labelH", options.LabelHeightMm);
            options.LabelRows = Integer("rows", options.LabelRows);
            options.LabelColumns = Integer("columns", options.LabelColumns);
            options.LeftMm = Number("left", options.LeftMm);
            options.RightMm = Number("right", options.RightMm);
            options.TopMm = Number("top", options.TopMm);
            options.BottomMm = Number("bottom", options.BottomMm);
            options.HorizontalGapMm = Number("gapX", options.HorizontalGapMm);
            options.VerticalGapMm = Number("gapY", options.VerticalGapMm);
            _previewDocument = DocumentPresetFactory.Create(preset, options);
            // A blank page with zero margin shows no margin lines and has its guides removed from
            // every page.
            if (preset.Kind == DocumentPresetKind.Blank && options.MarginMm == 0)
            {
                _previewDocument.ShowMargins = false;
                foreach (var page in _previewDocument.Pages) page.Guides.Clear();
            }
            _fontWarning = TemplateFontPolicy.Apply(_previewDocument);
            // A new GUID per build means a rebuilt preset never reuses bitmaps rendered for
            // earlier settings.
            _previewKey = "preset:" + Guid.NewGuid().ToString("N");
            _page = 0;
            SelectedName.Text = preset.Name;
            DescriptionText.Text = PresetHelp.Text;
            _presetDirty = false;
            RefreshAccess();
            _ = RefreshPreviewAsync();
        }
        catch (Exception ex)
        {
            CreateButton.IsEnabled = false;
            _presetDirty = true;
            PreviewStatus.Text = "Layout not created: " + ex.Message;
        }
    }

    /// <summary>
    /// Renders the current page and fills the page details. A newer render, or a CancelPreviews
    /// call, makes the generation check discard this result.
    /// </summary>
    private async Task RefreshPreviewAsync()
    {
        if (_previewDocument == null || _cache == null) return;
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _previewCancellation = new CancellationTokenSource();
        var token = _previewCancellation.Token;
        int generation = ++_previewGeneration;
        // Clamps the index so a page beyond the document's end still picks a real page.
        var page = _previewDocument.Pages[Math.Clamp(_page, 0, _previewDocument.Pages.Count - 1)];
        // Example: a 210 × 297 mm page in a two-page document shows "210 × 297 mm · Portrait · 2
        // page(s)". A square page reads as Portrait, because only a width greater than the height
        // counts as landscape.
        SelectedDetails.Text = $"{page.WidthMm:0.##} × {page.HeightMm:0.##} mm · {(page.WidthMm > page.HeightMm ? "Landscape" : "Portrait")} · {_previewDocument.Pages.Count} page(s)";
        PageNumber.Text = $"{_page + 1} / {_previewDocument.Pages.Count}";
        LayoutNotes.Text = page.Name + (string.IsNullOrWhiteSpace(page.LayoutNotes) ? "" : "\n" + page.LayoutNotes);
        PreviousPage.IsEnabled = _page > 0; NextPage.IsEnabled = _page + 1 < _previewDocument.Pages.Count;
        PreviewImage.Source = null;
        PreviewStatus.Text = "Rendering document preview…";
        try
        {
            // Renders at size 1000, against 230 for thumbnails; the guides setting is passed in,
            // but the key ignores it.
            var bitmap = await _cache.GetAsync(_previewKey + ":" + _page.ToString(), page,
                1000, ShowGuides.IsChecked == true, token);
            if (generation != _previewGeneration || token.IsCancellationRequested) return;
            PreviewImage.Source = bitmap;
            // After a successful render the status shows the font warning, or a reminder when
            // options were edited during the render.
            PreviewStatus.Text = _presetDirty ? "Settings changed. Press Update preview." : _fontWarning;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors from a superseded render are dropped so they do not overwrite the newer
            // preview's status.
            if (generation != _previewGeneration) return;
            PreviewImage.Source = null;
            PreviewStatus.Text = "Preview unavailable: " + ex.Message;
        }
    }

    private void PreviousPage_Click(object sender, RoutedEventArgs e)
    { if (_page > 0) { _page--; _ = RefreshPreviewAsync(); } }
    private void NextPage_Click(object sender, RoutedEventArgs e)
    { if (_previewDocument != null && _page + 1 < _previewDocument.Pages.Count) { _page++; _ = RefreshPreviewAsync(); } }
    private void Guides_Click(object sender, RoutedEventArgs e) { if (!_updating) _ = RefreshPreviewAsync(); }

    /// <summary>
    /// Hands the host an independent copy, so the created document and the preview never share
    /// state. The licence is checked again after copying because CanEdit calls the host delegate on
    /// each read. The finally block re-enables the button through RefreshAccess.
    /// </summary>
    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (_previewDocument == null || _presetDirty || CreateDocument == null) return;
        if (!CanEdit && IsBlankSelection) { RequireLibraryEditing(); return; }
        CreateButton.IsEnabled = false;
        try
        {
            var created = TemplateLibraryService.CreateIndependentDocument(_previewDocument);
            if (!CanEdit && IsBlankSelection)
            {
                RequireLibraryEditing();
                return;
            }
            CreateDocument(created, SelectedName.Text);
        }
        catch (Exception ex)
        {
            PreviewStatus.Text = "Document was not created: " + ex.Message;
            ErrorLogger.Log("Create from template", ex);
        }
        finally { RefreshAccess(); }
    }

    /// <summary>
    /// Only user templates can be renamed. The licence gate runs before and after the dialog, and
    /// Rename also receives `_canEdit` so it can check again. The control is disabled during the
    /// background call. Afterwards the section reloads with force even if the call failed, provided
    /// the gallery is still visible.
    /// </summary>
    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireLibraryEditing()) return;
        if (_library == null || DesignList.SelectedItem is not TemplateEntry { IsUser: true } entry
            || Window.GetWindow(this) is not Window owner) return;
        var dialog = new TemplateDetailsDialog(owner, "Rename template", entry.Name, entry.Category);
        if (dialog.ShowDialog() != true || !RequireLibraryEditing()) return;
        string name = dialog.TemplateName;
        string category = dialog.TemplateCategory;
        // Captures the service in a local before Task.Run, so the background call does not read
        // the field.
        var library = _library;
        try
        {
            IsEnabled = false;
            await Task.Run(() => library.Rename(entry, name, category, _canEdit));
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Rename user template", ex);
            // Error boxes appear only while the owner window is visible and the app is not
            // shutting down.
            if (owner.IsVisible && !Dispatcher.HasShutdownStarted)
                MessageBox.Show(owner, ex.Message, "Template not renamed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { if (!Dispatcher.HasShutdownStarted) IsEnabled = true; }
        if (IsVisible && !Dispatcher.HasShutdownStarted) await LoadSectionAsync(true);
    }

    /// <summary>
    /// Confirms before deleting, with No as the default button, then follows the same gate,
    /// background call and forced reload as Rename.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireLibraryEditing()) return;
        if (_library == null || DesignList.SelectedItem is not TemplateEntry { IsUser: true } entry
            || Window.GetWindow(this) is not Window owner) return;
        if (MessageBox.Show(owner, "Delete ‘" + entry.Name + "’ from My templates?\n\nYour saved projects and the bundled designs will not be deleted.",
            "Delete template", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        if (!RequireLibraryEditing()) return;
        var library = _library;
        try
        {
            IsEnabled = false;
            await Task.Run(() => library.Delete(entry, _canEdit));
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Delete user template", ex);
            if (owner.IsVisible && !Dispatcher.HasShutdownStarted)
                MessageBox.Show(owner, ex.Message, "Template not deleted", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { if (!Dispatcher.HasShutdownStarted) IsEnabled = true; }
        if (IsVisible && !Dispatcher.HasShutdownStarted) await LoadSectionAsync(true);
    }

    /// <summary>
    /// Cancels thumbnail and preview work and bumps the preview generation, so a render that
    /// finishes despite cancellation is still discarded. The load itself keeps running.
    /// </summary>
    private void CancelPreviews()
    {
        _thumbnailCancellation?.Cancel();
        _previewCancellation?.Cancel();
        _previewGeneration++;
    }

    private void Gallery_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        RefreshAccess();
        // Hiding the gallery stops the load, thumbnails and previews; showing it again only
        // refreshes access.
        if (!IsVisible)
        {
            _loadCancellation?.Cancel();
            CancelPreviews();
        }
    }

    /// <summary>
    /// Below 820 px of width, stacks the preview under the browse list in a single column,
    /// collapses the gap column and the right column, and shortens the design list. Above that
    /// width it restores the 3:2 layout.
    /// </summary>
    private void Gallery_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (GalleryColumns == null) return;
        bool compact = ActualWidth < 820;
        GalleryColumns.ColumnDefinitions[0].Width = new GridLength(compact ? 1 : 3, GridUnitType.Star);
        GalleryColumns.ColumnDefinitions[1].Width = new GridLength(compact ? 0 : 18);
        GalleryColumns.ColumnDefinitions[2].Width = compact ? new GridLength(0) : new GridLength(2, GridUnitType.Star);
        Grid.SetColumn(PreviewPanel, compact ? 0 : 2);
        Grid.SetRow(PreviewPanel, compact ? 1 : 0);
        PreviewPanel.Margin = new Thickness(0, compact ? 18 : 0, 0, 0);
        DesignList.MaxHeight = compact ? 360 : 650;
    }

    /// <summary>
    /// Adds a labelled text box 143 wide, matching the orientation host. The value is shown with up
    /// to two decimals in the current culture, so 2.345 displays as 2.35. Keys must be unique per
    /// form, which is why BuildOptions clears `_fields` first.
    /// </summary>
    private void AddNumber(string key, string label, double value)
    {
        var box = new TextBox { Text = value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture), MinHeight = 30 };
        box.TextChanged += Option_Changed;
        _fields.Add(key, box);
        var stack = new StackPanel { Width = 143, Margin = new Thickness(0, 0, 12, 10) };
        stack.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        stack.Children.Add(box);
        OptionsFields.Children.Add(stack);
    }
    private double Number(string key, double fallback)
    {
        // A field that was not built on this form keeps the preset's default.
        if (!_fields.TryGetValue(key, out var box)) return fallback;
        // Invalid text throws with the field key in the message; the caller shows it in the status
        // line.
        if (!Units.TryNumber(box.Text, out double v))
            throw new ArgumentException("Enter a valid number for " + key + ".");
        return v;
    }
    private int Integer(string key, int fallback)
    {
        // The fallback goes through the same check, so a default outside 1–500 would also throw.
        // Example: "3" returns 3, while "2.5" or "0" throws.
        double value = Number(key, fallback);
        if (value < 1 || value > 500 || value != Math.Truncate(value))
            throw new ArgumentException(key + " must be a whole number between 1 and 500.");
        return (int)value;
    }
}
