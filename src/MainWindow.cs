/*
 * Wires the editor's publishing commands to the document model. Find Next keeps a search cursor in
 * the `_findState*` fields between presses, and Replace All clears it. Mail merge, packaging,
 * master pages, styles and page numbers hand the work to AdvancedDocumentService, then refresh the
 * editor through RecordHistory, thumbnail invalidation and LoadPage. Version history loads a
 * retained file into a new window from App. Batch print uses `_preflightInProgress` and
 * `_printInProgress` to block re-entry, optionally checks every file first, then submits them one
 * at a time. The colour helpers decide which role buttons are enabled and which colour each picker
 * starts from.
 */
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Threading;

namespace CaldeVio;

public partial class MainWindow : Window
{
    private void PublishingFindReplace_Click(object sender, RoutedEventArgs e) =>
        new FindReplaceWindow(this, FindNextAndHighlight, ReplaceAllFromFindWindow).Show();

    /// <summary>
    /// Searches forward from a stored cursor: a page index, an index into that page's unlocked text
    /// objects, and a character offset. It selects the first match and moves the cursor just past
    /// it. When no match remains, it resets the cursor so the next press starts again from page 1.
    /// </summary>
    private void FindNextAndHighlight(FindReplaceWindow dialog)
    {
        string findText = dialog.FindText;
        if (string.IsNullOrEmpty(findText))
        { dialog.SetStatus("Type something to find."); return; }
        // The cursor restarts at page 1 when the text or the case setting changes. The text is
        // compared ordinally even when Match Case is off, so going from "Cat" to "cat" also
        // restarts the search.
        if (!string.Equals(_findStateText, findText, StringComparison.Ordinal) || _findStateMatchCase != dialog.MatchCase)
        { _findStateText = findText; _findStateMatchCase = dialog.MatchCase; _findStatePageIndex=0;_findStateObjectIndex=0;_findStateOffset=0; }
        var comparison = dialog.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for (int p = _findStatePageIndex; p < _document.Pages.Count; p++)
        {
            // The stored object index counts only unlocked text items on the page, in Items order.
            // The list is rebuilt on every press.
            var objects = _document.Pages[p].Items.Where(i => i.Type == DesignObjectType.Text && !i.Locked).ToList();
            // Only the page where the last match was found resumes at the stored object index;
            // every later page starts at its first object.
            int start = p == _findStatePageIndex ? _findStateObjectIndex : 0;
            for (int o = start; o < objects.Count; o++)
            {
                var item = objects[o]; string text = item.Text ?? string.Empty;
                // Only the resumed object continues from the stored offset, and it is clamped to
                // the current text length. For example, a stored offset of 12 on text now 10
                // characters long becomes 10, and IndexOf from the end finds nothing, so the
                // search moves on.
                int offset = p == _findStatePageIndex && o == start ? Math.Clamp(_findStateOffset, 0, text.Length) : 0;
                int found = text.IndexOf(findText, offset, comparison);
                if (found < 0) continue;
                _findStatePageIndex = p;
                _findStateObjectIndex =o;
                // The next search starts after the whole match. With find text "aa" in "aaa", the
                // first match is at 0 and the next search starts at 2, so the overlapping match at
                // 1 is never reported.
                _findStateOffset = found + Math.Max(1, findText.Length);
                // The page is loaded first so the item's view can be looked up. If no view is
                // found, the cursor still advances but nothing is selected.
                if (_currentPageIndex != p) LoadPage(p);
                if (_itemViews.TryGetValue(item.Id, out var view))
                {
                    SelectItem(view); view.SelectTextRange(found, findText.Length);
                }
                string message = $"Found on page {p + 1}.";
                dialog.SetStatus(message);
                StatusText.Text = message;
                return;
            }
            // Moving to the next page starts again at its first object and character.
            _findStateObjectIndex=0;
            _findStateOffset=0;
        }
        // Every remaining page has been searched, so the cursor wraps to the start for the next
        // press.
        _findStatePageIndex=0;
        _findStateObjectIndex=0;
        _findStateOffset=0;
        dialog.SetStatus("No more matches. Press Find Next to search again from page 1.");
        StatusText.Text = "No more matching text was found.";
    }

    /// <summary>
    /// Ends any in-place text edit before the service rewrites text across the document. Clearing
    /// `_findStateText` makes the next Find Next see a changed search, so it starts from page 1.
    /// </summary>
    private void ReplaceAllFromFindWindow(FindReplaceWindow dialog)
    {
        if (!RequireEditing()) return;
        if (string.IsNullOrEmpty(dialog.FindText)) { dialog.SetStatus("Type something to find."); return; }
        CommitCurrentEditorState();
        // Iterates over a copy of the view collection rather than the live dictionary.
        foreach (var view in _itemViews.Values.ToList()) view.EndTextEdit();
        var result = AdvancedDocumentService.ReplaceAll(_document, dialog.FindText, dialog.ReplaceText, dialog.MatchCase);
        _findStateText = string.Empty;
        _findStatePageIndex = 0;
        _findStateObjectIndex = 0;
        _findStateOffset = 0;
        // Thumbnails, the page reload and the history entry are only updated when at least one
        // replacement was made.
        if (result.Replacements > 0) { InvalidateAllThumbnails(); LoadPage(_currentPageIndex, true); RecordHistory(); }
        string message = result.Replacements == 0 ? "No matching text was found." : $"Replaced {result.Replacements:N0} occurrence(s) across {result.PagesTouched:N0} page(s).";
        dialog.SetStatus(message); StatusText.Text = message;
    }

    /// <summary>
    /// The CSV merge builds a new document from the current one. The save prompt comes after the
    /// merge succeeds, so cancelling it discards the merged result and keeps the current document.
    /// RequireEditing is checked again after each dialog returns.
    /// </summary>
    private void PublishingMailMerge_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        CommitCurrentEditorState();
        var dialog = new OpenFileDialog { Title = "Choose mail merge data", Filter = "CSV data (*.csv)|*.csv|All files (*.*)|*.*", InitialDirectory = GetInitialFolder() };
        if (dialog.ShowDialog() != true || !RequireEditing()) return;
        try
        {
            var result = AdvancedDocumentService.MergeCsv(_document, dialog.FileName);
            if (!ConfirmSaveIfNeeded() || !RequireEditing()) return;
            // The merged result becomes an unsaved document with no file path or fingerprint. It
            // is marked modified, and its page thumbnails are cleared.
            _document = result.Document; _currentPageIndex = 0; _currentPath = null; _currentFileFingerprint = null; _modified = true; _thumbnailCache.Clear();
            LoadDocumentIntoUi(true);
            StatusText.Text = $"Mail merge created {result.GeneratedPages:N0} page(s) from {result.SourceRows:N0} data row(s).";
        }
        catch (Exception ex) { ErrorLogger.Log("Mail merge", ex); MessageBox.Show(this, ex.Message, "Mail merge", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Writes a zip package of the document, passing the current path as the third argument, and
    /// reports the page, image and font-family counts. The open document is not replaced.
    /// </summary>
    private void PublishingPackageDocument_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        CommitCurrentEditorState();
        var dialog = new SaveFileDialog { Title="Package JalveLor document", Filter="JalveLor package (*.zip)|*.zip", FileName=SafeFileOutput.SuggestedName(_document.Title)+"-package.zip", InitialDirectory=GetInitialFolder() };
        if (dialog.ShowDialog()!=true||!RequireEditing()) return;
        try { var result=AdvancedDocumentService.Package(_document,dialog.FileName,_currentPath); StatusText.Text=$"Packaged {result.Pages:N0} page(s), {result.EmbeddedImages:N0} image(s) and {result.FontFamilies:N0} font families."; }
        catch(Exception ex){ErrorLogger.Log("Package document",ex);MessageBox.Show(this,ex.Message,"Package document",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }

    /// <summary>
    /// A modeless tool window, limited to one at a time through `_masterPagesWindow`, which the
    /// Closed handler clears. The user can keep selecting objects on the page while it is open.
    /// </summary>
    private void PublishingMasterPages_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        if (_masterPagesWindow is { IsVisible: true }) { _masterPagesWindow.Activate(); return; }
        CommitCurrentEditorState();
        var window = CreateToolWindow("Master Pages", 700, 560); window.Owner = this; _masterPagesWindow=window;
        window.Closed+=(_,_)=>_masterPagesWindow=null;
        var root=new Grid{Margin=new Thickness(18)}; root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        root.Children.Add(new TextBlock{Text="Leave this panel open while you select objects on the page. Create a master from the current selection, then apply it to one page or every page. Master objects appear behind normal page content. Use 'Move selection to new master' to keep the page looking the same without duplicate copies.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray,Margin=new Thickness(0,0,0,12)});
        var list=new ListBox{DisplayMemberPath="Name",MinHeight=280}; Grid.SetRow(list,1); root.Children.Add(list);
        var buttons=new WrapPanel{Margin=new Thickness(0,12,0,0)}; Grid.SetRow(buttons,2); root.Children.Add(buttons);
        // Rebinds the list to a fresh result from the service, then reselects the named master
        // with a case-insensitive name match.
        void Refresh(string? selectedName=null){list.ItemsSource=AdvancedDocumentService.MasterPages(_document);if(selectedName is not null)list.SelectedItem=AdvancedDocumentService.MasterPages(_document).FirstOrDefault(m=>string.Equals(m.Name,selectedName,StringComparison.OrdinalIgnoreCase));}
        // Each button checks editing rights again on every click. It then runs its action, rebinds
        // the list, and logs any exception and shows it as a warning owned by the tool window.
        Button Add(string text, Action action){var b=ToolButton(text);b.Click+=(_,_)=>{if(!RequireEditing())return;try{action();Refresh();}catch(Exception ex){ErrorLogger.Log("Master pages",ex);MessageBox.Show(window,ex.Message,"Master Pages",MessageBoxButton.OK,MessageBoxImage.Warning);}};buttons.Children.Add(b);return b;}
        // The `false` argument, unlike the `true` in the next action, leaves the selected objects
        // on the page. Every page redraws, so all thumbnails are invalidated.
        Add("Create from selection",()=>{var master=AdvancedDocumentService.CreateMasterFromItems(_document,_selected.Select(v=>v.Model),false);Refresh(master.Name);RecordHistory();InvalidateAllThumbnails();LoadPage(_currentPageIndex,true);StatusText.Text="Master page created. Its objects will print behind the page content.";});
        // Pending text is flushed before the service removes the selected models from the page.
        // The new master is then applied to the current page so the page looks unchanged. The
        // selection is cleared because its objects no longer belong to the page.
        Add("Move selection to new master",()=>{var selected=_selected.Select(v=>v.Model).ToArray();if(selected.Length==0)throw new InvalidOperationException("Select objects on a page first.");FlushSelectedTextBeforeModelRemoval();var master=AdvancedDocumentService.CreateMasterFromItems(_document,selected,true);AdvancedDocumentService.ApplyMasterToPages(_document,master.Id,[_currentPageIndex]);_selected.Clear();Refresh(master.Name);RecordHistory();CaptureCurrentThumbnail();LoadPage(_currentPageIndex,true);StatusText.Text="The selected objects now belong to the master and still appear on this page.";});
        // A master's contents show on every page it is applied to, so all thumbnails are
        // invalidated. Assigning to a single page only recaptures the current thumbnail.
        Add("Update from selection",()=>{var master=SelectedMaster();var selected=_selected.Select(v=>v.Model).ToArray();if(selected.Length==0)throw new InvalidOperationException("Select objects on a page first.");AdvancedDocumentService.UpdateMaster(_document,master.Id,selected);RecordHistory();InvalidateAllThumbnails();LoadPage(_currentPageIndex,true);Refresh(master.Name);StatusText.Text=$"Updated '{master.Name}' and all applied pages.";});
        Add("Assign to current",()=>{var master=SelectedMaster();AdvancedDocumentService.ApplyMasterToPages(_document,master.Id,[_currentPageIndex]);RecordHistory();CaptureCurrentThumbnail();LoadPage(_currentPageIndex,true);Refresh(master.Name);StatusText.Text="Master assigned to the current page.";});
        Add("Assign to all pages",()=>{var master=SelectedMaster();AdvancedDocumentService.ApplyMasterToPages(_document,master.Id,Enumerable.Range(0,_document.Pages.Count));RecordHistory();InvalidateAllThumbnails();LoadPage(_currentPageIndex,true);Refresh(master.Name);StatusText.Text="Master assigned to every page.";});
        // Does nothing when the current page has no master link. The master's name is read before
        // the link is cleared so the list can reselect it.
        Add("Clear current page",()=>{MasterPageLink? link=_document.Pages[_currentPageIndex].MasterPage;if(link==null)return;var master=_document.MasterPages.FirstOrDefault(m=>m.Id==link.MasterId);AdvancedDocumentService.ClearMasterFromPages(_document,link.MasterId,[_currentPageIndex]);RecordHistory();CaptureCurrentThumbnail();LoadPage(_currentPageIndex,true);Refresh(master?.Name);});
        Add("Rename",()=>{var selected=list.SelectedItem as MasterPageModel;var name=Prompt("Rename master page","Master page name",selected?.Name??"Master A");if(name==null)return;AdvancedDocumentService.RenameMaster(_document,SelectedMaster().Id,name);RecordHistory();Refresh(name);});
        Add("Delete",()=>{var master=SelectedMaster();AdvancedDocumentService.DeleteMaster(_document,master.Id);RecordHistory();InvalidateAllThumbnails();LoadPage(_currentPageIndex,true);Refresh();});
        // The exception thrown here when nothing is selected reaches the button wrapper, which
        // shows it as a warning.
        MasterPageModel SelectedMaster()=>list.SelectedItem as MasterPageModel??throw new InvalidOperationException("Select a master page first.");
        window.Content=root; Refresh(); window.Show();
    }

    /// <summary>
    /// A modal styles dialog. Default styles are ensured before the list is first filled. The
    /// actions use the first unlocked selected object and rebind the list afterwards.
    /// </summary>
    private void PublishingStyles_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        CommitCurrentEditorState(); AdvancedDocumentService.EnsureDefaultStyles(_document);
        var window = CreateToolWindow("Document Styles", 620, 500);
        var root=new Grid{Margin=new Thickness(18)}; root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        root.Children.Add(new TextBlock{Text="Reusable typography for headings, body text and captions.",Foreground=Brushes.DimGray,Margin=new Thickness(0,0,0,12)});
        var list=new ListBox{DisplayMemberPath="Name"}; Grid.SetRow(list,1); root.Children.Add(list);
        var buttons=new WrapPanel{Margin=new Thickness(0,12,0,0)}; Grid.SetRow(buttons,2); root.Children.Add(buttons);
        void Refresh(){list.ItemsSource=AdvancedDocumentService.TextStyles(_document);}
        Button Add(string text,Action action){var b=ToolButton(text);b.Click+=(_,_)=>{if(!RequireEditing())return;try{action();Refresh();StatusText.Text="Document styles updated.";}catch(Exception ex){MessageBox.Show(window,ex.Message,"Document Styles",MessageBoxButton.OK,MessageBoxImage.Warning);}};buttons.Children.Add(b);return b;}
        DocumentTextStyle SelectedStyle()=>list.SelectedItem as DocumentTextStyle??throw new InvalidOperationException("Select a style first.");
        // ReplaceModel runs after the style is applied, so the page shows the changed object.
        Add("Apply to selected text",()=>{var item=_selected.FirstOrDefault(v=>!v.Model.Locked)?.Model??throw new InvalidOperationException("Select an editable object first.");var style=SelectedStyle();AdvancedDocumentService.ApplyStyle(item,style);ReplaceModel(item);RecordHistory();});
        Add("Create from selected text",()=>{var item=_selected.FirstOrDefault(v=>!v.Model.Locked)?.Model??throw new InvalidOperationException("Select an editable object first.");var name=Prompt("New style","Style name","Custom Style");if(name==null)return;var style=AdvancedDocumentService.CreateStyleFromItem(_document,item,name,_document.TextStyles.Count+1);Refresh();RecordHistory();});
        Add("Update style from selected",()=>{var item=_selected.FirstOrDefault(v=>!v.Model.Locked)?.Model??throw new InvalidOperationException("Select an editable object first.");var style=SelectedStyle();AdvancedDocumentService.UpdateStyle(_document,style,item);RecordHistory();Refresh();});
        Add("Delete style",()=>{var style=SelectedStyle();AdvancedDocumentService.DeleteStyle(_document,style);RecordHistory();Refresh();});
        window.Content=root;Refresh();window.ShowDialog();
    }

    /// <summary>
    /// The page-number dialog comes before committing editor state, so cancelling it changes
    /// nothing. The service's returned count is reported as the number of master pages.
    /// </summary>
    private void PublishingPageNumbers_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing()) return;
        var dialog=new PageNumberWindow{Owner=this};
        if (dialog.ShowDialog()!=true||!RequireEditing()) return;
        CommitCurrentEditorState();
        int masters=AdvancedDocumentService.ApplyAutomaticPageNumbers(_document,dialog.Format,dialog.TopPlacement);
        RecordHistory();InvalidateAllThumbnails();LoadPage(_currentPageIndex,true);
        StatusText.Text=$"Automatic page numbers added to every page across {masters:N0} master page(s).";
    }

    /// <summary>
    /// Needs a saved path because retained versions are looked up from that path and the
    /// application folder. Unsaved documents get an explanation instead.
    /// </summary>
    private void PublishingVersionHistory_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentPath))
        { MessageBox.Show(this,"Save this document once before using version history.","Version History",MessageBoxButton.OK,MessageBoxImage.Information); return; }
        var entries=AdvancedDocumentService.VersionHistory(_currentPath,PreviousVersionsFolder);
        var window=CreateToolWindow("Version History",680,500);
        var root=new Grid{Margin=new Thickness(18)}; root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        root.Children.Add(new TextBlock{Text="Open an earlier retained version as an unsaved copy. Your current file is not overwritten.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray,Margin=new Thickness(0,0,0,12)});
        var list=new ListBox{ItemsSource=entries,DisplayMemberPath="DisplayName"}; Grid.SetRow(list,1); root.Children.Add(list);
        var open=ToolButton("Open selected version"); open.Margin=new Thickness(0,12,0,0); Grid.SetRow(open,2);
        // The dialog closes only when a new window was actually created. A load failure is logged
        // and shown, and the list stays open.
        open.Click+=(_,_)=>{if(list.SelectedItem is not VersionHistoryEntry entry)return;try{if(OpenRetainedVersionInNewWindow(entry.Path)!=null)window.DialogResult=true;}catch(Exception ex){ErrorLogger.Log("Open version history",ex);MessageBox.Show(window,ex.Message,"Version History",MessageBoxButton.OK,MessageBoxImage.Warning);}};
        root.Children.Add(open); window.Content=root; window.ShowDialog();
    }

    /// <summary>
    /// Loads the retained file, adds " — Recovered" to its title and installs it in a new window
    /// with no path or fingerprint, so it opens as an unsaved copy. Returns null when App provides
    /// no window.
    /// </summary>
    private MainWindow? OpenRetainedVersionInNewWindow(string path)
    {
        var loaded=DocumentPersistence.Load(path);
        loaded.Title = loaded.Title + " — Recovered";
        var target = ((App)System.Windows.Application.Current).OpenDocumentWindow();
        if (target is null) return null;
        try
        {
            target.InstallOpenedDocument(loaded, null, null, StudioEntitlement.IsEditor);
            target.StatusText.Text = StudioEntitlement.IsEditor
                ? "Opened an earlier version as an unsaved copy. Save As to keep it separately."
                : "Viewing an earlier version. Your current document and retained file are unchanged.";
            return target;
        }
        catch
        {
            // If installing fails, the half-set-up window is marked unmodified and closed. The
            // exception is rethrown so the caller reports it.
            target._modified = false;
            target.Close();
            throw;
        }
    }

    /// <summary>
    /// Ignored while a print or a document check is running. Batch printing needs a printer saved
    /// in the active profile, and the user must confirm before anything is submitted.
    /// </summary>
    private async void PublishingBatchPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_printInProgress || _preflightInProgress) return;
        var profile=ReadActivePrintProfile();
        if (string.IsNullOrWhiteSpace(profile.PrinterFullName))
        { MessageBox.Show(this,"Choose and save a printer on the Print page first.","Batch Print",MessageBoxButton.OK,MessageBoxImage.Information); return; }
        var dialog=new OpenFileDialog{Title="Choose JalveLor documents to batch print",Filter="JalveLor projects (*.jalvelor)|*.jalvelor",Multiselect=true,InitialDirectory=GetInitialFolder()};
        if (dialog.ShowDialog()!=true||dialog.FileNames.Length==0) return;
        if (MessageBox.Show(this,$"Print {dialog.FileNames.Length:N0} document(s) to '{profile.PrinterFullName}' using the currently saved printer settings?\n\nEach document is submitted as its own Windows print job.","Batch Print",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
        await SubmitPublishingBatchPrintAsync(dialog.FileNames,profile);
    }

    /// <summary>
    /// Returns how many documents were submitted. When automatic checks are on, every file is first
    /// loaded and checked, and the first unreadable file or blocking error stops the run with
    /// nothing printed. Each file is then reloaded, composed and submitted one after another on an
    /// STA task. An error or cancellation partway through returns the count so far, and jobs
    /// already submitted remain in the queue.
    /// </summary>
    private async Task<int> SubmitPublishingBatchPrintAsync(IReadOnlyList<string> paths,PrintProfile profile)
    {
        if (_printInProgress || _preflightInProgress || paths.Count==0)return 0;
        // Remembers the enabled state so the finally block restores it rather than forcing the
        // window enabled.
        bool wasEnabled=IsEnabled;
        var cancellation=_lifetimeCancellation.Token;
        int completed=0;
        _preflightInProgress=true;
        IsEnabled=false;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            if(_settings.AutomaticDocumentChecks)
            {
                StatusText.Text="Batch Print: checking every document before submitting anything…";
                foreach(var path in paths)
                {
                    cancellation.ThrowIfCancellationRequested();
                    JalveLorDocument checkDocument;
                    try{checkDocument=DocumentPersistence.Load(path);}
                    catch(Exception ex)
                    {MessageBox.Show(this,"Batch Print stopped before printing anything.\n\n"+Path.GetFileName(path)+" could not be opened:\n"+ex.Message,"Batch Print",MessageBoxButton.OK,MessageBoxImage.Warning);return completed;}
                    // Each page is composed with its index, as it would be printed, before the
                    // check runs on the whole set.
                    var report=await DocumentPreflight.CheckAsync(checkDocument.Pages.Select((page,index)=>AdvancedDocumentService.ComposePage(checkDocument,page,index)).ToArray(),cancellation);
                    if(report.HasErrors)
                    {
                        // Only the first five error-level issues are shown.
                        string details=string.Join(Environment.NewLine+Environment.NewLine,report.Issues.Where(i=>i.Severity==PreflightSeverity.Error).Take(5).Select(i=>i.Display));
                        MessageBox.Show(this,"Batch Print stopped before printing anything because '"+Path.GetFileName(path)+"' has blocking document-check errors.\n\n"+details,"Batch Print — document check failed",MessageBoxButton.OK,MessageBoxImage.Warning);
                        return completed;
                    }
                }
            }
            cancellation.ThrowIfCancellationRequested();
            // Switches from the check flag to the print flag. `_printInProgress` also blocks
            // colour editing through CanEditDocumentColours.
            _printInProgress=true;_preflightInProgress=false;
            foreach(var path in paths)
            {
                cancellation.ThrowIfCancellationRequested();
                var doc=DocumentPersistence.Load(path);
                var pages=doc.Pages.Select((page,index)=>AdvancedDocumentService.ComposePage(doc,page,index)).ToArray();
                cancellation.ThrowIfCancellationRequested();
                await StaTask.Run(()=>RawPrinterService.Submit(profile,pages,doc.Title,cancellation),"JalveLor batch print");
                completed++;StatusText.Text=$"Batch Print: {completed:N0}/{paths.Count:N0} documents submitted.";
            }
            return completed;
        }
        catch(OperationCanceledException){StatusText.Text=$"Batch Print cancelled. {completed:N0} document(s) submitted; check the Windows queue and output before retrying.";return completed;}
        catch(Exception ex){ErrorLogger.Log("Batch print",ex);MessageBox.Show(this,ex.Message,"Batch Print",MessageBoxButton.OK,MessageBoxImage.Warning);return completed;}
        finally{_preflightInProgress=false;_printInProgress=false;IsEnabled=wasEnabled;}
    }

    /// <summary>
    /// The minimum size is capped at 500×360. For example, the 700×560 Master Pages window can
    /// shrink to 500×360, and a window requested smaller than that keeps its requested size as its
    /// minimum.
    /// </summary>
    private static Window CreateToolWindow(string title,double width,double height) => new(){Title=title,Width=width,Height=height,MinWidth=Math.Min(width,500),MinHeight=Math.Min(height,360),WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.CanResize,Background=Brushes.White,ShowInTaskbar=false};
    private static Button ToolButton(string text)=>new(){Content=text,MinWidth=105,Height=34,Padding=new Thickness(12,4,12,4),Margin=new Thickness(0,0,8,8)};

    /// <summary>
    /// Shared guard for colour edits. It requires editing rights, no print in progress and no
    /// object in crop editing; only the crop case explains itself in the status bar.
    /// </summary>
    private bool CanEditDocumentColours()
    {
        if (!RequireEditing()) return false;
        if (_printInProgress) return false;
        if (_itemViews.Values.Any(v => v.IsCropEditing))
        {
            StatusText.Text = "Finish or cancel the current crop before editing document colours.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Any failure is logged and returns an empty palette instead of throwing.
    /// </summary>
    private string[] DocumentPaletteForPicker()
    {
        try { return DocumentColourService.Palette(_document.Pages).Select(x => x.Hex).ToArray(); }
        catch (Exception ex) { ErrorLogger.Log("Document colour palette", ex); return Array.Empty<string>(); }
    }

    /// <summary>
    /// Returns early when the colour buttons are not yet available or the document has no pages,
    /// because the page swatch at the end reads the current page.
    /// </summary>
    private void RefreshColourInspector()
    {
        if (ColourTextButton == null || _document.Pages.Count == 0) return;
        var roles = new[] { (ColourTextButton, DocumentColourRole.Text), (ColourFillButton, DocumentColourRole.Fill), (ColourOutlineButton, DocumentColourRole.Outline), (ColourPlaceholderButton, DocumentColourRole.Placeholder) };
        // A role button is enabled when at least one unlocked selected object supports that role.
        foreach (var pair in roles)
            pair.Item1.IsEnabled = _selected.Any(v => !v.Model.Locked && DocumentColourService.Supports(v.Model, pair.Item2));
        // The hint depends on the selection count, and a single non-placeholder image gets its own
        // text. A selected table replaces the hint afterwards.
        ColourSelectionHint.Text = _selected.Count == 0
            ? "Select text, a shape or a picture placeholder. Page colour is always available."
            : _selected.Count == 1
                ? (_selected.First().Model is { Type: DesignObjectType.Image, IsImagePlaceholder: false }
                    ? "Photos use Replace picture and crop. Page background and native artwork colours remain editable."
                    : "Changes the selected object's colour. Text formatting and frame size are kept.")
                : "Changes matching unlocked objects in the selection or group. Other object types are kept.";
        if (SelectedTable != null)
            ColourSelectionHint.Text = "Changes selected table cells. Use Table tools → Select table for all cells.";
        // A background colour that cannot be parsed is shown as white.
        ColourPageSwatch.Background = Units.BrushFromHex(CurrentPage.BackgroundColor, Brushes.White);
        if (DocumentPageColourSwatch != null) DocumentPageColourSwatch.Background = ColourPageSwatch.Background;
        if (PageBackgroundColourName != null) PageBackgroundColourName.Text = ColourPickerDialog.FriendlyName(CurrentPage.BackgroundColor);
    }

    private void SelectedColour_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag string is parsed into a colour role. A missing tag, an unknown role or
        // a failed guard exits without a dialog.
        if (!CanEditDocumentColours() || sender is not Button { Tag: string tag } || !Enum.TryParse<DocumentColourRole>(tag, out var role)) return;
        // Reads and edits colours from the first unlocked selected object that supports the role.
        var target = _selected.FirstOrDefault(v => !v.Model.Locked && DocumentColourService.Supports(v.Model, role));
        if (target == null) return;
        // If the colour cannot be read, a fixed default is used, which SelectedColourInitial may
        // then replace.
        string current; try { current = DocumentColourService.Read(target.Model, role); } catch { current = "#FF202124"; }
        current = SelectedColourInitial(role, current);
        var hex = ShowHexColourDialog(current, role == DocumentColourRole.Placeholder ? "Placeholder colour" : role + " colour");
        // A null result from the dialog means it was cancelled, so nothing is applied.
        if (hex != null) ApplySelectedColour(role, hex);
    }

    /// <summary>
    /// Chooses the colour a picker starts from, falling back to the given value on any failure,
    /// which is logged.
    /// </summary>
    private string SelectedColourInitial(DocumentColourRole role, string fallback)
    {
        try
        {
            // With a table selected, any role except Placeholder reads cell fills. Without a cell
            // selection, cell 0,0 is used.
            if (SelectedTable?.Model.Table is { } table && role != DocumentColourRole.Placeholder)
            {
                var range = SelectedTable.TableView?.Selection ?? TableRange.At(0, 0);
                // Taking two distinct normalised fills is enough to tell one colour from several.
                // For example, fills A, A, B give [A, B], so the fallback is returned; fills A, A
                // give [A].
                var cells = TableGridService.Cells(table, range, onlyEditable: true).Where(c => DocumentColourService.TryNormalize(c.Fill, out _)).Select(c => DocumentColourService.Normalize(c.Fill)).Distinct().Take(2).ToArray();
                return cells.Length == 1 ? cells[0] : fallback;
            }
            // For text with exactly one object selected, its active text colour is used when it
            // normalises.
            if (role == DocumentColourRole.Text && _selected.Count == 1)
            {
                var activeText = _selected.First().GetActiveTextColour();
                if (activeText != null && DocumentColourService.TryNormalize(activeText, out var normalized)) return normalized;
            }
        }
        catch (Exception ex) { ErrorLogger.Log("Read selected colour", ex); }
        return fallback;
    }
}
