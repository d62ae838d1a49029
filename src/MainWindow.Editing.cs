/*
 * Builds the right-click menu for the selected objects, moves the inspector to the field that
 * suits the selected object, and keeps the Pages list and its thumbnails in step with the
 * document. Page commands insert a page after the current one or remove the current page, move
 * _currentPageIndex, reload the canvas through LoadPage and then call RecordHistory. Insert
 * commands build a DesignObjectModel sized in millimetres, centre it on the current page and pass
 * it to AddModelToPage, which creates its view, registers it in _itemViews and selects it.
 * Thumbnails are read from _thumbnailCache, and missing ones are drawn later in the background,
 * where _thumbnailRenderGeneration stops runs that are out of date. Each add, duplicate and delete
 * command first checks RequireEditing and returns without changes when that check fails.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.IO;
using System.Collections.Generic;
using System.Windows.Threading;

namespace CaldeVio;

public partial class MainWindow
{
    /// <summary>
    /// Builds a new menu on every right-click, so each enabled state reflects the selection at that
    /// moment. The picture and text sections appear only when exactly one object is selected, while
    /// the table section depends on the right-clicked source item rather than on the selection.
    /// </summary>
    private ContextMenu BuildObjectContextMenu(DesignerItem source)
    {
        var menu = new ContextMenu { MinWidth = 220 };
        bool hasSelection = _selected.Count > 0;
        // True when at least one selected object is unlocked. A mix of locked and unlocked objects
        // therefore still enables Cut, Delete, Arrange and Rotate.
        bool canChange = _selected.Any(x => !x.Model.Locked);
        bool single = _selected.Count == 1;
        bool isImage = single && _selected.First().Model.Type == DesignObjectType.Image;
        bool isText = single && _selected.First().Model.Type == DesignObjectType.Text;

        // The shortcut is only appended to the header after a tab so that it shows right-aligned.
        // It does not bind any key.
        MenuItem Simple(string header, RoutedEventHandler handler, string? shortcut = null, bool enabled = true)
        {
            var item = new MenuItem { Header = shortcut is null ? header : $"{header}\t{shortcut}", IsEnabled = enabled };
            item.Click += handler;
            return item;
        }
        // Creates a parent item that holds a submenu. Enabling or disabling the parent also
        // controls every child added through SubItem.
        MenuItem CommandGroup(string header)
        {
            return new MenuItem { Header = header, Padding = new Thickness(10,6,18,6) };
        }
        MenuItem SubItem(MenuItem parent, string header, RoutedEventHandler handler)
        {
            var item = new MenuItem { Header = header };
            item.Click += handler;
            parent.Items.Add(item);
            return item;
        }

        menu.Items.Add(Simple("Cut", Cut_Click, "Ctrl+X", hasSelection && canChange));
        menu.Items.Add(Simple("Copy", Copy_Click, "Ctrl+C", hasSelection));
        menu.Items.Add(Simple("Paste", Paste_Click, "Ctrl+V", ClipboardHasPasteableContent()));
        menu.Items.Add(Simple("Duplicate", Duplicate_Click, "Ctrl+D", hasSelection));
        menu.Items.Add(new Separator());

        if (isImage)
        {
            menu.Items.Add(Simple("Replace picture…", ReplacePicture_Click, enabled: canChange));
            menu.Items.Add(Simple("Crop picture", CropPicture_Click, enabled: canChange));
            menu.Items.Add(new Separator());
        }

        if (isText)
        {
            // The text view is looked up by the selected model's Id, so it has to be registered in
            // _itemViews, which AddModelToPage does.
            menu.Items.Add(Simple("Edit text", (s, a) => _itemViews[_selected.First().Model.Id].BeginTextEdit(false), "F2", canChange));
            menu.Items.Add(Simple("Fit frame to text", (s, a) => { FitSelectedFrameToText_Click(this, a); }, enabled: canChange));
            menu.Items.Add(Simple("Auto-grow frame", (s, a) => { AutoGrowTextFrame_Click(this, a); }, enabled: canChange));
            menu.Items.Add(Simple("Fixed frame (show overflow)", (s, a) => { FixedTextFrame_Click(this, a); }, enabled: canChange));
            menu.Items.Add(new Separator());
        }

        if (source.Model.Type == DesignObjectType.Table)
        {
            // Uses source rather than the selection, so it edits the table that was right-clicked
            // even when other objects are selected too.
            menu.Items.Add(Simple("Edit table cells", (s, a) => _itemViews[source.Model.Id].BeginTextEdit(false), "F2", canChange));
            menu.Items.Add(Simple("Table tools", (s, a) => { TableTools_Click(this, a); }, enabled: canChange));
            menu.Items.Add(new Separator());
        }

        menu.Items.Add(Simple("Save selection as PNG…", SaveSelectionAsPicture_Click, enabled: hasSelection));
        menu.Items.Add(new Separator());

        var arrange = CommandGroup("Arrange");
        arrange.IsEnabled = hasSelection && canChange;
        SubItem(arrange, "Bring forward", BringForward_Click);
        SubItem(arrange, "Send backward", SendBackward_Click);
        SubItem(arrange, "Bring to front", BringToFront_Click);
        SubItem(arrange, "Send to back", SendToBack_Click);
        StudioAccess.SetRequiresEditor(arrange, true);
        menu.Items.Add(arrange);

        var rotate = CommandGroup("Rotate and flip");
        rotate.IsEnabled = hasSelection && canChange;
        SubItem(rotate, "Rotate right 90°", RotateRight_Click);
        SubItem(rotate, "Rotate left 90°", RotateLeft_Click);
        rotate.Items.Add(new Separator());
        SubItem(rotate, "Flip horizontal", FlipHorizontal_Click);
        SubItem(rotate, "Flip vertical", FlipVertical_Click);
        StudioAccess.SetRequiresEditor(rotate, true);
        menu.Items.Add(rotate);

        menu.Items.Add(new Separator());
        if (_selected.Count >= 2)
            menu.Items.Add(Simple("Group", Group_Click, "Ctrl+G", canChange));
        // Shows Ungroup when any selected object has a group id, even if the other selected
        // objects are not grouped.
        if (_selected.Any(x => !string.IsNullOrWhiteSpace(x.Model.GroupId)))
            menu.Items.Add(Simple("Ungroup", Ungroup_Click, enabled: canChange));
        // The label reads Unlock only when every selected object is locked. With an empty
        // selection, All returns true, so the label reads Unlock, but the item is disabled because
        // hasSelection is false.
        menu.Items.Add(Simple(_selected.All(x => x.Model.Locked) ? "Unlock" : "Lock", ToggleLock_Click, enabled: hasSelection));
        menu.Items.Add(new Separator());
        menu.Items.Add(Simple("Delete", Delete_Click, "Delete", hasSelection && canChange));
        menu.Items.Add(Simple("Object properties", OpenObjectProperties_Click, enabled: single));
        return menu;
    }

    /// <summary>
    /// Switches the inspector to its first tab, refreshes it, and then focuses the field that best
    /// matches the object type. Text objects go to the content box, images to the fit option,
    /// shapes to the fill colour, and anything else to the name box.
    /// </summary>
    private void OpenObjectProperties_Click(object sender, RoutedEventArgs e)
    {
        if (_selected.Count != 1) return;
        InspectorTabs.SelectedIndex = 0;
        UpdateInspector();
        var selected = _selected.First();
        FrameworkElement target = selected.Model.Type switch
        {
            DesignObjectType.Text => TextContentBox,
            DesignObjectType.Image => ImageFitCombo,
            _ when IsShapeType(selected.Model.Type) => FillColorBox,
            _ => ObjectNameBox
        };
        // Waits until the dispatcher is idle so that the tab switch and UpdateInspector have been
        // processed before the field is scrolled into view and focused. Selecting all text lets
        // the user type over the value straight away.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            target.BringIntoView();
            target.Focus();
            if (target is TextBox box) box.SelectAll();
        });
        StatusText.Text = selected.Model.DisplayName + " properties opened in the right panel.";
    }

    /// <summary>
    /// Rebuilds the thumbnail list from the document in page order. Cached bitmaps are used where
    /// present, and the pages without one are queued for background rendering.
    /// </summary>
    private void RefreshPagesList()
    {
        // Incrementing the generation makes any render loop still running from an earlier refresh
        // stop at its next check, so it cannot write into a list that has been replaced.
        int generation = ++_thumbnailRenderGeneration;
        var items = new List<PageThumb>();
        for (int i = 0; i < _document.Pages.Count; i++)
        {
            PageModel page = _document.Pages[i];
            _thumbnailCache.TryGetValue(page.Id, out BitmapSource? preview);
            // Keep the left-hand navigation thumbnails in their natural page proportion.
            // Portrait pages are taller than they are wide; landscape pages are wider than
            // they are tall. This makes the Pages panel match the physical document shape.
            double pageWidth  = Math.Max(1, page.WidthMm);
            double pageHeight = Math.Max(1, page.HeightMm);
            const double maximumThumbnailWidth  = 126;
            const double maximumThumbnailHeight = 138;
            // Fits the page inside a 126 × 138 box while keeping its proportions. For example, an
            // A4 portrait page of 210 × 297 mm uses a scale of min(0.600, 0.465) = 0.465, which
            // gives 97.6 × 138. A landscape page of 297 × 210 mm uses a scale of 0.424, which
            // gives 126 × 89.1.
            double scale = Math.Min(maximumThumbnailWidth / pageWidth,
                                    maximumThumbnailHeight / pageHeight);
            items.Add(new PageThumb
            {
                Label = $"{i + 1}  {page.Name}",
                Preview = preview,
                PageId = page.Id,
                PreviewWidth  = Math.Max(34, pageWidth * scale),
                PreviewHeight = Math.Max(42, pageHeight * scale)
            });
        }
        // Setting ItemsSource and SelectedIndex raises SelectionChanged. The flag makes that
        // handler ignore these events so it does not reload the page.
        _suppressPageSelection = true;
        PagesList.ItemsSource = items;
        PagesList.SelectedIndex = _currentPageIndex;
        _suppressPageSelection = false;
        // The render task is started without waiting for it, so the list appears at once with
        // blank previews that fill in as pages are drawn.
        _ = RenderMissingPageThumbnailsAsync(items, generation);
        if (_currentPageIndex >= 0 && _currentPageIndex < PagesList.Items.Count)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => PagesList.ScrollIntoView(PagesList.Items[_currentPageIndex]));
    }

    /// <summary>
    /// Draws the thumbnails that are still missing, starting with the current page. It yields to
    /// the dispatcher at Background priority before each page so that input and layout keep running
    /// between renders.
    /// </summary>
    private async Task RenderMissingPageThumbnailsAsync(IReadOnlyList<PageThumb> items, int generation)
    {
        foreach (var thumb in items.Where(x => x.Preview is null)
                                   .OrderBy(x => string.Equals(x.PageId, CurrentPage.Id, StringComparison.OrdinalIgnoreCase) ? 0 : 1))
        {
            // Stops when a newer refresh has started or the window is no longer loaded. The
            // generation is checked again after the yield, because a refresh can happen while this
            // loop is waiting.
            if (generation != _thumbnailRenderGeneration || !IsLoaded) return;
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (generation != _thumbnailRenderGeneration) return;
            // Looks the page up again by Id, because pages can be deleted during the yield. A page
            // that no longer exists is skipped.
            PageModel? page = _document.Pages.FirstOrDefault(p =>
                string.Equals(p.Id, thumb.PageId, StringComparison.OrdinalIgnoreCase));
            if (page is null) continue;
            try
            {
                var preview = RenderPageBitmap(PreparePublishedPage(page), 64, false);
                // Stores the bitmap in the cache so that later refreshes reuse it, and also sets
                // it on the thumb that is already bound in the list.
                _thumbnailCache[page.Id] = preview;
                thumb.Preview = preview;
            }
            catch (Exception ex)
            {
                // A failed render is logged and the loop moves on. That thumbnail stays blank
                // until a later refresh tries again.
                ErrorLogger.Log("Page thumbnail render", ex);
            }
        }
    }

    private void PagesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while refreshing, cleared selections and selecting the page that is
        // already shown. Only a real move to another page saves the old thumbnail state and loads
        // the new page.
        if (_suppressPageSelection || PagesList.SelectedIndex < 0 || PagesList.SelectedIndex == _currentPageIndex) return;
        InvalidateCurrentThumbnail();
        LoadPage(PagesList.SelectedIndex, false);
        StatusText.Text = $"Page {_currentPageIndex + 1} of {_document.Pages.Count}";
    }

    private void PagesList_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(PagesList, source) is ListBoxItem item)
        {
            // Select the thumbnail that was right-clicked so its context menu acts on it.
            item.IsSelected = true;
            item.Focus();
        }
    }

    /// <summary>
    /// Delete and Backspace both delete the current page. Marking the event handled stops the
    /// ListBox from also acting on the key.
    /// </summary>
    private void PagesList_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Delete || e.Key == System.Windows.Input.Key.Back)
        {
            DeletePage_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void PageContextNew_Click(object sender, RoutedEventArgs e) => AddPage_Click(sender, e);
    private void PageContextDuplicate_Click(object sender, RoutedEventArgs e) => DuplicatePage_Click(sender, e);
    private void PageContextDelete_Click(object sender, RoutedEventArgs e) => DeletePage_Click(sender, e);

    /// <summary>
    /// Returns false when editing is not allowed, or when the document already holds 2000 pages. In
    /// the second case it also writes the reason to the status bar.
    /// </summary>
    private bool CanAddPage()
    {
        const int maximumPages = 2000;
        if (!RequireEditing()) return false;
        if (_document.Pages.Count < maximumPages) return true;
        StatusText.Text = $"This document has reached the {maximumPages:N0}-page limit. Start another document to add more pages.";
        return false;
    }

    private void AddPage_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        if (!CanAddPage()) return;
        var source = CurrentPage;
        // The new page copies the current page's size, background, master page, master text
        // origins and guides, but none of its objects. The guides and origins are copied into new
        // instances so that editing one page does not change the other.
        var page = new PageModel
        {
            Name = $"Page {_document.Pages.Count + 1}",
            WidthMm = source.WidthMm,
            HeightMm = source.HeightMm,
            BackgroundColor = source.BackgroundColor,
            MasterPageId = source.MasterPageId,
            MasterTextLayoutOrigins = source.MasterTextLayoutOrigins?
                .ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal),
            Guides = source.Guides.Select(g => new GuideModel
            {
                Orientation = g.Orientation,
                PositionMm = g.PositionMm,
                IsFold = g.IsFold
            }).ToList()
        };
        // The page is inserted directly after the current page and becomes the current page. Its
        // name comes from the page count, so adding a page after page 2 of 5 creates "Page 6" in
        // position 3.
        _document.Pages.Insert(_currentPageIndex + 1, page);
        _currentPageIndex++;
        InvalidateAllThumbnails();
        LoadPage(_currentPageIndex, true);
        RecordHistory();
        StatusText.Text = "Page added.";
    }

    /// <summary>
    /// Makes a full copy of the current page, objects included, and inserts it after the original.
    /// It first checks the page limit and whether the copy's table cells can be added.
    /// </summary>
    private void DuplicatePage_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        if (!CanAddPage()) return;
        if (!CanAddTableCells(CurrentPage.Items)) return;
        // A JSON round trip through the shared options produces a deep copy, so the clone shares
        // no lists or objects with the original.
        var clone = JsonSerializer.Deserialize<PageModel>(JsonSerializer.Serialize(CurrentPage, JsonOptions.Default), JsonOptions.Default)!;
        clone.Id = Guid.NewGuid().ToString("N");
        clone.Name = $"Page {_document.Pages.Count + 1}";
        // The page and every object get new Ids so that they do not collide with the original's
        // entries in _itemViews and _thumbnailCache.
        foreach (var item in clone.Items) item.Id = Guid.NewGuid().ToString("N");
        _document.Pages.Insert(_currentPageIndex + 1, clone);
        _currentPageIndex++;
        InvalidateAllThumbnails();
        LoadPage(_currentPageIndex, true);
        RecordHistory();
        StatusText.Text = "Page duplicated.";
    }

    private void DeletePage_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        // The last remaining page cannot be deleted, which keeps CurrentPage and _currentPageIndex
        // valid.
        if (_document.Pages.Count <= 1)
        {
            System.Windows.MessageBox.Show("A document must contain at least one page.", "Delete page",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Later pages move up, so every thumbnail's page number and count are redrawn.
        InvalidateAllThumbnails();
        _document.Pages.RemoveAt(_currentPageIndex);
        // Clamping matters only when the last page was deleted. Removing index 4 of 5 moves to
        // index 3, while removing a middle page keeps the index, which now shows the page that
        // followed it.
        _currentPageIndex = Math.Clamp(_currentPageIndex, 0, _document.Pages.Count - 1);
        LoadPage(_currentPageIndex, true);
        RecordHistory();
        StatusText.Text = "Page deleted.";
    }

    private void AddText_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        // The width is the smaller of 90 mm and 65% of the page width. A 210 mm page gives 90 mm,
        // and a 100 mm page gives 65 mm. The font comes from the font combo box, with Segoe UI
        // used when it is empty.
        var model = new DesignObjectModel
        {
            Type = DesignObjectType.Text,
            Name = "Text box",
            Text = "",
            WidthMm = Math.Min(90, CurrentPage.WidthMm * 0.65),
            HeightMm = 12,
            TextMinimumHeightMm = 12,
            TextVerticalAlignment = "Top",
            FontSizePt = 24,
            FontFamily = FontFamilyCombo.Text is { Length: > 0 } ? FontFamilyCombo.Text : "Segoe UI",
            TextAlignment = "Left"
        };
        CentreModel(model);
        AddModelToPage(model);
        RecordHistory();
        // A new text box goes straight into typing mode.
        if (_itemViews.TryGetValue(model.Id, out var item))
            item.BeginTextEdit(false, fitToContent: false);
        StatusText.Text = "Type in the box; it grows with the text. Drag its border to move; Esc selects the frame.";
    }

    private void AddPicture_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files (*.*)|*.*",
            Title = "Insert picture",
            InitialDirectory = GetInitialFolder()
        };
        // A cancelled dialog changes nothing. LastFolder and the settings are saved only after the
        // picture has been added.
        if (dialog.ShowDialog() != true) return;
        try
        {
            var bitmap = ImageHelpers.LoadBitmap(dialog.FileName);
            AddBitmapAsImage(bitmap, System.IO.Path.GetFileNameWithoutExtension(dialog.FileName));
            _settings.LastFolder = System.IO.Path.GetDirectoryName(dialog.FileName);
            SettingsStore.Save(_settings);
            // History is recorded here because AddBitmapAsImage does not record it. Any other
            // caller of that method must call RecordHistory itself.
            RecordHistory();
            StatusText.Text = "Inserted " + System.IO.Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Could not insert this picture.\n\n" + ex.Message, "Insert picture",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AddRectangle_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        var model = new DesignObjectModel
        {
            Type = DesignObjectType.Rectangle,
            Name = "Rectangle",
            WidthMm = 60,
            HeightMm = 35,
            FillColor = "#FFFFE3DF",
            StrokeColor = "#FFFF6B5F",
            StrokeWidthPt = 1.5,
            CornerRadiusMm = 1.5
        };
        CentreModel(model);
        AddModelToPage(model);
        RecordHistory();
    }

    private void AddEllipse_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        var model = new DesignObjectModel
        {
            Type = DesignObjectType.Ellipse,
            Name = "Ellipse",
            WidthMm = 45,
            HeightMm = 45,
            FillColor = "#FFF2F4F7",
            StrokeColor = "#FF202124",
            StrokeWidthPt = 1.25
        };
        CentreModel(model);
        AddModelToPage(model);
        RecordHistory();
    }

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        var model = new DesignObjectModel
        {
            Type = DesignObjectType.Line,
            Name = "Line",
            WidthMm = 70,
            HeightMm = 5,
            FillColor = "#00FFFFFF",
            StrokeColor = "#FF202124",
            StrokeWidthPt = 2
        };
        CentreModel(model);
        AddModelToPage(model);
        RecordHistory();
        StatusText.Text = "Line added. Resize or rotate it like any other object.";
    }

    /// <summary>
    /// Builds the shapes menu again on each click and opens it below the button that was pressed.
    /// The menu is attached to that button's ContextMenu property.
    /// </summary>
    private void OpenShapesMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement button) return;
        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MinWidth = 250,
            MaxHeight = 620
        };
        void Header(string label)
        {
            // Section headings are disabled menu items, so they show as grey labels that cannot be
            // clicked.
            menu.Items.Add(new MenuItem
            {
                Header = label,
                IsEnabled = false,
                Padding = new Thickness(6, 5, 10, 4),
                FontSize = 11,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(95, 99, 104))
            });
        }
        void Action(string icon, string label, DesignObjectType type)
        {
            var item = new MenuItem { Padding = new Thickness(8, 7, 14, 7) };
            item.Header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = icon, Width = 26, TextAlignment = TextAlignment.Center, Margin = new Thickness(0,0,8,0) },
                    new TextBlock { Text = label }
                }
            };
            // Each item captures its own type and label, and the label becomes the new object's
            // name.
            item.Click += (_, _) => AddShape(type, label);
            menu.Items.Add(item);
        }

        Header("Lines");
        Action("╱", "Line", DesignObjectType.Line);
        menu.Items.Add(new Separator());
        Header("Basic Shapes");
        Action("▭", "Rectangle", DesignObjectType.Rectangle);
        Action("▢", "Rounded Rectangle", DesignObjectType.RoundedRectangle);
        Action("○", "Ellipse", DesignObjectType.Ellipse);
        Action("△", "Triangle", DesignObjectType.Triangle);
        Action("◇", "Diamond", DesignObjectType.Diamond);
        Action("⬠", "Pentagon", DesignObjectType.Pentagon);
        Action("⬡", "Hexagon", DesignObjectType.Hexagon);
        Action("✚", "Plus", DesignObjectType.Plus);
        Action("♥", "Heart", DesignObjectType.Heart);
        Action("★", "Star", DesignObjectType.Star);
        menu.Items.Add(new Separator());
        Header("Block Arrows");
        Action("➜", "Right Arrow", DesignObjectType.ArrowRight);
        Action("⬅", "Left Arrow", DesignObjectType.ArrowLeft);
        menu.Items.Add(new Separator());
        Header("Callouts");
        Action("▰", "Speech Bubble", DesignObjectType.SpeechBubble);

        button.ContextMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Line, Rectangle and Ellipse are passed to their own handlers, which set their own sizes and
    /// colours. Every other type shares one style here.
    /// </summary>
    private void AddShape(DesignObjectType type, string? displayName = null)
    {
        if (!RequireEditing()) return;
        // Keep the existing working shapes on their proven paths.
        if (type == DesignObjectType.Line) { AddLine_Click(this, new RoutedEventArgs()); return; }
        if (type == DesignObjectType.Rectangle) { AddRectangle_Click(this, new RoutedEventArgs()); return; }
        if (type == DesignObjectType.Ellipse) { AddEllipse_Click(this, new RoutedEventArgs()); return; }

        // Compact shapes start as a 45 × 45 mm square. Rounded rectangles, arrows and speech
        // bubbles start as 62 × 38 mm. Only RoundedRectangle gets a corner radius, of 5 mm.
        bool compactShape = type is DesignObjectType.Triangle or DesignObjectType.Diamond
            or DesignObjectType.Pentagon or DesignObjectType.Hexagon
            or DesignObjectType.Plus or DesignObjectType.Heart or DesignObjectType.Star;
        var model = new DesignObjectModel
        {
            Type = type,
            Name = displayName ?? type.ToString(),
            WidthMm = compactShape ? 45 : 62,
            HeightMm = compactShape ? 45 : 38,
            FillColor = "#FFF3F5F8",
            StrokeColor = "#FF343A40",
            StrokeWidthPt = 1.4,
            CornerRadiusMm = type == DesignObjectType.RoundedRectangle ? 5 : 0
        };
        CentreModel(model);
        AddModelToPage(model);
        RecordHistory();
        StatusText.Text = model.Name + " added.";
    }

    /// <summary>
    /// Converts the bitmap to millimetres from its DPI, limits it to 82% of the page in each
    /// direction, and then centres it and adds it as a PNG-backed image that uses Fit.
    /// </summary>
    private void AddBitmapAsImage(BitmapSource bitmap, string name)
    {
        if (!RequireEditing()) return;
        // Print DPI metadata decides the physical size. Fall back to Paint/Screenshot's
        // customary 96 DPI when an image has no resolution tag.
        double width  = bitmap.PixelWidth  / Math.Max(1, bitmap.DpiX) * 25.4;
        double height = bitmap.PixelHeight / Math.Max(1, bitmap.DpiY) * 25.4;
        if (width <= 0 || height <= 0)
        {
            width  = bitmap.PixelWidth  * 25.4 / 96;
            height = bitmap.PixelHeight * 25.4 / 96;
        }
        double maxWidth  = CurrentPage.WidthMm * 0.82;
        double maxHeight = CurrentPage.HeightMm * 0.82;
        // The scale is never more than 1, so small images are not enlarged here. On an A4 portrait
        // page the limits are 172.2 × 243.5 mm, and the 254 × 169.3 mm example scales by 0.678 to
        // 172.2 × 114.8 mm.
        double scale = Math.Min(1, Math.Min(maxWidth / Math.Max(width,1), maxHeight / Math.Max(height,1)));
        width *= scale;
        height *= scale;

        // Never create a guaranteed empty frame from metadata/scaling. If both are
        // abnormal, preserve the user's image by enforcing legibility rather than
        // aborting.
        if (width < 10 || height < 10)
        {
            // Scales both sides by the same factor so that the shorter side reaches 10 mm, keeping
            // the proportions. A 20 × 20 pixel image at 300 DPI is 1.69 mm square and grows by
            // 5.91 to 10 × 10 mm.
            double scaleUp = Math.Max(10 / Math.Max(width, 0.1), 10 / Math.Max(height, 0.1));
            width *= scaleUp;
            height *= scaleUp;
        }

        var model = new DesignObjectModel
        {
            Type = DesignObjectType.Image,
            Name = string.IsNullOrWhiteSpace(name) ? "Picture" : name,
            WidthMm = width,
            HeightMm = height,
            ImagePngBase64 = ImageHelpers.ToPngBase64(bitmap),
            ImageFit = ImageFitMode.Fit
        };
        CentreModel(model);
        AddModelToPage(model);
    }

    // Models are specified in page/physical millimetres.
    private void CentreModel(DesignObjectModel model)
    {
        // Centres the object on the current page. An object wider or taller than the page is
        // placed at 0 on that axis. For example, a 60 mm rectangle on a 210 mm page gets an Xmm of
        // 75.
        model.Xmm = Math.Max(0, (CurrentPage.WidthMm - model.WidthMm) / 2);
        model.Ymm = Math.Max(0, (CurrentPage.HeightMm - model.HeightMm) / 2);
    }

    /// <summary>
    /// Creates the view first, then adds the model to the page and the view to the canvas. Using
    /// the item count as the z-index puts the new object above the existing ones. With select set
    /// to true, any previous selection is replaced by the new object.
    /// </summary>
    private void AddModelToPage(DesignObjectModel model, bool select = true)
    {
        if (!RequireEditing()) return;
        var item = CreateDesignerItem(model);
        CurrentPage.Items.Add(model);
        // Adding a table raises the document's FileVersion. Other object types leave it unchanged.
        if (model.Type == DesignObjectType.Table)
            _document.FileVersion = 9;
        DesignCanvas.Children.Add(item);
        Panel.SetZIndex(item, CurrentPage.Items.Count);
        _itemViews[model.Id] = item;
        RebuildLayers();
        InvalidateCurrentThumbnail();
        if (select)
        {
            ClearSelection();
            SelectItem(item, false);
        }
    }

    private void Window_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        // While the new-document panel is visible, all drops are refused. Otherwise only file
        // drops are accepted, and they are accepted as a copy.
        if (BackstageNewPanel.Visibility == Visibility.Visible) { e.Effects = DragDropEffects.None; e.Handled = true; return; }
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }
}
