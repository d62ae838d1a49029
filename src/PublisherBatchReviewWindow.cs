/*
 * Shows a review list of batch input files, lets the user drop some, and exposes the kept list
 * through SourceFiles once Start is pressed. The constructor normalizes and deduplicates the paths
 * into _paths, builds the layout, and wires Remove, the Delete key and Start to that collection.
 * RemoveSelected replaces _paths with a new collection and rebinds the list. Refresh must run
 * after each change so the count text and button states match the list.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; namespace CaldeVio;
public sealed class PublisherBatchReviewWindow:Window{ObservableCollection<string> _paths; readonly ListBox _list=new(){HorizontalContentAlignment=HorizontalAlignment.Stretch}; readonly TextBlock _count=new(){FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,10)}; readonly Button _start=new(){Content="Start batch",IsDefault=true,MinWidth=110,Padding=new(10,7,10,7)},_remove=new(){Content="Remove selected",Padding=new(10,7,10,7),Margin=new(0,0,10,0)};
 /// <summary>
 /// Empty until Start succeeds, so a cancelled dialog leaves no files here.
 /// </summary>
 public IReadOnlyList<string> SourceFiles{get;private set;}=[];
 public PublisherBatchReviewWindow(Window owner,IReadOnlyList<string> sourceFiles,IReadOnlyList<string>? scanWarnings=null){
  ArgumentNullException.ThrowIfNull(sourceFiles); if(sourceFiles.Count>PublisherBatchDiscovery.MaxFiles) throw new ArgumentException($"A batch can contain up to {PublisherBatchDiscovery.MaxFiles:N0} files.");
  // seen.Add returns false for a path already added, so Where drops repeats and keeps the first
  // one in input order. For example, "C:\a\x.pub" and "c:\A\X.PUB" become one entry.
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); _paths=new(sourceFiles.Select(Path.GetFullPath).Where(seen.Add));
  Owner=owner; Title="Review Publisher batch"; Width=Math.Min(850,SystemParameters.WorkArea.Width-40); Height=Math.Min(620,SystemParameters.WorkArea.Height-40); MinWidth=520; MinHeight=350; WindowStartupLocation=WindowStartupLocation.CenterOwner; Background=Brushes.White;
  var grid=new Grid{Margin=new(22)}; grid.RowDefinitions.Add(new(){Height=GridLength.Auto}); grid.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)}); grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
  var header=new StackPanel(); header.Children.Add(new TextBlock{Text="Review files before starting",FontSize=23,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});
  header.Children.Add(new TextBlock{Text="Select any files to exclude, then Remove selected. Ctrl and Shift select several files. Original files are kept.",TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,10)});
  if(scanWarnings is{Count:>0}){
   // At most five warnings are listed, each cut to 400 characters plus an ellipsis. The count
   // still reports the full number.
   header.Children.Add(new TextBlock{Text=$"{scanWarnings.Count} folder(s) could not be scanned. Other inputs are listed below.\n"+string.Join("\n",scanWarnings.Take(5).Select(w=>w.Length>400 ? w[..400]+"…" : w)),TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkOrange,Margin=new(0,0,0,10)});
  }
  header.Children.Add(_count); grid.Children.Add(header);
  _list.ItemsSource=_paths; _list.SelectionMode=SelectionMode.Extended;
  VirtualizingPanel.SetIsVirtualizing(_list,true);
  VirtualizingPanel.SetVirtualizationMode(_list,VirtualizationMode.Recycling);
  ScrollViewer.SetCanContentScroll(_list,true);
  ScrollViewer.SetHorizontalScrollBarVisibility(_list,ScrollBarVisibility.Auto);
  _list.ItemContainerStyle=new(typeof(ListBoxItem));
  // A binding with no path binds to the item itself, so each row's tooltip shows its full path.
  _list.ItemContainerStyle.Setters.Add(new Setter(ToolTipProperty,new System.Windows.Data.Binding()));
  AutomationProperties.SetName(_list,"Publisher files to include"); _list.SelectionChanged+=(_,_)=>_remove.IsEnabled=_list.SelectedItems.Count>0;
  _list.KeyDown+=(_,e)=>{if(e.Key==Key.Delete){RemoveSelected();e.Handled=true;}}; Grid.SetRow(_list,1); grid.Children.Add(_list);
  var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,14,0,0)}; _remove.Click+=(_,_)=>RemoveSelected(); actions.Children.Add(_remove);
  // An empty list never closes the dialog. Setting DialogResult to true closes it with the kept
  // paths copied into SourceFiles.
  actions.Children.Add(new Button{Content="Cancel",IsCancel=true,MinWidth=85,Padding=new(10,7,10,7),Margin=new(0,0,10,0)}); _start.Click+=(_,_)=>{if(_paths.Count==0)return;SourceFiles=_paths.ToArray();DialogResult=true;};
  actions.Children.Add(_start);Grid.SetRow(actions,2); grid.Children.Add(actions); Content=grid; Refresh();
 }
 /// <summary>
 /// A new collection replaces _paths, so ItemsSource must be reassigned or the list would keep
 /// showing the old items.
 /// </summary>
 void RemoveSelected(){if(_list.SelectedItems.Count==0)return;var removed=_list.SelectedItems.Cast<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);_paths=new(_paths.Where(path=>!removed.Contains(path)));_list.ItemsSource=_paths;Refresh();}
 void Refresh(){_count.Text=$"{_paths.Count:N0} Publisher file(s) selected.";_start.IsEnabled=_paths.Count>0;_remove.IsEnabled=_list.SelectedItems.Count>0;}
}
